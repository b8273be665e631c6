// Recovery board of the four-step demo: window.BLY_RECOVERY_BOARD lists the host replies.
window.BLY_RECOVERY_BOARD = []; window.chrome.webview.addEventListener("message", function (e) { window.BLY_RECOVERY_BOARD.push(e.data); });
