/*
 * Runs a one-second DispatcherTimer that ends playback by pausing the player, in one of three
 * modes held in _kind: a fixed number of minutes, the rest of the current track, or until the
 * album changes. The timed modes start a volume fade to 0 once 30 seconds or less remain, and
 * Finish pauses and then fades the volume back to 1. The album mode never fades and ends only from
 * OnTrackChanged. Push sends the current label to the UI and tray on every state change.
 */
using System.Text.Json.Nodes;
using System.Windows.Threading;
using ObneRel.Core;
using ObneRel.Core.Model;

namespace ObneRel.Services;

/// <summary>Таймер сна: фиксированный (фейд 1→0 за последние 30 c), до конца трека, до конца альбома.</summary>
public sealed class SleepTimer
{
    private readonly AppHost _app;
    private readonly DispatcherTimer _t = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _kind = "";               // "", min, track, album
    private DateTime _endsAt;
    private string _album = "";
    private bool _fading;

    public bool Active => _kind != "";

    public SleepTimer(AppHost app)
    {
        _app = app;
        _t.Tick += (_, _) => Tick();
        app.Player.TrackChanged += OnTrackChanged;
    }

    public void Start(int minutes)
    {
        _kind = "min";
        // The duration is clamped to 1..600 minutes, so 0 becomes 1.
        _endsAt = DateTime.UtcNow.AddMinutes(Math.Clamp(minutes, 1, 600));
        _fading = false;
        _t.Start();
        Push();
        _app.Toast($"Таймер сна: {minutes} мин");
    }

    public void StartTrack()
    {
        var s = _app.Player.Snap;
        _kind = "track";
        _fading = false;
        // This is the remaining track time divided by the playback rate, with the rate floored at
        // 0.5 and the result at 1 s. For example, Dur 200, Pos 80 and Rate 2 give 60 s.
        _endsAt = DateTime.UtcNow.AddSeconds(Math.Max(1, (s.Dur - s.Pos) / Math.Max(0.5, s.Rate)));
        _t.Start();
        Push();
        _app.Toast("Таймер сна: до конца трека");
    }

    public void StartAlbum()
    {
        _kind = "album";
        _album = _app.Player.Snap.Track?.Album ?? "";
        _fading = false;
        // MaxValue keeps left huge, so Tick never fades or finishes this mode.
        _endsAt = DateTime.MaxValue;        // по событию смены трека
        _t.Start();
        Push();
        _app.Toast("Таймер сна: до конца альбома");
    }

    public void Cancel(bool silent = false)
    {
        // Volume is only lowered once a fade has begun, so only then is it brought back to 1.
        if (_fading) _app.Player.Command("fade", JsonNode.Parse("""{"to":1,"ms":300}"""));
        _kind = ""; _fading = false;
        _t.Stop();
        Push();
        if (!silent) _app.Toast("Таймер сна выключен");
    }

    public string? Label => _kind switch
    {
        "min" => Math.Max(1, (int)Math.Ceiling((_endsAt - DateTime.UtcNow).TotalMinutes)) + " мин",
        "track" => "до конца трека",
        "album" => "до конца альбома",
        _ => null,
    };

    private void Tick()
    {
        // таймер «до конца трека» следит за текущим треком; на паузе позиция стоит, и конец сдвигается
        if (_kind == "track" && _app.Player.Snap is { } p && p.Dur > 0)
            _endsAt = DateTime.UtcNow.AddSeconds(Math.Max(0, p.Dur - p.Pos) / Math.Max(0.5, p.Rate));

        var left = (_endsAt - DateTime.UtcNow).TotalSeconds;
        if (!_fading && left <= 30 && _kind != "album")
        {
            _fading = true;
            // The fade lasts as long as the time left, so 29.6 s left gives 29600 ms and the
            // volume reaches 0 as the timer ends. The fade is never shorter than 1000 ms.
            _app.Player.Command("fade", JsonNode.Parse($"{{\"to\":0,\"ms\":{(int)(Math.Max(1, left) * 1000)}}}"));
        }
        if (left <= 0)
        {
            Finish();
            return;
        }
        // Refreshes the minutes label roughly every 30 s, when the whole seconds left are a
        // multiple of 30.
        if ((int)left % 30 == 0) Push();
    }

    private void OnTrackChanged(PlayerSnapshot s)
    {
        // A track change while fading means the faded track ended, so the timer stops here.
        if (_kind == "track" && _fading) { Finish(); return; }
        // Missing album names compare as empty, so tracks without an album keep an album timer
        // that started on an album-less track running.
        if (_kind == "album" && (s.Track?.Album ?? "") != _album) Finish();
    }

    private void Finish()
    {
        _app.Player.Command("pause");
        // через паузу вернуть громкость на место, чтобы следующее play звучало нормально
        var restore = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The one-shot restore timer stops itself on its first tick.
        restore.Tick += (_, _) =>
        {
            restore.Stop();
            _app.Player.Command("fade", JsonNode.Parse("""{"to":1,"ms":50}"""));
        };
        restore.Start();
        _kind = ""; _fading = false;
        _t.Stop();
        Push();
        Log.Info("sleep timer: paused");
    }

    private void Push()
    {
        object? label = _kind switch
        {
            "min" => new { label = Math.Max(1, (int)Math.Ceiling((_endsAt - DateTime.UtcNow).TotalMinutes)) + " мин", kind = _kind },
            "track" => new { label = "до конца трека", kind = _kind },
            "album" => new { label = "до конца альбома", kind = _kind },
            _ => null,
        };
        _app.Ui.Post(new { t = "sleep", d = label });
        _app.TrayRefresh();
    }
}
