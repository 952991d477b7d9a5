/*
 * Stand-in for the Microsoft.Web.WebView2 WinForms control and the Core types the launcher uses,
 * for systems without the WebView2 runtime. It hands the rendering on to a Chromium browser: the
 * folder given to SetVirtualHostNameToFolderMapping is served on 127.0.0.1, the page gets
 * window.chrome.webview (postMessage, addEventListener('message')) from a script injected into
 * each HTML page, and the page opens in the browser in app mode with its own user data folder
 * inside the environment's. Messages from the page are raised as WebMessageReceived on the UI
 * thread with the page's virtual address as Source; PostWebMessageAsJson reaches the page through
 * an event stream. The browser command is "chromium" unless VELNERIA_WEBVIEW2_BROWSER names
 * another (a program followed by arguments, separated by spaces).
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;
        public string UserDataFolder { get; }
        /// <summary>
        /// In this stub BrowserVersionString is a fixed text that names the browser command.
        /// WebView2 reports the version of the installed runtime.
        /// </summary>
        public string BrowserVersionString => "stand-in: " + WinForms.WebView2.BrowserCommand;

        /// <summary>
        /// The browserExecutableFolder argument is ignored and no runtime is looked for, so this
        /// never fails. WebView2's CreateAsync throws when it finds no runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));
    }

    /// <summary>
    /// These settings are only stored, and nothing in this stub reads them. In WebView2 they change
    /// how the control and page behave.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2 : IDisposable
    {
        private const string Bridge = "<script>(function(){var listeners=[],queue=[],open=false,events=new EventSource('/__webview2/events');" +
            "events.onopen=function(){open=true;queue.splice(0).forEach(send);};" +
            "events.onmessage=function(m){var data=JSON.parse(m.data);listeners.slice().forEach(function(l){l({data:data});});};" +
            "function send(body){fetch('/__webview2/post',{method:'POST',body:body});}" +
            "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(o){var body=JSON.stringify(o);open?send(body):queue.push(body);}," +
            "addEventListener:function(t,l){if(t==='message')listeners.push(l);},removeEventListener:function(t,l){listeners=listeners.filter(function(x){return x!==l;});}};})();</script>";
        private readonly Control owner;
        private readonly HttpListener listener = new();
        private readonly object gate = new();
        private readonly List<HttpListenerResponse> streams = [];
        private readonly List<string> unsent = [];
        private string host = "", folder = "";
        internal readonly string Address;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Environment = environment;
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Address);
            listener.Start();
            _ = Task.Run(Serve);
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>
        /// This stub never raises NewWindowRequested or PermissionRequested, and raises
        /// NavigationStarting only when Source is set. WebView2 raises these for new windows,
        /// permission requests and every navigation.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// Here accessKind is ignored and only one mapping is kept, so a second call replaces the
        /// first. WebView2 keeps one mapping per host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            host = hostName;
            folder = Path.GetFullPath(folderPath);
        }

        /// <summary>The local address of a virtual one, or null when it is not under the mapped host.</summary>
        internal string? Local(Uri uri) => uri.Host == host ? Address + uri.PathAndQuery.TrimStart('/') : null;

        /// <summary>Raises NavigationStarting with the virtual address; true when no handler cancelled it.</summary>
        internal bool Navigate(Uri uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (gate)
            {
                if (streams.Count == 0) { unsent.Add(webMessageAsJson); return; }
                Write(webMessageAsJson);
            }
        }

        private void Write(string json)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + json.Replace("\n", "\ndata: ") + "\n\n");
            foreach (var stream in streams.ToArray())
            {
                try { stream.OutputStream.Write(bytes, 0, bytes.Length); stream.OutputStream.Flush(); }
                catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException) { streams.Remove(stream); }
            }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                try { Answer(context); }
                catch (Exception ex) when (ex is IOException or HttpListenerException or InvalidOperationException or UnauthorizedAccessException)
                {
                    try { context.Response.Abort(); } catch (ObjectDisposedException) { }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            if (path == "/__webview2/events")
            {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                response.Headers["Cache-Control"] = "no-cache";
                // A first comment sends the headers, so the page sees the stream open.
                var hello = Encoding.UTF8.GetBytes(": open\n\n");
                response.OutputStream.Write(hello, 0, hello.Length);
                response.OutputStream.Flush();
                lock (gate)
                {
                    streams.Add(response);
                    foreach (var json in unsent) Write(json);
                    unsent.Clear();
                }
                return;
            }
            if (path == "/__webview2/post" && request.HttpMethod == "POST")
            {
                string json;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                var page = request.UrlReferrer is { } referrer ? $"https://{host}{referrer.AbsolutePath}" : "";
                // Source is built from the referrer's path, so it drops any query and is empty
                // when no referrer was sent. WebView2 gives the document's address.
                owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(page, json))));
                response.StatusCode = 204;
                response.Close();
                return;
            }
            var file = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
            if (folder.Length == 0 || !file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var body = File.ReadAllBytes(file);
            response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8", ".css" => "text/css", ".js" => "text/javascript", ".svg" => "image/svg+xml",
                ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".ico" => "image/x-icon", ".json" => "application/json", _ => "application/octet-stream",
            };
            if (response.ContentType.StartsWith("text/html"))
            {
                var html = Encoding.UTF8.GetString(body);
                var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                body = Encoding.UTF8.GetBytes(head < 0 ? Bridge + html : html.Insert(head + 6, Bridge));
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>Aborts the open event streams: posts wait in unsent for the next page.</summary>
        internal void DropStreams()
        {
            lock (gate)
            {
                foreach (var stream in streams) try { stream.Abort(); } catch (ObjectDisposedException) { }
                streams.Clear();
            }
        }

        public void Dispose()
        {
            DropStreams();
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// The control itself shows only a notice, while the page runs in a separate browser window.
    /// WebView2 renders the page inside the control.
    /// </summary>
    public class WebView2 : Control
    {
        private Process? browser;
        private Uri? source;
        private double zoom = 1;

        internal static string BrowserCommand => System.Environment.GetEnvironmentVariable("VELNERIA_WEBVIEW2_BROWSER") is { Length: > 0 } command ? command : "chromium";

        public WebView2()
        {
            BackColor = Color.FromArgb(10, 7, 17);
            ForeColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<EventArgs>? ZoomFactorChanged;

        /// <summary>
        /// ZoomFactor is only stored and announced here, and the page's zoom never changes.
        /// </summary>
        public double ZoomFactor
        {
            get => zoom;
            set { if (value == zoom) return; zoom = value; ZoomFactorChanged?.Invoke(this, EventArgs.Empty); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
            return Task.CompletedTask;
        }

        /// <summary>Setting it navigates: the page opens in the browser unless NavigationStarting cancels.</summary>
        public Uri? Source
        {
            get => source;
            set
            {
                source = value;
                // Setting Source before initialization does nothing, and an address outside the
                // mapped host is never opened. WebView2 initializes itself on Source and navigates
                // any address.
                if (value is null || CoreWebView2 is null || CoreWebView2.Local(value) is not { } local || !CoreWebView2.Navigate(value)) return;
                // A window started hidden (in the tray) opens the page when it is shown.
                if (Visible) Open(local);
            }
        }

        private void Open(string local)
        {
            if (browser is { HasExited: false }) return;
            var parts = BrowserCommand.Split([' '], StringSplitOptions.RemoveEmptyEntries);
            var profile = Path.Combine(CoreWebView2.Environment.UserDataFolder, "chromium");
            Directory.CreateDirectory(profile);
            var arguments = string.Join(" ", parts.Skip(1)) + $" --app={local} \"--user-data-dir={profile}\" --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-features=Translate";
            if (System.Environment.UserName == "root") arguments += " --no-sandbox";
            browser = Process.Start(new ProcessStartInfo(parts[0], arguments) { UseShellExecute = false });
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // The browser window follows the launcher window: hidden to the tray closes it, shown
            // again opens the page anew.
            if (Parent is { } parent)
                parent.VisibleChanged += (_, _) =>
                {
                    if (!parent.Visible) Close();
                    else if (source is not null && CoreWebView2?.Local(source) is { } local) Open(local);
                };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "A interface do launcher está aberta no navegador (" + BrowserCommand + ").", Font, ClientRectangle, ForeColor);
        }

        private void Close()
        {
            try { if (browser is { HasExited: false }) browser.Kill(); } catch (InvalidOperationException) { }
            browser = null;
            CoreWebView2?.DropStreams();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Close(); CoreWebView2?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
