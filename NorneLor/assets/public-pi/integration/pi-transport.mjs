// Transport to the native PI bridge: each request carries a GUID id and resolves with its reply.
const pending = new Map();
window.chrome.webview.addEventListener("message", e => {
  const v = e.data; if (!v || v.type !== "pi-native-result" || !pending.has(v.id)) return;
  const p = pending.get(v.id); pending.delete(v.id); v.error ? p.reject(new Error(v.error)) : p.resolve(v.value);
});
export function request(op, fields) {
  const id = crypto.randomUUID();
  return new Promise((resolve, reject) => { pending.set(id, { resolve, reject }); window.chrome.webview.postMessage(Object.assign({ type: "pi-native-request", id, op }, fields)); });
}
export function cancel(id) { window.chrome.webview.postMessage({ type: "pi-native-cancel", id }); }
