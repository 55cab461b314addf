using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Core.Storage;
using ObneRel.Native;
using ObneRel.Services;
using ObneRel.Shell;
using ObneRel.Web;

namespace ObneRel;

/// <summary>
/// The one place that creates the app's parts and joins them: player events to the windows,
/// tray, hotkeys and media keys to the player, settings to the parts they configure, and the
/// page's messages to the members that serve them.
/// </summary>
public sealed class AppHost
{
    public SettingsStore Settings { get; }
    public SessionStore Session { get; }
    public HttpClient Http { get; }
    public Database Database { get; }
    public LibraryRepo Library { get; }
    public HistoryRepo History { get; }
    public MainWindow Main { get; }
    public UiController Ui { get; }
    public YtmController Ytm { get; }
    public NetworkMonitor Net { get; }
    public Modes Modes { get; }
    public PlaybackCoordinator Player { get; }
    public LocalSource Local { get; }
    public Integrations Integrations { get; }
    public SleepTimer Sleep { get; }
    public DownloadManager Downloads { get; }
    public LibraryScanner Scanner { get; }
    public PodcastService Podcasts { get; }
    public UpdateService Updates { get; }
    public OverlayWindow Overlay { get; }
    public MiniPlayerWindow Mini { get; }
    public TrayFlyout Flyout { get; }
    public TrayIcon? Tray { get; private set; }
    public HotkeyManager? Hotkeys { get; private set; }
    public SmtcController? Smtc { get; private set; }
    public ResourceMonitor? Resources { get; private set; }

    private string _mode;
    private bool? _playing;
    private bool _quitting;
    /// <summary>Started by the update with --restarted: its notes wait for the page.</summary>
    private bool _restarted;

    public AppHost()
    {
        Settings = new SettingsStore();
        Session = new SessionStore();
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd($"OBNEREL/{UpdateService.Current.ToString(3)}");
        Database = new Database(AppPaths.Database);
        Library = new LibraryRepo(Database);
        History = new HistoryRepo(Database);

        Main = new MainWindow();
        Main.ApplyBounds(Session.State.Window);
        Ui = new UiController(Main.UiView);
        Ytm = new YtmController(this, Main.YtmView);
        // The player's save timer asks the network state, so the monitor comes first.
        Net = new NetworkMonitor(Http);
        Modes = new Modes(this);
        Player = new PlaybackCoordinator(this);
        Local = new LocalSource(this);
        Integrations = new Integrations(this);
        // Subscribes to Player.TrackChanged.
        Sleep = new SleepTimer(this);
        Downloads = new DownloadManager(this);
        Scanner = new LibraryScanner(this);
        // Subscribes to the download events.
        Podcasts = new PodcastService(this);
        Updates = new UpdateService(this);
        Overlay = new OverlayWindow(this);
        Mini = new MiniPlayerWindow(this);
        Flyout = new TrayFlyout(this);
        _mode = Settings.Current.Modes.Active;

        JoinPlayer();
        JoinWindows();
        Settings.Changed += OnSettingChanged;
        Net.Changed += () =>
        {
            Player.CheckOfflineStall();
            PostNet();
        };
        Ui.Channel.Message += OnPage;
        // Downloads move on from the worker thread; the page's lists follow on the UI thread.
        Downloads.Changed += () => Main.Dispatcher.InvokeAsync(() =>
        {
            PostDownloads();
            PostPodcasts();
        });
        Ui.Crashed += () =>
        {
            Log.Error("ui: the browser process is gone", null);
            Tray?.ShowBalloon("OBNEREL", "Окно плеера перестало отвечать — перезапустите программу.");
        };
    }

