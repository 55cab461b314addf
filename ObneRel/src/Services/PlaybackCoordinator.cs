/*
 * Keeps one player snapshot per engine (the web YTM channel and the local player), updated by the
 * ingress handlers, and copies only the active engine's snapshot into Snap for the UI. When the
 * inactive engine starts playing, it takes over through Activate, which pauses the other one.
 * Position updates from the active engine feed listen accounting, which accumulates played seconds
 * for history and scrobbling, and they keep the session resume state current. A 5-second timer
 * saves the session when it is marked dirty and checks whether offline playback has stalled,
 * falling back to local music if so.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Core.Net;

namespace ObneRel.Services;

/// <summary>The single source of truth for "what is playing" across the two engines.
/// Owns the active transport + its snapshot, the unified queue, volume, and emits one
/// status stream to the UI.</summary>
public sealed class PlaybackCoordinator
{
    /// <summary>
    /// TrackChanged fires only from Publish when it is asked to treat the track as changed.
    /// StatusChanged fires on every Publish and on volume commands. PositionChanged comes only from
    /// the active engine.
    /// </summary>
    public event Action<PlayerSnapshot>? TrackChanged, StatusChanged;
    public event Action<double, double>? PositionChanged;
    public event Action? QueueChanged;
    public event Action<JsonArray>? Bands;

    /// <summary>
    /// Publish replaces this with a fresh copy, so references held from earlier go stale.
    /// OnPosition mutates the current instance in place.
    /// </summary>
    public PlayerSnapshot Snap { get; private set; } = new();
    /// <summary>
    /// Prime only sets "local" or "ytm". SendToActive and Publish treat anything other than "local"
    /// as the web engine.
    /// </summary>
    public string Active { get; private set; } = "ytm";

    /// <summary>
    /// QueueItems, QueueIndex and QueueSrc reflect the active engine and are refreshed only by
    /// PushQueue.
    /// </summary>
    public List<QueueEntry> QueueItems { get; private set; } = [];
    public int QueueIndex { get; private set; } = -1;
    public string QueueSrc { get; private set; } = "ytm";

    private readonly AppHost _app;
    /// <summary>
    /// Both snapshots keep updating while their engine is inactive, so switching back publishes
    /// that engine's latest state.
    /// </summary>
    private PlayerSnapshot _ytm = new() { Src = "ytm" }, _local = new() { Src = "local" };
    /// <summary>
    /// The web queue is cached from the last "queue" message and exposed only while the web engine
    /// is active.
    /// </summary>
    private List<QueueEntry> _ytmQueue = [];
    private int _ytmQueueIndex = -1;
    private readonly DispatcherTimer _saveTimer;
    private bool _dirty;
    /// <summary>
    /// MaxValue means "not buffering while playing". Otherwise it holds the UTC time of the first
    /// status that reported both flags.
    /// </summary>
    private DateTime _bufferingSince = DateTime.MaxValue;
    /// <summary>
    /// A value of -1 means no baseline yet, so the first position after a reset only sets the
    /// baseline.
    /// </summary>
    private double _lastPos = -1;

    // history + scrobble accounting for the current track
    private double _playedSec;
    /// <summary>
    /// A value of 0 means no history entry is open.
    /// </summary>
    private long _historyId;
    private bool _scrobbled;
    private DateTimeOffset _startedAt;

    public PlaybackCoordinator(AppHost app)
    {
        _app = app;
        // Saves are coalesced to at most one per tick. The stall check also runs only here, so a
        // 2-second stall may take up to about 7 seconds to be acted on.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _saveTimer.Tick += (_, _) =>
        {
            if (_dirty) { SaveSession(); _dirty = false; }
            CheckOfflineStall();
        };
        _saveTimer.Start();
    }

    public void Prime(SessionState s)
    {
        // Any saved source other than "local" maps to the web engine.
        Active = s.Source == "local" ? "local" : "ytm";
        _ytm.Vol = _local.Vol = s.Volume;
        _ytm.Repeat = _local.Repeat = s.Repeat;
        // Resume data is restored only when the web engine is active and the saved id is
        // non-empty. For example, id "abc" with list "PL1" gives watch?v=abc&list=PL1.
        if (Active == "ytm" && s.Ytm is { Id.Length: > 0 } y)
        {
            _ytm.Track = new TrackInfo { Id = y.Id, Title = y.Title, Artist = y.Artist, Album = y.Album,
                Cover = y.Cover, Dur = y.Dur, List = y.List, Src = "ytm",
                Url = $"https://music.youtube.com/watch?v={y.Id}" + (y.List.Length > 0 ? $"&list={y.List}" : "") };
            _ytm.Pos = y.T; _ytm.Dur = y.Dur;
        }
        // At startup Snap.Track is null, so a restored track counts as new: BeginListen opens a
        // history entry and reports now-playing.
        Publish(true);
    }

    /// <summary>Control the active transport. Volume is limited by the listening cap.</summary>
    public void Command(string c, JsonNode? a = null)
    {
        switch (c)
        {
            case "vol":
                {
                    // A missing or non-numeric argument re-applies the current volume, which still
                    // passes it through the cap. For example, 87.6 rounds to 88, and with a cap of
                    // 70 it becomes 70.
                    var req = a is JsonValue j && j.TryGetValue<double>(out var d) ? (int)Math.Round(d) : Snap.Vol;
                    var cap = _app.Modes.VolumeCap;
                    var v = Math.Clamp(req, 0, 100);
                    if (v > cap) v = cap;
                    SendToActive("vol", v);
                    Snap.Vol = v;
                    (Active == "ytm" ? _ytm : _local).Vol = v;
                    _app.Session.State.Volume = v;
                    _dirty = true;
                    // the requested level also becomes this device's preferred level
                    if (_app.Settings.Current.Sound.EqPerDevice)
                        _app.Settings.Update(s => DeviceProfileFor(s).Volume = v, "sound.deviceProfiles");
                    StatusChanged?.Invoke(Snap);
                    break;
                }
            case "volBy":
                {
                    // The default step is 5. The sum goes through "vol", so with a volume of 98,
                    // +5 gives 103, which clamps to 100.
                    var d = a is JsonValue j && j.TryGetValue<int>(out var i) ? i : 5;
                    Command("vol", JsonValue.Create((double)(Snap.Vol + d)));
                    break;
                }
            default:
                // Rather than toggling an empty web player, this switches to the local queue and
                // starts it.
                if (c == "toggle" && Snap.Track == null && Active == "ytm" && _app.Local.HasQueue)
                    { Activate("local"); _app.Local.Command("play"); return; }
                // On local, "like" toggles the library flag directly instead of being sent as a
                // command.
                if (c == "like" && Active == "local") { _app.Local.ToggleLike(); return; }
                SendToActive(c, a); break;
        }
    }

    private void SendToActive(string c, object? a)
    {
        // The local engine takes JsonNode arguments, so plain values are wrapped first. The web
        // channel receives the raw object.
        if (Active == "local")
            _app.Local.Command(c, a is JsonNode n ? n : (a is not null ? JsonValue.Create(a) : null));
        else _app.Ytm.Channel.Cmd(c, a);
    }

    /// <summary>Switch the active transport, pausing the inactive one — only one engine
    /// may make sound at a time.</summary>
    public void Activate(string src)
    {
        // Re-activating the current source is a no-op, so nothing is re-published.
        if (Active == src) return;
        // Each engine is paused only if its snapshot reports that it is playing.
        if (src == "local" && _ytm.Playing) _app.Ytm.Channel.Cmd("pause");
        if (src == "ytm" && _local.Playing) _app.Local.Command("pause");
        Active = src;
        _app.Session.State.Source = src;
        _dirty = true;
        // The visible track generally changes with the source, so this publishes as a track change
        // and re-sends the queue.
        Publish(true); PushQueue();
        _app.UpdateVisualizer();
    }

    // ------------------------------------------------------------------ ingress

    // --- web ---
    public void OnYtm(JsonObject m, string t)
    {
        switch (t)
        {
            case "track":
            {
                if (m["track"] is not JsonObject tr) return;
                var tk = new TrackInfo
                {
                    Id = Json.Str(tr, "id") ?? "", Title = Json.Str(tr, "title") ?? "",
                    Artist = Json.Str(tr, "artist") ?? "", Album = Json.Str(tr, "album") ?? "",
                    Cover = Json.Str(tr, "cover") ?? "", Dur = Json.Num(tr, "dur") ?? 0,
                    Url = Json.Str(tr, "url") ?? "", List = Json.Str(tr, "list") ?? "", Src = "ytm"
                };
                // Position resets only for a different track, so repeated messages for the same
                // song keep its position.
                var changed = !tk.SameAs(_ytm.Track);
                _ytm.Track = tk;
                // A zero duration keeps the previously known one.
                if (tk.Dur > 0) _ytm.Dur = tk.Dur;
                if (changed) _ytm.Pos = 0;
                // When inactive, the update is held in _ytm until Activate publishes it.
                if (Active == "ytm") Publish(changed);
                break;
            }
            case "status":
            {
                if (m["s"] is not JsonObject s) return;
                var wasPlaying = _ytm.Playing;
                // Missing flags fall back to defaults, not to previous values. Only pos, dur and
                // vol keep their prior values when absent.
                _ytm.Playing = Json.Bool(s, "playing") ?? false;
                _ytm.Pos = Json.Num(s, "pos") ?? _ytm.Pos;
                var d = Json.Num(s, "dur") ?? 0; if (d > 0) _ytm.Dur = d;
                _ytm.Vol = (int)(Json.Num(s, "vol") ?? _ytm.Vol);
                _ytm.Muted = Json.Bool(s, "muted") ?? false;
                _ytm.Rate = Json.Num(s, "rate") ?? 1;
                _ytm.Liked = Json.Str(s, "liked") ?? "INDIFFERENT";
                _ytm.Repeat = Json.Str(s, "repeat") ?? "NONE";
                _ytm.Ad = Json.Bool(s, "ad") ?? false;
                _ytm.AdSkippable = Json.Bool(s, "adSkippable") ?? false;
                _ytm.Buffering = Json.Bool(s, "buffering") ?? false;
                // The timestamp from the first buffering-while-playing status is kept. Any status
                // without both flags clears it.
                _bufferingSince = (_ytm.Buffering && _ytm.Playing)
                    ? (_bufferingSince == DateTime.MaxValue ? DateTime.UtcNow : _bufferingSince)
                    : DateTime.MaxValue;
                // Only a not-playing to playing transition triggers a takeover, so steady
                // "playing" reports never flip the source back.
                if (_ytm.Playing && !wasPlaying && Active != "ytm") Activate("ytm");
                if (Active == "ytm") Publish(false);
                break;
            }
            case "pos":
            {
                _ytm.Pos = Json.Num(m, "pos") ?? _ytm.Pos;
                var d = Json.Num(m, "dur") ?? 0; if (d > 0) _ytm.Dur = d;
                // The seek flag lets accounting skip the jump.
                if (Active == "ytm") OnPosition(_ytm.Pos, _ytm.Dur, Json.Bool(m, "seek") ?? false);
                break;
            }
            case "queue":
            {
                // Non-object entries are dropped, and a missing items array yields an empty queue.
                _ytmQueue = ((m["items"] as JsonArray) ?? []).OfType<JsonObject>().Select(o => new QueueEntry
                {
                    Title = Json.Str(o, "title") ?? "", Artist = Json.Str(o, "artist") ?? "",
                    Dur = Json.Str(o, "dur"), Cover = Json.Str(o, "cover"),
                    Current = Json.Bool(o, "current") ?? false
                }).ToList();
                // The index defaults to -1 when absent.
                _ytmQueueIndex = (int)(Json.Num(m, "index") ?? -1);
                if (Active == "ytm") PushQueue();
                break;
            }
            case "vis":
                // Visualizer bands are forwarded only from the active engine.
                if (Active == "ytm" && m["b"] is JsonArray b) Bands?.Invoke(b);
                break;
        }
    }

    // --- local ---
    public void OnLocalTrack(TrackInfo? t)
    {
        // A null track clears the duration to 0.
        _local.Track = t; _local.Pos = 0; _local.Dur = t?.Dur ?? 0;
        _local.Liked = t is not null && _app.Local.IsLiked(t.LocalId) ? "LIKE" : "INDIFFERENT";
        if (Active == "local") Publish(true);
    }

    public void OnLocalStatus(JsonObject s)
    {
        // it is alone in the slot and asked for playback → it owns the session
        var wasPlaying = _local.Playing;
        _local.Playing = Json.Bool(s, "playing") ?? false;
        _local.Pos = Json.Num(s, "pos") ?? _local.Pos;
        var d = Json.Num(s, "dur") ?? 0; if (d > 0) _local.Dur = d;
        _local.Vol = (int)(Json.Num(s, "vol") ?? _local.Vol);
        _local.Muted = Json.Bool(s, "muted") ?? false;
        _local.Rate = Json.Num(s, "rate") ?? 1;
        _local.Buffering = Json.Bool(s, "buffering") ?? false;
        // Repeat and shuffle come from the local engine's own state, not from the message.
        _local.Repeat = _app.Local.Repeat;
        _local.Shuffle = _app.Local.Shuffle;
        // This uses the same takeover rule as the web status handler.
        if (_local.Playing && !wasPlaying && Active != "local") Activate("local");
        if (Active == "local") Publish(false);
    }

    public void OnLocalPos(double pos, double dur, bool seek)
    {
        // The position is stored even while inactive, so switching back shows where local playback
        // stands.
        _local.Pos = pos; if (dur > 0) _local.Dur = dur;
        if (Active == "local") OnPosition(pos, dur, seek);
    }
    public void OnLocalBands(JsonArray b) { if (Active == "local") Bands?.Invoke(b); }
    public void OnLocalQueue() { if (Active == "local") PushQueue(); }

    /// <summary>Pull play-flags from local after a mode change.</summary>
    public void RefreshLocalFlags()
    {
        _local.Repeat = _app.Local.Repeat; _local.Shuffle = _app.Local.Shuffle;
        if (_local.Track is not null) _local.Liked = _app.Local.IsLiked(_local.Track.LocalId) ? "LIKE" : "INDIFFERENT";
        if (Active == "local") Publish(false);
    }

    // ------------------------------------------------------------------ publish

    private void Publish(bool trackChanged)
    {
        // Copying decouples the published snapshot from later mutation of the engine snapshot
        // until the next Publish.
        var src = Active == "local" ? _local : _ytm;
        var prevTrack = Snap.Track;
        Snap = src.Copy();
        Snap.Src = Active;
        // Shuffle is reported only for local. Web snapshots always publish false.
        Snap.Shuffle = Active == "local" && _app.Local.Shuffle;
        // A new listen starts only when the track differs from the previously published one. If
        // the new track is null and the previous one was not, the condition is true and
        // BeginListen(null) just ends the old listen. If both are null, no listen starts.
        if (trackChanged && !(Snap.Track?.SameAs(prevTrack) ?? prevTrack is null))
        {
            BeginListen(Snap.Track);
            TrackChanged?.Invoke(Snap);
        }
        else if (trackChanged) TrackChanged?.Invoke(Snap);
        StatusChanged?.Invoke(Snap);
        _app.Ui.Post(new { type = "player", player = Snap });

        // resume state
        if (Active == "ytm" && Snap.Track is not null)
            _app.Session.State.Ytm = new YtmResume { Id = Snap.Track.Id, List = Snap.Track.List,
                T = Snap.Pos, Title = Snap.Track.Title, Artist = Snap.Track.Artist,
                Album = Snap.Track.Album, Cover = Snap.Track.Cover, Dur = Snap.Dur };
        // These fields are persisted later by the timer through _dirty, not immediately.
        _app.Session.State.WasPlaying = Snap.Playing;
        _app.Session.State.Volume = Snap.Vol;
        _app.Session.State.Repeat = Snap.Repeat;
        _dirty = true;
    }

    private void OnPosition(double pos, double dur, bool seek)
    {
        // This per-tick path patches Snap instead of running a full Publish.
        Snap.Pos = pos; if (dur > 0) Snap.Dur = dur;
        _app.Ui.Post(new { type = "pos", pos, dur });
        PositionChanged?.Invoke(pos, dur);
        Account(pos, seek);
        // This keeps the resume time current between publishes.
        if (Active == "ytm" && _app.Session.State.Ytm is not null) _app.Session.State.Ytm.T = pos;
        if (Active == "local") _app.Local.RememberPosition(pos);
        _dirty = true;
    }

    public void PushQueue()
    {
        if (Active == "local")
        {
            // The local engine supplies its own queue view, while the web queue comes from the
            // cached message.
            var (items, idx) = _app.Local.QueueView();
            QueueItems = items; QueueIndex = idx; QueueSrc = "local";
        }
        else { QueueItems = _ytmQueue; QueueIndex = _ytmQueueIndex; QueueSrc = "ytm"; }
        _app.Ui.Post(new { type = "queue", items = QueueItems, index = QueueIndex, src = QueueSrc });
        QueueChanged?.Invoke();
    }

    /// <summary>
    /// This rebroadcasts the existing snapshot without recomputing it.
    /// </summary>
    public void PushAll()
    {
        _app.Ui.Post(new { type = "player", player = Snap });
        PushQueue();
    }

    // ------------------------------------------------------------------ history + scrobble

    private void BeginListen(TrackInfo? t)
    {
        // The previous entry is closed with its accumulated time before the counters reset.
        EndListen();
        _playedSec = 0; _lastPos = -1; _scrobbled = false; _startedAt = DateTimeOffset.UtcNow;
        if (t is null) return;
        var p = _app.Settings.Current.Privacy;
        // If Start throws, _historyId stays 0, so no accounting writes follow for this track.
        if (!p.PrivateMode && p.History)
        {
            try { _historyId = _app.History.Start(t, t.LocalId); }
            catch (Exception ex) { Log.Warn("history: " + ex.Message); }
        }
        // Now-playing is reported for every non-null new track.
        _app.Integrations.NowPlaying(t);
    }

    private void EndListen()
    {
        if (_historyId > 0)
        {
            try
            {
                // The final played time is written before DropIfShort decides whether to keep the
                // entry. Errors are ignored, and the id is cleared either way.
                _app.History.SetPlayed(_historyId, (long)(_playedSec * 1000));
                _app.History.DropIfShort(_historyId);
            }
            catch { }
            _historyId = 0;
        }
    }

    private void Account(double pos, bool seek)
    {
        // While paused or during an ad, only the baseline moves, so the gap is never counted when
        // playback resumes.
        if (!Snap.Playing || Snap.Ad) { _lastPos = pos; return; }
        // accumulate played time by position deltas — a seek doesn't count
        if (_lastPos >= 0 && !seek)
        {
            var d = pos - _lastPos;
            // Negative deltas or deltas of 3 seconds or more count as jumps. For example, 41.0 to
            // 42.0 adds 1, while 42 to 50 adds nothing.
            if (d > 0 && d < 3) _playedSec += d;
        }
        _lastPos = pos;
        // This writes a checkpoint on every update whose whole-second count is a multiple of 10.
        // Updates at 20.1 and 20.6 both write.
        if (_historyId > 0 && (int)_playedSec % 10 == 0)
        {
            try { _app.History.SetPlayed(_historyId, (long)(_playedSec * 1000)); } catch { }
        }
        // A listen scrobbles at most once, using the time the listen began.
        if (!_scrobbled && Snap.Track is not null && LastFmClient.ShouldScrobble(Snap.Dur, _playedSec))
        {
            _scrobbled = true;
            _app.Integrations.Scrobble(Snap.Track, Snap.Dur, _startedAt);
        }
    }

    /// <summary>The moment a play button goes silent offline, swap to local music.</summary>
    public void CheckOfflineStall(bool force = false)
    {
        // This acts only when the network is offline or offline-only mode is on.
        if (_app.Net.Online && !_app.Settings.Current.Net.OfflineOnly) return;
        if (Active != "ytm") return;
        // a stall = the YTM channel is not loaded, or it has been buffering while playing for over 2 seconds
        var stalled = force || !_app.Ytm.Loaded
                      || (_ytm.Playing && DateTime.UtcNow - _bufferingSince > TimeSpan.FromSeconds(2));
        // Without any local music a stall is left alone.
        if (!stalled || !_app.Local.HasAnyMusic) return;
        Log.Info("offline: switching to local music");
        // Local playback resumes if the web engine was playing, or whenever offline-only mode is
        // off. In offline-only mode with the web engine paused, local starts without resuming.
        var resume = _ytm.Playing || !_app.Settings.Current.Net.OfflineOnly;
        // The explicit pause covers a stalled channel that may not report itself as playing, which
        // Activate relies on.
        _app.Ytm.Channel.Cmd("pause");
        Activate("local");
        _app.Local.StartOfflineFallback(resume);
    }

    public void SaveSession()
    {
        // Failures are ignored. The timer clears _dirty anyway, so a failed save waits for the
        // next change.
        try { _app.Session.Save(); } catch { }
    }

    /// <summary>The output profile for the current device; created on first use from
    /// the last EQ setting, so the preset is never silently lost on an unknown device.</summary>
    private static DeviceProfile DeviceProfileFor(Settings s)
    {
        // An empty device name shares the "default" profile.
        var key = string.IsNullOrEmpty(s.Sound.Device) ? "default" : s.Sound.Device;
        if (!s.Sound.DeviceProfiles.TryGetValue(key, out var p))
            s.Sound.DeviceProfiles[key] = p = new DeviceProfile { Preset = s.Sound.EqPreset, EqOn = s.Sound.EqOn };
        return p;
    }

    public void Shutdown()
    {
        // This closes the open history entry and saves immediately instead of waiting for the
        // timer.
        EndListen();
        SaveSession();
    }
}
