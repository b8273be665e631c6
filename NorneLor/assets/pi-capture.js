// PI capture: while PI collection is on and a real chat is open, sends the host the chat's
// identity and visible messages as BLY_PI_RULES reads them, once per change, and shows the host's
// answer. window.__BLY_PI_CAPTURE__.identity() is the chat last read, which the host compares
// before it saves anything for the live chat.
(function () {
  var chat = window.BLY_CHAT, index = [], current = null, sent = "", next = 0, busy = false;
  window.__BLY_PI_CAPTURE__ = { identity: function () { return current && current.chat; } };
  async function capture() {
    if (busy) return;
    busy = true;
    try {
      current = await window.BLY_PI_RULES.read(index);
      var state = chat.state, text = JSON.stringify(current);
      if (!current || !state.active || !state.piEnabled || state.demo || state.composeLive === false || text === sent) return;
      sent = text;
      chat.post({ type: "pi-capture", id: "p" + ++next, chat: current.chat, messages: current.messages });
    } finally { busy = false; }
  }
  chat.listen(function (data) {
    if (data.type === "state") capture();
    else if (data.type === "pi-capture-index") { index = data.chats || []; capture(); }
    else if (data.type === "pi-reset") { sent = ""; capture(); }
    else if (data.type === "pi-capture-result") chat.say(data.error || "PI聊天资料已保存。");
  });
  document.addEventListener("DOMContentLoaded", function () {
    chat.post({ type: "pi-capture-ready" });
    chat.watch(capture);
  });
})();
