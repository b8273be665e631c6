// Four-step compose: window.BLY_FOUR(text, target) asks the host for a reply draft.
window.BLY_FOUR = function (text, target) { window.chrome.webview.postMessage({ type: "four-request", text: text, target: target }); };
