using System.Net.Http;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Core.Net;
using ObneRel.Native;
using ObneRel.Web;

namespace ObneRel.Services;

/// <summary>
/// Что Рог рассказывает наружу: Last.fm и Discord. Оба не дают входить в аккаунт
/// паролем; Last.fm — через вход на их собственном
/// сайте, Discord — по тому, что Discord запущен на этом компьютере. Включения и
/// тексты в exe не захардкожены: их заводит пользователь (или тот, кто собирает).
/// </summary>
public sealed class Integrations : IDisposable
{
    private readonly AppHost _app;
    private DiscordIpc? _discord;
    private string? _lfmToken;          // ждёт, пока на сайте Last.fm разрешат вход
    private string _discordId = "";

    public Integrations(AppHost app) => _app = app;

    private bool Private => _app.Settings.Current.Privacy.PrivateMode;

    /// <summary>
    /// Null when either the key from settings or the stored secret is missing; callers treat that
    /// as Last.fm being off.
    /// </summary>
    private LastFmClient? LastFm()
    {
        var o = _app.Settings.Current.Integrations;
        var secret = SecretStore.Get("lastfm-secret");
        if (string.IsNullOrEmpty(o.LastfmApiKey) || string.IsNullOrEmpty(secret)) return null;
        return new LastFmClient(_app.Http, o.LastfmApiKey, secret);
    }

    // ---------- вызывается плеером ----------

    public void NowPlaying(TrackInfo t)
    {
        // Discord is refreshed before the Last.fm checks, so private mode or missing Last.fm setup
        // never blocks it.
        UpdateDiscord(_app.Player.Snap);

        var o = _app.Settings.Current.Integrations;
        // Private mode suppresses scrobbling as well; tracks without an artist are never sent.
        if (Private || !o.Lastfm || string.IsNullOrEmpty(t.Artist)) return;
        var sk = SecretStore.Get("lastfm-session");
        var fm = LastFm();
        if (sk == null || fm == null) return;
        // Fire and forget: Safe logs failures so a network error never reaches the player.
        _ = Safe(() => fm.NowPlaying(sk, t.Artist, t.Title, t.Album, t.Dur));
    }

    public void Scrobble(TrackInfo t, double dur, DateTimeOffset started)
    {
        var o = _app.Settings.Current.Integrations;
        if (Private || !o.Lastfm || string.IsNullOrEmpty(t.Artist)) return;
        var sk = SecretStore.Get("lastfm-session");
        var fm = LastFm();
        if (sk == null || fm == null) return;
        _ = Safe(() => fm.Scrobble(sk, t.Artist, t.Title, t.Album, dur, started));
    }

    public void UpdateDiscord(PlayerSnapshot snap)
    {
        var o = _app.Settings.Current.Integrations;
        if (!o.Discord || Private || string.IsNullOrEmpty(o.DiscordAppId))
        {
            if (_discord != null)
            {
                // The field is cleared before the async clear-and-dispose runs, so a later call
                // builds a new connection instead of reusing the closing one.
                var d = _discord; _discord = null;
                _ = Safe(async () => { await d.SetActivityAsync(null); d.Dispose(); });
            }
            return;
        }

        // A changed application id requires a new connection, because the id is fixed at
        // construction.
        if (_discord == null || _discordId != o.DiscordAppId)
        {
            _discord?.Dispose();
            _discord = new DiscordIpc(o.DiscordAppId);
            _discordId = o.DiscordAppId;
        }

        var t = snap.Track;
        if (t == null || !snap.Playing) { _ = Safe(() => _discord.SetActivityAsync(null)); return; }

        // Discord рисует полоску по метке старта и конца, а не по числу в секунду
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Start is back-dated by the current position; 90 seconds into a track started at now−90,
        // so Discord's elapsed time matches.
        var start = now - (long)snap.Pos;
        // Unknown duration yields 0 and is passed on as null, giving elapsed time without an end.
        var end = snap.Dur > 0 ? start + (long)snap.Dur : 0;
        // Only https covers can be shown; local addresses are unreachable for Discord.
        var art = t.Cover.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                  && !t.Cover.Contains(".obnerel.local")          // своё, локальное — показать нельзя
            ? t.Cover : null;
        _ = Safe(() => _discord.SetActivityAsync(t.Title, t.Artist, start, end <= 0 ? null : end, art));
    }

    // ---------- вход в Last.fm ----------

    /// <summary>Открывает страницу Last.fm (в обычном браузере). Возвращает подсказку для окна.</summary>
    public async Task<string> ConnectLastFmAsync()
    {
        var fm = LastFm();
        if (fm == null) return "Укажите API-ключ и секрет Last.fm в настройках интеграций.";
        try
        {
            var (token, url) = await fm.BeginAuth();
            _lfmToken = token;
            YtmController.OpenExternal(new Uri(url));

            // сайт ждёт: пользователь заходит в аккаунт и жмёт «разрешить»
            for (var i = 0; i < 40; i++)
            {
                await Task.Delay(3000);
                try
                {
                    var (sk, user) = await fm.FinishAuth(token);
                    SecretStore.Set("lastfm-session", sk);
                    _app.Settings.Update(s => { s.Integrations.LastfmUser = user; s.Integrations.Lastfm = true; },
                        "integrations.lastfmUser");
                    return "Last.fm подключён: " + user;
                }
                catch { }  // ещё не разрешили — ждём дальше
            }
            return "Не дождались разрешения на сайте Last.fm. Попробуйте ещё раз.";
        }
        catch (Exception e) { Log.Warn("lastfm: " + e.Message); return "Не удалось связаться с Last.fm."; }
    }

    public void DisconnectLastFm()
    {
        SecretStore.Delete("lastfm-session");
        // The Lastfm switch stays as it is; without a session, NowPlaying and Scrobble return
        // early anyway.
        _app.Settings.Update(s => s.Integrations.LastfmUser = "", "integrations.lastfmUser");
    }

    private static async Task Safe(Func<Task> f)
    {
        try { await f(); } catch (Exception e) { Log.Warn("integration: " + e.Message); }
    }

    public void Dispose() => _discord?.Dispose();
}
