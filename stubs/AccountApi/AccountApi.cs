/*
 * STAND-IN for the remote account API that the app reaches at PublicSession.ApiRoot (set
 * RALVELOR_ACCOUNT_API=http://127.0.0.1:<port>). A small HTTP server on 127.0.0.1 keeping its
 * state in memory: SMS sign-in (the code is printed to this console instead of a phone), access
 * and refresh tokens that expire and rotate, the account, sync documents, knowledge attachments
 * in chunks, the PI document, and text translation. It has no translation model: a translated
 * text is the source text marked with its target language. Each new account gets a small free
 * trial of texts (ACCOUNT_API_TRIAL, default 20); nothing paid is granted.
 * Usage: AccountApiStub.exe [port]   (default 8790)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace AccountApiStub
{
    public sealed class AccountApi : IDisposable
    {
        sealed class Challenge { public string Id, Phone, Code; public DateTime Expires, Resend; public int Tries; }
        sealed class Token { public string User; public DateTime Expires; }
        sealed class Asset { public string Id, Entry, Request, Name, Mime, Sha256; public int Size; public bool Committed; public Dictionary<int, byte[]> Chunks = new Dictionary<int, byte[]>(); public int ChunkCount { get { return (Size + 196607) / 196608; } } }
        const int ChunkSize = 196608;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
        readonly object gate = new object();
        readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
        readonly Dictionary<string, Token> access = new Dictionary<string, Token>(), refresh = new Dictionary<string, Token>();
        readonly Dictionary<string, object> sync = new Dictionary<string, object>(), pi = new Dictionary<string, object>();
        readonly Dictionary<string, int> syncRevision = new Dictionary<string, int>(), trial = new Dictionary<string, int>();
        readonly Dictionary<string, Asset> assets = new Dictionary<string, Asset>();
        readonly Dictionary<string, object> translated = new Dictionary<string, object>();
        public int TokenSeconds = 3600, TrialTexts = int.Parse(Environment.GetEnvironmentVariable("ACCOUNT_API_TRIAL") ?? "20");
        public TextWriter Log = Console.Out;

        public static void Main(string[] args)
        {
            using (var api = new AccountApi())
            {
                api.Start(args.Length > 0 ? int.Parse(args[0]) : 8790);
                Console.WriteLine("account API stand-in on http://127.0.0.1:" + api.Port);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
        public int Port { get; private set; }
        public void Start(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Next, null);
        }
        void Next(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Next, null); } catch { return; }
            int status = 200; object reply; string retry = null;
            try
            {
                string body; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var input = body.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                var bearer = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                lock (gate) reply = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, input, bearer, ref status, ref retry);
            }
            catch (Exception ex) { status = 400; reply = new { error = "bad_request", detail = ex.Message }; }
            Log.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            if (retry != null) context.Response.AddHeader("Retry-After", retry);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        static string S(Dictionary<string, object> v, string key) { object o; return v != null && v.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : ""; }
        static string NewId() { return Guid.NewGuid().ToString("N"); }
        object Fail(ref int status, int code, string error) { status = code; return new { error }; }
        object Tokens(string user)
        {
            var a = NewId() + NewId(); var r = NewId() + NewId();
            access[a] = new Token { User = user, Expires = DateTime.UtcNow.AddSeconds(TokenSeconds) };
            refresh[r] = new Token { User = user, Expires = DateTime.UtcNow.AddDays(30) };
            return new { access_token = a, refresh_token = r, expires_in = TokenSeconds };
        }
        object Route(string method, string path, Dictionary<string, object> v, string bearer, ref int status, ref string retry)
        {
            if (path == "/v1/auth/sms/request")
            {
                var phone = S(v, "phone");
                if (S(v, "consent_version").Length == 0 || !(v.ContainsKey("processing_consent") && v["processing_consent"] is bool && (bool)v["processing_consent"])) return Fail(ref status, 400, "consent_required");
                if (!System.Text.RegularExpressions.Regex.IsMatch(phone, "^1[3-9][0-9]{9}$")) return Fail(ref status, 400, "invalid_phone");
                var last = challenges.Values.Where(c => c.Phone == phone).OrderBy(c => c.Resend).LastOrDefault();
                if (last != null && last.Resend > DateTime.UtcNow) { retry = ((int)Math.Ceiling((last.Resend - DateTime.UtcNow).TotalSeconds)).ToString(); return Fail(ref status, 429, "rate_limited"); }
                var code = new Random().Next(0, 1000000).ToString("D6");
                var challenge = new Challenge { Id = NewId(), Phone = phone, Code = code, Expires = DateTime.UtcNow.AddMinutes(5), Resend = DateTime.UtcNow.AddSeconds(60) };
                challenges[challenge.Id] = challenge;
                Log.WriteLine("SMS code for " + phone + ": " + code);
                return new { challenge_id = challenge.Id, expires_in = 300, resend_in = 60 };
            }
            if (path == "/v1/auth/sms/verify")
            {
                Challenge c;
                if (!challenges.TryGetValue(S(v, "challenge_id"), out c) || c.Phone != S(v, "phone") || c.Expires <= DateTime.UtcNow || c.Tries >= 5) return Fail(ref status, 400, "challenge_invalid");
                if (S(v, "code") != c.Code) { c.Tries++; return Fail(ref status, 400, "invalid_code"); }
                challenges.Remove(c.Id);
                var user = "u" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(c.Phone))).Substring(0, 20);
                if (!trial.ContainsKey(user)) trial[user] = TrialTexts;
                return Tokens(user);
            }
            if (path == "/v1/auth/refresh")
            {
                Token t;
                if (!refresh.TryGetValue(S(v, "refresh_token"), out t) || t.Expires <= DateTime.UtcNow) return Fail(ref status, 401, "invalid_token");
                refresh.Remove(S(v, "refresh_token"));
                return Tokens(t.User);
            }
            Token me;
            if (!access.TryGetValue(bearer, out me) || me.Expires <= DateTime.UtcNow) return Fail(ref status, 401, "unauthorized");
            var id = me.User;
            switch (path)
            {
                case "/v1/auth/logout":
                    access.Remove(bearer);
                    foreach (var key in refresh.Where(p => p.Value.User == id).Select(p => p.Key).ToArray()) refresh.Remove(key);
                    return new { ok = true };
                case "/v1/account/me": return new { user_id = id, plan = "trial" };
                case "/v1/account/entitlements": return new { user_id = id, plan = "trial", paid = false, text_remaining = trial[id] };
                case "/v1/sync/push":
                    {
                        int revision; syncRevision.TryGetValue(id, out revision);
                        if (S(v, "base_revision") != revision.ToString()) { status = 409; return new { error = "sync_conflict", revision }; }
                        sync[id] = v.ContainsKey("document") ? v["document"] : null; syncRevision[id] = ++revision;
                        return new { revision };
                    }
                case "/v1/sync/pull":
                    {
                        int revision; syncRevision.TryGetValue(id, out revision); object document; sync.TryGetValue(id, out document);
                        return new { revision, document };
                    }
                case "/v1/workspace/assets": return Assets(id, v, ref status);
                case "/v1/workspace/pi": return Pi(id, v, ref status);
                case "/v1/text/translate": return Translate(id, v, ref status);
            }
            return Fail(ref status, 404, "not_found");
        }
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        static object Meta(Asset a) { return new { id = a.Id, name = a.Name, mime = a.Mime, size = a.Size, sha256 = a.Sha256, chunks = a.ChunkCount }; }
        object Assets(string user, Dictionary<string, object> v, ref int status)
        {
            var entry = user + ":" + S(v, "entry"); var action = S(v, "action");
            if (action == "list") return new { assets = assets.Values.Where(a => a.Entry == entry && a.Committed).Select(Meta).ToArray() };
            if (action == "begin")
            {
                var a = assets.Values.FirstOrDefault(x => x.Entry == entry && x.Request == S(v, "request_id"));
                if (a == null) { a = new Asset { Id = NewId(), Entry = entry, Request = S(v, "request_id"), Name = S(v, "name"), Mime = S(v, "mime"), Size = int.Parse(S(v, "size")) }; assets[a.Id] = a; }
                return new { asset = Meta(a) };
            }
            Asset asset;
            if (!assets.TryGetValue(S(v, "asset"), out asset) || asset.Entry != entry) return Fail(ref status, 404, "asset_not_found");
            int index; int.TryParse(S(v, "index"), out index);
            switch (action)
            {
                case "chunk":
                    if (asset.Committed || index < 0 || index >= asset.ChunkCount) return Fail(ref status, 400, "asset_chunk_invalid");
                    asset.Chunks[index] = Convert.FromBase64String(S(v, "data"));
                    return new { asset = new { id = asset.Id, index } };
                case "commit":
                    if (Enumerable.Range(0, asset.ChunkCount).Any(i => !asset.Chunks.ContainsKey(i))) return Fail(ref status, 409, "asset_incomplete");
                    var bytes = Enumerable.Range(0, asset.ChunkCount).SelectMany(i => asset.Chunks[i]).ToArray();
                    var hash = Hex(SHA256.Create().ComputeHash(bytes));
                    if (bytes.Length != asset.Size || hash != S(v, "sha256")) { asset.Chunks.Clear(); return Fail(ref status, 409, "asset_incomplete"); }
                    asset.Sha256 = hash; asset.Committed = true;
                    return new { asset = Meta(asset) };
                case "meta": if (!asset.Committed) return Fail(ref status, 404, "asset_not_found"); return new { asset = Meta(asset) };
                case "read":
                    if (!asset.Committed || !asset.Chunks.ContainsKey(index)) return Fail(ref status, 404, "asset_not_found");
                    return new { asset = new { id = asset.Id, index, data = Convert.ToBase64String(asset.Chunks[index]) } };
            }
            return Fail(ref status, 400, "action_invalid");
        }
        /// <summary>
        /// One PI document per account, uploaded in chunks: begin, chunk (in order), commit; head
        /// tells its revision, read returns it.
        /// </summary>
        object Pi(string user, Dictionary<string, object> v, ref int status)
        {
            object stored; pi.TryGetValue(user, out stored); var doc = stored as Dictionary<string, object>;
            var revision = doc == null ? 0 : (int)doc["revision"];
            switch (S(v, "action"))
            {
                case "head": return new { accountId = user, revision };
                case "read": return new { accountId = user, revision, data = doc == null ? null : doc["data"] };
                case "begin":
                    if (S(v, "base_revision") != revision.ToString()) { status = 409; return new { error = "pi_conflict", accountId = user, revision }; }
                    pi[user + ":upload"] = new StringBuilder(); return new { accountId = user, upload = true };
                case "chunk":
                    if (!pi.TryGetValue(user + ":upload", out stored)) return Fail(ref status, 404, "pi_upload_missing");
                    ((StringBuilder)stored).Append(S(v, "data")); return new { accountId = user, index = S(v, "index") };
                case "commit":
                    if (!pi.TryGetValue(user + ":upload", out stored)) return Fail(ref status, 404, "pi_upload_missing");
                    pi.Remove(user + ":upload"); pi[user] = new Dictionary<string, object> { { "revision", revision + 1 }, { "data", stored.ToString() } };
                    return new { accountId = user, revision = revision + 1 };
                case "cancel": pi.Remove(user + ":upload"); return new { accountId = user, cancelled = true };
            }
            return Fail(ref status, 400, "pi_request_invalid");
        }
        object Translate(string user, Dictionary<string, object> v, ref int status)
        {
            var request = user + ":" + S(v, "request_id"); object done;
            if (S(v, "request_id").Length == 0) return Fail(ref status, 400, "bad_request");
            if (translated.TryGetValue(request, out done)) return new { result = done };
            if (trial[user] <= 0) return Fail(ref status, 402, "trial_exhausted");
            object result;
            // No text is actually translated. Each inline item comes back with "[zh] " in front of
            // its text when its role is "in" and "[en] " otherwise, and compose puts the bracketed
            // target language (en when none is given) in front of the text. A new request_id costs
            // one trial text, while a repeated request_id returns the stored result at no cost.
            if (S(v, "kind") == "inline")
                result = new { items = ((System.Collections.IEnumerable)v["items"]).Cast<Dictionary<string, object>>().Select(i => new { id = S(i, "id"), text = (S(i, "role") == "in" ? "[zh] " : "[en] ") + S(i, "text") }).ToArray() };
            else if (S(v, "kind") == "compose")
            {
                var target = S(v, "target").Length > 0 ? S(v, "target") : "en";
                result = new Dictionary<string, object> { { "needs_language", false }, { "target_language", target }, { "confidence", "low" }, { "translation", "[" + target + "] " + S(v, "text") } };
            }
            else return Fail(ref status, 400, "bad_request");
            trial[user]--; translated[request] = result;
            return new { result };
        }
        public void Dispose() { try { listener.Close(); } catch { } }
    }
}
