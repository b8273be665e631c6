// PI capture rules: which chat the visible rows belong to and what of them is kept. WhatsApp names
// each row "true_<chat>_<message>" (ours, "out") or "false_<chat>_<message>" (the customer's,
// "in"), and the chat id must be a phone id such as 254700000001@c.us. A chat whose rows carry no
// such name is known only by the host's capture index: its rows are "raw:" and a hash of their
// role, time and text, and a chat saved before with one of those keys is the chat. The last 35
// rows are read; each row's time is WhatsApp's "[time, date] name:" prefix.
window.BLY_PI_RULES = {
  read: async function (index) {
    var chat = window.BLY_CHAT, id = "", messages = [];
    for (var row of chat.rows().slice(-35)) {
      var text = chat.text(row), role = chat.role(row), name = chat.dataId(row), match = /^(true|false)_(.+?)_/.exec(name);
      var stamp = row.querySelector("[data-pre-plain-text]"), time = stamp ? stamp.getAttribute("data-pre-plain-text").trim() : "";
      if (!text) continue;
      if (match && /^[0-9]{5,20}@(c\.us|s\.whatsapp\.net|lid)$/.test(match[2])) {
        if (id && match[2] !== id) continue;
        id = match[2];
      } else {
        var digest = await crypto.subtle.digest("SHA-256", new TextEncoder().encode(role + "\n" + time + "\n" + text));
        name = "raw:" + Array.from(new Uint8Array(digest).slice(0, 16), function (b) { return (b + 256).toString(16).slice(1); }).join("");
      }
      messages.push({ id: name, role: role, text: text.slice(0, 6000), time: time.slice(0, 200) });
    }
    if (!id) {
      var keys = messages.map(function (m) { return m.id; });
      var known = index.filter(function (c) { return c.keys.some(function (k) { return keys.indexOf(k) >= 0; }); })[0];
      if (!known) return null;
      id = known.id;
    }
    return { chat: { id: id, label: chat.title() }, messages: messages };
  }
};
