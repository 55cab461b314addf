namespace ObneRel.Core;

public static class AtomicFile
{
    /// <summary>Writes a temp file beside the target and moves it over, so a crash never leaves a
    /// half-written file.</summary>
    public static void WriteAllText(string path, string text)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }
}
