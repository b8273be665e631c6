// Plain page for a desktop window: shows every message its C# host posts, and sends the host
// message chosen from EXAMPLES (editable JSON) through chrome.webview.postMessage.
(function () {
  var log = document.getElementById("log"), box = document.getElementById("msg"), pick = document.getElementById("pick");
  function show(text) { var row = document.createElement("pre"); row.textContent = text; log.insertBefore(row, log.firstChild); }
  function send(value) { window.chrome.webview.postMessage(value); show("→ " + JSON.stringify(value)); }
  window.chrome.webview.addEventListener("message", function (e) { show("← " + JSON.stringify(e.data)); });
  (window.EXAMPLES || []).forEach(function (x, i) { var o = document.createElement("option"); o.value = i; o.textContent = x.type === "account-workspace" ? x.op : x.type; pick.appendChild(o); });
  pick.onchange = function () { box.value = JSON.stringify(window.EXAMPLES[pick.value], null, 1); };
  pick.onchange();
  document.getElementById("send").onclick = function () { send(JSON.parse(box.value)); };
  if (window.READY) send(window.READY);
})();
