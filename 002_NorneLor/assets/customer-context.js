// Customer context panel of assist mode, shown while the host sends assist-data: it picks the live
// chat or a saved one, shows what is saved for it, and sends the host its settings, overview,
// customer and country facts, its knowledge category, a reply request and copies. For a saved
// chat it opens the chat in WhatsApp's list, or types its name into the search box, through
// window.__BLY_ASSIST__, which the host asks before it clicks or types.
(function () {
  var chat = window.BLY_CHAT, rules = window.BLY_ASSIST_RULES, overview = window.BLY_OVERVIEW;
  var data = null, knowledge = { categories: [], assignments: {} }, selected = "", next = 0, pending = null, reply = "", $;
  function options(select, values, labels) {
    var value = select.value;
    select.innerHTML = "";
    values.forEach(function (v, i) { var o = document.createElement("option"); o.value = v; o.textContent = labels ? labels[i] : v; select.appendChild(o); });
    if (values.indexOf(value) >= 0) select.value = value;
  }
  function current() {
    var live = window.__BLY_PI_CAPTURE__ && window.__BLY_PI_CAPTURE__.identity();
    var id = selected || (live ? live.id : "");
    return data && data.chats[id] ? data.chats[id] : { id: id };
  }
  function ask(prefix, value) {
    value.request = prefix + ++next;
    chat.post(value);
    return value;
  }
  function render() {
    $.part.hidden = !data;
    if (!data) return;
    var ids = Object.keys(data.chats);
    options($("chat"), [""].concat(ids), ["当前聊天"].concat(ids.map(function (id) { return data.chats[id].label || id; })));
    $("chat").value = selected;
    $("nav").hidden = !selected;
    var c = current(), facts = c.customerFacts || {};
    $("info").textContent = (c.label || c.id || "未识别客户") + "\n行业 " + (c.assistIndustry || "auto") + " · 跟进 " + (c.assistPhase || "unmarked") + " · 阶段 " + (c.assistStage || "auto") +
      Object.keys(facts).map(function (f) { return "\n" + f + "：" + facts[f].value; }).join("") +
      (c.rows || []).filter(function (r) { return !r.superseded; }).slice(-5).map(function (r) { return "\n" + (r.role === "out" ? "我：" : "客户：") + r.text; }).join("");
    options($("category"), knowledge.categories.map(function (k) { return k.id; }), knowledge.categories.map(function (k) { return k.name; }));
    if (knowledge.assignments[c.id]) $("category").value = knowledge.assignments[c.id];
  }
  function fields() {
    var kind = $("kind").value;
    options($("field"), kind === "overview" ? overview.fields : rules[kind]);
    $("country-part").hidden = kind !== "country";
  }
  function save() {
    var c = current(), field = $("field").value, value = $("value").value, source = $("source").value;
    if ($("kind").value === "overview") return ask("o", overview.save("", c, field, value, source, $("auto").checked));
    if ($("kind").value === "customer") return ask("f", { type: "assist-customer-save", id: c.id, revision: c.customerRevision || 0, item: { field: field, value: value, source: source } });
    ask("f", { type: "assist-country-save", id: c.id, revision: data.countryRevision || 0,
      item: { country: $("country").value, field: field, value: value, source: source, scope: $("scope").value, as_of: $("as_of").value, review_by: $("review_by").value } });
  }
  function listItem() {
    var c = pending && data && data.chats[pending.id], nodes = document.querySelectorAll("#pane-side [title]");
    for (var i = 0; c && i < nodes.length; i++) if (nodes[i].getAttribute("title") === c.label) return nodes[i].closest("[role='listitem']") || nodes[i];
    return null;
  }
  function searchBox() { return document.querySelector("#side [contenteditable='true']"); }
  window.__BLY_ASSIST__ = {
    prepareOpen: function (request) {
      var node = pending && pending.request === request ? listItem() : null;
      if (!node) return null;
      var r = node.getBoundingClientRect();
      pending.x = r.left + r.width / 2;
      pending.y = r.top + r.height / 2;
      return { x: pending.x, y: pending.y };
    },
    allowOpen: function (request, x, y) {
      var node = pending && pending.request === request && pending.x === x && pending.y === y ? listItem() : null;
      return !!node && node.contains(document.elementFromPoint(x, y));
    },
    prepareSearch: function (request, text) {
      var node = searchBox();
      if (!node || !pending || pending.request !== request || pending.text !== text) return false;
      node.focus();
      return true;
    },
    allowSearch: function (request, text) { return !!pending && pending.request === request && pending.text === text && document.activeElement === searchBox(); }
  };
  chat.listen(function (d) {
    // The host leaves a stored chat's view when assist is turned off; the state says which view is on.
    if (d.type === "state") { data = null; if (d.composeLive) selected = ""; if ($) render(); return; }
    if (d.type === "assist-data") data = d.data;
    else if (d.type === "knowledge-index") knowledge = d.data;
    else if (d.type === "knowledge-reply-result") {
      if (!d.error) { reply = typeof d.result.reply === "string" ? d.result.reply : JSON.stringify(d.result, null, 1); $("reply").textContent = reply; }
      $("status").textContent = d.error || "回复已生成，核对后复制使用。";
    }
    else if (/^assist-(.*-)?(saved|result)$|^knowledge-assigned$/.test(d.type)) $("status").textContent = d.error || "已完成。";
    else return;
    if ($) render();
  });
  document.addEventListener("DOMContentLoaded", function () {
    $ = chat.section("客户辅助", "<select name='chat'></select> <button name='refresh'>刷新</button> <button name='close'>关闭辅助</button>" +
      "<div name='nav'><button name='open'>打开这位客户</button> <button name='search'>搜索客户</button></div><pre name='info' style='white-space:pre-wrap'></pre>" +
      "<div>行业 <select name='industry'></select> 跟进 <select name='phase'></select> 阶段 <select name='stage'></select> <button name='settings'>保存设置</button></div>" +
      "<div><select name='kind'><option value='overview'>客户概览</option><option value='customer'>客户资料</option><option value='country'>国家资料</option></select> <select name='field'></select></div>" +
      "<input name='value' placeholder='内容'> <input name='source' placeholder='确认依据'><div name='country-part'><input name='country' placeholder='国家'> <input name='scope' placeholder='适用范围'> " +
      "<input name='as_of' placeholder='资料日期 yyyy-MM-dd'> <input name='review_by' placeholder='复核日期 yyyy-MM-dd'></div><label><input type='checkbox' name='auto'> 恢复自动</label> <button name='save'>保存资料</button>" +
      "<div>品类 <select name='category'></select> <button name='assign'>关联品类</button> <button name='knowledge'>打开百问百答</button></div>" +
      "<input name='instruction' placeholder='回复要求'> <button name='reply-ask'>生成回复</button> <button name='cancel'>停止</button><pre name='reply' style='white-space:pre-wrap'></pre>" +
      "<button name='copy'>复制回复</button><div name='status' style='color:#6b6f76'></div>");
    options($("industry"), rules.industry);
    options($("phase"), rules.phase);
    options($("stage"), rules.stage);
    $("kind").onchange = fields;
    fields();
    $("chat").onchange = function () { selected = $("chat").value; chat.post({ type: "assist-select", live: !selected, id: selected }); render(); };
    $("refresh").onclick = function () { chat.post({ type: "assist-refresh" }); };
    $("close").onclick = function () { chat.post({ type: "assist-close" }); };
    $("open").onclick = function () { pending = ask("nav-", { type: "assist-open", id: selected }); };
    $("search").onclick = function () { pending = ask("nav-", { type: "assist-search", id: selected, text: current().label || "" }); };
    $("settings").onclick = function () { chat.post({ type: "assist-settings", id: current().id, industry: $("industry").value, phase: $("phase").value, stage: $("stage").value }); };
    $("save").onclick = save;
    $("assign").onclick = function () { ask("k", { type: "knowledge-assign", id: current().id, category: $("category").value }); };
    $("knowledge").onclick = function () { chat.post({ type: "knowledge-open" }); };
    $("reply-ask").onclick = function () { ask("k", { type: "knowledge-reply", id: current().id, category: $("category").value, instruction: $("instruction").value }); };
    $("cancel").onclick = function () { chat.post({ type: "knowledge-cancel" }); };
    $("copy").onclick = function () { if (reply) ask("copy-", { type: "assist-copy", id: current().id, text: reply }); };
    render();
  });
})();
