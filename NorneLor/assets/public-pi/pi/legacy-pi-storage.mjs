// The editor's own draft in this page's storage, as the account exchange reads and writes it.
export const key = "pi-draft";
export function read() { return localStorage.getItem(key) || ""; }
export function write(text) { localStorage.setItem(key, text); }
