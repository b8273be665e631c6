/*
 * Runs a script in the open page through the DevTools Runtime.evaluate method that hands the
 * payload's text and token to the page's compose hook, and returns the hook's result, or an error
 * object, as a JSON string.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

namespace NorneLor {
internal static class KnowledgeInputScript {
    internal static async Task<string> Fill(CoreWebView2 view, string payload) {
        var json = new JavaScriptSerializer(); json.MaxJsonLength = 100000;
        // The payload is spliced into the expression as JavaScript source, so it must evaluate to
        // an object with text and token fields.
        var raw = await view.CallDevToolsProtocolMethodAsync("Runtime.evaluate", json.Serialize(new {
            expression = "(async()=>{const v=" + payload + ";return await window.__BLY_COMPOSE__?.fillKnowledge(v.text,v.token)||{error:'请先打开客户聊天。'};})()",
            awaitPromise = true,
            returnByValue = true
        }));
        var result = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
        var body = result != null && result.TryGetValue("result", out var value) ? value as System.Collections.Generic.Dictionary<string, object> : null;
        // A page exception, or a missing result or value, collapses into one fixed error object.
        if (result == null || result.ContainsKey("exceptionDetails") || body == null || !body.TryGetValue("value", out value)) return json.Serialize(new { error = "填入结果未确认，请检查消息输入框后重试。" });
        return json.Serialize(value);
    }
}
}
