// Inline translation of the visible chat: the rows (.message-in / .message-out) go to the host in
// batches of up to four, each tagged with the scope generation of the open chat, and the
// translation the host posts back is shown under its row. It also holds what the other injected
// scripts share as window.BLY_CHAT: the rows, the open chat's key and input box, the host's last
// state and a side panel where each script shows its part.
(function () {
  var host = window.chrome.webview;
  var chat = window.BLY_CHAT = {
    state: {},
    post: function (value) { host.postMessage(value); },
    listen: function (handler) { host.addEventListener("message", function (e) { if (e.data) handler(e.data); }); },
    rows: function () { return Array.prototype.slice.call(document.querySelectorAll(".message-in, .message-out")); },
    role: function (row) { return row.classList.contains("message-out") ? "out" : "in"; },
    text: function (row) { var node = row.querySelector(".selectable-text") || row; return (node.innerText || node.textContent || "").trim(); },
    // WhatsApp marks a row's container with "true_<chat>_<message>" (ours) or "false_<chat>_<message>".
    dataId: function (row) { var node = row.closest("[data-id]"); return node ? node.getAttribute("data-id") : ""; },
    title: function () { var node = document.querySelector("#main header [title], header h1"); return node ? (node.getAttribute("title") || node.textContent).trim() : document.title; },
    key: function () { var rows = chat.rows(), match = rows.length ? /^(?:true|false)_(.+?)_/.exec(chat.dataId(rows[0])) : null; return match ? match[1] : chat.title(); },
    input: function () { return document.querySelector("footer [contenteditable='true']"); },
    // Puts text into the chat's input box as typed text; it is never sent from here.
    fill: function (text) {
      var box = chat.input();
      if (!box) return false;
      box.focus();
      if (!(document.execCommand && document.execCommand("insertText", false, text))) {
        box.textContent += text;
        box.dispatchEvent(new Event("input", { bubbles: true }));
      }
      return true;
    },
    panel: function () {
      var panel = document.getElementById("bly-panel");
      if (!panel) {
        panel = document.createElement("div");
        panel.id = "bly-panel";
        panel.style.cssText = "position:fixed;top:0;right:0;bottom:0;width:320px;overflow:auto;z-index:9999;background:#faf7f0;border-left:1px solid #e5ded0;padding:6px 10px;font:13px sans-serif;color:#1f2328";
        panel.innerHTML = "<div id='bly-status'></div>";
        document.body.appendChild(panel);
      }
      return panel;
    },
    // Adds a titled section with the given markup to the panel; returns the finder of its parts
    // by name.
    section: function (title, html) {
      var part = document.createElement("section");
      part.innerHTML = "<h4 style='margin:8px 0 4px'></h4>" + html;
      part.firstChild.textContent = title;
      chat.panel().insertBefore(part, document.getElementById("bly-status"));
      return function (name) { return part.querySelector("[name=" + name + "]"); };
    },
    say: function (text) { chat.panel(); document.getElementById("bly-status").textContent = text; },
    watch: function (handler) {
      var timer = 0;
      new MutationObserver(function () { clearTimeout(timer); timer = setTimeout(handler, 300); })
        .observe(document.body, { childList: true, subtree: true, characterData: true });
    }
  };

  var generation = 0, key = null, batch = null, seen = -1, next = 0;
  function scope() {
    generation++;
    batch = null;
    chat.post({ type: "scope", generation: generation });
  }
  function show(row, text, error) {
    if (!row.blyNote) {
      row.blyNote = document.createElement("div");
      row.blyNote.className = "bly-translation";
      row.insertAdjacentElement("afterend", row.blyNote);
    }
    row.blyNote.textContent = text;
    row.blyNote.style.cssText = "margin:2px 0 6px;color:" + (error ? "#b00020" : "#1f6f4a") + ";display:" + (chat.state.originalsOnly ? "none" : "block");
  }
  // A row is sent once; texts the host refuses (empty or over 2000 characters) stay as they are.
  function scan() {
    if (chat.key() !== key) { key = chat.key(); scope(); }
    var rows = chat.rows();
    if (rows.length !== seen) { seen = rows.length; chat.post({ type: "visible", count: seen }); }
    if (batch || !chat.state.enabled || !chat.state.active) return;
    var todo = rows.filter(function (row) { var text = chat.text(row); return !row.blyNote && text.length > 0 && text.length <= 2000; }).slice(0, 4);
    if (!todo.length) return;
    batch = { id: "b" + ++next, rows: todo };
    chat.post({ type: "translate", id: batch.id, generation: generation, items: todo.map(function (row) {
      row.blyId = row.blyId || "m" + ++next;
      return { id: row.blyId, role: chat.role(row), text: chat.text(row) };
    }) });
  }
  chat.listen(function (data) {
    if (data.type === "state") {
      chat.state = data;
      Array.prototype.forEach.call(document.querySelectorAll(".bly-translation"), function (note) { note.style.display = data.originalsOnly ? "none" : "block"; });
      // A toggle or window change may have cancelled the running batch; a new scope starts over.
      if (batch) scope();
      scan();
    } else if (data.type === "result" && batch && data.id === batch.id) {
      var texts = {};
      (data.items || []).forEach(function (item) { texts[item.id] = item.text; });
      batch.rows.forEach(function (row) {
        if (data.error) show(row, data.error, true);
        else show(row, texts[row.blyId] == null ? "未返回译文" : texts[row.blyId], texts[row.blyId] == null);
      });
      batch = null;
      scan();
    }
  });
  document.addEventListener("DOMContentLoaded", function () {
    chat.post({ type: "ready" });
    chat.watch(scan);
    scan();
  });
})();
