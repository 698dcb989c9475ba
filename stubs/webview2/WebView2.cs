// Stand-in for the Microsoft.Web.WebView2 package on non-Windows builds: a plain control with no browser
// and no script engine. Each line on standard input is a message from the page; each message posted to
// the page is written to standard output as one line. The control paints the address and the latest messages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string arguments, string language, string version, bool singleSignOn, object schemes) { }
    }

    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            // Ignores its arguments and never throws WebView2RuntimeNotFoundException, which
            // WebView2 throws when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int status, string reason, string headers) {
            return new CoreWebView2WebResourceResponse();
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public string ProcessFailedKind { get; set; } public string Reason { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; set; } public string WebMessageAsJson { get; set; } }
    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }
    public class CoreWebView2WebResourceResponse { }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2 {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 owner;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string source = "";
        private bool reading;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool IsMuted { get; set; }
        public bool IsSuspended { get; private set; }
        public string Source { get { return source; } }

        /// <summary>
        /// ProcessFailed, NewWindowRequested and PermissionRequested are never raised in this stub,
        /// while WebView2 raises them when a browser process fails, a page opens a window or a page
        /// asks for a permission.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) { hosts[host] = folder; }
        /// <summary>
        /// Does nothing, so WebResourceRequested is never raised here, unlike WebView2, which
        /// raises it for requests that match a filter.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }
        /// <summary>
        /// Never runs the script and gives an empty id, whereas WebView2 runs it in each new
        /// document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { return Task.FromResult(""); }

        /// <summary>
        /// Always fails, unlike WebView2, which runs the script and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) {
            var done = new TaskCompletionSource<string>();
            done.SetException(new InvalidOperationException("No script engine in the WebView2 stand-in."));
            return done.Task;
        }

        public void Navigate(string uri) {
            Uri parsed;
            string folder;
            Start(uri, uri, Uri.TryCreate(uri, UriKind.Absolute, out parsed) && hosts.TryGetValue(parsed.Host, out folder)
                && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/'))));
        }

        public void NavigateToString(string html) { Start("data:text/html," + Uri.EscapeDataString(html), "about:blank", true); }

        // NavigationStarting, honouring Cancel, then NavigationCompleted; the page's messages are read from then on.
        private void Start(string uri, string address, bool success) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            source = address;
            owner.BeginInvoke(new Action(delegate {
                if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
                if (success && !reading) { reading = true; new Thread(ReadPage) { IsBackground = true }.Start(); }
            }));
        }

        // The page's messages: one JSON value a line on standard input.
        private void ReadPage() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string message = line.Trim();
                if (message.Length == 0) continue;
                try {
                    owner.BeginInvoke(new Action(delegate {
                        owner.Shown("page → " + message);
                        if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = message });
                    }));
                } catch (InvalidOperationException) { return; }
            }
        }

        public void PostWebMessageAsJson(string message) {
            lock (Console.Out) { Console.Out.WriteLine(message); Console.Out.Flush(); }
            owner.Shown("→ page " + message);
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream image) {
            using (var bitmap = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height))) {
                using (var g = Graphics.FromImage(bitmap)) owner.Render(g);
                bitmap.Save(image, format == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Sets the flag and reports success at once, without suspending any browser process, since
        /// there is none.
        /// </summary>
        public Task<bool> TrySuspendAsync() { IsSuspended = true; return Task.FromResult(true); }
        public void Resume() { IsSuspended = false; }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        private readonly List<string> lines = new List<string>();

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        /// <summary>
        /// The environment is ignored and the task is already complete, whereas WebView2 starts a
        /// browser process here.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void Shown(string line) {
            lock (lines) {
                lines.Add(line.Length > 200 ? line.Substring(0, 200) + "…" : line);
                if (lines.Count > 40) lines.RemoveAt(0);
            }
            if (IsHandleCreated) BeginInvoke(new Action(Invalidate));
        }

        internal void Render(Graphics g) {
            g.Clear(BackColor);
            g.DrawString(CoreWebView2 == null ? "" : CoreWebView2.Source, Font, Brushes.White, 8, 8);
            float y = 12 + Font.Height;
            lock (lines) {
                for (int i = lines.Count - 1; i >= 0 && y < Height; i--, y += Font.Height + 2)
                    g.DrawString(lines[i], Font, Brushes.Gainsboro, 8, y);
            }
        }

        protected override void OnPaint(PaintEventArgs e) { Render(e.Graphics); }
    }
}
