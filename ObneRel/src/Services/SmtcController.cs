/*
 * Exposes playback to the Windows media controls and media keys through the
 * SystemMediaTransportControls of a MediaPlayer that never plays audio. Button presses and seek
 * requests from the OS are mapped to action strings or seconds, and the two callbacks receive them
 * on the WPF dispatcher. Update sets the playing, paused or closed status, and rewrites title,
 * artist, album and thumbnail only when the track key changes. It then pushes the timeline, and
 * between updates Position pushes it at most once every 5 seconds.
 */
using System.IO;
using System.Net.Http;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Web;

namespace ObneRel.Services;

/// <summary>SMTC: иконка в Win-панели, OS-кнопки медиаключей, таймлайн. Нативного плеера нет,
/// поэтому держим фейковый MediaPlayer без аудио-вывода и отдаём ему команды с наших кнопок.</summary>
public sealed class SmtcController : IDisposable
{
    private readonly MediaPlayer _mp;
    private readonly SystemMediaTransportControls _smtc;
    private readonly Action<string> _onButton;
    private readonly Action<double> _onSeek;
    private string _trackKey = "";
    private DateTime _lastTimeline = DateTime.MinValue;

    public SmtcController(Action<string> onButton, Action<double> onSeek)
    {
        _onButton = onButton;
        _onSeek = onSeek;
        _mp = new MediaPlayer();
        // With the player's command manager off, the player does not act on OS buttons itself, and
        // they arrive at ButtonPressed instead.
        _mp.CommandManager.IsEnabled = false;
        _smtc = _mp.SystemMediaTransportControls;
        _smtc.IsEnabled = true;
        _smtc.IsPlayEnabled = _smtc.IsPauseEnabled =
            _smtc.IsPreviousEnabled = _smtc.IsNextEnabled = true;
        _smtc.IsStopEnabled = true;
        _smtc.ButtonPressed += (_, e) =>
        {
            var action = e.Button switch
            {
                SystemMediaTransportControlsButton.Play => "play",
                SystemMediaTransportControlsButton.Pause => "pause",
                SystemMediaTransportControlsButton.Stop => "pause",
                SystemMediaTransportControlsButton.Next => "next",
                SystemMediaTransportControlsButton.Previous => "prev",
                _ => null,
            };
            // SMTC raises these events off the UI thread, so the callbacks are marshalled to the
            // dispatcher, and unmapped buttons are ignored.
            if (action is not null) System.Windows.Application.Current.Dispatcher.InvokeAsync(() => _onButton(action));
        };
        _smtc.PlaybackPositionChangeRequested += (_, e) =>
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() => _onSeek(e.RequestedPlaybackPosition.TotalSeconds));
        _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
    }

    public bool Enabled { get => _smtc.IsEnabled; set => _smtc.IsEnabled = value; }

    /// <summary>
    /// Because this is async void, every failure, including the thumbnail load, is caught and
    /// logged here, since no caller can observe it.
    /// </summary>
    public async void Update(PlayerSnapshot s)
    {
        try
        {
            _smtc.PlaybackStatus = s.Track is null ? MediaPlaybackStatus.Closed
                : s.Playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;

            var key = s.Track?.Key ?? "";
            // Metadata and thumbnail change only on a new track key, and an empty key (no track)
            // leaves the display cleared.
            if (key != _trackKey)
            {
                _trackKey = key;
                var du = _smtc.DisplayUpdater;
                du.ClearAll();
                if (s.Track is { } t)
                {
                    du.Type = MediaPlaybackType.Music;
                    du.AppMediaId = "ROG.Music";
                    du.MusicProperties.Title = t.Title;
                    du.MusicProperties.Artist = t.Artist;
                    du.MusicProperties.AlbumTitle = t.Album;
                    var thumb = await Thumbnail(t.Cover);
                    // A newer track took over during the await; its own call fills the display.
                    if (key != _trackKey) return;
                    du.Thumbnail = thumb;
                }
                du.Update();
            }
            Timeline(s, force: true);
        }
        catch (Exception ex) { Log.Warn("smtc: " + ex.Message); }
    }

    public void Position(PlayerSnapshot s)
    {
        // Update also stamps _lastTimeline, so a track or status change restarts the 5 s window.
        if ((DateTime.UtcNow - _lastTimeline).TotalSeconds >= 5) Timeline(s, force: false);
    }

    private void Timeline(PlayerSnapshot s, bool force)
    {
        // Without a track, or with an unknown duration, the timeline is left as it was.
        if (s.Track is null || s.Dur <= 0) return;
        _lastTimeline = DateTime.UtcNow;
        // Position is clamped into 0..Dur, so a position briefly past the end still fits the seek
        // range.
        _smtc.UpdateTimelineProperties(new SystemMediaTransportControlsTimelineProperties
        {
            StartTime = TimeSpan.Zero,
            MinSeekTime = TimeSpan.Zero,
            EndTime = TimeSpan.FromSeconds(s.Dur),
            MaxSeekTime = TimeSpan.FromSeconds(s.Dur),
            Position = TimeSpan.FromSeconds(Math.Clamp(s.Pos, 0, s.Dur)),
        });
    }

    private static async Task<RandomAccessStreamReference?> Thumbnail(string? cover)
    {
        if (string.IsNullOrEmpty(cover)) return null;
        const string host = $"https://{WebEnv.CoversHost}/";
        try
        {
            // Cover URLs on the covers host map to a file under AppPaths.Covers, with the
            // unescaped remainder as the relative path. For example, host plus "a%20b.jpg" reads
            // "a b.jpg".
            if (cover.StartsWith(host, StringComparison.OrdinalIgnoreCase))
            {
                var path = Path.Combine(AppPaths.Covers, Uri.UnescapeDataString(cover[host.Length..]));
                if (!File.Exists(path)) return null;
                var file = await StorageFile.GetFileFromPathAsync(path);
                return RandomAccessStreamReference.CreateFromFile(file);
            }
            // Other covers load only from absolute https URIs, and anything else, or any
            // exception, yields no thumbnail.
            if (Uri.TryCreate(cover, UriKind.Absolute, out var u) && u.Scheme == "https")
                return RandomAccessStreamReference.CreateFromUri(u);
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        // Errors are swallowed so that shutdown cannot fail here.
        try { _smtc.IsEnabled = false; _mp.Dispose(); } catch { }
    }
}
