/*
 * Hosts the launcher's interface: a borderless Windows Forms window around a WebView2 page, with
 * every JSON message from the page routed through Dispatch and every answer sent back through
 * Send. Install work goes through Work, which builds an Updater and runs its check and optional
 * install on a background task; the busy flag and the operation token keep two runs from
 * overlapping. Launch repeats that work when the last verification is stale, then starts the game.
 * A one-second timer polls the activation handle and event alerts, and a thirty-second timer
 * refreshes server status and news. Closing either hides the window to the tray or cancels the
 * shared shutdown token that every network call watches.
 */
using System.Diagnostics;
using System.Text.Json;
using Velneria;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsApplication = System.Windows.Forms.Application;

namespace TalroNex;

/// <summary>
/// The busy flags are plain bools without locks. This works because web messages, timer ticks and
/// the continuations after each await all run on the Forms UI thread; updater progress is the one
/// path that starts elsewhere, and it is marshalled back with BeginInvoke.
/// </summary>
internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// These native calls are used only by the "resize" command, to start a border drag on the
    /// borderless form.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern nint SendMessage(nint hWnd, int message, nint wParam, nint lParam);
    /// <summary>
    /// Serialized to JSON and stored through RememberedSession when the user ticks remember at
    /// login. Launch reads it back to pass the credentials to GameLoginTransfer.
    /// </summary>
    private record RememberedAccount(string Username, string Password);
    /// <summary>
    /// Shape of every message the page posts. The lowercase parameter names must match the JSON
    /// property names, because default System.Text.Json options compare names case-sensitively.
    /// Absent properties keep their defaults, so page is 1 and requestId is 0. The key field
    /// carries different things per action: a request id, preference JSON, "true" text, a news key
    /// or an order id.
    /// </summary>
    private record Command(string action, string? key, string? username = null, string? password = null, int page = 1, string? query = null, string? category = null, string? sort = null, int requestId = 0, string? rankingType = null, string? period = null, string? amount = null, string? intent = null, string? cpf = null, string? birthdate = null, string? phone = null, bool acceptBilling = false, string? email = null, string? captcha = null, bool remember = false, string? option = null, string? value = null);
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Per-user data folder. It holds the saved install path, session files, alert preferences, the
    /// client options backup, the WebView2 profile and the prepared UI assets.
    /// </summary>
    private readonly string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuVelneria");
    private WindowsStartup startup = null!;
    /// <summary>
    /// Text sent with every windowsStartup message. It holds a failure from the constructor or the
    /// outcome of the last setWindowsStartup.
    /// </summary>
    private string startupError = "";
    private readonly ServerStatusClient serverStatusClient = new();
    private readonly EventsClient eventsClient = new();
    private readonly NewsClient newsClient = new();
    /// <summary>
    /// Created on the first alert and then reused for every later notice.
    /// </summary>
    private EventNotificationWindow? eventNotice;
    /// <summary>
    /// The tray alert loop has its own client, separate from eventsClient, which serves the page's
    /// home and events requests.
    /// </summary>
    private readonly EventsClient alertEventsClient = new();
    private EventsFeed? alertFeed;
    /// <summary>
    /// Each tick also polls the activate handle, so a signal brings the window forward within about
    /// a second.
    /// </summary>
    private readonly WinFormsTimer alertTimer = new() { Interval = 1000 };
    private readonly NotifyIcon eventTray = new();
    private EventNotificationPreferences alertPreferences = new();
    /// <summary>
    /// Ticks keep firing every second, so this flag stops a second feed load from starting while a
    /// slow one is still awaited.
    /// </summary>
    private bool alertRefreshBusy;
    private bool exitRequested;
    private readonly EventAlerts eventAlerts = new();
    /// <summary>
    /// Starting at -60000 makes the first check pass at once: with TickCount64 at 5000, 5000 -
    /// (-60000) = 65000, which is at least 30000. Saving preferences resets it to the same value to
    /// force a reload.
    /// </summary>
    private long lastAlertRefresh = -60000;
    /// <summary>
    /// MinValue lets the first RefreshNews pass its 60-second throttle.
    /// </summary>
    private DateTime newsChecked = DateTime.MinValue;
    private async Task TickAlerts()
    {
        if (shutdown.IsCancellationRequested) return;
        var now = Environment.TickCount64;
        if (alertPreferences.Enabled && now - lastAlertRefresh >= 30000 && !alertRefreshBusy)
        {
            // The timestamp is taken before the await. A failed load therefore also waits the full
            // 30 seconds instead of retrying on every tick.
            lastAlertRefresh = now;
            alertRefreshBusy = true;
            // Load failures are swallowed; eventAlerts keeps working from the last feed it was
            // given.
            try { RememberEvents(await alertEventsClient.Load(config.AccountApiUrl, shutdown.Token)); } catch { } finally { alertRefreshBusy = false; }
        }
        // Checked again because preferences may have been switched off, or the window closed,
        // while the load was awaited.
        if (!alertPreferences.Enabled || shutdown.IsCancellationRequested) return;
        // Poll receives the current tick count and a filter that drops names in Excluded; only the
        // alerts that pass reach the notice.
        var alerts = eventAlerts.Poll(Environment.TickCount64, name => !alertPreferences.Excluded.Contains(name));
        if (alerts.Count > 0) ShowEventNotice(alerts, alertPreferences.Sound);
    }
    /// <summary>
    /// Each alert becomes a card, using the icon of the first feed event with the same name. The
    /// icon is null when no feed is loaded yet or the name is not in it.
    /// </summary>
    private void ShowEventNotice(IEnumerable<EventAlert> alerts, bool sound)
    {
        eventNotice ??= new EventNotificationWindow(ShowLauncher);
        eventNotice.Notify(alerts.Select(alert =>
        {
            var item = alertFeed?.Events.FirstOrDefault(item => item.Name == alert.Name);
            return new EventNoticeCard(alert.Name, alert.Starting, item?.Icon);
        }));
        if (sound) System.Media.SystemSounds.Asterisk.Play();
    }
    /// <summary>
    /// Restores the taskbar button that a hidden start turned off, then brings the window to normal
    /// size and focus.
    /// </summary>
    private void ShowLauncher() { ShowInTaskbar = true; Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// The page loads and the alert loop both pass through here. That keeps the icon lookup in
    /// ShowEventNotice and the alert schedule on the newest feed.
    /// </summary>
    private void RememberEvents(EventsFeed feed)
    {
        alertFeed = feed;
        eventAlerts.Sync(feed, Environment.TickCount64);
    }
    /// <summary>
    /// The preferences dialog lists event names from the feed, so a feed is loaded first if none is
    /// cached. On failure a message box is shown and nothing is sent to the page.
    /// </summary>
    private async Task ConfigureEventNotifications()
    {
        if (alertFeed is null)
        {
            try { RememberEvents(await alertEventsClient.Load(config.AccountApiUrl, shutdown.Token)); }
            catch { WinFormsMessageBox.Show(this, "Não foi possível carregar a agenda. Verifique a conexão e tente novamente.", "Eventos"); return; }
        }
        // The names are distinct and sorted, or an empty array while no feed exists.
        Send(new { type = "eventNotificationPreferences", enabled = alertPreferences.Enabled, sound = alertPreferences.Sound, keepInTray = alertPreferences.KeepInTray, excluded = alertPreferences.Excluded, names = alertFeed?.Events.Select(x => x.Name).Distinct().Order().ToArray() ?? [] });
    }
    private string AlertPreferencesPath => Path.Combine(user, "event-notifications.json");
    private string RememberedAccountPath => Path.Combine(user, "remembered-account.bin");
    /// <summary>
    /// Always answers the page. When nothing is stored or the stored JSON fails to load or parse,
    /// the fields are empty and remember is false. A corrupt file is cleared so the same failure
    /// does not repeat.
    /// </summary>
    private void SendRememberedAccount()
    {
        RememberedAccount? remembered = null;
        try
        {
            var json = RememberedSession.Load(RememberedAccountPath);
            if (json is not null) remembered = JsonSerializer.Deserialize<RememberedAccount>(json);
        }
        catch { RememberedSession.Clear(RememberedAccountPath); }
        Send(new { type = "rememberedAccount", username = remembered?.Username ?? "", password = remembered?.Password ?? "", remember = remembered is not null });
    }
    private void SendStartup() => Send(new { type = "windowsStartup", enabled = startup.Enabled, registered = startup.Registered, message = startupError });
    private string SessionPath => Path.Combine(user, "session.bin");
    /// <summary>
    /// A new GraphicsOptions is built on each access, always pointing at the same backup file in the
    /// user folder.
    /// </summary>
    private GraphicsOptions Options => new(Path.Combine(user, "client-options-backup.json"));
    /// <summary>
    /// Decides whether SaveSession writes the session to disk. Login and RestoreSession set it;
    /// logout and forgetRememberedAccount clear it.
    /// </summary>
    private bool rememberSession;
    /// <summary>
    /// Holds the signed-in session; null means signed out. Every wallet, refresh and logout action
    /// depends on it.
    /// </summary>
    private AccountApi? accountApi;
    /// <summary>
    /// Kept apart from accountApi so that password recovery never touches the sign-in session. It
    /// is created on first use and reused after that.
    /// </summary>
    private AccountApi? recoveryApi;
    private bool recoveryBusy;
    private bool accountBusy;
    private bool eventsBusy;
    private bool newsBusy;
    private bool homeOverviewBusy;
    /// <summary>
    /// Holds the token source of the newest ranking request. A new request cancels the previous
    /// one, so only the latest answer reaches the page.
    /// </summary>
    private CancellationTokenSource? rankingRequest;
    private CancellationTokenSource? marketRequest;
    /// <summary>
    /// Stops overlapping status checks when a timer tick arrives while one is still pending.
    /// </summary>
    private bool statusRequest;
    /// <summary>
    /// Cancelled in FormClosing. Every network call receives its token, and every Send after an
    /// await checks it first.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private readonly Settings config;
    private Updater? updater;
    private Process? game;
    /// <summary>
    /// Token source for the running Work. The primary action cancels it to pause a download. It is
    /// null whenever no work runs.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// busy is true for the whole of Work. paused is set when Work ended by cancellation and is
    /// cleared at the next start.
    /// </summary>
    private bool busy, paused;
    /// <summary>
    /// True only while StartupCheck's Work runs. A primary press then queues a launch instead of
    /// pausing the download.
    /// </summary>
    private bool autoChecking;
    /// <summary>
    /// Set when the user presses play during a check. LaunchIfRequested and StartupCheck consume it
    /// once the check ends.
    /// </summary>
    private bool launchAfterCheck;
    /// <summary>
    /// Remembers, for this run only, that the user chose to stay in a launcher folder inside
    /// OneDrive, so the warning is not repeated.
    /// </summary>
    private bool cloudAccepted;
    private string lastErrorCode = "";
    /// <summary>
    /// The game folder; empty means none has been chosen yet.
    /// </summary>
    private string install = "";
    /// <summary>
    /// The last state sent to the page. Launch logic compares it with "ready", and the primary
    /// action compares it with "downloading".
    /// </summary>
    private string state = "uninstalled";
    /// <summary>
    /// Set only after a successful install. Launch runs the check again when this is ten minutes
    /// old or more.
    /// </summary>
    private DateTime verifiedAt = DateTime.MinValue;
    public LauncherWindow(bool startHidden, EventWaitHandle activate)
    {
        Text = "MU VELNERIA"; Icon = Icon.ExtractAssociatedIcon(WinFormsApplication.ExecutablePath)!; ShowIcon = true; ShowInTaskbar = true; FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(10, 7, 17);
        Padding = new Padding(1);
        MinimumSize = new Size(960, 650);
        Size = new Size(1440, 920); StartPosition = FormStartPosition.CenterScreen;
        // Limits maximizing to the working area, so the borderless window does not cover the
        // taskbar.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        // If the default size does not fit the screen, it is shrunk to the working area with a
        // 12-pixel margin, never below 640×480. For example, a 1366×768 area at the origin becomes
        // bounds (12, 12, 1342, 744).
        Shown += (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            if (Width > area.Width || Height > area.Height)
                Bounds = new Rectangle(area.X + 12, area.Y + 12, Math.Max(640, area.Width - 24), Math.Max(480, area.Height - 24));
        };
        // Read from launcher.json beside the executable. A missing or invalid file throws here,
        // before the window appears; a JSON null yields default Settings.
        config = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"))) ?? new();
        // TryAdd keeps any links the file defines; the defaults only fill gaps.
        config.Links.TryAdd("news", "https://portal.example/news");
        config.Links.TryAdd("account", "https://portal.example/panel/account/info");
        config.Links.TryAdd("register", "https://portal.example/register");
        Directory.CreateDirectory(user);
        startup = new WindowsStartup(user);
        // Applies the saved startup preference again on every start. A failure is only recorded,
        // and shown when the page asks for startup settings.
        try { startup.Apply(startup.Enabled); }
        catch { startupError = "Não foi possível configurar o início com o Windows. Tente novamente em Ajustes."; }
        // For a hidden start, opacity 0 keeps the window from flashing while the form is first
        // shown. The Shown handler then hides it and restores opacity, so a later ShowLauncher
        // displays it normally.
        if (startHidden)
        {
            ShowInTaskbar = false; Opacity = 0;
            Shown += (_, _) => { Hide(); Opacity = 1; };
        }
        alertPreferences = EventNotificationPreferences.Load(AlertPreferencesPath);
        // The tray icon is visible in every mode, whatever the alert preferences say.
        eventTray.Icon = Icon!;
        eventTray.Text = "MU Velneria • Eventos";
        eventTray.Visible = true;
        var tray = new ContextMenuStrip();
        tray.Items.Add("Abrir launcher", null, (_, _) => ShowLauncher());
        tray.Items.Add("Notificações de eventos", null, async (_, _) => { ShowLauncher(); await ConfigureEventNotifications(); });
        // exitRequested makes FormClosing skip the keep-in-tray hide.
        tray.Items.Add("Sair do launcher", null, (_, _) => { exitRequested = true; Close(); });
        eventTray.ContextMenuStrip = tray;
        eventTray.DoubleClick += (_, _) => ShowLauncher();
        eventTray.BalloonTipClicked += (_, _) => ShowLauncher();
        alertTimer.Tick += async (_, _) =>
        {
            // WaitOne(0) checks the handle without blocking, once per tick.
            if (activate.WaitOne(0)) ShowLauncher();
            await TickAlerts();
        };
        alertTimer.Start();
        // Later lines override earlier ones: first the saved path, then the default folder if
        // main.exe is in it, then the launcher folder when configured, then the launcher's own
        // folder if the executable sits beside it, and last local client mode.
        var saved = Path.Combine(user, "installation.txt");
        if (File.Exists(saved)) install = File.ReadAllText(saved);
        if (string.IsNullOrEmpty(install) && File.Exists(Path.Combine(config.DefaultInstallDirectory, "main.exe"))) install = config.DefaultInstallDirectory;
        if (config.InstallInLauncherFolder) install = LauncherFolder;
        if (!string.IsNullOrWhiteSpace(config.Executable) && File.Exists(Path.Combine(AppContext.BaseDirectory, config.Executable))) install = AppContext.BaseDirectory;
        if (config.LocalClientMode) install = AppContext.BaseDirectory;
        Controls.Add(web);
        // Initialize runs in Load. Any failure there shows a message about the WebView2 runtime
        // and leaves the window open with no content.
        Load += async (_, _) =>
        {
            try { await Initialize(); }
            catch (Exception ex) { WinFormsMessageBox.Show("Não foi possível iniciar a interface. Verifique se o Microsoft Edge WebView2 Runtime está instalado.\n\nDownload oficial: https://developer.microsoft.com/microsoft-edge/webview2/\n\nDetalhe: " + ex.Message, "MU Velneria — requisito da interface"); }
        };
        FormClosing += (_, e) =>
        {
            // Close called from code also reports UserClosing. So the page's close command and the
            // after-launch close also hide to the tray, unless exitRequested was set first.
            if (!exitRequested && alertPreferences.KeepInTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            // Cancelling here makes pending awaits end, and their Send checks see the shutdown
            // token and stay silent.
            operation?.Cancel(); shutdown.Cancel(); marketRequest?.Cancel(); rankingRequest?.Cancel(); serverStatusTimer.Stop();
        };
        FormClosed += (_, _) =>
        {
            alertTimer.Stop();
            alertTimer.Dispose();
            eventTray.Visible = false;
            eventTray.Dispose();
            eventNotice?.Dispose();
            alertEventsClient.Dispose();
            serverStatusTimer.Dispose(); serverStatusClient.Dispose(); newsClient.Dispose(); eventsClient.Dispose(); marketClient.Dispose(); rankingClient.Dispose();
            homeRankingClient.Dispose(); accountApi?.Dispose(); recoveryApi?.Dispose(); shutdown.Dispose();
        };
        // News throttles itself to 60 seconds. With this 30-second interval it reloads about every
        // other tick, while status reloads every tick.
        serverStatusTimer.Tick += async (_, _) => { await RefreshServerStatus(); await RefreshNews(); };
    }

    /// <summary>
    /// Creates a WebView2 profile under the user folder and serves the prepared UI assets from a
    /// virtual host. It turns off zoom, accelerator keys, dev tools and context menus, and blocks
    /// navigation away from the index page, new windows and all permission requests.
    /// </summary>
    private async Task Initialize()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(user, "WebView2"));
        await web.EnsureCoreWebView2Async(environment);
        web.CoreWebView2.SetVirtualHostNameToFolderMapping("launcher.velneria", UiAssets.Prepare(user), CoreWebView2HostResourceAccessKind.DenyCors);
        web.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true;
        web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.CoreWebView2.Settings.IsZoomControlEnabled = false;
        web.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        web.ZoomFactor = 1;
        // Zoom can still change, for example from the system, so any drift beyond 0.001 is snapped
        // back to 1.
        web.ZoomFactorChanged += (_, _) => { if (Math.Abs(web.ZoomFactor - 1) > 0.001) web.ZoomFactor = 1; }; 
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // Only the index page may load. External pages open in the default browser through
        // Process.Start in Dispatch instead.
        web.CoreWebView2.NavigationStarting += (_, e) => { if (e.Uri != "https://launcher.velneria/index.html") e.Cancel = true; };
        web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        web.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        web.CoreWebView2.WebMessageReceived += async (_, e) =>
        {
            // Messages from any other source are ignored.
            if (e.Source != "https://launcher.velneria/index.html") return;
            // A JSON null yields no command and is skipped. Any exception a command does not catch
            // itself ends up in Fail and sets the error status.
            try { if (JsonSerializer.Deserialize<Command>(e.WebMessageAsJson) is { } command) await Dispatch(command); }
            catch (Exception ex) { Fail(ex); }
        };
        // Set last, so every handler is already attached before the page can post "init".
        web.Source = new Uri("https://launcher.velneria/index.html");
    }
    private readonly RankingClient homeRankingClient = new();
    private readonly RankingClient rankingClient = new();
    private readonly MarketClient marketClient = new();
    private readonly WinFormsTimer serverStatusTimer = new() { Interval = 30000 };
    /// <summary>
    /// Any failure, including an unset API address, sends online as null, which leaves the page
    /// with an unknown status instead of a stale one.
    /// </summary>
    private async Task RefreshServerStatus()
    {
        if (statusRequest || shutdown.IsCancellationRequested) return;
        statusRequest = true;
        try
        {
            if (string.IsNullOrWhiteSpace(config.AccountApiUrl)) throw new IOException("API não configurada.");
            var status = await serverStatusClient.Get(config.AccountApiUrl, shutdown.Token);
            if (!IsDisposed && !shutdown.IsCancellationRequested)
                Send(new { type = "serverStatus", online = status.Online, checkedAt = status.CheckedAt });
        }
        catch (Exception)
        {
            if (!IsDisposed && !shutdown.IsCancellationRequested)
                Send(new { type = "serverStatus", online = (bool?)null, checkedAt = (string?)null });
        }
        finally { statusRequest = false; }
    }
    /// <summary>
    /// Runs both loads in parallel. Each one sends its own result or error, so one failing never
    /// hides the other.
    /// </summary>
    private async Task RefreshHomeOverview()
    {
        if (homeOverviewBusy || shutdown.IsCancellationRequested) return;
        homeOverviewBusy = true;
        try
        {
            await Task.WhenAll(HomeRanking(), HomeEvents());
        }
        finally { homeOverviewBusy = false; }
    }
    private async Task HomeRanking()
    {
        try
        {
            // The home card always asks for the resets ranking over the general period.
            var document = await homeRankingClient.Load(config.AccountApiUrl, "resets", "general", shutdown.Token);
            if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "homeRanking", data = document });
        }
        catch { if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "homeRankingError" }); }
    }
    private async Task HomeEvents()
    {
        try
        {
            // WaitAsync stops waiting after 10 seconds and the resulting timeout error becomes
            // homeEventsError; the Load itself is not cancelled by that timeout.
            var feed = await eventsClient.Load(config.AccountApiUrl, shutdown.Token).WaitAsync(TimeSpan.FromSeconds(10), shutdown.Token);
            if (!IsDisposed && !shutdown.IsCancellationRequested) { RememberEvents(feed); Send(new { type = "homeEvents", data = feed }); }
        }
        catch { if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "homeEventsError" }); }
    }

    /// <summary>
    /// Imports the exported session and proves it valid with a Profile call. Nothing is sent when
    /// no session is saved or no API is configured. On any failure the session is discarded and its
    /// file cleared, unless a login has replaced it meanwhile.
    /// </summary>
    private async Task RestoreSession()
    {
        AccountApi? api = null;
        try
        {
            var export = RememberedSession.Load(SessionPath);
            if (export is null || string.IsNullOrWhiteSpace(config.AccountApiUrl)) return;
            accountApi = api = new AccountApi(config.AccountApiUrl);
            api.ImportSession(export);
            var profile = await api.Profile();
            // A login made meanwhile replaced this API and owns the session from then on.
            if (accountApi != api) return;
            rememberSession = true;
            Send(new { type = "profile", profile, remembered = true });
        }
        catch
        {
            api?.Dispose();
            if (accountApi != api) return;
            accountApi = null;
            rememberSession = false;
            RememberedSession.Clear(SessionPath);
        }
    }
    /// <summary>
    /// Called after login and refresh, so the session export on disk follows the latest state of
    /// accountApi.
    /// </summary>
    private void SaveSession()
    {
        if (rememberSession && accountApi is not null) RememberedSession.Save(SessionPath, accountApi.ExportSession());
    }
    private async Task RefreshNews()
    {
        // newsChecked is set before the await, so a failed load is also throttled for 60 seconds.
        if (newsBusy || shutdown.IsCancellationRequested || DateTime.UtcNow - newsChecked < TimeSpan.FromSeconds(60)) return;
        newsBusy = true;
        newsChecked = DateTime.UtcNow;
        try
        {
            var news = await newsClient.Load(config.AccountApiUrl, shutdown.Token);
            if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "news", items = news });
        }
        catch
        {
            if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "newsError" });
        }
        finally { newsBusy = false; }
    }
    private void Send(object data) => web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data));
    /// <summary>
    /// The installed version is read from disk again on each call, so the page sees changes right
    /// after an install.
    /// </summary>
    private void Status(string status, string? message = null)
    {
        state = status;
        Send(new
        {
            type = "status",
            state,
            message,
            install,
            installed = InstalledVersion(),
            fileCount = updater?.ManagedFiles.Count
        });
    }
    private string InstalledVersion()
    {
        try
        {
            // Any failure, whether a missing folder, bad JSON or a missing or non-string Version,
            // falls to the catch and yields "—".
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(install, ".velneria", "installed.json")));
            return document.RootElement.GetProperty("Version").GetString() ?? "—";
        }
        catch { return "—"; }
    }
    /// <summary>
    /// The tracked process counts first. Otherwise every process with the executable's name is
    /// checked against the full path. A process whose main module cannot be read counts as running,
    /// so install work is held back rather than risked.
    /// </summary>
    private bool Running()
    {
        if (game is { HasExited: false }) return true;
        if (string.IsNullOrEmpty(config.Executable) || string.IsNullOrEmpty(install)) return false;
        var executable = Security.SafePath(install, config.Executable);
        var name = Path.GetFileNameWithoutExtension(executable);
        foreach (var process in Process.GetProcessesByName(name))
        {
            try { if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }
            finally { process.Dispose(); }
        }
        return false;
    }
    private void SetUpdater(bool deep = false)
    {
        updater?.Dispose();
        // Each run gets a fresh updater and the old one is disposed. Progress arrives from the
        // worker thread and is marshalled with BeginInvoke. It also updates state, which the
        // primary action reads to detect "downloading".
        updater = new(config, install) { GameRunning = Running, AllowUnpublishedClient = true, FullScan = deep, Progress = p => BeginInvoke(() => {
            state = p.State;
            Send(new { type = "progress", p.State, p.File, p.Done, p.Total, p.Speed, p.Eta, p.Version, installed = InstalledVersion(), fileCount = updater?.ManagedFiles.Count });
        }) };
    }
    private void Fail(Exception ex)
    {
        // The exception type name is stored for the diagnostics export. The first matching case
        // picks the message, and ex.Message is the fallback.
        lastErrorCode = ex.GetType().Name;
        var message = ex is OperationCanceledException ? "Operação interrompida. Você pode continuar." :
            ex is HttpRequestException ? "Sem conexão com o servidor de atualização. Verifique sua internet e clique em Tentar novamente." :
            ex is IOException io && ((io.HResult & 0xFFFF) is 32 or 33) ? "Um arquivo do jogo está em uso por outro programa (normalmente o antivírus ou o próprio jogo). Feche o jogo, aguarde alguns segundos e clique em Tentar novamente." :
            ex is UnauthorizedAccessException && !string.IsNullOrEmpty(install) && !CanWrite(install) ? $"Sem permissão para gravar em \"{install}\". " + (config.InstallInLauncherFolder ? $"Mova o launcher para {SuggestedFolder} e abra de novo." : $"Clique em Pasta do jogo (Ajustes) e escolha outra, ex.: {SuggestedFolder}.") :
            ex.Message;
        Status("error", message);
    }
    /// <summary>
    /// Returns at once while busy. Local client mode skips updating entirely. Otherwise both a
    /// manifest URL and a public key are required, and ChooseFolder may prompt for a folder or move
    /// the launcher before any work starts.
    /// </summary>
    private async Task Work(bool download, bool deep = false)
    {
        if (busy) return;
        if (config.LocalClientMode)
        {
            install = AppContext.BaseDirectory;
            var executable = !string.IsNullOrEmpty(config.Executable) && File.Exists(Security.SafePath(install, config.Executable));
            Status(executable ? "ready" : "error", executable ? "Modo de teste local: main.exe encontrado. Atualizações automáticas ainda não configuradas." : "Extraia este launcher na mesma pasta do main.exe.");
            return;
        }
        if (string.IsNullOrEmpty(config.ManifestUrl) || string.IsNullOrEmpty(config.PublicKeyPem))
        {
            Status("error", "Configure o manifesto HTTPS e a chave pública em launcher.json.");
            return;
        }
        if (!ChooseFolder(false)) return;
        busy = true; paused = false;
        operation = new();
        try
        {
            SetUpdater(deep);
            // Checking and downloading run on the thread pool, keeping the window responsive. The
            // install step runs only when download is true.
            await Task.Run(async () => { await updater.Check(operation.Token); if (download) await updater.Install(operation.Token); });
            // Only a completed install that leaves the updater Ready counts as verified. A
            // check-only run never refreshes verifiedAt.
            if (download && updater?.Ready == true) verifiedAt = DateTime.UtcNow;
        }
        catch (OperationCanceledException)
        {
            // paused stops LaunchIfRequested and StartupCheck from launching after a pause the
            // user chose.
            paused = true;
            Status("paused", "Download pausado. Os arquivos temporários foram preservados.");
        }
        catch (Exception ex) { Fail(ex); }
        finally { busy = false; operation.Dispose(); operation = null; }
    }
    /// <summary>
    /// Returns true when install is ready for use. In launcher-folder mode the folder is accepted
    /// if it is writable and either outside OneDrive or already accepted. Otherwise the user may
    /// move the launcher, which closes this window and returns false, or continue when the folder
    /// is writable.
    /// </summary>
    private bool ChooseFolder(bool force)
    {
        if (config.InstallInLauncherFolder)
        {
            install = LauncherFolder;
            var writable = CanWrite(install);
            var cloud = InOneDrive(install);
            if (writable && !(cloud && !cloudAccepted)) return true;
            var why = cloud
                ? "está dentro do OneDrive, que sincroniza e trava os arquivos enquanto o jogo é baixado (causa erros de download)"
                : "é uma pasta onde o Windows não permite gravar sem administrador";
            var choice = WinFormsMessageBox.Show($"A pasta do launcher {why}:\n\n{install}\n\n"
                + $"Sim = mover o launcher para {SuggestedFolder} e instalar o jogo lá (recomendado). Um atalho é criado na Área de Trabalho.\n"
                + (writable ? "Não = continuar nesta pasta mesmo assim." : "Não = cancelar."),
                "MU Velneria - pasta do jogo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (choice == DialogResult.Yes) { Relocate(); return false; }
            if (writable) { cloudAccepted = true; return true; }
            Status("error", $"Sem permissão para gravar em \"{install}\". Mova o launcher para {SuggestedFolder} e abra de novo.");
            return false;
        }
        // Without force, an existing writable folder is kept without a prompt. The "folder"
        // command passes force to always show the dialog.
        if (!force && !string.IsNullOrEmpty(install) && CanWrite(install)) return true;
        while (true)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Escolha a pasta do cliente MU Velneria (ex.: C:\\MuVelneria). Evite Arquivos de Programas.",
                UseDescriptionForTitle = true, ShowNewFolderButton = true,
                InitialDirectory = string.IsNullOrEmpty(install) ? (Directory.Exists(SuggestedFolder) ? SuggestedFolder : Path.GetPathRoot(SuggestedFolder)!) : install
            };
            // Cancelling the dialog returns false, so Work stops without starting.
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            var chosen = dialog.SelectedPath;
            if (CanWrite(chosen)) { install = chosen; break; }
            var answer = WinFormsMessageBox.Show($"O Windows não permite que o launcher grave arquivos em:\n\n{chosen}\n\n(Pastas como Arquivos de Programas exigem administrador.)\n\nSim = instalar em {SuggestedFolder}\nNão = escolher outra pasta", "MU Velneria - pasta sem permissão", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (answer == DialogResult.Cancel) return false;
            // The loop repeats until a writable folder is chosen, the user cancels, or Yes is
            // picked and the suggested folder is writable. If that folder is not writable, the
            // dialog opens again.
            if (answer == DialogResult.Yes && CanWrite(SuggestedFolder))
            {
                install = SuggestedFolder;
                break;
            }
        }
        // Only a folder picked through the dialog is saved; launcher-folder mode never writes this
        // file.
        File.WriteAllText(Path.Combine(user, "installation.txt"), install);
        Status("idle", "Clique em Jogar para verificar os arquivos e iniciar o jogo.");
        return true;
    }
    private static bool InOneDrive(string dir)
    {
        var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(root) &&
                full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // The fallback also flags any path segment that begins with OneDrive, such as "D:\OneDrive
        // - Org\Games", even when no variable is set.
        return full.Contains(Path.DirectorySeparatorChar + "OneDrive", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Copies the running executable and launcher.json to the suggested folder and makes a desktop
    /// shortcut when WScript.Shell is available; shortcut errors are ignored. It then starts the
    /// copy and closes this window. Any copy or start failure tells the user how to move the files
    /// by hand.
    /// </summary>
    private void Relocate()
    {
        try
        {
            var target = SuggestedFolder;
            if (!CanWrite(target)) throw new IOException($"Sem permissão para criar {target}.");
            var self = Path.Combine(target, "Mu Velneria Season6.exe");
            File.Copy(Environment.ProcessPath!, self, true);
            File.Copy(Path.Combine(LauncherFolder, "launcher.json"), Path.Combine(target, "launcher.json"), true);
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is not null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    dynamic shortcut = shell.CreateShortcut(Path.Combine(desktop, "MU Velneria.lnk"));
                    shortcut.TargetPath = self; shortcut.WorkingDirectory = target;
                    shortcut.IconLocation = self + ",0"; shortcut.Save();
                }
            }
            catch { }
            // The copy receives "--after-relocate" and this process id as separate arguments.
            Process.Start(new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = target, ArgumentList = { "--after-relocate", Environment.ProcessId.ToString() } });
            exitRequested = true;
            // exitRequested keeps the tray setting from merely hiding the window. BeginInvoke
            // defers Close until the current message box and ChooseFolder calls have returned.
            BeginInvoke(Close);
        }
        catch (Exception ex)
        {
            WinFormsMessageBox.Show($"Não foi possível mover o launcher: {ex.Message}\n\nCopie o Mu Velneria Season6.exe e o launcher.json para {SuggestedFolder} e abra de lá.", "MU Velneria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Status("error", $"Mova o launcher para {SuggestedFolder} e abra de novo.");
        }
    }
    /// <summary>
    /// One case per page action; unknown actions fall through and nothing happens.
    /// </summary>
    private async Task Dispatch(Command cmd)
    {
        switch (cmd.action)
        {
            case "init":
                // Configuration goes first, then startup settings, the remembered account and an
                // initial status. The refreshes are started without waiting, but RestoreSession is
                // awaited, so the update check starts only after the session is settled.
                Send(new
                {
                    type = "config",
                    config.Title,
                    config.Description,
                    config.Links,
                    executable = config.Executable,
                    localClientMode = config.LocalClientMode,
                    accountApiConfigured = !string.IsNullOrWhiteSpace(config.AccountApiUrl),
                    marketOrigin = string.IsNullOrWhiteSpace(config.AccountApiUrl) ? null : new Uri(config.AccountApiUrl).GetLeftPart(UriPartial.Authority),
                    launcherVersion = WinFormsApplication.ProductVersion.Split('+')[0]
                });
                SendStartup();
                SendRememberedAccount();
                Status("uninstalled");
                serverStatusTimer.Start();
                _ = RefreshServerStatus();
                _ = RefreshNews();
                _ = RefreshHomeOverview();
                await RestoreSession();
                if (!string.IsNullOrEmpty(install))
                {
                    if (config.AutoUpdateClient && !config.LocalClientMode) _ = StartupCheck();
                    else Status("idle", "Clique em Jogar para verificar os arquivos e iniciar o jogo.");
                }
                break;
            case "saveEventNotifications":
                try
                {
                    // The preferences arrive as a JSON string in key and are checked before use:
                    // Excluded must be non-null, hold at most 100 names, and each name must be at
                    // most 160 characters long. They are saved before being swapped in, and the
                    // refresh timestamp is reset to force a feed reload.
                    var preferences = JsonSerializer.Deserialize<EventNotificationPreferences>(cmd.key ?? "") ?? throw new IOException("Preferências inválidas.");
                    if (preferences.Excluded is null || preferences.Excluded.Count > 100 || preferences.Excluded.Any(x => x is null || x.Length > 160))
                        throw new IOException("Seleção inválida.");
                    preferences.Save(AlertPreferencesPath);
                    alertPreferences = preferences;
                    lastAlertRefresh = -60000;
                    Send(new { type = "eventNotificationsSaved" });
                }
                catch (Exception) { Send(new { type = "eventNotificationsSaveError", message = "Não foi possível salvar. Tente novamente." }); }
                break;
            case "windowsStartup":
                SendStartup();
                break;
            case "setWindowsStartup":
                // Only the exact text "true" enables start with Windows; any other value disables
                // it.
                try { startup.Apply(cmd.key == "true"); startupError = "Preferência salva. Ao iniciar com o Windows, o launcher ficará na bandeja."; }
                catch { startupError = "Não foi possível alterar a inicialização do Windows. Tente novamente."; }
                SendStartup();
                break;
            case "testEventNotification":
                // Test notices use the first feed event's name, or a fixed name when no feed is
                // loaded, with Starting false.
                ShowEventNotice([new(alertFeed?.Events.FirstOrDefault()?.Name ?? "Moon Rabbit", false)], alertPreferences.Sound);
                break;
            case "eventNotifications":
                await ConfigureEventNotifications();
                break;
            case "homeOverview":
                await RefreshHomeOverview();
                break;
            case "clientOptions":
            case "saveClientOption":
            case "restoreClientOptions":
                try
                {
                    // Set, Restore and Read all work on the install folder and return the current
                    // values, which are sent back in every case. Only the reading action gets the
                    // "loaded" wording.
                    var values = cmd.action == "saveClientOption"
                        ? Options.Set(install, cmd.option ?? "", cmd.value ?? "")
                        : cmd.action == "restoreClientOptions" ? Options.Restore(install) : Options.Read(install);
                    Send(new
                    {
                        type = "clientOptions",
                        values,
                        message = cmd.action == "clientOptions" ? "Opções carregadas do client. Alterações valem na próxima abertura do jogo." : "Opções salvas. Abra o jogo novamente para aplicar."
                    });
                }
                catch (Exception ex) { Send(new { type = "clientOptionsError", message = ex.Message }); }
                break;
            case "recover":
            case "recoveryCaptcha":
                // A second recovery request while one is pending is dropped without any answer.
                if (recoveryBusy) break;
                recoveryBusy = true;
                try
                {
                    if (string.IsNullOrWhiteSpace(config.AccountApiUrl)) throw new IOException("API não configurada.");
                    recoveryApi ??= new AccountApi(config.AccountApiUrl);
                    if (cmd.action == "recoveryCaptcha")
                    {
                        Send(new { type = "recoveryCaptcha", image = await recoveryApi.RecoveryCaptcha() });
                    }
                    else
                    {
                        var message = await recoveryApi.Recover(cmd.username ?? "", cmd.email ?? "", cmd.captcha ?? "");
                        Send(new { type = "recovered", message });
                    }
                }
                catch (Exception ex) { Send(new { type = "recoveryError", message = ex.Message }); }
                finally { recoveryBusy = false; }
                break;
            case "events":
                // An overlapping request is answered at once with an error that carries its own
                // requestId, so the page can stop waiting for it.
                if (eventsBusy) { Send(new { type = "eventsError", requestId = cmd.key }); break; }
                eventsBusy = true;
                try
                {
                    var feed = await eventsClient.Load(config.AccountApiUrl, shutdown.Token).WaitAsync(TimeSpan.FromSeconds(10), shutdown.Token);
                    if (!IsDisposed && !shutdown.IsCancellationRequested) { RememberEvents(feed); Send(new { type = "events", data = feed, requestId = cmd.key }); }
                }
                catch { if (!IsDisposed && !shutdown.IsCancellationRequested) Send(new { type = "eventsError", requestId = cmd.key }); }
                finally { eventsBusy = false; }
                break;
            case "openNews":
                // The news address comes from newsClient.Open and opens in the default browser.
                if (cmd.key is not null) Process.Start(new ProcessStartInfo(newsClient.Open(cmd.key).AbsoluteUri) { UseShellExecute = true });
                break;
            case "ranking":
                // Each request cancels the previous one and links its own token to shutdown. A
                // cancellation caused by a newer request is swallowed silently. The finally clears
                // the field only while it still points at this request, so a newer request's
                // source is never dropped.
                rankingRequest?.Cancel();
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token))
                {
                    rankingRequest = request;
                    try
                    {
                        if (string.IsNullOrWhiteSpace(config.AccountApiUrl)) throw new IOException("API não configurada.");
                        var document = await rankingClient.Load(config.AccountApiUrl, cmd.rankingType ?? "resets", cmd.period ?? "general", request.Token);
                        if (!request.IsCancellationRequested && !IsDisposed) Send(new { type = "ranking", data = document, requestId = cmd.requestId });
                    }
                    catch (OperationCanceledException) when (request.IsCancellationRequested) { }
                    catch (Exception)
                    {
                        if (!IsDisposed && !shutdown.IsCancellationRequested)
                            Send(new { type = "rankingError", message = "Não foi possível carregar o ranking. Verifique a conexão e a publicação da API atualizada.", requestId = cmd.requestId });
                    }
                    finally { if (rankingRequest == request) rankingRequest = null; }
                }
                break;
            case "rankingProfile":
                if (cmd.key is not null) Process.Start(new ProcessStartInfo(rankingClient.Profile(cmd.key).AbsoluteUri) { UseShellExecute = true });
                break;
            case "market":
                // Same latest-request-wins pattern as the ranking case above.
                marketRequest?.Cancel();
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token))
                {
                    marketRequest = request;
                    try
                    {
                        if (string.IsNullOrWhiteSpace(config.AccountApiUrl)) throw new IOException("API não configurada.");
                        var document = await marketClient.Load(config.AccountApiUrl, cmd.page, cmd.query, cmd.category, cmd.sort, request.Token);
                        if (!request.IsCancellationRequested && !IsDisposed) Send(new { type = "market", data = document, requestId = cmd.requestId });
                    }
                    catch (OperationCanceledException) when (request.IsCancellationRequested) { }
                    catch (Exception)
                    {
                        if (!IsDisposed && !shutdown.IsCancellationRequested)
                            Send(new { type = "marketError", message = "Não foi possível carregar o Market. Verifique a conexão e a publicação da API atualizada.", requestId = cmd.requestId });
                    }
                    finally { if (marketRequest == request) marketRequest = null; }
                }
                break;
            case "openMarketItem":
                // Only a numeric key opens a listing page; any other key is ignored.
                if (long.TryParse(cmd.key, out var itemId)) Process.Start(new ProcessStartInfo(marketClient.ListingPage(itemId).AbsoluteUri) { UseShellExecute = true });
                break;
            case "walletProfile":
            case "pixCreate":
            case "pixStatus":
                // Unlike login, these wallet actions answer when signed out or busy, so the page
                // never waits for nothing.
                if (accountApi is null) { Send(new { type = "walletError", message = "Entre na sua conta para acessar o PIX." }); break; }
                if (accountBusy) { Send(new { type = "walletError", message = "Aguarde a operação atual e tente novamente." }); break; }
                accountBusy = true;
                try
                {
                    if (cmd.action == "walletProfile")
                        Send(new { type = "walletProfile", data = await accountApi.WalletProfile() });
                    else if (cmd.action == "pixCreate")
                        Send(new { type = "pixCreated", data = await accountApi.CreatePix(cmd.amount ?? "", cmd.intent ?? "", cmd.cpf ?? "", cmd.birthdate ?? "", cmd.phone ?? "", cmd.acceptBilling) });
                    else
                    {
                        if (!long.TryParse(cmd.key, out var orderId)) throw new ArgumentException("Pedido inválido.");
                        Send(new { type = "pixStatus", data = await accountApi.PixStatus(orderId) });
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    RememberedSession.Clear(SessionPath);
                    accountApi.Dispose();
                    accountApi = null;
                    Send(new { type = "accountExpired", message = ex.Message });
                    SendRememberedAccount();
                }
                catch (Exception ex) { Send(new { type = "walletError", message = ex.Message }); }
                finally { accountBusy = false; }
                break;
            case "pixCopy":
                // Copies only a non-empty PIX code; otherwise nothing is sent back.
                var pixCode = accountApi?.PixCode;
                if (pixCode is not null && pixCode.Length > 0) { Clipboard.SetText(pixCode); Send(new { type = "pixCopied" }); }
                break;
            case "forgetRememberedAccount":
                // Both saved files are cleared, but the current signed-in session stays active.
                RememberedSession.Clear(RememberedAccountPath);
                RememberedSession.Clear(SessionPath);
                rememberSession = false;
                break;
            case "login":
                if (accountBusy) break;
                accountBusy = true;
                try
                {
                    if (string.IsNullOrWhiteSpace(config.AccountApiUrl)) throw new IOException("A API de conta ainda não foi configurada.");
                    // The old saved session is cleared before the attempt, so a failed login
                    // leaves no stale session on disk. Without remember, saved credentials are
                    // cleared too.
                    RememberedSession.Clear(SessionPath);
                    if (!cmd.remember) RememberedSession.Clear(RememberedAccountPath);
                    rememberSession = cmd.remember;
                    accountApi?.Dispose();
                    // Each login gets a fresh AccountApi. On success the credentials are saved if
                    // remember was ticked, then the session is saved. On failure the API is
                    // disposed and the user stays signed out.
                    accountApi = new AccountApi(config.AccountApiUrl);
                    var profile = await accountApi.Login(cmd.username ?? "", cmd.password ?? "");
                    if (cmd.remember) RememberedSession.Save(RememberedAccountPath, JsonSerializer.Serialize(new RememberedAccount(cmd.username ?? "", cmd.password ?? "")));
                    SaveSession();
                    Send(new { type = "profile", profile });
                }
                catch (Exception ex)
                {
                    accountApi?.Dispose();
                    accountApi = null;
                    Send(new { type = "accountError", message = ex.Message });
                }
                finally { accountBusy = false; }
                break;
            case "refreshAccount":
                if (accountApi is null) { Send(new { type = "accountError", message = "Entre na sua conta primeiro." }); break; }
                if (accountBusy)
                    break;
                accountBusy = true;
                try
                {
                    var profile = await accountApi.Profile();
                    SaveSession();
                    Send(new { type = "profile", profile });
                }
                catch (UnauthorizedAccessException ex)
                {
                    RememberedSession.Clear(SessionPath);
                    accountApi.Dispose();
                    accountApi = null;
                    Send(new { type = "accountExpired", message = ex.Message });
                    SendRememberedAccount();
                }
                catch (Exception ex) { Send(new { type = "accountError", message = ex.Message }); }
                finally { accountBusy = false; }
                break;
            case "logout":
                // A busy account call makes logout do nothing. Otherwise local state is cleared
                // even if the server logout fails, and signedOut is always sent.
                if (accountBusy) break;
                RememberedSession.Clear(SessionPath);
                rememberSession = false;
                accountBusy = true;
                try { if (accountApi is not null) await accountApi.Logout(); } catch { }
                finally
                {
                    accountApi?.Dispose(); accountApi = null; accountBusy = false;
                    Send(new { type = "signedOut" });
                    SendRememberedAccount();
                }
                break;
            case "primary":
                if (busy)
                {
                    // While busy, a user-started download is paused. During a check or the startup
                    // auto-update the press is queued instead, and the game launches when the
                    // check ends.
                    if (state == "downloading" && !autoChecking) operation?.Cancel();
                    else { launchAfterCheck = true; Status(state, "Verificando os arquivos. O jogo abre assim que terminar."); }
                    break;
                }
                await Launch();
                break;
            case "verify":
                // A check only, with no download; it launches afterwards if play was pressed
                // meanwhile.
                await Work(false);
                await LaunchIfRequested();
                break;
            case "repair":
                // Repair downloads with a full scan and then launches if play was pressed
                // meanwhile.
                await Work(true, true);
                await LaunchIfRequested();
                break;
            case "folder":
                // Forces the folder dialog and, when auto-update is on, starts checking the new
                // folder right away.
                if (!busy && ChooseFolder(true) && config.AutoUpdateClient && !config.LocalClientMode) _ = StartupCheck();
                break;
            case "openFolder":
                // A folder is asked for only when the current one does not exist. The folder opens
                // only if it exists after that.
                if (Directory.Exists(install) || ChooseFolder(true))
                    if (Directory.Exists(install))
                        Process.Start(new ProcessStartInfo(install) { UseShellExecute = true });
                break;
            case "link":
                // Only keys listed in config.Links open. Security.Https is called on the address
                // before the browser starts; an unknown key only shows a message.
                if (cmd.key is not null && config.Links.TryGetValue(cmd.key, out var page))
                {
                    Security.Https(page);
                    Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                }
                else Status(state, "Este acesso ainda não foi configurado.");
                break;
            case "selfUpdate":
                // Does nothing while busy or while the game runs. The running executable is copied
                // into a new, uniquely named folder and started with the update flag, the launcher
                // folder and this process id. exitRequested is set but the window is not closed
                // here.
                if (busy || Running()) break;
                if (string.IsNullOrEmpty(config.LauncherManifestUrl))
                {
                    Status(state, "Autoatualização do launcher ainda não configurada.");
                    break;
                }
                var helperFolder = Path.Combine(user, "update-helper", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helperFolder);
                var helper = Path.Combine(helperFolder, "MU.Velneria.Update.exe");
                File.Copy(WinFormsApplication.ExecutablePath, helper, true);
                var start = new ProcessStartInfo(helper)
                {
                    UseShellExecute = false,
                    WorkingDirectory = helperFolder,
                    ArgumentList = { "--apply-launcher-update", AppContext.BaseDirectory, Environment.ProcessId.ToString() }
                };
                Process.Start(start);
                exitRequested = true;
                Status(state, "O auxiliar verificará a assinatura e atualizará o launcher com uma cópia de recuperação.");
                break;
            case "checkCompatibility":
                Send(new { type = "compatibility", data = CompatibilityCheck.Capture(install) });
                break;
            case "exportDiagnostics":
                // The report lists state, configuration flags, versions, the last exception type
                // name and whether a session exists, followed by the indented compatibility JSON.
                using (var save = new SaveFileDialog { Filter = "Diagnóstico de texto|*.txt", FileName = "MU-Velneria-diagnostico.txt" })
                if (save.ShowDialog() == DialogResult.OK)
                {
                    var diagnostics = "MU VELNERIA — Diagnóstico\r\n"
                        + $"Launcher: {WinFormsApplication.ProductVersion.Split('+')[0]}\r\n"
                        + $"Estado: {state}\r\n"
                        + $"Modo local: {config.LocalClientMode}\r\n"
                        + $"Manifesto configurado: {!string.IsNullOrWhiteSpace(config.ManifestUrl)}\r\n"
                        + $"Auto update configurado: {!string.IsNullOrWhiteSpace(config.LauncherManifestUrl)}\r\n"
                        + $"Cliente: {InstalledVersion()}\r\n"
                        + $"WebView2: {web.CoreWebView2.Environment.BrowserVersionString}\r\n"
                        + $"Windows: {Environment.OSVersion.Version}\r\n"
                        + $"Última falha técnica: {lastErrorCode}\r\n"
                        + $"Sessão autenticada: {accountApi is not null}\r\n\r\n"
                        + "Não contém senha, cookies, email, nome de usuário ou chave privada.\r\n";
                    File.WriteAllText(save.FileName, diagnostics + "\r\nCompatibilidade deste computador:\r\n" + JsonSerializer.Serialize(CompatibilityCheck.Capture(install), new JsonSerializerOptions { WriteIndented = true }));
                    Status(state, "Diagnóstico exportado sem credenciais ou dados pessoais.");
                }
                break;
            // Runs only when the window is not maximized and the edge name is in the table; any
            // other key matches no case and is ignored. The mapped edge code is sent to the window
            // after releasing mouse capture, so the borderless form resizes from the page's edges.
            case "resize" when WindowState != FormWindowState.Maximized && cmd.key is not null && new Dictionary<string,int>{{"left",10},{"right",11},{"top",12},{"top-left",13},{"top-right",14},{"bottom",15},{"bottom-left",16},{"bottom-right",17}}.TryGetValue(cmd.key,out var hit):
                ReleaseCapture();
                SendMessage(Handle, 0xA1, hit, 0);
                break;
            case "minimize":
                WindowState = FormWindowState.Minimized;
                break;
            case "maximize":
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "close":
                // Goes through FormClosing, so with keep-in-tray on this hides the window instead
                // of exiting.
                Close();
                break;
        }
    }
    /// <summary>
    /// Consumes the queued request once, and launches only if the check left the state ready and
    /// was not paused.
    /// </summary>
    private async Task LaunchIfRequested()
    {
        if (!launchAfterCheck) return;
        launchAfterCheck = false;
        if (state == "ready" && !paused) await Launch();
    }
    /// <summary>
    /// Skipped while busy or while the game runs. The flag is cleared before the install, so only
    /// play presses made during this check count.
    /// </summary>
    private async Task StartupCheck()
    {
        if (busy || Running()) return;
        autoChecking = true;
        launchAfterCheck = false;
        try { await Work(true); }
        finally { autoChecking = false; }
        if (launchAfterCheck)
        {
            launchAfterCheck = false;
            // Nothing awaits this task, so a failed game start is reported here.
            try { if (state == "ready" && !paused) await Launch(); }
            catch (Exception ex) { Fail(ex); }
        }
    }
    /// <summary>
    /// A running game only updates the status. The install work is run again unless the state is
    /// ready, the updater is Ready and verification is under ten minutes old: at 9 minutes it is
    /// skipped, at 10 it runs again.
    /// </summary>
    private async Task Launch()
    {
        if (Running()) { Status("running"); return; }
        if (string.IsNullOrEmpty(config.Executable)) { Status("error", "O executável real do jogo ainda não foi configurado."); return; }
        if (state != "ready" || updater?.Ready != true || DateTime.UtcNow - verifiedAt >= TimeSpan.FromMinutes(10))
            await Work(true);
        // Clears any press made during that verification, so it cannot trigger a second launch
        // afterwards.
        launchAfterCheck = false;
        // In local mode no updater exists, so only state and paused decide whether the game
        // starts.
        if (state != "ready" || paused || (!config.LocalClientMode && updater?.Ready != true)) return;
        GameLoginTransfer? transfer = null;
        try
        {
            // Saved credentials, if any, go to GameLoginTransfer in the working directory
            // (config.WorkingDirectory inside install, or install itself). If the game fails to
            // start, the transfer is disposed and the exception goes on to Fail through Dispatch.
            var rememberedJson = RememberedSession.Load(RememberedAccountPath);
            var remembered = rememberedJson is null ? null : JsonSerializer.Deserialize<RememberedAccount>(rememberedJson);
            if (remembered is not null)
                transfer = GameLoginTransfer.Prepare(string.IsNullOrEmpty(config.WorkingDirectory) ? install : Security.SafePath(install, config.WorkingDirectory), remembered.Username, remembered.Password);
            game = GameService.Start(config, install);
            transfer?.StartWatcher(game);
        }
        catch
        {
            transfer?.Dispose();
            throw;
        }
        // The game process raises Exited on another thread, so UI work goes through BeginInvoke.
        // An InvalidOperationException is caught in case the window handle goes away between the
        // check and the call.
        game.Exited += (_, _) =>
        {
            try { transfer?.Dispose(); } catch { }
            if (!IsDisposed && IsHandleCreated)
            {
                try { BeginInvoke(() => { Status("ready"); Show(); WindowState = FormWindowState.Normal; }); }
                catch (InvalidOperationException) { }
            }
        }; game.EnableRaisingEvents = true;
        Status("running");
        // A close after launch still obeys the keep-in-tray rule in FormClosing.
        if (config.AfterLaunch == "minimize") WindowState = FormWindowState.Minimized;
        else if (config.AfterLaunch == "close") Close();
    }
    private static string LauncherFolder => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    /// <summary>
    /// A fixed folder at the root of the drive that holds the Windows folder, falling back to C:\
    /// when no root is found.
    /// </summary>
    private static string SuggestedFolder => Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\", "MuVelneria");
    /// <summary>
    /// Creates the folder if it is missing, then writes and deletes a probe file with a unique
    /// name. Access, IO and security errors return false; any other exception propagates. The
    /// folder may be left behind even when the probe fails.
    /// </summary>
    internal static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, $".velneria-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { return false; }
    }
}
