using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObneRel.Core;
using ObneRel.Web;

namespace ObneRel.Shell;

/// <summary>Cover art for the native windows (mini player, overlay, tray flyout).</summary>
public static class CoverLoader
{
    private const string CoversHost = $"https://{WebEnv.CoversHost}/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly Brush[] Placeholders = new[] { "#3A2F1C", "#1F3340", "#3B2330", "#23382B", "#2E2A45", "#403222" }
        .Select(c => { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)); b.Freeze(); return (Brush)b; })
        .ToArray();

    /// <summary>A muted colour picked from the seed (title + artist): the same seed always gets the same one.</summary>
    public static Brush Placeholder(string? seed)
    {
        var h = 0;
        foreach (var ch in seed ?? "") h = unchecked(h * 31 + ch);
        return Placeholders[(int)((uint)h % Placeholders.Length)];
    }

    /// <summary>Our cached covers come from disk, other https covers from the network; null on any failure.</summary>
    public static async Task<BitmapSource?> LoadAsync(string? cover)
    {
        if (string.IsNullOrEmpty(cover)) return null;
        try
        {
            byte[] bytes;
            if (cover.StartsWith(CoversHost, StringComparison.OrdinalIgnoreCase))
                bytes = await File.ReadAllBytesAsync(Path.Combine(AppPaths.Covers, Uri.UnescapeDataString(cover[CoversHost.Length..])));
            else if (cover.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                bytes = await Http.GetByteArrayAsync(cover);
            else return null;
            return await Task.Run(() =>
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 256;
                img.StreamSource = new MemoryStream(bytes);
                img.EndInit();
                // Frozen, so the image made on a pool thread can be used on the UI thread.
                img.Freeze();
                return img;
            });
        }
        catch (Exception e)
        {
            Log.Warn("cover: " + e.Message);
            return null;
        }
    }
}