    public async Task StartAsync(string[] args)
    {
        // The views need the window's handle even when it starts hidden in the tray.
        new WindowInteropHelper(Main).EnsureHandle();
        if (!args.Contains("--tray")) Main.Show();
        else
        {
            // WPF attaches the window's content only on its first Show, and the views build their
            // native windows from it: show once without activating, hide before they start.
            Main.ShowActivated = false;
            Main.Show();
            Main.Hide();
            Main.ShowActivated = true;
        }
        // The YouTube Music view lives in its own window, so the page's holes reach it.
        Main.UsePopupHost();
        _restarted = args.Contains("--restarted");

        Tray = new TrayIcon(ExtractIcon(0, Environment.ProcessPath ?? "", 0), "OBNEREL");
        Tray.LeftClick += ShowMain;
        Tray.DoubleClick += ShowMain;
        Tray.BalloonClicked += ShowMain;
        Tray.RightClick += (x, y) => Flyout.ShowAt(x, y);
        Tray.MiddleClick += () => Player.Command("toggle");
        Tray.Wheel += d => Player.Command("volBy", JsonValue.Create(d * 5));

        Hotkeys = new HotkeyManager(OnHotkey);
        Hotkeys.Apply(Settings.Current.Hotkeys);
        Smtc = new SmtcController(b => Player.Command(b), s => Player.Command("seek", JsonValue.Create(s)));
        Resources = new ResourceMonitor();
        Overlay.ApplySettings();
        Mini.ApplySettings(Settings.Current.Mini);

        try
        {
            var env = await WebEnv.GetAsync();
            await Ui.InitAsync(env);
            await Ytm.InitAsync(env);
        }
        catch (Exception e)
        {
            Log.Error("webview2", e);
            MessageBox.Show("Не удалось запустить компонент Microsoft Edge WebView2. Переустановите OBNEREL.", "OBNEREL",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Quit();
            return;
        }

        Player.Prime(Session.State);
        Local.Restore(Session.State.Local, Session.State.Repeat, Session.State.Shuffle, Session.State.Source == "local");
        Scanner.Start();
        _ = Podcasts.RefreshAllAsync();
        Downloads.Start();
        TrayRefresh();
    }

    // ------------------------------------------------------------------ joins

    private void JoinPlayer()
    {
        Player.TrackChanged += s =>
        {
            var t = s.Track;
            Main.SetTitle(t is null ? "OBNEREL" : $"{t.Title} — {t.Artist} · OBNEREL");
            Overlay.OnTrackChanged();
        };
        Player.StatusChanged += s =>
        {
            if (_playing != s.Playing)
            {
                _playing = s.Playing;
                Main.SetPlaying(s.Playing);
                Integrations.UpdateDiscord(s);
            }
            if (s.Track is null) Main.SetTaskbarProgress(null);
            Smtc?.Update(s);
            Mini.Update(s);
            Overlay.Update(s);
            TrayRefresh();
        };
        Player.PositionChanged += (pos, dur) =>
        {
            Main.SetTaskbarProgress(dur > 0 ? pos / dur : null);
            Smtc?.Position(Player.Snap);
            Mini.Position(pos, dur);
            Overlay.Position(pos, dur);
        };
        Player.Bands += b =>
        {
            Mini.Bands(b);
            Overlay.Bands(b);
            if (Main.IsVisible) Ui.Post(new { type = "vis", b });
        };
    }

    private void JoinWindows()
    {
        // The window's close button hides to the tray; the tray's «Выход» and --quit quit.
        Main.CloseRequested += () => Main.Hide();
        Main.ThumbButton += a => Player.Command(a);
        Main.IsVisibleChanged += (_, _) => UpdateVisualizer();
        Main.StateChanged += (_, _) => UpdateVisualizer();
        Mini.IsVisibleChanged += (_, _) => UpdateVisualizer();
        // After ShowFor has marked the overlay shown, not during its Show().
        Overlay.IsVisibleChanged += (_, _) => Main.Dispatcher.InvokeAsync(UpdateVisualizer);
    }

    private void OnHotkey(string action)
    {
        switch (action)
        {
            case "volUp": Player.Command("volBy", JsonValue.Create(5)); break;
            case "volDown": Player.Command("volBy", JsonValue.Create(-5)); break;
            case "mini": ToggleMini(); break;
            case "overlay": Overlay.Toggle(); break;
            case "overlayControl": Overlay.ToggleControl(); break;
            case "show": ShowMain(); break;
            default: Player.Command(action); break;        // toggle, next, prev, like
        }
    }

    private void OnSettingChanged(string key)
    {
        PostSettings();
        if (key == "net.offlineOnly")
        {
            PostNet();
            // Turned on: leave the web source now, not at the next stall.
            if (Settings.Current.Net.OfflineOnly) Player.CheckOfflineStall(force: true);
        }
        if (key.StartsWith("overlay.")) Overlay.ApplySettings();
        else if (key.StartsWith("mini.")) Mini.ApplySettings(Settings.Current.Mini);
        else if (key.StartsWith("hotkeys"))
        {
            Hotkeys?.Apply(Settings.Current.Hotkeys);
            PostHotkeys();
        }
        else if (key == "modes.active")
        {
            var previous = _mode;
            _mode = Settings.Current.Modes.Active;
            Modes.Apply(previous);
        }
        else if (key.StartsWith("integrations.")) Integrations.UpdateDiscord(Player.Snap);
    }

    // ------------------------------------------------------------------ page messages

    private void OnPage(JsonObject m, string t)
    {
        if (t.StartsWith("Q."))
        {
            var name = t[2..];
            if (name == "playAt" && Player.Active == "ytm") Player.Command("playQueue", m["a"]);
            else Local.QueueCommand(name, m["a"]);
            // A saved queue and a like both land in a playlist.
            if (name is "saveQueue" or "action") PostPlaylists();
            return;
        }
        var id = (long)(Json.Num(m, "id") ?? 0);
        switch (t)
        {
            case "local.evt": Local.OnEvent(m); break;
            case "ready":
                Player.PushAll();
                // The engine starts at 100: it takes the saved volume, under the mode's cap, first.
                Ui.Channel.Cmd("vol", Math.Min(Session.State.Volume, Modes.VolumeCap));
                // A reloaded page has an empty engine: load the local track again where it was.
                if (Player.Active == "local") Local.Reattach(Player.Snap.Playing);
                UpdateVisualizer();
                PostNet();
                PostSettings();
                PostHotkeys();
                PostFolders();
                PostPlaylists();
                if (_restarted) ShowUpdateNotes();
                break;
            case "cmd": Player.Command(Json.Str(m, "c") ?? "", m["a"]); break;

            case "lib.query":
                var offset = (int)(Json.Num(m, "offset") ?? 0);
                var (total, rows) = Library.Query(Json.Str(m, "q"), Json.Str(m, "sort") ?? "artist", Json.Str(m, "dir") ?? "asc",
                    offset, (int)(Json.Num(m, "limit") ?? 100));
                Ui.Post(new { type = "library", total, offset, rows });
                break;
            case "lib.folders": PostFolders(); break;
            case "lib.addFolder":
                // Not inside WebView2's message handler: it allows no nested message loop there.
                Main.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Папка с музыкой" };
                    if (dialog.ShowDialog(Main) != true) return;
                    Library.AddFolder(dialog.FolderName);
                    PostFolders();
                    Scanner.Start();
                });
                break;
            case "lib.removeFolder":
                Library.RemoveFolder(Json.Str(m, "path") ?? "");
                PostFolders();
                Scanner.Start();
                break;
            case "lib.playlists": PostPlaylists(); break;
            case "lib.playPlaylist": Local.PlayIds(Library.PlaylistTracks(id)); break;

            case "pod.list": PostPodcasts(); break;
            case "pod.add": _ = AddPodcastAsync(Json.Str(m, "url") ?? ""); break;
            case "pod.remove": Podcasts.Remove(id); PostPodcasts(); break;
            case "pod.refresh": _ = RefreshPodcastsAsync(); break;
            case "pod.download": Podcasts.Download(id); break;
            case "pod.play": Podcasts.Play(id); break;

            case "dl.list": PostDownloads(); break;
            case "dl.remove": Downloads.Remove(id); break;

            case "hist.list": Ui.Post(new { type = "history", items = History.List(Json.Str(m, "q"), 200) }); break;
            case "hist.stats":
                var period = Json.Str(m, "period") ?? "week";
                Ui.Post(new { type = "stats", period, stats = History.Stats(period) });
                break;
            case "hist.clear":
                History.Clear();
                Ui.Post(new { type = "history", items = Array.Empty<object>() });
                break;

            case "set": Settings.Set(Json.Str(m, "key") ?? "", m["value"]); break;
            case "lastfm.secret":
                SecretStore.Set("lastfm-secret", Json.Str(m, "value") ?? "");
                Ui.Post(new { type = "lastfm", text = "Секрет Last.fm сохранён." });
                break;
            case "lastfm.connect": _ = ConnectLastFmAsync(); break;
            case "lastfm.disconnect":
                Integrations.DisconnectLastFm();
                Ui.Post(new { type = "lastfm", text = "Last.fm отключён." });
                break;

            case "sleep":
                switch (Json.Str(m, "kind"))
                {
                    case "min": Sleep.Start((int)(Json.Num(m, "minutes") ?? 30)); break;
                    case "track": Sleep.StartTrack(); break;
                    case "album": Sleep.StartAlbum(); break;
                    default: Sleep.Cancel(); break;
                }
                break;
            case "update.check": _ = CheckUpdatesAsync(); break;
            case "res.sample": _ = SampleResourcesAsync(); break;
            case "signin": _ = Ytm.SignInAsync(); break;

            case "overlay.toggle": Overlay.Toggle(); break;
            case "overlay.control": Overlay.ToggleControl(); break;
            case "overlay.preview": Overlay.Preview(); break;
            case "mini.toggle": ToggleMini(); break;
            case "hotkeys.suspend":
                Hotkeys?.Suspend(Json.Bool(m, "on") == true);
                PostHotkeys();
                break;

            case "win.drag": Main.BeginDrag(); break;
            case "win.resize": Main.BeginResize(Json.Str(m, "edge") ?? ""); break;
            case "win.min": Main.WindowState = WindowState.Minimized; break;
            case "win.max": Main.ToggleMaximize(); break;
            case "win.close": Main.Close(); break;
            case "ytm.place": Main.PlaceYtm(ToRect(m), Json.Bool(m, "visible") == true); break;
            case "ytm.holes": Main.SetYtmHoles(((m["rects"] as JsonArray) ?? []).Select(ToRect)); break;
            case "ytm.snapshot": _ = SnapshotYtmAsync(); break;
        }
    }

    private static Rect ToRect(JsonNode? r) =>
        new(Json.Num(r, "x") ?? 0, Json.Num(r, "y") ?? 0, Math.Max(0, Json.Num(r, "w") ?? 0), Math.Max(0, Json.Num(r, "h") ?? 0));

    private async Task AddPodcastAsync(string url)
    {
        try
        {
            await Podcasts.AddAsync(url);
            Toast("Подкаст добавлен");
        }
        catch (Exception e)
        {
            Log.Warn("podcast add: " + e.Message);
            Toast("Не удалось добавить подкаст по этой ссылке");
        }
        PostPodcasts();
    }

    /// <summary>«Обновить» fetches every feed, also those the start has just fetched.</summary>
    private async Task RefreshPodcastsAsync()
    {
        await Podcasts.RefreshAllAsync(force: true);
        PostPodcasts();
    }

    /// <summary>The notes that UpdateService.TryApplyPending left for this process, once.</summary>
    private void ShowUpdateNotes()
    {
        _restarted = false;
        var file = Path.Combine(AppPaths.Updates, "notes.txt");
        if (!File.Exists(file)) return;
        var notes = File.ReadAllText(file).Trim();
        File.Delete(file);
        if (notes.Length > 0) Toast(notes);
    }

    private async Task ConnectLastFmAsync() => Ui.Post(new { type = "lastfm", text = await Integrations.ConnectLastFmAsync() });

    private async Task CheckUpdatesAsync() => Ui.Post(new { type = "update", text = await Updates.CheckAsync(true) });

    private async Task SampleResourcesAsync()
    {
        if (Resources is null || await Resources.SampleAsync() is not { } s) return;
        Ui.Post(new
        {
            type = "resources", totalMb = s.TotalMb, totalCpu = s.TotalCpu,
            parts = s.Parts.Select(p => new { name = p.Name, label = ResourceMonitor.PartLabel(p.Name), memoryMb = p.MemoryMb, cpu = p.Cpu }),
        });
    }

    private async Task SnapshotYtmAsync() => Ui.Post(new { type = "ytmSnapshot", data = await Main.SnapshotYtm() });

    private void PostNet() => Ui.Post(new { type = "net", online = Net.Online, offlineOnly = Settings.Current.Net.OfflineOnly });
    private void PostSettings() => Ui.Post(new { type = "settings", settings = Settings.Current });
    private void PostHotkeys() => Ui.Post(new { type = "hotkeys", status = Hotkeys?.Status, suspended = Hotkeys?.Suspended == true });
    private void PostFolders() => Ui.Post(new { type = "folders", items = Library.Folders().Select(f => new { id = f.Id, path = f.Path }) });
    private void PostPlaylists() => Ui.Post(new { type = "playlists", items = Library.Playlists().Select(p => new { id = p.Id, name = p.Name, count = p.Count }) });
    private void PostPodcasts() => Ui.Post(new { type = "podcasts", items = Podcasts.List() });
    private void PostDownloads() => Ui.Post(new { type = "downloads", items = Downloads.Items() });

    // ------------------------------------------------------------------ app-wide actions

    public void ShowMain() => Main.ShowAndActivate();

    public void HideMini() => Mini.Hide();

    public void ToggleMini()
    {
        if (Mini.IsVisible) { HideMini(); return; }
        Mini.ApplySettings(Settings.Current.Mini);
        Mini.Show();
        Mini.Update(Player.Snap);
    }

    /// <summary>A short message on the page; a tray balloon while the window is hidden, unless a quiet mode is on.</summary>
    public void Toast(string text)
    {
        Ui.Post(new { type = "toast", text });
        if (!Main.IsVisible && !Modes.Quiet) Tray?.ShowBalloon("OBNEREL", text);
    }

    /// <summary>Spectrum bands only from the active engine, and only while something draws them.</summary>
    public void UpdateVisualizer()
    {
        var on = (Main.IsVisible && Main.WindowState != WindowState.Minimized) || Mini.IsVisible || Overlay.NeedsSpectrum;
        Ytm.Channel.Cmd("vis", on && Player.Active == "ytm");
        Ui.Channel.Cmd("vis", on && Player.Active == "local");
    }

    public void TrayRefresh()
    {
        var t = Player.Snap.Track;
        Tray?.SetTip(t is null ? "OBNEREL" : $"{t.Title} — {t.Artist}");
        if (Flyout.IsVisible) Flyout.Refresh();
    }

    public void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Session.State.Window = Main.CurrentBounds();
        Player.Shutdown();
        Downloads.Dispose();
        Hotkeys?.Dispose();
        Tray?.Dispose();
        Smtc?.Dispose();
        Resources?.Dispose();
        Net.Dispose();
        Integrations.Dispose();
        Main.AllowClose = true;
        foreach (Window w in Application.Current.Windows) w.Close();
        Database.Dispose();
        Application.Current.Shutdown();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ExtractIcon(nint instance, string file, int index);
}
