/*
 * Sends item batches to the "/translate" route through the shared Program.Public session and
 * returns the reply's "items" value. Program.Public must be set before any call, or Request
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorneLor
{
    internal sealed class TranslationClient
    {
        private readonly string sessionFile;
        private readonly HttpClient http;
        private readonly HttpClient voiceHttp;
        public TranslationClient(string path)
        {
            // Neither client follows redirects or uses a proxy; voice calls get 100 seconds
            // instead of 30.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
            voiceHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(100) };
            sessionFile = path;
        }
        public async Task<Dictionary<string, object>> Request(string route, object body, CancellationToken token)
        {
            return await Program.Public.Request(route, body, token);
        }
        public async Task<object> Translate(object items, bool demo, CancellationToken token)
        {
            var data = await Request("/translate", new { items = items, demo = demo }, token);
            // A reply without an "items" key throws KeyNotFoundException.
            return data["items"];
        }
    }
}
