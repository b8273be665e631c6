extern alias applier;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using NorneLor;
using RalveLorUpdates;

namespace Tests
{
    /// <summary>Points the app at the account API stand-in, started here, before any session exists.</summary>
    [SetUpFixture]
    public sealed class Servers
    {
        internal static AccountApiStub.AccountApi Api;
        internal static readonly StringWriter Console = new StringWriter();
        [OneTimeSetUp] public void Start()
        {
            // The address must name the same port that Start is given below.
            Environment.SetEnvironmentVariable("RALVELOR_ACCOUNT_API", "http://127.0.0.1:8795");
            // Two trial texts: the Translation test spends them on one plain translation and one
            // compose request, so its third request is refused.
            Api = new AccountApiStub.AccountApi { Log = TextWriter.Synchronized(Console), TrialTexts = 2 };
            Api.Start(8795);
        }
        [OneTimeTearDown] public void Stop() { Api.Dispose(); }
        /// <summary>
        /// Each call gives a new empty folder named by a fresh GUID, so tests don't share stored
        /// files.
        /// </summary>
        internal static string Temp() { var d = Path.Combine(Path.GetTempPath(), "ralvelor-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Takes the last log line that begins with this phone's SMS line and returns the part
        /// after its first colon. If one number got several codes, the newest wins, and Last throws
        /// if none was logged.
        /// </summary>
        internal static string CodeFor(string phone) { return Console.ToString().Split('\n').Last(l => l.StartsWith("SMS code for " + phone)).Split(':')[1].Trim(); }
        /// <summary>
        /// Sends a code with consent given, reads it back from the log, and verifies it against the
        /// challenge in the reply. The caller receives a signed-in session and must dispose it.
        /// </summary>
        internal static PublicSession SignIn(string root, string phone)
        {
            var session = new PublicSession(root);
            var reply = session.SendCode(phone, true, CancellationToken.None).Result;
            session.Verify(phone, CodeFor(phone), PublicSmsReceipt.FromReply(phone, reply).Challenge, CancellationToken.None).Wait();
            return session;
        }
    }

    [TestFixture]
    public sealed class SignIn
    {
        /// <summary>
        /// One root folder serves three sessions: the first signs in, the second restores from what
        /// the first stored and then logs out, and the third finds nothing to restore.
        /// </summary>
        [Test] public void WrongCodeIsRefusedRightCodeSignsInRestartRestoresLogoutEnds()
        {
            var root = Servers.Temp(); var phone = "13800138001";
            using (var session = new PublicSession(root))
            {
                var receipt = PublicSmsReceipt.FromReply(phone, session.SendCode(phone, true, CancellationToken.None).Result);
                // Picks a code that surely differs from the real one: 000000, or 111111 when the
                // real code happens to be 000000.
                var wrong = Assert.Throws<AggregateException>(() => session.Verify(phone, "000000" == Servers.CodeFor(phone) ? "111111" : "000000", receipt.Challenge, CancellationToken.None).Wait());
                Assert.AreEqual("验证码不正确，请核对短信后重试。", wrong.InnerException.Message);
                session.Verify(phone, Servers.CodeFor(phone), receipt.Challenge, CancellationToken.None).Wait();
                Assert.IsTrue(session.IsAuthenticated);
            }
            using (var restarted = new PublicSession(root))
            {
                Assert.IsTrue(restarted.TryRestore(CancellationToken.None).Result);
                restarted.Logout().Wait();
                Assert.AreEqual(SessionRestoreState.None, restarted.RestoreState);
            }
            using (var after = new PublicSession(root)) Assert.IsFalse(after.TryRestore(CancellationToken.None).Result);
        }

        /// <summary>
        /// The first two calls are refused, one for missing consent and one for a number not
        /// starting with 1. The third sends a code, and the immediate fourth to the same number
        /// throws SmsRequestLimited.
        /// </summary>
        [Test] public void SendCodeRulesAndResendLimit()
        {
            using (var session = new PublicSession(Servers.Temp()))
            {
                Assert.AreEqual("请先阅读并同意用户协议与隐私说明。", Assert.Throws<AggregateException>(() => session.SendCode("13800138002", false, CancellationToken.None).Wait()).InnerException.Message);
                Assert.AreEqual("请输入11位中国大陆手机号。", Assert.Throws<AggregateException>(() => session.SendCode("23800138002", true, CancellationToken.None).Wait()).InnerException.Message);
                session.SendCode("13800138002", true, CancellationToken.None).Wait();
                Assert.IsInstanceOf<SmsRequestLimited>(Assert.Throws<AggregateException>(() => session.SendCode("13800138002", true, CancellationToken.None).Wait()).InnerException);
            }
        }

        [Test] public void SmsReceiptSurvivesRestartAndRejectsIncompleteReply()
        {
            var path = PublicSmsReceipt.PathFor(Servers.Temp());
            PublicSmsReceipt.FromReply("13800138003", new Dictionary<string, object> { { "challenge_id", "c1" }, { "expires_in", 300 }, { "resend_in", 60 } }).Save(path);
            var loaded = PublicSmsReceipt.Load(path);
            Assert.AreEqual("c1", loaded.Challenge); Assert.AreEqual("13800138003", loaded.Phone);
            // An expires_in of 0 makes the reply count as incomplete, so building a receipt from
            // it throws.
            Assert.Throws<InvalidOperationException>(() => PublicSmsReceipt.FromReply("13800138003", new Dictionary<string, object> { { "challenge_id", "c1" }, { "expires_in", 0 }, { "resend_in", 60 } }));
        }
    }

    [TestFixture]
    public sealed class Translation
    {
        [Test] public void TranslatesThroughAccountUntilTrialIsUsed()
        {
            using (var session = Servers.SignIn(Servers.Temp(), "13800138004"))
            {
                Program.Public = session;
                var client = new TranslationClient("unused");
                var items = client.Translate(new[] { new { id = "m1", role = "in", text = "Do you ship?" } }, false, CancellationToken.None).Result;
                Assert.AreEqual("[{\"id\":\"m1\",\"text\":\"[zh] Do you ship?\"}]", Program.Json.Serialize(items));
                var demo = client.Translate(new[] { new { id = "m2", role = "in", text = "Do you have this model in stock?" } }, true, CancellationToken.None).Result;
                Assert.AreEqual("[{\"id\":\"m2\",\"text\":\"这个型号有现货吗？\"}]", Program.Json.Serialize(demo));
                // This compose request spends the second trial text, since the demo translation
                // above is not counted; the next plain translation, m3, is therefore refused.
                client.Request("/compose/translate", new { demo = false, text = "明天回复你。", target = "en" }, CancellationToken.None).Wait();
                var spent = Assert.Throws<AggregateException>(() => client.Translate(new[] { new { id = "m3", role = "in", text = "Third" } }, false, CancellationToken.None).Wait());
                Assert.AreEqual("账号文字次数或试用时间已用完，请查看账号权益。", spent.InnerException.Message);
                Assert.AreEqual("公网账号版语音尚未开放；文字聊天和资料仍可使用。", Assert.Throws<AggregateException>(() => client.Request("/voice/translate", new { }, CancellationToken.None).Wait()).InnerException.Message);
            }
        }

        [Test] public void AccountRequestChecksRoutesAndSyncRoundTrip()
        {
            using (var session = Servers.SignIn(Servers.Temp(), "13800138005"))
            {
                // Routes outside the ones the session forwards, such as admin and account/me, are
                // refused.
                Assert.Throws<AggregateException>(() => session.AccountRequest("/v1/admin", new { }, CancellationToken.None).Wait());
                Assert.Throws<AggregateException>(() => session.AccountRequest("/v1/account/me", new { }, CancellationToken.None).Wait());
                // Both pushes claim base revision 0. The first is accepted with 200, the second
                // conflicts with 409 because the revision has moved on, and the pull still shows
                // note a.
                Assert.AreEqual(200, session.AccountRequest("/v1/sync/push", new { base_revision = 0, document = new { note = "a" } }, CancellationToken.None).Result["status"]);
                Assert.AreEqual(409, session.AccountRequest("/v1/sync/push", new { base_revision = 0, document = new { note = "b" } }, CancellationToken.None).Result["status"]);
                StringAssert.Contains("\"note\":\"a\"", (string)session.AccountRequest("/v1/sync/pull", new { }, CancellationToken.None).Result["text"]);
            }
        }
    }

    [TestFixture]
    public sealed class Chat
    {
        internal static void Pump(Func<bool> done) { var until = DateTime.UtcNow.AddSeconds(20); while (!done() && DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); } }

        /// <summary>The chat window as the program opens it, its page's messages played through the WebView2 stand-in.</summary>
        [Test] public void CapturesPiFromTheChatTranslatesDemoBatchesOfOneToFourAndComposes()
        {
            var log = Path.Combine(Servers.Temp(), "web.log");
            Func<string> posts = () => File.Exists(log) ? File.ReadAllText(log) : "";
            Environment.SetEnvironmentVariable("WEBVIEW2_STUB_LOG", log);
            using (var session = Servers.SignIn(Servers.Temp(), "13800138006"))
            {
                Program.Public = session;
                var chat = new ChatWindow(false, false, true);
                chat.Show();
                Pump(() => posts().Contains("navigate https://web.whatsapp.com/"));
                var page = ((Microsoft.Web.WebView2.WinForms.WebView2)typeof(ChatWindow).GetField("view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(chat)).CoreWebView2;
                page.Deliver("{\"type\":\"pi-capture\",\"id\":\"p1\",\"chat\":{\"id\":\"254700000001@c.us\",\"label\":\"Amina\"},\"messages\":[{\"id\":\"false_254700000001@c.us_A1\",\"role\":\"in\",\"text\":\"I need 6 by 6 feet.\"}]}");
                Pump(() => posts().Contains("pi-capture-result"));
                StringAssert.Contains("{\"type\":\"pi-capture-result\",\"id\":\"p1\"}", posts());

                // Calls the window's private Navigate by reflection before the page messages below
                // are played.
                typeof(ChatWindow).GetMethod("Navigate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(chat, new object[] { true, false });
                // Played in order: ready, a scope for generation 1, a five-item batch, a one-item
                // batch, then a compose scope and request. Only the one-item batch is expected to
                // get a result, since batches take one to four items.
                foreach (var message in new[] { "{\"type\":\"ready\"}", "{\"type\":\"scope\",\"generation\":1}",
                    "{\"type\":\"translate\",\"id\":\"b5\",\"generation\":1,\"items\":[" + string.Join(",", Enumerable.Range(1, 5).Select(i => "{\"id\":\"m" + i + "\",\"role\":\"in\",\"text\":\"Do you have this model in stock?\"}")) + "]}",
                    "{\"type\":\"translate\",\"id\":\"b1\",\"generation\":1,\"items\":[{\"id\":\"m1\",\"role\":\"in\",\"text\":\"Do you have this model in stock?\"}]}",
                    "{\"type\":\"compose-scope\",\"generation\":1}",
                    "{\"type\":\"compose-request\",\"generation\":1,\"id\":\"c1\",\"data\":{\"text\":\"我会核对运费，明天回复你。\",\"target\":\"en\"}}" })
                    page.Deliver(message);
                Pump(() => posts().Contains("compose-result"));
                StringAssert.Contains("{\"type\":\"result\",\"id\":\"b1\",\"items\":[{\"id\":\"m1\",\"text\":\"这个型号有现货吗？\"}]}", posts());
                StringAssert.DoesNotContain("\"b5\"", posts());
                StringAssert.Contains("\"translation\":\"I will check the shipping cost and reply to you tomorrow.\"", posts());
                // Quit closes the window asynchronously, so the loop is pumped until it is
                // disposed.
                chat.Quit();
                Pump(() => chat.IsDisposed);
                Assert.IsTrue(chat.IsDisposed);
            }
            // Clears the log path so later views log to standard output again.
            Environment.SetEnvironmentVariable("WEBVIEW2_STUB_LOG", null);
        }
    }

    [TestFixture]
    public sealed class Updates
    {
        static readonly string Key = File.ReadAllText(Path.Combine(TestContext.CurrentContext.TestDirectory, "feed-key.xml"));

        [Test] public void ChecksDownloadsAndVerifiesFromTheFeed()
        {
            var installer = typeof(RalveLorPublicInstaller.Package).Assembly.Location;
            var feed = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestContext.CurrentContext.TestDirectory, "UpdateFeedStub.exe") + "\" \"" + installer + "\" 8796") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Blocks until the feed prints its first line before the client is pointed at it.
                feed.StandardOutput.ReadLine();
                Environment.SetEnvironmentVariable("RALVELOR_UPDATES_URL", "http://127.0.0.1:8796");
                using (var client = new UpdateClient(UpdateSettings.Read(), Servers.Temp()))
                {
                    var release = client.Check(CancellationToken.None).Result;
                    Assert.AreEqual(16, release.Build);
                    var file = client.Download(release, (a, b) => { }, CancellationToken.None).Result;
                    // The downloaded file must match the served installer byte for byte.
                    CollectionAssert.AreEqual(File.ReadAllBytes(installer), File.ReadAllBytes(file));
                }
            }
            finally { Environment.SetEnvironmentVariable("RALVELOR_UPDATES_URL", null); feed.Kill(); }
        }

        [Test] public void PolicyRefusesTamperedOrOldCatalogs()
        {
            var policy = UpdateSettings.Read(); long sequence;
            var artifact = new byte[] { 1, 2, 3 };
            // The last Catalog argument names what to spoil: with none the catalog is accepted,
            // and with catalog the signature check fails. A last-seen sequence of long.MaxValue
            // makes any catalog a step backwards, and a 0.1.15 catalog selects no release.
            Assert.AreEqual("0.1.16", policy.Select(UpdateFeedStub.UpdateFeed.Catalog(Key, "a.exe", artifact, "0.1.16", 16, "none"), 0, DateTimeOffset.UtcNow, out sequence).Version);
            Assert.AreEqual("更新签名校验失败，未下载或安装。", Assert.Throws<UpdateProblem>(() => policy.Select(UpdateFeedStub.UpdateFeed.Catalog(Key, "a.exe", artifact, "0.1.16", 16, "catalog"), 0, DateTimeOffset.UtcNow, out sequence)).Message);
            Assert.AreEqual("更新目录版本倒退，原版本保持。", Assert.Throws<UpdateProblem>(() => policy.Select(UpdateFeedStub.UpdateFeed.Catalog(Key, "a.exe", artifact, "0.1.16", 16, "none"), long.MaxValue, DateTimeOffset.UtcNow, out sequence)).Message);
            Assert.IsNull(policy.Select(UpdateFeedStub.UpdateFeed.Catalog(Key, "a.exe", artifact, "0.1.15", 15, "none"), 0, DateTimeOffset.UtcNow, out sequence));
        }

        [Test] public void ApplierWaitsForTheRecordedProcessOnly()
        {
            var child = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false });
            var start = child.StartTime.ToUniversalTime().Ticks;
            // A start time one minute off doesn't match the recorded process, so the call throws.
            // With the exact start time, it waits up to 5000 ms for sleep 1 to end.
            Assert.Throws<applier::RalveLorUpdates.UpdateProblem>(() => applier::RalveLorUpdates.Apply.WaitForNormalExit(child.Id, start - TimeSpan.TicksPerMinute, 5000));
            applier::RalveLorUpdates.Apply.WaitForNormalExit(child.Id, start, 5000);
            Assert.IsTrue(child.HasExited);
        }
    }

    [TestFixture]
    public sealed class Installer
    {
        [Test] public void InstallsThePayloadWithItsPagesAndRefusesAnIncompleteOne()
        {
            var root = Servers.Temp();
            // Installs the real embedded payload into a temp root and returns the path of the
            // installed executable.
            var exe = RalveLorPublicInstaller.Package.Install(RalveLorPublicInstaller.Package.Payload(), root);
            Assert.AreEqual("边聊边译手机号账号版.exe", Path.GetFileName(exe));
            Assert.IsTrue(File.Exists(Path.Combine(Path.GetDirectoryName(exe), "assets", "pi-workbench.html")));
            Assert.IsTrue(RalveLorPublicInstaller.Package.HasRuntime(exe));
            var broken = new MemoryStream();
            // A zip that holds only public-build.json, with content x, is an incomplete package
            // and must be refused.
            using (var zip = new System.IO.Compression.ZipArchive(broken, System.IO.Compression.ZipArchiveMode.Create)) using (var w = new StreamWriter(zip.CreateEntry("public-build.json").Open())) w.Write("x");
            Assert.AreEqual("安装包不完整。", Assert.Throws<InvalidOperationException>(() => RalveLorPublicInstaller.Package.Install(broken.ToArray(), Servers.Temp())).Message);
        }
    }

    [TestFixture]
    public sealed class Pages
    {
        [Test] public void PiEditorPageTakesTheAccountGateAndACancelledRequestKeepsItsIdUntilItEnds()
        {
            var assets = Path.Combine(TestContext.CurrentContext.TestDirectory, "assets");
            // The bundled page is rewritten to load the public module and bind the account gate.
            var page = PublicPiEditorSource.Transform(File.ReadAllText(Path.Combine(assets, "pi-workbench.html")));
            StringAssert.Contains("/public-pi/pi-native.mjs", page);
            StringAssert.Contains("window.BLY_PUBLIC_PI_GATE.bind(", page);

            var log = Path.Combine(Servers.Temp(), "web.log");
            Func<string> posts = () => File.Exists(log) ? File.ReadAllText(log) : "";
            Environment.SetEnvironmentVariable("WEBVIEW2_STUB_LOG", log);
            using (var session = Servers.SignIn(Servers.Temp(), "13800138007"))
            {
                Program.Public = session;
                var folder = Servers.Temp();
                var pi = new PiWindow(assets, Path.Combine(folder, "pi-browser"), new PiStore(folder), () => { });
                pi.Show();
                Chat.Pump(() => posts().Contains("navigate https://pi-desktop.local/pi-workbench.html"));
                var view = ((Microsoft.Web.WebView2.WinForms.WebView2)typeof(PiWindow).GetField("web", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pi)).CoreWebView2;
                // The request carries the signed-in session's user id and epoch, as the window
                // expects from its page.
                string id = "0d6f2a10-0000-4000-8000-00000000000a", request = "{\"type\":\"pi-native-request\",\"id\":\"" + id + "\",\"op\":\"request\",\"accountId\":\"" + session.UserId + "\",\"epoch\":" + session.Epoch + ",\"payload\":{\"action\":\"head\"}}";
                // Sends the request, cancels it, and sends the same id again. The repeat is
                // refused as busy because the cancelled request keeps its id until it ends, and
                // then the first ends with pi_cancelled.
                view.Deliver(request);
                view.Deliver("{\"type\":\"pi-native-cancel\",\"id\":\"" + id + "\"}");
                view.Deliver(request);
                Chat.Pump(() => posts().Contains("pi_cancelled"));
                StringAssert.Contains("\"id\":\"" + id + "\",\"error\":\"pi_request_busy\"", posts());
                StringAssert.Contains("\"id\":\"" + id + "\",\"error\":\"pi_cancelled\"", posts());
                pi.Shutdown();
            }
            Environment.SetEnvironmentVariable("WEBVIEW2_STUB_LOG", null);
        }
    }

    [TestFixture]
    public sealed class Profiles
    {
        /// <summary>
        /// Builds a one-category knowledge document with two questions, q1 and the given id, so
        /// passing q1 makes the ids collide.
        /// </summary>
        static Dictionary<string, object> Knowledge(string second)
        {
            return Program.Json.Deserialize<Dictionary<string, object>>("{\"schema\":1,\"revision\":0,\"assignments\":{\"chat-1\":\"c1\"},\"categories\":[{\"id\":\"c1\",\"name\":\"床垫\",\"material_revision\":1,\"materials\":[{\"id\":\"m1\",\"name\":\"价目\",\"text\":\"运费按体积核算。\"}],\"questions\":[{\"id\":\"q1\",\"question\":\"运费多少？\",\"answer\":\"按体积核算。\",\"why\":\"\",\"status\":\"confirmed\",\"source_revision\":1},{\"id\":\"" + second + "\",\"question\":\"有现货吗？\",\"answer\":\"\",\"why\":\"\",\"status\":\"empty\"}]}]}");
        }

        [Test] public void KnowledgeIsSavedAndRefusesDuplicateQuestions()
        {
            var folder = Servers.Temp();
            // Saving against base revision 0 raises the stored revision to 1, which the reopened
            // store reports.
            new KnowledgeStore(folder).Save(Knowledge("q2"), 0);
            var reopened = new KnowledgeStore(folder);
            Assert.AreEqual(1, reopened.Revision);
            Assert.AreEqual(2, KnowledgeStore.Rows(reopened.Category("c1")["questions"]).Count());
            // With the current base 1, the duplicate q1 is refused. Saving against the stale base
            // 0 is refused as outdated.
            Assert.AreEqual("问题编号重复。", Assert.Throws<InvalidOperationException>(() => reopened.Save(Knowledge("q1"), 1)).Message);
            Assert.AreEqual("知识库已有更新，请重新打开后合并；你的编辑仍留在页面。", Assert.Throws<InvalidOperationException>(() => reopened.Save(Knowledge("q2"), 0)).Message);
        }

        [Test] public void ImportsABoundProfileAndRefusesAnotherAccounts()
        {
            var source = Servers.Temp();
            new KnowledgeStore(source).Save(Knowledge("q2"), 0);
            Directory.CreateDirectory(Path.Combine(source, "account-sync"));
            // Binds the source's sync folder to account u1 and stores a sync state with nothing
            // pending or left to apply, so import for u1 can go ahead.
            AccountLocal.Write(Path.Combine(source, "account-sync", "binding.dpapi"), "{\"user_id\":\"u1\"}", "NorneLor.AccountSync.v1");
            AccountLocal.Write(Path.Combine(source, "account-sync", "u1-sync.dpapi"), "{\"v\":1,\"pending\":null,\"apply\":null,\"base\":{\"pi\":{\"schema\":1,\"chats\":{}},\"knowledge\":{\"schema\":1,\"assignments\":{},\"categories\":[]}}}", "NorneLor.AccountSync.v1");
            var target = Path.Combine(Servers.Temp(), "profile");
            Directory.CreateDirectory(target);
            PublicProfileImport.Import(source, target, "u1", () => { }, "Local\\TestsImport");
            Assert.AreEqual(1, new KnowledgeStore(target).Revision);
            var other = Path.Combine(Servers.Temp(), "profile");
            Directory.CreateDirectory(other);
            // Importing for u2 meets a binding to u1 and is refused before any knowledge file is
            // written to the target.
            var refused = Assert.Throws<InvalidOperationException>(() => PublicProfileImport.Import(source, other, "u2", () => { }, "Local\\TestsImport"));
            Assert.AreEqual("账号同步目录含未完成或不属于当前账号的资料，已停止导入。", refused.Message);
            Assert.IsFalse(File.Exists(Path.Combine(other, "category-knowledge.dpapi")));
        }
    }
}
