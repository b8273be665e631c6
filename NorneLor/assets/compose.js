// Compose bar: Chinese written here is translated by the host into the chosen language and filled
// into the open chat's input box, where the user checks it and sends it by hand. Each chat opened
// is a new compose scope. window.__BLY_COMPOSE__ holds the hooks the host calls: commitFill,
// completeFill and cancelFill for that fill, and knowledgeTarget, previewKnowledge and
// fillKnowledge for the knowledge window, whose target token names the chat it was given.
(function () {
  var chat = window.BLY_CHAT, generation = 0, key = null, next = 0, request = null, fill = null, translation = "", jobs = {}, $;
  function say(text) { $("status").textContent = text; }
  function scope() {
    if (chat.key() === key) return;
    key = chat.key();
    generation++;
    request = fill = null;
    translation = "";
    jobs = {};
    if ($) $("result").textContent = "";
    chat.post({ type: "compose-scope", generation: generation });
  }
  function target() { return "t" + generation; }
  function send() {
    var text = $("text").value.trim();
    if (!text || request) return;
    scope();
    var mine = request = "c" + ++next;
    say("正在翻译…");
    chat.post({ type: "compose-request", generation: generation, id: request, data: { text: text, target: $("target").value } });
    setTimeout(function () { if (request === mine) { request = null; say("草稿翻译超时，请手动重试。"); } }, chat.state.composeWaitMs || 40000);
  }
  function fillBelow() {
    if (!translation) return;
    fill = "fill-" + ++next;
    chat.post({ type: "compose-fill", generation: generation, id: fill, text: translation });
  }
  function same(token) { scope(); return token === target(); }
  chat.listen(function (data) {
    if (data.type === "state") { if ($) $("send").disabled = $("fill").disabled = data.composeLive === false; }
    else if (data.type === "compose-copy-result") say(data.error || "译文已复制。");
    else if (data.type === "compose-result" && data.id === request) {
      request = null;
      var result = data.result || {};
      if (data.error) return say(data.error);
      if (result.needs_language) return say("请先选择客户使用的语言。");
      translation = result.translation || "";
      $("result").textContent = translation;
      say(result.confidence === "low" ? "译文把握较低，请核对后手动发送。" : "译文已翻译，核对后手动发送。");
      fillBelow();
    }
  });
  window.__BLY_COMPOSE__ = {
    commitFill: function (id, text) {
      if (id !== fill) return false;
      fill = null;
      var done = chat.fill(text);
      say(done ? "已填入下方输入框，核对后手动发送。" : "下方填入未完成，请复制译文后手动粘贴。");
      return done;
    },
    completeFill: function (id, message) { if (id === fill) say(message); },
    cancelFill: function (id) { if (id === fill) fill = null; },
    knowledgeTarget: function () { scope(); return chat.input() ? { token: target(), label: chat.title() } : null; },
    // The knowledge window sends an entry as begin (its answer and attachment list), a chunk per
    // attachment part, then finish, which fills the answer and pastes the files into the input
    // box so that WhatsApp opens its own send preview; status and cancel may come at any time.
    previewKnowledge: function (p) {
      if (!same(p.token)) return { error: "客户已切换，请重新选择目标聊天。" };
      if (p.action === "begin") { jobs[p.job] = { text: p.text || "", files: p.files || [], parts: {} }; return { job: p.job, action: p.action, files: (p.files || []).length }; }
      var job = jobs[p.job];
      if (!job) return { error: "发送预览已失效，请重新开始。" };
      if (p.action === "chunk") { job.parts[p.chunk.id + "/" + p.chunk.index] = p.chunk.data; return { job: p.job, action: p.action, received: Object.keys(job.parts).length }; }
      if (p.action === "cancel") { delete jobs[p.job]; return { job: p.job, action: p.action, cancelled: true }; }
      var total = job.files.reduce(function (sum, file) { return sum + file.chunks; }, 0), received = Object.keys(job.parts).length;
      if (p.action === "status") return { job: p.job, action: p.action, received: received, total: total };
      if (received < total) return { error: "附件尚未收齐，请重新发送预览。" };
      var input = chat.input();
      if (!input) return { error: "请先打开客户聊天。" };
      delete jobs[p.job];
      if (job.text) chat.fill(job.text);
      if (job.files.length) {
        var files = new DataTransfer();
        job.files.forEach(function (file) {
          var parts = [];
          for (var i = 0; i < file.chunks; i++) parts.push(Uint8Array.from(atob(job.parts[file.id + "/" + i]), function (c) { return c.charCodeAt(0); }));
          files.items.add(new File(parts, file.name, { type: file.mime }));
        });
        input.dispatchEvent(new ClipboardEvent("paste", { clipboardData: files, bubbles: true, cancelable: true }));
      }
      return { job: p.job, action: p.action, ok: true };
    },
    fillKnowledge: function (text, token) {
      if (!same(token)) return { error: "客户已切换，请重新选择目标聊天。" };
      return chat.fill(text) ? { ok: true } : { error: "请先打开客户聊天。" };
    }
  };
  document.addEventListener("DOMContentLoaded", function () {
    $ = chat.section("中文输入", "<textarea name='text' rows='4' style='width:100%;box-sizing:border-box' placeholder='写中文，点“翻译到下方输入框”'></textarea>" +
      "<select name='target'><option value='en'>英语</option><option value='fr'>法语</option><option value='es'>西班牙语</option><option value='pt'>葡萄牙语</option><option value='ar'>阿拉伯语</option></select> " +
      "<button name='send'>翻译到下方输入框</button><div name='result' style='margin:4px 0;white-space:pre-wrap'></div>" +
      "<button name='fill'>再次填入</button> <button name='copy'>复制译文</button><div name='status' style='color:#6b6f76'></div>");
    $("send").onclick = send;
    $("fill").onclick = fillBelow;
    $("copy").onclick = function () { if (translation) chat.post({ type: "compose-copy", generation: generation, text: translation }); };
    scope();
    chat.watch(scope);
  });
})();
