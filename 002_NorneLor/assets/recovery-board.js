// Recovery board of boss assist: asks the host to analyze the open chat, list follow-up tasks,
// make one for this chat or show one, and shows each answer; "查看存档" tells the host that a
// stored chat, not the live one, is being looked at.
(function () {
  var chat = window.BLY_CHAT, asked = {}, $;
  function ask(op, data) {
    asked[window.BLY_RECOVERY.ask("coach-request", op, data)] = op;
    $("out").textContent = "正在处理…";
  }
  chat.listen(function (d) {
    if (d.type !== "coach-result" || !asked[d.id]) return;
    $("out").textContent = d.error || JSON.stringify(d.result, null, 1);
    delete asked[d.id];
  });
  document.addEventListener("DOMContentLoaded", function () {
    $ = chat.section("追回看板", "<button name='analyze'>分析当前聊天</button> <button name='list'>跟进列表</button> <button name='task'>生成跟进任务</button><br>" +
      "<input name='task-id' placeholder='任务编号'> <button name='detail'>任务详情</button> <label><input type='checkbox' name='archive'> 查看存档</label><pre name='out' style='white-space:pre-wrap'></pre>");
    $("analyze").onclick = function () { ask("analyze", { chat: chat.title(), messages: chat.recent(30) }); };
    $("list").onclick = function () { ask("list", {}); };
    $("task").onclick = function () { ask("task", { chat: chat.title(), messages: chat.recent(30) }); };
    $("detail").onclick = function () { ask("detail", { task: $("task-id").value }); };
    $("archive").onchange = function () { chat.post({ type: "coach-view", live: !$("archive").checked }); };
  });
})();
