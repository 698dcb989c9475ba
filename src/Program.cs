/*
 * Hosts a borderless WinForms window whose whole client area is a WebView2 page, served from a
 * local asset folder under a virtual HTTPS host, and bridges that page to native work through JSON
 * web messages. Main either runs one headless command (refresh-license, unregister or
 * refresh-task) and exits, or builds the form, stops on an environment refusal or a failed
 * single-instance claim, and runs it. On load the form initializes WebView2 and blocks navigation
 * and resource requests outside its own origin. After a successful navigation it publishes window
 * state, watches the license file and starts any QA, recording, capture or minimize modes. Page
 * messages enter ReceiveMessage and fan out to API calls, plugin installs, a pipe to a child
 * Python account process, agent choice, external links and window actions, and replies return
 * through Post. The API client, plugin updater and license keeper are created lazily, share
 * apiLock, and read device values that EnsureDevice loads once under deviceLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal sealed class DesignPreview : Form {
    /// <summary>
    /// Base of the navigation URL. IsOwnOrigin and the folder mapping in Initialize repeat the same
    /// host as literals, so a change here must be copied to both or every page message and request
    /// would be refused.
    /// </summary>
    private const string Origin = "https://peltavan.preview";
    private readonly WebView2 view = new WebView2();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Parsed command-line switches with case-insensitive keys, so --Page and --page are the same
    /// entry. Read through Option and Dimension, or probed directly with ContainsKey for flag-style
    /// switches.
    /// </summary>
    private readonly Dictionary<string, string> options;
    private readonly string assetRoot;
    private readonly string launcherRoot;
    private readonly string accountExecutable;
    private readonly string profileRoot;
    private readonly string logRoot;
    internal readonly LauncherEnvironment env;
    /// <summary>
    /// Set only inside NavigationCompleted after a successful load. PublishState and
    /// VisibilityChanged return early until then, so nothing is posted to a page that has not
    /// loaded.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Set in FormClosing and checked by timers, async continuations and Post, so work that
    /// finishes after the user closes the window stops instead of touching a disposed view.
    /// </summary>
    private bool closing;
    private Timer minimizeTimer;
    /// <summary>
    /// True while a minimize has hidden and suspended the view. Restore resumes and shows it only
    /// when this is set, which keeps one suspend paired with one resume when Resize fires several
    /// times.
    /// </summary>
    private bool webviewHidden;
    /// <summary>
    /// Key of the last window state sent. PublishState compares against it so repeated Activated,
    /// Deactivate and Resize events produce one message and one file write per real change.
    /// </summary>
    private string lastPublishedState;
    private Timer qaStateTimer;
    /// <summary>
    /// Guards the QA sampling timer: a tick that finds a script call still running skips itself,
    /// and sampling stops once the count reaches 180.
    /// </summary>
    private bool qaStatePending;
    private int qaStateCount;

    // Выбранный агент; null — ещё не читали.
    private string agentChoice;

    /// <summary>
    /// Filled together with deviceB and deviceX by EnsureDevice and null until then. Methods that
    /// read deviceM.Length must call EnsureDevice first or they throw on null.
    /// </summary>
    private string deviceM;
    private string deviceB;

    private FileSystemWatcher licenseWatcher;

    private byte[] deviceX;

    /// <summary>
    /// Created once by Api(). Dispatch and the helpers it calls read this field directly, so
    /// HandleApi calls Api() before dispatching.
    /// </summary>
    private ILauncherApi api;
    private PluginUpdater pluginUpdater;
    /// <summary>
    /// Guards lazy creation of api and pluginUpdater and serializes Dispatch, Releases in Manifest,
    /// DownloadLink and the refresh in EnsureSk. Api() calls Plugin() while holding it; Monitor
    /// locks are reentrant, so the nested lock does not deadlock.
    /// </summary>
    private readonly object apiLock = new object();
    private readonly object deviceLock = new object();
    /// <summary>
    /// Unix seconds of the last clock-skew notice. CheckClock posts again only when at least 600
    /// seconds have passed since this value.
    /// </summary>
    private long lastClockNotice;

    // Номер заказа → ссылка на чек.
    private readonly Dictionary<string, string> receipts = new Dictionary<string, string>();
    private LicenseKeeper keeper;
    /// <summary>
    /// The child account process, its UTF-8 input writer and a one-slot semaphore. ReplyToAccount
    /// holds the semaphore around each request and response, so lines from two page requests never
    /// interleave on the pipe.
    /// </summary>
    private Process account;
    private StreamWriter accountInput;
    private readonly SemaphoreSlim accountLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// ReleaseCapture and SendMessage together start the native window move for the page's drag
    /// action.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// Reports whether Windows itself considers the window minimized. PublishState records it next
    /// to the WinForms state, and the two can differ briefly during a minimize or restore.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr h);

    /// <summary>
    /// Appends one line of ISO 8601 UTC time, a space and the message to a file under logRoot,
    /// creating the folder first. IO and access errors are swallowed, so a locked or read-only log
    /// folder never breaks the caller.
    /// </summary>
    private void WriteLog(string file, string message) {
        try {
            Directory.CreateDirectory(logRoot);
            File.AppendAllText(Path.Combine(logRoot, file), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    private void Trace(string message) { WriteLog("shell-trace.log", message); }

    /// <summary>
    /// Turns "--key value" pairs into a dictionary. A switch followed by another switch or by
    /// nothing gets "true". Example: ["--baseline","--width","1024","x"] gives baseline=true and
    /// width=1024, and the stray "x" is skipped. A repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Arguments(string[] args) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++) {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) {
                continue;
            }

            var key = args[i].Substring(2);
            var value = "true";
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) {
                value = args[++i];
            }

            result[key] = value;
        }

        return result;
    }

    private string Option(string key, string fallback) {
        string value;
        return options.TryGetValue(key, out value) ? value : fallback;
    }

    /// <summary>
    /// Parses an integer option and clamps it to between minimum and 4096. Example: width 500
    /// becomes 960 and 5000 becomes 4096. A missing or unparsable value returns fallback without
    /// clamping.
    /// </summary>
    private int Dimension(string key, int fallback, int minimum) {
        int value;
        if (!int.TryParse(Option(key, ""), out value)) {
            return fallback;
        }

        return Math.Max(minimum, Math.Min(4096, value));
    }

    /// <summary>
    /// Static so Main can resolve folders for headless commands without building a form. A
    /// "Resources" folder beside the executable marks a packaged install. That choice sets
    /// launcherRoot, the default profile location and whether logs go to the profile or to the
    /// executable folder.
    /// </summary>
    internal static void ResolveRoots(Dictionary<string, string> options, out string launcherRoot,
        out string profileRoot, out string logRoot, out bool packaged) {
        var exeRoot = AppDomain.CurrentDomain.BaseDirectory;
        var resources = Path.Combine(exeRoot, "Resources");
        packaged = Directory.Exists(resources);
        // BaseDirectory ends with a separator. Trimming it makes GetParent return the folder above
        // the executable rather than the executable folder itself.
        launcherRoot = packaged ? resources : Directory.GetParent(exeRoot.TrimEnd(Path.DirectorySeparatorChar)).FullName;
        var defaultProfile = packaged
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PELTAVAN", "LauncherPreview")
            : Path.Combine(launcherRoot, ".design-preview-data");
        // The QA marker file switches the default profile to a separate folder. An explicit
        // --profile on the next step still takes precedence.
        if (File.Exists(Path.Combine(exeRoot, LauncherEnvironment.QaCopyMarker))) { defaultProfile = Path.Combine(launcherRoot, ".design-preview-qa-data"); }
        string arg;
        profileRoot = Path.GetFullPath(options.TryGetValue("profile", out arg) ? arg : defaultProfile);
        logRoot = packaged ? profileRoot : exeRoot;
    }

    /// <summary>
    /// Order matters: options and roots must be resolved before the account executable, asset root
    /// and environment are derived from them. Form styling and event wiring come last.
    /// </summary>
    private DesignPreview(string[] args) {
        options = Arguments(args);
        bool packaged;
        ResolveRoots(options, out launcherRoot, out profileRoot, out logRoot, out packaged);
        // Packaged builds use the bundled interpreter. Otherwise the bare name is left to the
        // normal executable search when the child is started.
        accountExecutable = packaged ? Path.Combine(launcherRoot, "python", "python.exe") : "python.exe";
        assetRoot = Path.GetFullPath(Option("assets", Path.Combine(launcherRoot, "design-preview")));
        env = new LauncherEnvironment(options, profileRoot);
        Text = "PELTAVAN";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.Black;
        // The window starts fully transparent unless baseline is set. It becomes visible on first
        // paint, on a navigation error or through the 500 ms fallback, which avoids showing an
        // empty black frame while the page loads.
        Opacity = options.ContainsKey("baseline") ? 1 : 0;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(960, 640);
        ClientSize = new Size(Dimension("width", 1280, 960), Dimension("height", 800, 640));
        StartPosition = FormStartPosition.CenterScreen;
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // Load runs the steps in order: publish this window handle for other instances, record the
        // launcher path, initialize WebView2, then ensure the scheduled refresh task on a worker
        // thread. That last step may be where Api() is first created.
        Load += async (sender, e) => {
            Trace("load");
            env.PublishInstance(Handle);
            Trace("registry " + env.WriteLauncherPath(Application.ExecutablePath));
            await Initialize().ConfigureAwait(true);

            string exe = Application.ExecutablePath;
            await Task.Run(() => {
                try {
                    // Runs off the UI thread, and any failure is only logged, so a problem with
                    // the scheduled task never blocks startup.
                    Trace("refresh task " + RefreshTask.Ensure(env, exe, Api().IsRealServer));
                } catch (Exception error) {
                    Trace("refresh task failed " + error.Message);
                }
            }).ConfigureAwait(true);
        };
        // Focus changes push a window-state message; PublishState drops it when nothing changed.
        Activated += (sender, e) => PublishState();
        Deactivate += (sender, e) => PublishState();
        // Every resize, including minimize and restore, goes through VisibilityChanged, which
        // suspends or resumes the web view.
        Resize += async (sender, e) => await VisibilityChanged().ConfigureAwait(true);
        FormClosing += (sender, e) => { closing = true; };
        // Cleanup after close: the account pipe is closed and the timers and the view are
        // disposed. Timers may be null when their mode was never enabled.
        FormClosed += (sender, e) => {
            StopAccount();
            if (minimizeTimer != null) { minimizeTimer.Dispose(); }
            if (qaStateTimer != null) { qaStateTimer.Dispose(); }
            view.Dispose();
        };
    }

    /// <summary>
    /// Creates the WebView2 environment with profileRoot as its user data folder, locks down
    /// settings and navigation, injects the bridge script, wires the post-load behaviour and starts
    /// navigation. Any exception is logged to shell-error.log, shown in a message box unless
    /// capture-only is set, sets exit code 1 and closes the form.
    /// </summary>
    private async Task Initialize() {
        try {
            Trace("initialize");
            // Baseline mode navigates to an inline string, so it is the one case that needs no
            // index.html in the asset folder.
            if (!options.ContainsKey("baseline") && !File.Exists(Path.Combine(assetRoot, "index.html"))) {
                throw new FileNotFoundException("Не найден index.html превью.", Path.Combine(assetRoot, "index.html"));
            }
            Directory.CreateDirectory(profileRoot);
            var environmentOptions = new CoreWebView2EnvironmentOptions(
                "--disable-features=msEdgeSidebarV2 --autoplay-policy=no-user-gesture-required",
                null, null, false, null);
            // Using profileRoot as the user data folder keeps page storage and browser caches
            // inside the chosen profile, separate for QA and normal runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, profileRoot, environmentOptions).ConfigureAwait(true);
            Trace("environment");
            await view.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            Trace("core");
            // Dev tools, context menus, browser shortcuts, zoom, autofill and password saving are
            // off, so the page behaves like an application surface rather than a browser tab.
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsZoomControlEnabled = false;
            view.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            if (env.Muted) {
                view.CoreWebView2.IsMuted = true;
            }
            view.CoreWebView2.ProcessFailed += (s, e) => Trace("process failed " + e.ProcessFailedKind + " " + e.Reason);
            // Marking the request handled without supplying a window drops every popup.
            view.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
            // Every permission request, such as camera or notifications, is denied without asking
            // the user.
            view.CoreWebView2.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
            // Only own-origin URLs, about:blank, and in baseline mode data:text/html documents may
            // load. Example: the same host on port 8443 is cancelled because IsOwnOrigin requires
            // the default port.
            view.CoreWebView2.NavigationStarting += (s, e) => {
                if (!IsOwnOrigin(e.Uri) && e.Uri != "about:blank" && (!options.ContainsKey("baseline") || !e.Uri.StartsWith("data:text/html", StringComparison.Ordinal))) {
                    e.Cancel = true;
                }
            };
            view.CoreWebView2.WebMessageReceived += ReceiveMessage;
            view.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "peltavan.preview", assetRoot, CoreWebView2HostResourceAccessKind.DenyCors);
            // The filter sends every request of every resource kind through the handler below,
            // which answers anything outside the own origin with an empty 403 response instead of
            // letting it reach the network.
            view.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.WebResourceRequested += (s, e) => {
                if (!IsOwnOrigin(e.Request.Uri) && e.Request.Uri != "about:blank" &&
                    (!options.ContainsKey("baseline") || !e.Request.Uri.StartsWith("data:text/html", StringComparison.Ordinal))) {
                    e.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(new byte[0]), 403, "External network disabled", "Content-Type: text/plain");
                }
            };
            // Runs before each document's own scripts. It exposes a frozen post helper, reports
            // the first paint once and then disconnects the observer, and re-dispatches
            // window-state messages as a DOM event the page can listen for.
            await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.peltavanShell=Object.freeze({post:function(action){window.chrome.webview.postMessage({action:action});}});" +
                "new PerformanceObserver(function(entries,observer){observer.disconnect();window.chrome.webview.postMessage({action:'first-paint'});}).observe({type:'paint',buffered:true});" +
                "window.chrome.webview.addEventListener('message',function(e){if(e.data&&e.data.type==='window-state'){window.dispatchEvent(new CustomEvent('peltavan-window-state',{detail:e.data}));}});");
            // Runs after every navigation completes, not only the first. A failed load reveals the
            // window so the error is visible instead of leaving an invisible process.
            view.CoreWebView2.NavigationCompleted += async (s, e) => {
                Trace("navigation " + e.IsSuccess + " " + e.WebErrorStatus);
                if (!e.IsSuccess) {
                    RevealStartupWindow("navigation error");
                    return;
                }
                // Still invisible after a successful load means no first-paint message has
                // revealed the window yet, so the timed fallback is started.
                if (Opacity == 0) {
                    RevealIfPaintUnreported();
                }

                // Order matters: initialized must be true before PublishState will send anything,
                // and the license watcher begins only once the page can receive license messages.
                initialized = true;
                PublishState();
                WatchLicense();

                if (env.OpenPage != null) {
                    PostOpen(env.OpenPage);
                }

                // QA sampling truncates qa-motion.ndjson, then appends one JSON line per second
                // with page, motion state, focus, visibility and UTC time. Ticks are skipped while
                // one is pending, while closing, minimized or suspended, and stop after 180
                // samples, about three minutes of visible time.
                if (Option("review", "") == "performance" || options.ContainsKey("qa-state")) {
                    Activate();
                    view.Focus();
                    PublishState();
                    var qaPath = Path.Combine(profileRoot, "qa-motion.ndjson");
                    File.WriteAllText(qaPath, "");
                    qaStateTimer = new Timer { Interval = 1000 };
                    qaStateTimer.Tick += async (timerSender, timerArguments) => {
                        if (qaStatePending || closing || qaStateCount >= 180 || WindowState == FormWindowState.Minimized || view.CoreWebView2.IsSuspended) { return; }
                        qaStatePending = true;
                        try {
                            // ExecuteScriptAsync returns the script result encoded as JSON.
                            // Because the script itself returns a JSON string, it is decoded
                            // twice: first to a string, then to a dictionary.
                            var rawState = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({page:document.body.dataset.page,motionState:document.body.dataset.motionState,focused:document.hasFocus(),visibility:document.visibilityState})").ConfigureAwait(true);
                            var state = json.Deserialize<string>(rawState);
                            var values = json.Deserialize<Dictionary<string, object>>(state);
                            values["utc"] = DateTime.UtcNow.ToString("o");
                            File.AppendAllText(qaPath, json.Serialize(values) + Environment.NewLine);
                            qaStateCount++;
                        } catch (InvalidOperationException) {
                        } finally {
                            qaStatePending = false;
                        }
                    };
                    qaStateTimer.Start();
                }

                // Recording waits 200 ms after focusing so the page can settle. A recording
                // failure is logged and sets exit code 1 but does not stop the window, unless
                // record-only asks it to close.
                if (options.ContainsKey("record-dir")) {
                    Activate();
                    view.Focus();
                    await Task.Delay(200).ConfigureAwait(true);
                    PublishState();
                    try { await RecordPreview().ConfigureAwait(true); }
                    catch (Exception recordError) {
                        Trace("record failed " + recordError.Message);
                        WriteLog("record-error.log", recordError.ToString());
                        Environment.ExitCode = 1;
                    }
                    if (options.ContainsKey("record-only")) {
                        Close();
                    }
                }

                // Minimizes once, three seconds after load. The timer stops itself on its first
                // tick so it never fires again.
                if (options.ContainsKey("minimized")) {
                    minimizeTimer = new Timer { Interval = 3000 };
                    minimizeTimer.Tick += (timerSender, timerArguments) => {
                        minimizeTimer.Stop();
                        WindowState = FormWindowState.Minimized;
                    };
                    minimizeTimer.Start();
                }

                // Waits 1.6 seconds for the page to draw, then writes a PNG of the view to the
                // given path, creating its folder. With capture-only the window closes afterwards.
                var capturePath = Option("capture", null);
                if (capturePath != null) {
                    await Task.Delay(1600).ConfigureAwait(true);
                    var full = Path.GetFullPath(capturePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    using (var image = File.Create(full)) {
                        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image).ConfigureAwait(true);
                    }
                    if (options.ContainsKey("capture-only")) {
                        Close();
                    }
                }
            };
            if (options.ContainsKey("baseline")) {
                view.CoreWebView2.NavigateToString("<!doctype html><html><head><meta charset='utf-8'></head><body style='margin:0;background:#090c0f;color:#69737b;font:14px Segoe UI'><p style='margin:32px'>PELTAVAN — empty shell baseline</p></body></html>");
            } else {
                // Builds the query from whitelisted values only. Example for a non-QA run with
                // --review motion --variant B --page game:
                // "?shell=1&live=1&review=motion&variant=b&page=game". Any variant other than b
                // becomes a, and unknown review or page values are left out.
                var path = "?shell=1";
                if (!env.Qa) { path += "&live=1"; }
                if (options.ContainsKey("record-dir")) { path += "&record=1"; }
                var review = Option("review", null);
                if (review == "motion" || review == "performance") { path += "&review=" + review; }
                if (options.ContainsKey("variant")) { path += "&variant=" + (Option("variant", "a").Equals("b", StringComparison.OrdinalIgnoreCase) ? "b" : "a"); }
                var page = Option("page", null);
                if (page == "plugins" || page == "game" || page == "licenses" || page == "orders" ||
                    page == "settings" || page == "login") { path += "&page=" + page; }
                view.CoreWebView2.Navigate(Origin + "/index.html" + path);
            }
        } catch (Exception error) {
            WriteLog("shell-error.log", error.ToString());
            var message = error is WebView2RuntimeNotFoundException
                ? "Для запуска нужен Microsoft Edge WebView2 Runtime. Ссылка на установку есть в инструкции рядом с лаунчером."
                : error.Message;
            if (!options.ContainsKey("capture-only")) {
                MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Environment.ExitCode = 1;
            Close();
        }
    }

    // If the first paint never arrives don't leave the application invisibly alive.
    private async void RevealIfPaintUnreported() {
        await Task.Delay(500).ConfigureAwait(true);
        RevealStartupWindow("navigation fallback");
    }

    /// <summary>
    /// Shows the window at most once by raising opacity and logs which path did it. It does nothing
    /// while closing, after disposal or when already visible.
    /// </summary>
    private void RevealStartupWindow(string reason) {
        if (closing || IsDisposed || Opacity != 0) { return; }
        Opacity = 1;
        Trace("show " + reason);
    }

    /// <summary>
    /// The added bits are WS_SYSMENU, WS_THICKFRAME, WS_MINIMIZEBOX and WS_MAXIMIZEBOX combined.
    /// </summary>
    protected override CreateParams CreateParams {
        get {
            var parameters = base.CreateParams;
            // This is a deliberate resizable undecorated desktop window. Keeping the native frame styles lets Windows snap, resize, minimize and maximize it.
            parameters.Style |= 0xF0000;
            return parameters;
        }
    }

    // Граница min-max фиксирует развёрнутое окно ровно по рабочей области,
    // чтобы оно не закрывало панель задач.
    protected override void WndProc(ref Message message) {
        // A message from another instance asking this one to show a page. It restores and
        // activates the window, then opens Pages at the index passed in WParam. Index 0 and
        // out-of-range values only bring the window forward. A zero message id never matches.
        if (message.Msg == (int)LauncherEnvironment.OpenMessage && LauncherEnvironment.OpenMessage != 0) {
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            Activate();
            var requested = message.WParam.ToInt64();
            if (requested > 0 && requested < LauncherEnvironment.Pages.Length) { PostOpen(LauncherEnvironment.Pages[requested]); }
            return;
        }

        // WM_NCCALCSIZE with a non-zero WParam: returning 0 makes the client area the whole
        // window, so the native frame and caption enabled by the style bits are not drawn.
        if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero) {
            message.Result = IntPtr.Zero;
            return;
        }

        // WM_GETMINMAXINFO: the base handler fills the defaults first and then the sizes are
        // overwritten. Example: a monitor at (1920,0) sized 1920x1080 with a 40 px bottom taskbar
        // gives MaxPosition (0,0) and MaxSize 1920x1040, with tracking limited to MinimumSize.
        if (message.Msg == 0x0024) {
            base.WndProc(ref message);

            var size = (MinMaxInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(message.LParam, typeof(MinMaxInfo));
            var screen = Screen.FromHandle(Handle);
            var work = screen.WorkingArea;
            var bounds = screen.Bounds;
            size.MaxPosition.X = work.Left - bounds.Left;
            size.MaxPosition.Y = work.Top - bounds.Top;
            size.MaxSize.X = work.Width;
            size.MaxSize.Y = work.Height;
            size.MinTrackSize.X = MinimumSize.Width;
            size.MinTrackSize.Y = MinimumSize.Height;
            System.Runtime.InteropServices.Marshal.StructureToPtr(size, message.LParam, false);
            return;
        }

        // The base handler runs first so WM_NCHITTEST already has a default result that the border
        // test below only replaces near an edge.
        base.WndProc(ref message);
        // In the normal window the web content covers the whole client area,
        // so the outer 6 px report the native sizing borders.
        if (message.Msg == 0x0084 && WindowState == FormWindowState.Normal) {
            // LParam packs screen coordinates as signed 16-bit values. The short casts keep
            // negative coordinates on monitors left of or above the primary one before conversion
            // to client space.
            var position = message.LParam.ToInt64();
            var point = PointToClient(new Point((short)(position & 0xffff), (short)((position >> 16) & 0xffff)));
            var left = point.X < 6;
            var right = point.X >= ClientSize.Width - 6;
            var top = point.Y < 6;
            var bottom = point.Y >= ClientSize.Height - 6;
            // Win32 hit-test codes: 10 to 12 and 15 are left, right, top and bottom, 13, 14, 16
            // and 17 are the corners, and 1 is the client area. Example: client point (3,3) is in
            // the top and left bands and gives 13. A client result leaves the base answer
            // unchanged.
            var result = top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 1;
            if (result != 1) { message.Result = new IntPtr(result); }
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs on the virtual host with the default port; relative URLs,
    /// other schemes and explicit ports fail.
    /// </summary>
    private static bool IsOwnOrigin(string value) {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
            uri.Host == "peltavan.preview" && uri.IsDefaultPort;
    }

    /// <summary>
    /// Entry point for every page message. Messages whose source is not the own origin are ignored.
    /// Each action string maps to one handler. Argument, invalid-operation, IO and access
    /// exceptions are swallowed, so a malformed message simply gets no reply.
    /// </summary>
    private async void ReceiveMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (!IsOwnOrigin(e.Source)) {
            return;
        }
        try {
            var request = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            if (request == null || !request.ContainsKey("action")) { return; }
            var action = request["action"] as string;
            if (action == "first-paint") {
                RevealStartupWindow("first paint");
                return;
            }
            if (action == "account") { await ReplyToAccount(request).ConfigureAwait(true); return; }
            if (action == "agent-get" || action == "agent-set") {
                ReplyToAgent(action == "agent-set" ? request : null); return;
            }
            if (action == "license-get") {
                PostLicense(); return;
            }
            if (action == "refresh-task-get" || action == "refresh-task-set") {
                await RefreshTaskMessage(action == "refresh-task-set" ? request : null).ConfigureAwait(true);
                return;
            }
            if (action == "device-copy") { CopyDeviceCode(); return; }
            if (action == "open-receipt") { OpenReceipt(request); return; }
            if (action == "open-doc") { OpenDoc(request); return; }
            if (action == "api") { await HandleApi(request).ConfigureAwait(true); return; }
            if (action == "plugin-get" || action == "plugin-install" || action == "plugin-cancel") {
                await HandlePlugin(action, request).ConfigureAwait(true);
                return;
            }
            // Maximize toggles between maximized and normal, so the page uses one button for both.
            if (action == "minimize") { WindowState = FormWindowState.Minimized; }
            else if (action == "maximize") { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
            else if (action == "close") { Close(); }
            else if (action == "export-sound-profile") {
                // A sound profile is exported only when it carries the expected schema string and
                // serializes to at most 8192 characters. The user then picks the file, and it is
                // written as UTF-8 without a byte order mark.
                object profileValue;
                if (!request.TryGetValue("profile", out profileValue)) { return; }
                var profile = profileValue as Dictionary<string, object>;
                if (profile == null || !profile.ContainsKey("schema") ||
                    (profile["schema"] as string) != "peltavan-launcher-sound-profile") { return; }
                var document = json.Serialize(profile);
                if (document.Length > 8192) { return; }
                using (var save = new SaveFileDialog()) {
                    save.Title = "Экспорт настроек звуков PELTAVAN";
                    save.Filter = "JSON (*.json)|*.json";
                    save.FileName = "PELTAVAN-launcher-sound-profile.json";
                    save.DefaultExt = "json";
                    save.AddExtension = true;
                    save.OverwritePrompt = true;
                    if (save.ShowDialog(this) == DialogResult.OK) {
                        File.WriteAllText(save.FileName, document,
                            new UTF8Encoding(false));
                    }
                }
            }
            else if (action == "drag" && WindowState == FormWindowState.Normal) {
                ReleaseCapture();
                SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
            }
        } catch (ArgumentException) {
        } catch (InvalidOperationException) {
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Builds a key from focus, minimized, maximized, suspension and native iconic state and
    /// returns when it equals the last one. Otherwise it posts the state to the page and overwrites
    /// native-window.json with the same values plus pid, window handle, native flags and UTC time.
    /// </summary>
    private void PublishState() {
        if (!initialized || closing || view.CoreWebView2 == null) { return; }
        var state = new Dictionary<string, object>();
        state["type"] = "window-state";
        state["focused"] = ContainsFocus;
        state["minimized"] = WindowState == FormWindowState.Minimized;
        state["maximized"] = WindowState == FormWindowState.Maximized;
        var key = string.Concat(state["focused"], ":", state["minimized"], ":", state["maximized"], ":",
            view.CoreWebView2.IsSuspended, ":", IsIconic(Handle));
        if (key == lastPublishedState) { return; }
        lastPublishedState = key;
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(state));
        var native = new Dictionary<string, object>(state);
        native["pid"] = Process.GetCurrentProcess().Id;
        native["hwnd"] = Handle.ToInt64();
        native["nativeMinimized"] = IsIconic(Handle);
        native["webviewSuspended"] = view.CoreWebView2.IsSuspended;
        native["utc"] = DateTime.UtcNow.ToString("o");
        File.WriteAllText(Path.Combine(profileRoot, "native-window.json"), json.Serialize(native));
    }

    /// <summary>
    /// On minimize it publishes state, hides the view and asks WebView2 to suspend, then publishes
    /// again so the file shows the suspended state. WebView2 only suspends a hidden view, which is
    /// why Visible is cleared first. On restore it resumes before showing. COM and
    /// invalid-operation errors are ignored.
    /// </summary>
    private async Task VisibilityChanged() {
        if (!initialized || closing || view.CoreWebView2 == null) { return; }
        try {
            // During minimize/restore Windows can briefly report a 1x1 client area.
            // Use the window state as the authority; the resize event usually follows within milliseconds with the real restored size.
            var minimized = WindowState == FormWindowState.Minimized;
            if (minimized) {
                if (webviewHidden) { return; }
                webviewHidden = true;
                PublishState();
                view.Visible = false;
                var success = await view.CoreWebView2.TrySuspendAsync().ConfigureAwait(true);
                Trace("suspend success=" + success + " actual=" + view.CoreWebView2.IsSuspended);
                PublishState();
                return;
            }
            if (webviewHidden) {
                webviewHidden = false;
                view.CoreWebView2.Resume();
                Trace("resume suspended=" + view.CoreWebView2.IsSuspended);
                view.Visible = true;
            }
            PublishState();
        } catch (InvalidOperationException) {
        } catch (COMException) {
        }
    }

    /// <summary>
    /// Reads device values once under deviceLock. After deviceM is set they are never read again,
    /// so every later caller sees the same three values.
    /// </summary>
    private void EnsureDevice() {
        lock (deviceLock) {
            if (deviceM == null) {
                SoundKey.ThisDevice(out deviceM, out deviceB, out deviceX);
            }
        }
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread it queues itself with BeginInvoke and returns.
    /// Messages are dropped while closing, before the window handle exists or before CoreWebView2
    /// is ready.
    /// </summary>
    internal void Post(Dictionary<string, object> message) {
        if (closing) { return; }
        if (InvokeRequired) {
            try {
                if (IsHandleCreated) { BeginInvoke(new Action(delegate { Post(message); })); }
            } catch (InvalidOperationException) {
            }

            return;
        }

        if (view.CoreWebView2 == null) { return; }
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
    }

    private void PostOpen(string page) { Post(new Dictionary<string, object> { { "type", "open" }, { "page", page } }); }

    /// <summary>
    /// Reads the license file from the license directory using the device values and the current
    /// Unix time, so EnsureDevice must come first.
    /// </summary>
    internal LicenseInfo ReadLicense() {
        EnsureDevice();
        return LicenseStore.Read(Path.Combine(env.LicenseDirectory, "combine.uvlicense"), deviceM, deviceB, deviceX, LicenseStore.NowUnix());
    }

    /// <summary>
    /// Adds the device values to the license payload. "supported" is true only when deviceM is 64
    /// characters, the same length check ActivateDevice, RefreshLicense and EnsureSk require.
    /// </summary>
    internal void PostLicense() {
        var license = ReadLicense();
        var message = license.ToBridge();
        message["type"] = "license";
        message["device"] = new Dictionary<string, object> {
            { "m", deviceM }, { "b", deviceB }, { "supported", deviceM.Length == 64 }
        };
        message["qa"] = env.Qa;
        Post(message);
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so the clipboard is untouched when deviceM is not 64
    /// characters, and the page then gets ok=false.
    /// </summary>
    private void CopyDeviceCode() {
        EnsureDevice();
        var copied = deviceM.Length == 64 && env.CopyText(DeviceCode.ClipboardText(deviceM, deviceB));
        Post(new Dictionary<string, object> { { "type", "device-copied" }, { "ok", copied } });
    }

    /// <summary>
    /// Watches only the license file name for create, change, delete and rename. Watcher events
    /// arrive on pool threads, so each one queues PostLicense onto the UI thread. One save can
    /// raise several events and so post several license messages. Temporary files are removed first
    /// only when license writes are allowed.
    /// </summary>
    private void WatchLicense() {
        try {
            Directory.CreateDirectory(env.LicenseDirectory);
            if (env.LicenseWriteAllowed(false)) { LicenseStore.CleanTemp(env.LicenseDirectory); }
            licenseWatcher = new FileSystemWatcher(env.LicenseDirectory, "combine.uvlicense");
            licenseWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            Action later = delegate {
                try { if (!closing && IsHandleCreated) { BeginInvoke(new Action(PostLicense)); } }
                catch (InvalidOperationException) {
                }
            };
            FileSystemEventHandler handler = delegate { later(); };
            licenseWatcher.Changed += handler;
            licenseWatcher.Created += handler;
            licenseWatcher.Deleted += handler;
            // Renamed uses a different delegate type, so it cannot share the
            // FileSystemEventHandler above.
            licenseWatcher.Renamed += delegate { later(); };
            licenseWatcher.EnableRaisingEvents = true;
        } catch (Exception error) {
            Trace("license watch failed " + error.Message);
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var arguments = Arguments(args);
        if (arguments.ContainsKey("refresh-license") || arguments.ContainsKey("refresh-task") ||
            arguments.ContainsKey("unregister")) {
            string refreshLauncher, refreshProfile, refreshLog;
            bool packaged;
            ResolveRoots(arguments, out refreshLauncher, out refreshProfile, out refreshLog, out packaged);
            // Precedence is refresh-license, then unregister, then refresh-task. Example:
            // --unregister together with --refresh-task runs Unregister. The chosen job's return
            // value becomes the exit code and no window is created.
            Environment.ExitCode = arguments.ContainsKey("refresh-license")
                ? RefreshJob.Run(arguments, refreshProfile, refreshLog)
                : (arguments.ContainsKey("unregister")
                    ? RefreshTask.Unregister(arguments, refreshProfile, Application.ExecutablePath)
                    : RefreshTask.RunCommand(arguments, refreshProfile, Application.ExecutablePath));
            return;
        }

        // A refused environment shows a warning and exits with code 2 before any window appears. A
        // failed instance claim returns quietly with the default exit code.
        var shell = new DesignPreview(args);
        if (shell.env.RefusedReason != null) {
            MessageBox.Show(shell.env.RefusedReason, "PELTAVAN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.ExitCode = 2;
            return;
        }
        if (!shell.env.ClaimInstance()) {
            return;
        }
        shell.env.ClaimCreatorRef(Application.ExecutablePath);
        Application.Run(shell);
    }

    /// <summary>
    /// Double-checked creation: the field is read without the lock, then checked again inside it. A
    /// new updater gets its record file and download folder and clears stale downloads before it is
    /// published. In QA it also receives profileRoot.
    /// </summary>
    private PluginUpdater Plugin() {
        if (pluginUpdater != null) {
            return pluginUpdater;
        }

        lock (apiLock) {
            if (pluginUpdater == null) {
                var updater = new PluginUpdater(env.VstRoot, env.Qa ? profileRoot : null);
                updater.RecordFile = Path.Combine(env.DataDirectory, "installed-builds.txt");
                updater.DownloadDirectory = Path.Combine(env.DataDirectory, "Downloads");
                var removed = updater.CleanDownloads();
                if (removed > 0) { Trace("downloads: removed " + removed + " stale item(s)"); }
                pluginUpdater = updater;
            }
        }

        return pluginUpdater;
    }

    /// <summary>
    /// Only QA honours --releases, and only for a file inside profileRoot; a path outside is logged
    /// and gives null. A bare --releases (value "true") falls through to mock/releases.mock.json,
    /// and null is returned when that file is missing.
    /// </summary>
    private string ReleasesFile() {
        var option = env.Qa ? Option("releases", null) : null;
        if (option != null && option != "true") {
            var explicitManifest = Path.GetFullPath(option);
            if (PluginUpdater.Within(profileRoot, explicitManifest)) { return explicitManifest; }
            Trace("releases outside the QA profile refused: " + explicitManifest);
            return null;
        }

        var manifest = Path.Combine(Path.Combine(launcherRoot, "mock"), "releases.mock.json");
        return File.Exists(manifest) ? manifest : null;
    }

    /// <summary>
    /// QA only: loads the named file as ASCII when it exists and is at most 16384 bytes. A bare
    /// flag, a missing or larger file and any read error all give null.
    /// </summary>
    private string MockLicense() {
        var option = env.Qa ? Option("mock-license", null) : null;
        if (option == null || option == "true") { return null; }
        try {
            var file = new FileInfo(option);
            return file.Exists && file.Length <= 16384 ? File.ReadAllText(file.FullName, Encoding.ASCII) : null;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Double-checked creation like Plugin(). In QA the kind comes from --api and defaults to
    /// "mock"; otherwise it is always the normal kind. The passed delegate reports the installed
    /// plugin hash, preferring the updater's cached value.
    /// </summary>
    private ILauncherApi Api() {
        if (api != null) {
            return api;
        }

        lock (apiLock) {
            if (api == null) {
                EnsureDevice();
                var updater = Plugin();
                api = LauncherApi.Create(env.Qa ? Option("api", "mock") : LauncherApi.NormalKind, env,
                    ReleasesFile(), MockLicense(), deviceM, delegate {
                        return updater.CachedSha ?? updater.InstalledSha(false);
                    });
                Trace("api " + api.Name + (env.DevKeyTrusted ? " +kid dev (QA)" : ""));
                // The dev release key is trusted only when QA is on, the environment trusts the
                // dev key and TrustQaKey accepts the given --dev-key.
                if (env.Qa && env.DevKeyTrusted && ReleaseManifest.TrustQaKey(env.Qa, "dev", Option("dev-key", null))) {
                    Trace("releases: kid dev trusted (QA)");
                }
            }
        }

        return api;
    }

    /// <summary>
    /// The page's id is echoed back unchanged, even when missing, so the page can match replies.
    /// Missing args become an empty dictionary. Dispatch runs on a worker under apiLock, and any
    /// exception becomes a generic "internal" error. After activate or refresh a license message
    /// follows so the page sees the new state.
    /// </summary>
    private async Task HandleApi(Dictionary<string, object> data) {
        object id;
        data.TryGetValue("id", out id);
        var call = data.ContainsKey("call") ? data["call"] as string : null;
        var args = data.TryGetValue("args", out object rawArgs) ? rawArgs as Dictionary<string, object> : null;
        if (args == null) { args = new Dictionary<string, object>(); }
        EnsureDevice();
        Api();
        var response = await Task.Run(delegate {
            lock (apiLock) {
                try {
                    return Dispatch(call ?? "", args);
                } catch (Exception error) {
                    Trace("api " + call + " failed " + error);
                    return Error(ApiResult.Fail("internal", "Что-то пошло не так. Попробуй ещё раз.", 0));
                }
            }
        }).ConfigureAwait(true);
        response["type"] = "api";
        response["id"] = id;
        Post(response);
        if (call == "activate" || call == "refresh") {
            PostLicense();
        }
    }

    /// <summary>
    /// Failure envelope: ok=false plus the result's error in bridge form.
    /// </summary>
    private static Dictionary<string, object> Error(ApiResult r) {
        return new Dictionary<string, object> { { "ok", false }, { "error", r.ErrorToBridge() } };
    }

    /// <summary>
    /// Every result, failed ones included, goes through the clock check. Callers pass null data
    /// only for failed results, which return the error envelope before data is used. Demo APIs mark
    /// successful data with demo=true.
    /// </summary>
    private Dictionary<string, object> Done(ApiResult r, Dictionary<string, object> data) {
        CheckClock(r.ServerTime);
        if (!r.Ok) {
            return Error(r);
        }

        if (api.Demo) {
            data["demo"] = true;
        }

        return new Dictionary<string, object> { { "ok", true }, { "data", data } };
    }

    private Dictionary<string, object> Plain(ApiResult r) {
        var data = Js.Copy(r.Data);
        data.Remove("session");     // секреты не идут в WebView
        data.Remove("device_token");
        return Done(r, data);
    }

    /// <summary>
    /// Maps the page's call name to one API method. "ref" answers from the environment without a
    /// server call. An unknown or empty name returns invalid_request.
    /// </summary>
    private Dictionary<string, object> Dispatch(string call, Dictionary<string, object> args) {
        switch (call) {
            case "request-code":
                return Plain(api.RequestCode(Js.Str(args, "email")));
            case "verify-code": {
                var consent = Js.Str(args, "consent_version");
                // An empty consent version is sent as null, and a successful verification returns
                // only the account object to the page.
                var r = api.VerifyCode(Js.Str(args, "email"), Js.Str(args, "code"), consent.Length > 0 ? consent : null);
                return Done(r, r.Ok ? new Dictionary<string, object> { { "account", Js.Dict(r.Data, "account") } } : null);
            }
            case "logout":
                return Plain(api.Logout());
            case "me":
                return Plain(api.Me());
            case "entitlement":
                return Plain(api.Entitlement());
            case "orders":
                return Orders();
            case "checkout": {
                var consent = Js.Dict(args, "consent");
                // The consent text version is sent only when consent.autorenew is true. The
                // browser opens the checkout URL only for the real server and an https link; the
                // page still receives the data either way.
                var version = consent != null && Js.Bool(consent, "autorenew") ? Js.Str(consent, "text_version") : null;
                var r = api.Checkout(Js.Str(args, "plan"), Js.Str(args, "code"), env.ActiveCreatorRef,
                    Js.Bool(args, "autorenew"), version, Js.Str(consent, "first_charge_day"), Js.Str(consent, "first_price_shown"));
                var url = r.Ok ? Js.Str(r.Data, "url") : "";
                if (r.Ok && api.IsRealServer && url.StartsWith("https://", StringComparison.Ordinal)) {
                    OpenExternal(url, "checkout");
                }
                return Plain(r);
            }
            case "quote":
                return Plain(api.Quote(Js.Str(args, "plan"), Js.Str(args, "code"), Js.Bool(args, "ref")));
            case "plans":
                return Plain(api.Plans());
            case "ref":
                return Plain(ApiResult.Success(new Dictionary<string, object> { { "code", env.ActiveCreatorRef } }, 0));
            case "promo":
                return Plain(api.Promo(Js.Str(args, "code")));
            case "devices":
                return Plain(api.Devices());
            case "deactivate": {
                var r = api.Deactivate(Js.Str(args, "id"));
                // The "ok" key is stripped from the returned data so it cannot clash with the
                // envelope's own ok flag.
                var data = Js.Copy(r.Data);
                data.Remove("ok");
                return Done(r, data);
            }
            case "activate":
                return ActivateDevice();
            case "refresh":
                return RefreshLicense();
            case "releases": {
                var r = api.Releases();
                if (!r.Ok) {
                    return Done(r, null);
                }

                // Each parsed release is converted to its bridge form, and the manifest's minimum
                // plugin version, verified flag and server time are added alongside.
                var manifest = ReleaseManifest.Parse(Js.Str(r.Data, "manifest"));
                var releases = new List<object>();
                foreach (var release in manifest.Releases) {
                    releases.Add(release.ToBridge());
                }

                var data = new Dictionary<string, object>();
                data["releases"] = releases;
                data["min_plugin_version"] = manifest.MinPluginVersion;
                data["verified"] = manifest.Verified;
                data["server_time"] = r.ServerTime;
                return Done(r, data);
            }
            default:
                return Error(ApiResult.Fail("invalid_request", "Неизвестный запрос.", 0));
        }
    }

    /// <summary>
    /// Skew is local Unix time minus server time, and up to 86400 seconds (one day) is tolerated.
    /// Example: server 1,700,000,000 and local 1,700,180,000 give skew 180000, so a notice says the
    /// clock is fast by 50 hours (integer division). A non-positive server time skips the check.
    /// </summary>
    private void CheckClock(long serverTime) {
        if (serverTime <= 0) {
            return;
        }

        var skew = LauncherApi.Now() - serverTime;
        if (Math.Abs(skew) <= 86400) {
            return;
        }

        var now = LauncherApi.Now();
        if (now - lastClockNotice < 600) {
            return;
        }

        lastClockNotice = now;
        var hours = Math.Abs(skew) / 3600;
        Trace("clock notice skew=" + skew);
        Post(new Dictionary<string, object> {
            { "type", "notice" },
            { "kind", "clock" },
            { "title", "Проверь дату и время" },
            { "text", "Часы компьютера " + (skew > 0 ? "спешат" : "отстают") + " на " + hours +
                " ч. Поправь дату и время в настройках Windows, иначе лицензия может не работать." },
            { "skew_seconds", skew }
        });
    }

    /// <summary>
    /// Built on first use with the device values and Trace as its logger, then reused for every
    /// license write and delete.
    /// </summary>
    private LicenseKeeper Keeper() {
        EnsureDevice();
        if (keeper == null) {
            keeper = new LicenseKeeper(env, deviceM, deviceB, deviceX, new Action<string>(Trace));
        }

        return keeper;
    }

    /// <summary>
    /// Returns the keeper's status string. Callers treat "written" as success and pass the rest to
    /// the page unchanged.
    /// </summary>
    private string ApplyLicense(string envelope) {
        return Keeper().Apply(envelope, api.IsRealServer);
    }

    private string DeleteIfSame(string lic) {
        return Keeper().DeleteIfSame(lic, api.IsRealServer);
    }

    // Кнопка открывает только запомненный HTTPS-адрес чека из последнего ответа
    // сервера для этого же номера заказа.
    private Dictionary<string, object> Orders() {
        var r = api.Orders();
        lock (receipts) {
            receipts.Clear();
            var items = r.Ok && r.Data != null && r.Data.TryGetValue("orders", out object raw) ? raw as System.Collections.ArrayList : null;
            if (items != null && api.IsRealServer) {
                foreach (var o in items) {
                    var order = o as Dictionary<string, object>;
                    var url = Js.Str(order, "receipt_url");
                    var number = Js.Str(order, "number");
                    if (number.Length > 0 && url.StartsWith("https://", StringComparison.Ordinal) && Uri.IsWellFormedUriString(url, UriKind.Absolute)) {
                        receipts[number] = url;
                    }
                }
            }
        }

        return Plain(r);
    }

    /// <summary>
    /// An unknown order number is ignored, so the page can only open URLs that Orders stored
    /// earlier.
    /// </summary>
    private void OpenReceipt(Dictionary<string, object> data) {
        string url;
        lock (receipts) {
            if (!receipts.TryGetValue(Js.Str(data, "number"), out url)) {
                return;
            }
        }

        Trace("receipt opened");
        OpenExternal(url, "receipt");
    }

    // Только сайт. Произвольных ссылок нет: UI присылает короткое имя.
    internal static readonly Dictionary<string, string> SiteDocs = new Dictionary<string, string> {
        { "offer", "https://vendor.example/offer.html" },
        { "refunds", "https://vendor.example/refund.html" },
        { "privacy", "https://vendor.example/privacy.html" },
        { "consent", "https://vendor.example/consent.html" },
        { "system-requirements", "https://vendor.example/system-requirements.html" },
        { "download", "https://vendor.example/install.html#download" }
    };

    private void OpenDoc(Dictionary<string, object> data) {
        var doc = Js.Str(data, "doc");
        string url;
        if (!SiteDocs.TryGetValue(doc, out url)) { return; }
        Trace("document opened: " + doc);
        OpenExternal(url, "doc-" + doc);
    }

    /// <summary>
    /// Outside QA the URL is handed to the shell, which opens it in the default handler.
    /// </summary>
    private void OpenExternal(string url, string what) {
        // QA не открывает браузер сам: записывается только попытка и хост ссылки.
        if (env.Qa) {
            Uri parsed;
            var host = Uri.TryCreate(url, UriKind.Absolute, out parsed) ? parsed.Host : "?";
            try {
                File.AppendAllText(Path.Combine(profileRoot, "opened-urls.txt"), what + " " + host + "\r\n");
            } catch (Exception) {
            }

            Trace(what + ": QA, browser not opened");
            return;
        }

        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Requires a 64-character deviceM. The machine name is cut to 64 characters, and the plugin
    /// version is sent only when the installed build matches a manifest release. On success the
    /// returned license is applied, and the page gets the write result, the license state re-read
    /// after the write and the clock skew.
    /// </summary>
    private Dictionary<string, object> ActivateDevice() {
        if (deviceM.Length != 64) {
            return Error(ApiResult.Fail("nodevice", "Этот компьютер не удалось опознать.", 0));
        }

        var name = System.Environment.MachineName ?? "";
        var request = new ActivateRequest {
            M = deviceM,
            B = deviceB,
            X = SoundKey.XField(deviceX),
            Name = name.Length > 64 ? name.Substring(0, 64) : name,
            Launcher = LauncherApi.Version
        };
        var installed = InstalledRelease();
        if (installed != null) {
            request.Plugin = installed.Version;
        }

        var r = api.Activate(request);
        if (!r.Ok) {
            return Done(r, null);
        }

        var write = ApplyLicense(Js.Str(r.Data, "license"));
        var data = new Dictionary<string, object>();
        data["device"] = Js.Dict(r.Data, "device");
        data["license_state"] = LicenseInfo.Code(ReadLicense().State);
        data["wrote"] = (write == "written");
        data["write"] = write;
        data["server_time"] = r.ServerTime;
        data["clock_skew_seconds"] = r.ServerTime > 0 ? LauncherApi.Now() - r.ServerTime : 0;
        return Done(r, data);
    }

    /// <summary>
    /// Requires a 64-character deviceM and records every outcome with NoteRefresh. A failed call
    /// adds has_device_key to the error. Status "ok" writes the new license, "revoked" and
    /// "device_removed" delete the matching one, and any other status changes no file.
    /// </summary>
    private Dictionary<string, object> RefreshLicense() {
        if (deviceM.Length != 64) {
            return Error(ApiResult.Fail("nodevice", "Этот компьютер не удалось опознать.", 0));
        }

        var r = api.Refresh(deviceM, deviceB, SoundKey.XField(deviceX));
        NoteRefresh(r);
        if (!r.Ok) {
            var failed = Done(r, null);
            var error = failed.ContainsKey("error") ? failed["error"] as Dictionary<string, object> : null;
            if (error != null) { error["has_device_key"] = api.HasDeviceKey; }
            return failed;
        }

        var refresh = RefreshResponse.From(r);
        var write = "none";
        var delete = "none";
        if (refresh.Status == "ok") {
            write = ApplyLicense(refresh.License);
        } else if (refresh.Status == "revoked" || refresh.Status == "device_removed") {
            delete = DeleteIfSame(refresh.Lic);
        }
        var data = new Dictionary<string, object> {
            { "status", refresh.Status },
            { "server_time", refresh.ServerTime },
            { "clock_skew_seconds", refresh.ServerTime > 0 ? LauncherApi.Now() - refresh.ServerTime : 0 },
            { "license_state", LicenseInfo.Code(ReadLicense().State) },
            { "wrote", write == "written" },
            { "write", write },
            { "deleted", delete == "deleted" },
            { "delete", delete },
            { "lic", refresh.Lic },
            { "exp", refresh.Exp },
            { "paid_until", refresh.PaidUntil }
        };
        return Done(r, data);
    }

    /// <summary>
    /// Persists refresh results only for the real server or in QA. State load or save errors are
    /// logged and never reach the caller.
    /// </summary>
    private void NoteRefresh(ApiResult r) {
        if (!api.IsRealServer && !env.Qa) {
            return;
        }

        try {
            var state = RefreshState.Load(env);
            state.Note(r, r.Ok ? RefreshResponse.From(r).Status : null, "window", LauncherApi.Now());
            state.Save(env);
        } catch (Exception error) {
            Trace("refresh state failed " + error.Message);
        }
    }

    /// <summary>
    /// With a set request it enables the task only when "enabled" is a boolean true, and anything
    /// else disables it. The task state, including any set error, is always posted back. The work
    /// runs on a worker because it may create the API.
    /// </summary>
    private async Task RefreshTaskMessage(Dictionary<string, object> set) {
        var exe = Application.ExecutablePath;
        var data = await Task.Run(delegate {
            var production = Api().IsRealServer;
            string error = null;
            if (set != null) {
                object value;
                var enabled = set.TryGetValue("enabled", out value) && value is bool && (bool)value;
                error = RefreshTask.Set(env, exe, production, enabled);
                Trace("refresh task set " + enabled + " → " + error);
            }
            return RefreshTask.State(env, production, error);
        }).ConfigureAwait(true);
        Post(data);
    }

    /// <summary>
    /// A failed releases call still yields a manifest object, empty apart from FetchError, so
    /// callers need no null check.
    /// </summary>
    private ReleaseManifest Manifest() {
        ApiResult r;
        lock (apiLock) {
            r = Api().Releases();
        }

        return r.Ok ? ReleaseManifest.Parse(Js.Str(r.Data, "manifest"))
            : new ReleaseManifest { FetchError = r.ErrorToBridge() };
    }

    /// <summary>
    /// Returns null when releases cannot be fetched. Otherwise it finds the release whose plugin
    /// hash matches the cached or freshly computed installed hash.
    /// </summary>
    private ReleaseInfo InstalledRelease() {
        var r = api.Releases();
        if (!r.Ok) {
            return null;
        }

        return ReleaseManifest.Parse(Js.Str(r.Data, "manifest")).ByPluginSha(Plugin().CachedSha ?? Plugin().InstalledSha(false));
    }

    // Во время установки прогресс идёт отдельными сообщениями; это — итоговое состояние.
    private async Task PostPluginState(string result) {
        var updater = Plugin();
        var data = await Task.Run(delegate {
            var manifest = Manifest();
            var message = updater.State(manifest, Api().Demo, Licensed());
            var launcher = NewerLauncher(manifest);
            if (launcher != null) {
                message["launcher_update"] = launcher;
            }
            return message;
        }).ConfigureAwait(true);
        if (result != null) {
            data["result"] = result;
        }
        Post(data);
    }

    /// <summary>
    /// A launcher update is offered only from a verified manifest on the real server that names a
    /// launcher file.
    /// </summary>
    private string NewerLauncher(ReleaseManifest manifest) {
        if (manifest == null || !manifest.Verified || !Api().IsRealServer || manifest.Launcher == null) {
            return null;
        }

        return LauncherApi.NewerLauncherVersion(Js.Str(manifest.Launcher, "file"));
    }

    // --- Установка обновления ПЛАГИНА ---

    private async Task HandlePlugin(string action, Dictionary<string, object> data) {
        var updater = Plugin();
        if (action == "plugin-cancel") {
            updater.Cancel();
            return;
        }

        if (action == "plugin-get") {
            await PostPluginState(null).ConfigureAwait(true);
            return;
        }

        var version = data.TryGetValue("version", out object rawVersion) ? rawVersion as string : null;
        ReleaseInfo target = null;
        var manifest = await Task.Run(delegate { return Manifest(); }).ConfigureAwait(true);
        if (version != null) {
            target = manifest.ByVersion(version);
        }

        // Подлинность обязательна только на настоящем сервере.
        var verified = manifest.Verified || !api.IsRealServer;
        // На настоящем сервере файл берётся только по ссылке сервера, не по локальному пути из манифеста.
        if (target != null && api.IsRealServer) {
            target.InstallerPath = null;
        }
        // Download links are fetched under apiLock, so the installer's calls never overlap a
        // Dispatch on the same API object.
        Func<string, ApiResult> link = delegate (string file) {
            lock (apiLock) {
                return Api().DownloadLink(file);
            }
        };
        // Progress goes out as plugin-progress messages with the fraction rounded to three places,
        // for example 0.123456 becomes 0.123.
        Action<string, double, string> send = delegate (string phase, double fraction, string text) {
            Post(new Dictionary<string, object> {
                { "type", "plugin-progress" },
                { "phase", phase },
                { "p", Math.Round(fraction, 3) },
                { "message", text }
            });
        };

        bool installed = false;
        string currentVersion = null;
        if (target != null) {
            // Looked up on a worker. installed reports whether any build is present, and a null
            // version with installed=true means a build missing from the manifest.
            currentVersion = await Task.Run(delegate { return updater.InstalledVersion(manifest, out installed); }).ConfigureAwait(true);
        }

        string result;
        if (!Licensed()) {
            result = Fail(send, "Для установки нужна подписка или бета-доступ.");
        } else if (target != null && NeedsSk(target.Version) && !await Task.Run(new Func<bool>(EnsureSk)).ConfigureAwait(true)) {
            result = Fail(send, "Сначала обнови лицензию: этой версии плагина нужна новая. Открой «Лицензии» и нажми «Обновить лицензию сейчас».");
        } else if (target == null && !updater.Busy) {
            result = Fail(send, "Такой версии нет в списке.");
        } else if (installed && currentVersion == null) {
            result = Fail(send, "Установлена сборка, которой нет в списке. Лаунчер её не заменяет.");
        } else if (installed && Versions.Compare(target.Version, currentVersion) <= 0) {
            result = Fail(send, "Уже установлена версия " + currentVersion + ". Более старую лаунчер не ставит.");
        } else {
            result = await updater.Install(target, verified, send, link).ConfigureAwait(true);
        }
        // A successful install is recorded by plugin hash and version, and a license message
        // follows because EnsureSk may have refreshed the license.
        if (result == "done" && target != null) { updater.Remember(target.PluginSha256, target.Version); }
        Trace("plugin install " + version + " → " + result);
        await PostPluginState(result).ConfigureAwait(true);
        PostLicense();
    }

    // Плагинам начиная с 0.6.68 нужна лицензия с пригодным ключом sk.
    private static bool NeedsSk(string version) { return Versions.Compare(version ?? "", "0.6.68") >= 0; }

    /// <summary>
    /// Returns true without a network call when the current license already has a usable sk key.
    /// Otherwise, for a supported device with a device key, it makes one refresh under apiLock,
    /// writes the license on "ok" and reports the re-read state.
    /// </summary>
    private bool EnsureSk() {
        if (ReadLicense().SkUsable) {
            return true;
        }

        lock (apiLock) {
            if (deviceM.Length != 64 || !api.HasDeviceKey) {
                return false;
            }

            var refreshResult = api.Refresh(deviceM, deviceB, SoundKey.XField(deviceX));
            NoteRefresh(refreshResult);
            var outcome = refreshResult.Ok ? RefreshResponse.From(refreshResult) : null;
            var write = outcome != null && outcome.Status == "ok" ? ApplyLicense(outcome.License) : "none";
            Trace("install: license refreshed first → " + (outcome == null ? refreshResult.Error : outcome.Status) + " write=" + write);
        }

        return ReadLicense().SkUsable;
    }

    /// <summary>
    /// Sends an error progress message at fraction 0 and returns "error", which HandlePlugin passes
    /// on as the install result.
    /// </summary>
    private static string Fail(Action<string, double, string> progress, string message) {
        progress("error", 0, message);
        return "error";
    }

    /// <summary>
    /// Only the Active and Expiring states count as licensed for installs.
    /// </summary>
    private bool Licensed() {
        var state = ReadLicense().State;
        return state == LicenseState.Active || state == LicenseState.Expiring;
    }

    /// <summary>
    /// Reuses a running child. Otherwise it discards any exited one and starts server.py with
    /// Python's -I (isolated) and -X utf8 options in pipe mode, with data under the profile's
    /// accounts folder. The writer has no byte order mark and flushes each line so the child sees
    /// it at once.
    /// </summary>
    private void StartAccount() {
        if (account != null && !account.HasExited) {
            return;
        }

        StopAccount();
        var server = Path.Combine(launcherRoot, "server", "server.py");
        account = Process.Start(new ProcessStartInfo {
            FileName = accountExecutable,
            Arguments = "-I -X utf8 \"" + server + "\" --preview-pipe --data-dir \"" + Path.Combine(profileRoot, "accounts") + "\"",
            WorkingDirectory = launcherRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        });
        accountInput = new StreamWriter(account.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>
    /// Closing standard input gives the child end-of-file. Dispose only releases the handle and
    /// does not kill the process.
    /// </summary>
    private void StopAccount() {
        if (account == null) {
            return;
        }

        try { account.StandardInput.Close(); } catch (IOException) { }
        account.Dispose();
        account = null;
        accountInput = null;
    }

    /// <summary>
    /// Requests need an integer id and must serialize to at most 4096 characters, otherwise no
    /// reply is sent. One request at a time writes a line and waits up to 5 seconds for one line
    /// back. A timeout, end of stream or start failure restarts the child on the next request, and
    /// the page receives the default 503 "unavailable" value.
    /// </summary>
    private async Task ReplyToAccount(Dictionary<string, object> request) {
        object id;
        if (!request.TryGetValue("id", out id) || !(id is int)) { return; }
        var line = json.Serialize(request);
        if (line.Length > 4096) { return; }
        object value = new { status = 503, body = new { error = new { code = "unavailable" } } };
        await accountLock.WaitAsync().ConfigureAwait(true);
        try {
            if (closing) { return; }
            StartAccount();
            await accountInput.WriteLineAsync(line).ConfigureAwait(true);
            var read = account.StandardOutput.ReadLineAsync();
            var finished = await Task.WhenAny(read, Task.Delay(5000)).ConfigureAwait(true);
            if (finished != read) { throw new IOException("Account timeout"); }
            var response = await read.ConfigureAwait(true);
            if (response == null) { throw new EndOfStreamException(); }
            value = json.DeserializeObject(response);
        } catch (IOException) {
            StopAccount();
        } catch (System.ComponentModel.Win32Exception) {
            StopAccount();
        } catch (InvalidOperationException) {
            StopAccount();
        } finally {
            accountLock.Release();
        }
        if (!closing) {
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "account", id = id, value = value }));
        }
    }

    private string AgentFile() { return env.AgentFile; }

    /// <summary>
    /// Reads the first whitespace-separated word of the agent file. Only "eric", in any letter
    /// case, selects eric; a missing file, other text or a read error gives "carine".
    /// </summary>
    private string ReadAgent() {
        try {
            var file = AgentFile();
            if (file == null || !File.Exists(file)) { return "carine"; }
            var parts = File.ReadAllText(file).Split(new char[0],
                2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 && parts[0].Equals("eric", StringComparison.OrdinalIgnoreCase)
                ? "eric" : "carine";
        } catch (IOException) {
            return "carine";
        } catch (UnauthorizedAccessException) {
            return "carine";
        }
    }

    /// <summary>
    /// A get re-reads the file outside QA and keeps the in-memory choice in QA. A set accepts only
    /// "carine" or "eric" and sends no reply for anything else. In QA it changes memory only with
    /// saved=false. Otherwise the file is written first, and the choice changes only when that
    /// write succeeds.
    /// </summary>
    private void ReplyToAgent(Dictionary<string, object> request) {
        if (agentChoice == null) { agentChoice = ReadAgent(); }
        var saved = false;
        if (request != null) {
            object valueObject;
            var value = request.TryGetValue("agent", out valueObject) ? valueObject as string : null;
            if (value != "carine" && value != "eric") { return; }
            if (QaLaunch) { agentChoice = value; }
            else {
                try {
                    var file = AgentFile();
                    if (file != null) {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllText(file, value + "\n", new UTF8Encoding(false));
                        agentChoice = value;
                        saved = true;
                    }
                } catch (IOException writeError) { Trace("agent write failed " + writeError.Message); }
                catch (UnauthorizedAccessException writeError) { Trace("agent write failed " + writeError.Message); }
            }
        } else if (!QaLaunch) { agentChoice = ReadAgent(); }
        if (closing) { return; }
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> {
            { "type", "agent" }, { "agent", agentChoice }, { "saved", saved }
        }));
    }

    private bool QaLaunch { get { return env.Qa; } }

    /// <summary>
    /// Refuses a folder that already holds frames. Frame rate is clamped to 1 to 60 and duration to
    /// 1 to 60 seconds, parsed with the invariant culture. Example: recordfps 90 becomes 60, and
    /// recordseconds "2.5" stays 2.5. The page is told when recording starts and ends.
    /// </summary>
    private async Task RecordPreview() {
        var dir = Path.GetFullPath(Option("record-dir", ""));
        Directory.CreateDirectory(dir);
        if (Directory.GetFiles(dir, "frame-*.png").Length > 0 || File.Exists(Path.Combine(dir, "frames.json")))
            throw new IOException("Recording directory already contains frames; use a new directory.");
        int fps;
        if (!int.TryParse(Option("recordfps", "30"), out fps))
            fps = 30;
        fps = Math.Max(1, Math.Min(60, fps));
        double seconds;
        if (!double.TryParse(Option("recordseconds", "12"), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            seconds = 12.0;
        seconds = Math.Max(1.0, Math.Min(60.0, seconds));
        var jpeg = Option("recordformat", "png").Equals("jpeg", StringComparison.OrdinalIgnoreCase);
        var extension = jpeg ? ".jpg" : ".png";
        var frames = new List<Dictionary<string, object>>();
        await view.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('peltavan-preview-recording',{detail:{recording:true}}));").ConfigureAwait(true);
        var sw = Stopwatch.StartNew();
        while (!closing && sw.Elapsed.TotalSeconds < seconds) {
            var index = frames.Count;
            var started = sw.Elapsed.TotalSeconds;
            var name = "frame-" + index.ToString("D6", CultureInfo.InvariantCulture) + extension;
            // CreateNew throws if the frame file already exists, so an earlier recording is never
            // overwritten.
            using (var image = new FileStream(Path.Combine(dir, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                await view.CoreWebView2.CapturePreviewAsync(jpeg ? CoreWebView2CapturePreviewImageFormat.Jpeg : CoreWebView2CapturePreviewImageFormat.Png, image).ConfigureAwait(true);
            }
            var finished = sw.Elapsed.TotalSeconds;
            frames.Add(new Dictionary<string, object> { { "index", index }, { "file", name }, { "startedSeconds", started }, { "finishedSeconds", finished }, { "captureDurationMs", (finished - started) * 1000.0 } });
            // Pacing aims each frame at its start time plus 1/fps. Example: at 30 fps the interval
            // is 33.3 ms, so a 20 ms capture is followed by about a 13 ms wait. A capture longer
            // than the interval starts the next one at once.
            var next = started + 1.0 / fps;
            var delay = next - sw.Elapsed.TotalSeconds;
            if (delay > 0) { await Task.Delay(Math.Max(1, (int)Math.Round(delay * 1000.0))).ConfigureAwait(true); }
        }
        var result = new Dictionary<string, object> { { "source", "Actual owned CoreWebView2.CapturePreviewAsync frames; not a synthetic animation render." }, { "format", jpeg ? "JPEG" : "PNG" }, { "targetFps", fps }, { "requestedSeconds", seconds }, { "elapsedSeconds", sw.Elapsed.TotalSeconds }, { "frameCount", frames.Count }, { "measuredCaptureFps", frames.Count / sw.Elapsed.TotalSeconds }, { "widthPixels", view.Width }, { "heightPixels", view.Height }, { "exeSha256", "Record exact EXE SHA256 separately with the capture manifest." }, { "limitations", "Capture cadence includes PNG encoding and IPC. It does not prove display/compositor FPS and must not be used for CPU benchmarking." }, { "frames", frames } };
        // The frame list can exceed the serializer's default length limit. The raised limit stays
        // on the shared serializer for all later messages.
        json.MaxJsonLength = int.MaxValue;
        File.WriteAllText(Path.Combine(dir, "frames.json"), json.Serialize(result));
        await view.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('peltavan-preview-recording-end',{detail:{recording:false}}));").ConfigureAwait(true);
    }

    /// <summary>
    /// Mirrors the Win32 MINMAXINFO structure. WndProc copies it to and from native memory, so the
    /// field order must not change.
    /// </summary>
    private struct MinMaxInfo {
        public PointNative Reserved;
        public PointNative MaxSize;
        public PointNative MaxPosition;
        public PointNative MinTrackSize;
        public PointNative MaxTrackSize;
    }

    /// <summary>
    /// Mirrors the Win32 POINT structure as two 32-bit integers.
    /// </summary>
    private struct PointNative {
        public int X;
        public int Y;
    }
}
