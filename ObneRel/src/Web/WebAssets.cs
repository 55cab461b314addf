using System.IO;
using System.Reflection;
using ObneRel.Core;

namespace ObneRel.Web;

/// <summary>
/// Our own page assets, served to WebView2 as https://app.obnerel.local/.
///
/// The assets are embedded in the exe and unpacked into the data folder keyed by a
/// hash of their contents, so a rebuild cannot reuse stale copies. OBNEREL_WEB may
/// point at a loose folder instead.
/// </summary>
public static class WebAssets
{
    private static string? _root;
    public static string Root => _root ??= Resolve();

    private static string Resolve()
    {
        var env = Environment.GetEnvironmentVariable("OBNEREL_WEB");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;

        // Resource names may use either separator; normalise to "web/..." so hashing
        // and unpacking see the same layout.
        var asm = Assembly.GetExecutingAssembly();
        var files = asm.GetManifestResourceNames()
            .Where(n => n.Replace('\\', '/').StartsWith("web/"))
            .OrderBy(n => n.Replace('\\', '/'), StringComparer.Ordinal)
            .ToList();

        using var sha = System.Security.Cryptography.SHA256.Create();
        foreach (var n in files)
        {
            var name = System.Text.Encoding.UTF8.GetBytes(n.Replace('\\', '/'));
            sha.TransformBlock(name, 0, name.Length, null, 0);
            using var s = asm.GetManifestResourceStream(n)!;
            var buf = new byte[s.Length];
            s.ReadExactly(buf);
            sha.TransformBlock(buf, 0, buf.Length, null, 0);
        }
        sha.TransformFinalBlock([], 0, 0);
        // The folder name is the first 12 hex characters of a SHA-256 over each asset's name
        // followed by its bytes, taken in ordinal name order.
        string hash = Convert.ToHexStringLower(sha.Hash!)[..12];
        string dir = Path.Combine(AppPaths.WebAssets, hash);
        string done = Path.Combine(dir, ".complete");

        // The ".complete" marker is written last, so a folder without it counts as an unfinished
        // unpack and is built again.
        if (!File.Exists(done))
        {
            // The temp folder includes the process id so two processes unpacking at once never
            // write into the same folder.
            string tmp = dir + ".tmp-" + Environment.ProcessId;
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            foreach (var n in files)
            {
                string rel = n.Replace('\\', '/');
                int prefix = "web/".Length;
                string rest = rel[prefix..].Replace('/', Path.DirectorySeparatorChar);
                string dst = Path.Combine(tmp, rest);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                using var s = asm.GetManifestResourceStream(n)!;
                using var o = File.Create(dst);
                s.CopyTo(o);
            }
            File.WriteAllText(Path.Combine(tmp, ".complete"), DateTime.UtcNow.ToString("o"));
            try
            {
                // An existing folder without the marker is a leftover from an interrupted unpack
                // and is replaced.
                // A folder with the marker is a twin's finished copy: it is kept, and the move
                // below fails into the catch.
                if (Directory.Exists(dir) && !File.Exists(done)) Directory.Delete(dir, true);
                Directory.Move(tmp, dir);
            }
            catch
            {
                // A twin process won the race with the identical hash name; keep that copy.
                if (!File.Exists(done)) throw;
                try { Directory.Delete(tmp, true); } catch { }
            }
            // Old hashes linger otherwise.
            foreach (var old in Directory.GetDirectories(AppPaths.WebAssets).Where(d => !d.EndsWith(hash) && !d.Contains(".tmp-")))
                try { Directory.Delete(old, true); } catch { }
        }
        return dir;
    }

    public static string Read(string rel) => File.ReadAllText(Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)), System.Text.Encoding.UTF8);
    public static byte[] ReadBytes(string rel) => File.ReadAllBytes(Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)));
}
