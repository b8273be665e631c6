// Customer context panel: tells the host it is ready and posts its messages.
window.BLY_ASSIST = function (value) { window.chrome.webview.postMessage(value); }; window.addEventListener("DOMContentLoaded", function () { window.chrome.webview.postMessage({ type: "assist-ready" }); });
