// STAND-IN for Microsoft.Web.WebView2.Core: the real WebView2 (a Chromium browser engine) does not
// run under Mono. This keeps the members the app calls and no browser. Navigation runs the
// NavigationStarting / WebResourceRequested / NavigationCompleted events and reads the page from the
// host-name -> folder mappings; no script runs. As the real control, it keeps the address it
// navigated to as Source even when the page can't load. Web messages are delivered from the file
// named by WEBVIEW2_STUB_MESSAGES (one line per message: "<host> <json>"); a line
// "<host> answer <json>" gives what the page's script answers to the next ExecuteScriptAsync (or
// DevTools Runtime.evaluate) on that host, "null" (undefined) when none is given. One reader takes
// the lines in order for every view of the process, so an answer is in place before the messages
// written after it arrive. Every PostWebMessageAsJson, ExecuteScriptAsync and navigation is
// written to WEBVIEW2_STUB_LOG (or standard output).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// A browserless imitation in which navigation, events and script answers are computed in
    /// process, and static state shared by every view holds the queued answers and the position in
    /// the message file.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        /// <summary>
        /// Ignores browserExecutableFolder and options, which WebView2 uses to pick the runtime and
        /// configure the browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        /// <summary>
        /// Gives a fixed string, unlike WebView2, which reports the version of the installed
        /// runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "stand-in"; }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool IsUserInitiated { get; internal set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request { get; internal set; } public CoreWebView2WebResourceResponse Response { get; set; } }

    public sealed class CoreWebView2
    {
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> filters = new List<string>();
        static readonly Dictionary<string, Queue<string>> answers = new Dictionary<string, Queue<string>>();
        static readonly List<CoreWebView2> views = new List<CoreWebView2>();
        static readonly string messages = System.Environment.GetEnvironmentVariable("WEBVIEW2_STUB_MESSAGES");
        static System.Windows.Forms.Timer inbox;
        static long read;
        int scripts;

        public CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            if (string.IsNullOrEmpty(messages)) return;
            views.Add(this);
            if (inbox != null) return;
            read = File.Exists(messages) ? new FileInfo(messages).Length : 0;
            inbox = new System.Windows.Forms.Timer { Interval = 200 };
            inbox.Tick += delegate { Poll(); };
            inbox.Start();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// NewWindowRequested, ProcessFailed, PermissionRequested and DownloadStarting are never
        /// raised in this stub, while WebView2 raises them on the matching browser activity.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        internal event EventHandler SourceChanged;

        /// <summary>
        /// The access kind is ignored, so every mapping behaves alike.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = Path.GetFullPath(folderPath); }
        /// <summary>
        /// The context is ignored, and a star counts only at the end of a filter (see Fetch),
        /// whereas WebView2 accepts wildcards anywhere in the URI.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }
        /// <summary>
        /// The script is discarded and never runs; only a numbered id comes back.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult("script-" + ++scripts); }

        /// <summary>
        /// Raises NavigationStarting and NavigationCompleted before returning, while WebView2
        /// navigates asynchronously and raises them later.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            string text = starting.Cancel ? null : Fetch(uri);
            Log("navigate " + uri + (starting.Cancel ? " cancelled" : text == null ? " failed" : " ok " + text.Length + " chars"));
            if (!starting.Cancel) { Source = uri; SourceChanged?.Invoke(this, EventArgs.Empty); }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = text != null });
        }

        public void Reload() { Navigate(Source); }

        public void PostWebMessageAsJson(string webMessageAsJson) { Log("post " + Source + " " + webMessageAsJson); }

        public Task<string> ExecuteScriptAsync(string javaScript) { Log("script " + Source + " " + javaScript); return Task.FromResult(Answer() ?? "null"); }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            Log("devtools " + methodName + " " + parametersAsJson);
            // Any other DevTools method gets an empty object instead of the browser's real reply.
            if (methodName != "Runtime.evaluate") return Task.FromResult("{}");
            string answer = Answer();
            return Task.FromResult(answer == null ? "{\"result\":{\"type\":\"undefined\"}}" : "{\"result\":{\"type\":\"object\",\"value\":" + answer + "}}");
        }

        /// <summary>Takes the next answer given for the current page's host, or null.</summary>
        string Answer()
        {
            Uri current;
            Queue<string> queue;
            return Uri.TryCreate(Source, UriKind.Absolute, out current) && answers.TryGetValue(current.Host, out queue) && queue.Count > 0 ? queue.Dequeue() : null;
        }

        /// <summary>Delivers one web message as if the current page had posted it.</summary>
        public void Deliver(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = webMessageAsJson });
        }

        string Fetch(string uri)
        {
            Uri address;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address)) return null;
            foreach (string filter in filters)
                if (filter.EndsWith("*") ? uri.StartsWith(filter.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : uri == filter)
                {
                    var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                    WebResourceRequested?.Invoke(this, request);
                    if (request.Response == null) break;
                    using (var reader = new StreamReader(request.Response.Content, Encoding.UTF8)) { string body = reader.ReadToEnd(); return request.Response.StatusCode == 200 ? body : null; }
                }
            string folder;
            if (!folders.TryGetValue(address.Host, out folder)) return null;
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
            return file.StartsWith(folder, StringComparison.Ordinal) && File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
        }

        static void Poll()
        {
            if (!File.Exists(messages)) return;
            string[] lines;
            using (var stream = new FileStream(messages, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < read) read = 0;
                stream.Position = read;
                var bytes = new byte[stream.Length - read];
                int count = stream.Read(bytes, 0, bytes.Length);
                int end = Array.LastIndexOf(bytes, (byte)'\n', count - 1 < 0 ? 0 : count - 1);
                if (count == 0 || end < 0) return;
                read += end + 1;
                lines = Encoding.UTF8.GetString(bytes, 0, end).Split('\n');
            }
            Uri current;
            foreach (string line in lines)
            {
                int space = line.IndexOf(' ');
                if (space <= 0) continue;
                string host = line.Substring(0, space), rest = line.Substring(space + 1).Trim();
                if (rest.StartsWith("answer ", StringComparison.Ordinal))
                {
                    if (!answers.ContainsKey(host)) answers[host] = new Queue<string>();
                    answers[host].Enqueue(rest.Substring(7).Trim());
                }
                else foreach (var view in views.ToArray())
                    if (Uri.TryCreate(view.Source, UriKind.Absolute, out current) && current.Host == host) view.Deliver(rest);
            }
        }

        internal void Close() { views.Remove(this); }

        static void Log(string line)
        {
            string path = System.Environment.GetEnvironmentVariable("WEBVIEW2_STUB_LOG");
            if (string.IsNullOrEmpty(path)) Console.WriteLine("[webview2] " + line);
            else lock (typeof(CoreWebView2)) File.AppendAllText(path, line + "\n", Encoding.UTF8);
        }
    }
}
