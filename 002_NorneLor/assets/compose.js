// Compose bar: window.BLY_COMPOSE(text, target) asks the host to translate a reply.
window.BLY_COMPOSE = function (text, target) { window.chrome.webview.postMessage({ type: "compose-request", text: text, target: target }); };
