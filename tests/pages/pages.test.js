// The chat page scripts as ChatWindow injects them (standard mode, before the page's own), and the
// knowledge page, under jsdom with a chrome.webview that records posts and plays the host.
const { test } = require("node:test");
const assert = require("node:assert");
const fs = require("fs"), path = require("path"), { JSDOM } = require("jsdom");
const assets = path.join(__dirname, "..", "..", "NorneLor", "assets");
const injected = ["inline.js", "compose.js", "pi-rules.js", "pi-capture.js", "assist-rules.js", "customer-overview-model.js", "customer-context.js"];
const settle = () => new Promise(r => setTimeout(r, 50));

function load(page, scripts, runScripts) {
  const posts = [], listeners = [];
  const html = fs.readFileSync(path.join(assets, page), "utf8").replace('<script src="console.js"></script>', () => "<script>" + fs.readFileSync(path.join(assets, "console.js"), "utf8") + "</script>");
  const dom = new JSDOM(html, { url: "https://desktop-test.local/" + page, runScripts, beforeParse(window) {
    Object.defineProperty(window.crypto, "subtle", { value: require("crypto").webcrypto.subtle });
    window.TextEncoder = TextEncoder;
    window.chrome = { webview: { postMessage: v => posts.push(JSON.parse(JSON.stringify(v))), addEventListener: (t, f) => listeners.push(f) } };
    for (const s of scripts) window.eval(fs.readFileSync(path.join(assets, s), "utf8"));
  } });
  return { window: dom.window, posts, host: data => listeners.forEach(f => f({ data })) };
}

test("demo page: ready, scope, a translate batch from its rows, results beside them, compose translated and filled", async () => {
  const { window, posts, host } = load("demo.html", injected, "outside-only");
  await settle();
  assert.deepStrictEqual(posts.slice(0, 2), [{ type: "ready" }, { type: "scope", generation: 1 }]);
  host({ type: "state", enabled: true, active: true, originalsOnly: false, demo: true, composeLive: true, piEnabled: true, composeWaitMs: 40000 });
  const batch = posts.find(p => p.type === "translate");
  assert.strictEqual(batch.generation, 1);
  assert.deepStrictEqual(batch.items.map(i => i.role + ":" + i.text), [...window.document.querySelectorAll(".message-in, .message-out")].map(r => (r.className === "message-in" ? "in:" : "out:") + r.textContent));
  host({ type: "result", id: batch.id, items: batch.items.map(i => ({ id: i.id, text: "译" + i.id })) });
  assert.deepStrictEqual([...window.document.querySelectorAll(".message-in, .message-out")].map(r => r.nextElementSibling.textContent), batch.items.map(i => "译" + i.id));

  window.document.querySelector("#bly-panel [name=text]").value = "我会核对运费，明天回复你。";
  window.document.querySelector("#bly-panel [name=send]").click();
  const request = posts.find(p => p.type === "compose-request");
  assert.deepStrictEqual(request, { type: "compose-request", generation: posts.find(p => p.type === "compose-scope").generation, id: request.id, data: { text: "我会核对运费，明天回复你。", target: "en" } });
  host({ type: "compose-result", id: request.id, result: { needs_language: false, target_language: "en", confidence: "high", translation: "I will check." } });
  const fill = posts.find(p => p.type === "compose-fill");
  assert.strictEqual(window.eval(`window.__BLY_COMPOSE__.commitFill(${JSON.stringify(fill.id)}, ${JSON.stringify(fill.text)})`), true);
  assert.strictEqual(window.document.querySelector("footer [contenteditable]").textContent, "I will check.");
  assert.strictEqual(window.eval(`window.__BLY_COMPOSE__.commitFill(${JSON.stringify(fill.id)}, "again")`), false);
  window.close();
});

test("knowledge page lets the account exit only while no edit waits for its save", async () => {
  const { window, posts, host } = load("knowledge-v2.html", [], "dangerously");
  const canExit = () => window.eval("Boolean(globalThis.__BLY_CAN_ACCOUNT_EXIT__?.())");
  const document = window.document;
  assert.deepStrictEqual(posts, [{ type: "knowledge-ready" }]);
  assert.strictEqual(canExit(), true);
  document.getElementById("pick").value = "1";
  document.getElementById("pick").onchange();
  document.getElementById("msg").dispatchEvent(new window.Event("input"));
  document.getElementById("send").click();
  assert.strictEqual(posts[1].type, "knowledge-save");
  host({ type: "knowledge-result", request: posts[1].request, error: "知识库已有更新，请重新打开后合并；你的编辑仍留在页面。" });
  assert.strictEqual(canExit(), false);
  host({ type: "knowledge-result", request: posts[1].request, revision: 1 });
  assert.strictEqual(canExit(), true);
  window.close();
});
