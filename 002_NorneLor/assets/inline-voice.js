// Inline voice: tells the host it is ready.
window.addEventListener("DOMContentLoaded", function () { window.chrome.webview.postMessage({ type: "inline-voice-ready" }); });
