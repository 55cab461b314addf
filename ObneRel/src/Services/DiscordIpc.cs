using DiscordRPC;

namespace ObneRel.Services;

/// <summary>The "listening to" status in the Discord client running on this computer.</summary>
public sealed class DiscordIpc : IDisposable
{
    private readonly DiscordRpcClient _client;

    public DiscordIpc(string appId)
    {
        _client = new DiscordRpcClient(appId);
        _client.Initialize();
    }

    /// <summary>Shows the track; a null title clears the status. Start and end are unix seconds.</summary>
    public Task SetActivityAsync(string? title, string? artist = null, long? start = null, long? end = null, string? art = null)
    {
        if (title is null) { _client.ClearPresence(); return Task.CompletedTask; }
        _client.SetPresence(new RichPresence
        {
            Type = ActivityType.Listening,
            // The client refuses a line over 128 bytes of UTF-8.
            Details = Fit(title),
            State = Fit(artist),
            Timestamps = new Timestamps
            {
                Start = start is { } s ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null,
                End = end is { } e ? DateTimeOffset.FromUnixTimeSeconds(e).UtcDateTime : null,
            },
            Assets = art is null ? null : new Assets { LargeImageKey = art },
        });
        return Task.CompletedTask;
    }

    private static string? Fit(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        while (System.Text.Encoding.UTF8.GetByteCount(text) > 128) text = text[..^1];
        return text;
    }

    public void Dispose() => _client.Dispose();
}
