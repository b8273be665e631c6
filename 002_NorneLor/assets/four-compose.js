// Four-column bilingual candidates: the Chinese draft, reply candidates drafted from the chat, the
// draft's translation, and the customer's last message read in Chinese. Each column asks the host
// through four-request within the chat's recovery scope and shows what comes back.
(function () {
  var chat = window.BLY_CHAT, asked = {}, $;
  function ask(op, data) {
    asked[window.BLY_RECOVERY.ask("four-request", op, data)] = op;
    $(op).textContent = "正在处理…";
  }
  chat.listen(function (d) {
    if (d.type !== "four-result" || !asked[d.id]) return;
    $(asked[d.id]).textContent = d.error || JSON.stringify(d.result, null, 1);
    delete asked[d.id];
  });
  document.addEventListener("DOMContentLoaded", function () {
    $ = chat.section("四栏双语候选", "<textarea name='text' rows='3' style='width:100%;box-sizing:border-box' placeholder='中文草稿'></textarea>" +
      "<button name='ask-draft'>起草候选</button> <button name='ask-translate'>译成英文</button> <button name='ask-incoming'>读懂来信</button>" +
      "<pre name='draft' style='white-space:pre-wrap'></pre><pre name='translate' style='white-space:pre-wrap'></pre><pre name='incoming' style='white-space:pre-wrap'></pre>");
    $("ask-draft").onclick = function () {
      ask("draft", { text: $("text").value, messages: chat.recent(20) });
    };
    $("ask-translate").onclick = function () { ask("translate", { text: $("text").value, target: "en" }); };
    $("ask-incoming").onclick = function () {
      var rows = chat.rows().filter(function (row) { return chat.role(row) === "in"; });
      ask("incoming", { text: rows.length ? chat.text(rows[rows.length - 1]) : "" });
    };
  });
})();
