// Four-step demo scope: reports the open chat to the host.
window.addEventListener("DOMContentLoaded", function () { window.chrome.webview.postMessage({ type: "four-scope", scope: document.title }); });
