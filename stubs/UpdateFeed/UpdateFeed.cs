/*
 * STAND-IN for the update feed at https://updates.example (point the app at it with
 * RALVELOR_UPDATES_URL=http://127.0.0.1:<port>). It serves /updates/v1/catalog.json, a catalog
 * envelope signed RS256 with feed-key.xml (whose public half is in NorneLor/RalveLorUpdates.Trust.json),
 * offering one release of the given installer file, and /updates/artifacts/<file name>.
 * Usage: UpdateFeedStub.exe <installer.exe> [port=8791] [version=0.1.16] [build=16] [tamper=none|catalog|artifact]
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace UpdateFeedStub
{
    /// <summary>
    /// Main rereads the installer on every request and answers the catalog path with an envelope
    /// that Catalog signs afresh, its sequence and expiry taken from the current time, the artifact
    /// path with the file's bytes, and any other path with 404.
    /// </summary>
    public static class UpdateFeed
    {
        /// <summary>The signed envelope for one release of the artifact bytes.</summary>
        public static byte[] Catalog(string keyXml, string name, byte[] artifact, string version, long build, string tamper)
        {
            var json = new JavaScriptSerializer();
            var now = DateTimeOffset.UtcNow;
            var payload = Encoding.UTF8.GetBytes(json.Serialize(new
            {
                schema = 1, product = "ralvelorbianyi", audience = "public-account", sequence = now.ToUnixTimeSeconds(),
                issued_at = now.ToString("o"), expires_at = now.AddDays(7).ToString("o"),
                releases = new[] { new {
                    platform = "windows", channel = "stable", distribution = "windows-installer", build, status = "published", version,
                    identity = new { product = "public-account-windows" }, requires = new { updater_protocol = 1 },
                    artifact = new { url = "https://updates.example/updates/artifacts/" + name, size = artifact.Length,
                        sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(artifact)).Replace("-", "").ToLowerInvariant() },
                    notes = new[] { "版本 " + version } } }
            }));
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(keyXml); signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")); }
            // Changes one byte of the payload after signing, so the signature sent no longer
            // matches it.
            if (tamper == "catalog") payload[payload.Length - 2] ^= 1;
            return Encoding.UTF8.GetBytes(json.Serialize(new { schema = 1, algorithm = "RS256", key_id = "local-feed-1", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        }

        public static void Main(string[] args)
        {
            var file = Path.GetFullPath(args[0]); var name = Path.GetFileName(file);
            var port = args.Length > 1 ? args[1] : "8791"; var version = args.Length > 2 ? args[2] : "0.1.16";
            var build = args.Length > 3 ? long.Parse(args[3]) : 16; var tamper = args.Length > 4 ? args[4] : "none";
            var key = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "feed-key.xml"));
            var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            Console.WriteLine("update feed stand-in on http://127.0.0.1:" + port + " offering " + name + " " + version + " (build " + build + ")");
            while (true)
            {
                var context = listener.GetContext(); var path = context.Request.Url.AbsolutePath;
                var artifact = File.ReadAllBytes(file);
                byte[] body = path == "/updates/v1/catalog.json" ? Catalog(key, name, artifact, version, build, tamper)
                    : path == "/updates/artifacts/" + name ? (tamper == "artifact" ? artifact.Reverse().ToArray() : artifact) : null;
                Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + (body == null ? 404 : 200));
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
