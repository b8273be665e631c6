// Inline voice: a "听译" button beside each voice message of the open chat. The host translates
// the audio (from BLY_VOICE_SOURCE) with the chat's last texts as context, and the original and
// its Chinese are shown under the message, read aloud on request when the computer has a Chinese
// voice; a failed one can go to the voice window instead. The scope is the open chat, while the
// window is active on a real chat.
(function () {
  var chat = window.BLY_CHAT, scope = "", speech = false, next = 0, rows = {};
  function binding(row) { return scope + "|" + (chat.dataId(row) || row.blyVoice || (row.blyVoice = "v" + ++next)); }
  function send(type, row, extra) {
    var id = String(++next);
    rows[id] = row;
    chat.post(Object.assign({ type: type, scope: scope, binding: binding(row), id: id, context: row.blyContext }, extra));
    return id;
  }
  // Shows text under the row with the given [label, action] buttons.
  function note(row, text, buttons) {
    if (!row.blyVoiceNote) { row.blyVoiceNote = document.createElement("div"); row.blyVoiceNote.style.whiteSpace = "pre-wrap"; row.insertAdjacentElement("afterend", row.blyVoiceNote); }
    row.blyVoiceNote.textContent = text;
    (buttons || []).forEach(function (b) {
      var button = document.createElement("button");
      button.textContent = b[0];
      button.onclick = b[1];
      row.blyVoiceNote.appendChild(button);
    });
  }
  async function listen(row) {
    note(row, "正在读取语音…");
    try {
      var audio = await window.BLY_VOICE_SOURCE(row.querySelector("audio"));
      var id = send("inline-voice-translate", row, { audio: audio });
      note(row, "正在听译…", [["取消", function () { chat.post({ type: "inline-voice-cancel", scope: scope, binding: binding(row), id: id }); note(row, "已取消。", [["听译", function () { listen(row); }]]); }]]);
    } catch (e) { note(row, "语音读取不完整，请重新加载这条语音。", [["听译", function () { listen(row); }]]); }
  }
  function update() {
    var state = chat.state, key = state.active && !state.demo && state.composeLive !== false ? chat.key() : "";
    if (key !== scope) {
      scope = key;
      if (scope) chat.post({ type: "inline-voice-scope", scope: scope });
    }
    if (!scope) return;
    chat.rows().forEach(function (row) {
      if (row.blyContext || !row.querySelector("audio")) return;
      row.blyContext = chat.rows().filter(function (r) { return chat.text(r); }).slice(-6).map(function (r) { return { role: chat.role(r), text: chat.text(r).slice(0, 800) }; });
      note(row, "", [["听译", function () { listen(row); }]]);
      send("inline-voice-lookup", row, {});
    });
  }
  chat.listen(function (d) {
    if (d.type === "state") return update();
    if (d.type === "inline-voice-host" && d.scope === scope) speech = d.speech;
    var row = d.scope === scope && rows[d.id];
    if (row && d.type === "inline-voice-error") return chat.say(d.error);
    if (!row || d.type !== "inline-voice-result" || (!d.error && !d.result)) return;
    if (d.error) return note(row, d.error, [["听译", function () { listen(row); }], ["用语音窗口", function () { chat.post({ type: "inline-voice-file", scope: scope }); }]]);
    note(row, d.result.original + "\n" + d.result.chinese + (d.result.saveWarning ? "\n" + d.result.saveWarning : "") + "\n", speech ? [
      ["朗读", function () { send("inline-voice-speak", row, {}); }],
      ["停止", function () { chat.post({ type: "inline-voice-stop" }); }]] : []);
  });
  document.addEventListener("DOMContentLoaded", function () {
    chat.post({ type: "inline-voice-ready" });
    chat.watch(update);
  });
})();
