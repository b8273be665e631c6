// PI capture: tells the host it is ready; window.BLY_PI_CAPTURE(data) sends captured customer data.
window.BLY_PI_CAPTURE = function (data) { window.chrome.webview.postMessage({ type: "pi-capture", data: data }); }; window.addEventListener("DOMContentLoaded", function () { window.chrome.webview.postMessage({ type: "pi-capture-ready" }); });
