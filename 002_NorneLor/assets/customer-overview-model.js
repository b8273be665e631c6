// Customer overview model: builds the overview record saved by the host.
window.BLY_OVERVIEW = function (chat, text) { return { type: "assist-overview-save", chat: chat, text: text }; };
