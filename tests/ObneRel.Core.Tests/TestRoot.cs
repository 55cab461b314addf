/*
 * Points the app's data paths at a new temp folder before any test runs, and hands out fresh
 * database files inside it. Each test run gets its own GUID folder, and each NewDbPath call makes
 * a new subfolder, so database files never collide.
 */
using System.Runtime.CompilerServices;
using ObneRel.Core;
using ObneRel.Core.Storage;

namespace ObneRel.Core.Tests;

/// <summary>Every test runs against a scratch data folder and real SQLite files inside it.</summary>
internal static class TestRoot
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "obnerel-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs when the test assembly loads, before any test reads AppPaths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        AppPaths.UseRoot(Dir);
        Directory.CreateDirectory(AppPaths.Roaming);
    }

    public static string NewDbPath()
    {
        var dir = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "library.db");
    }

    public static Database NewDatabase() => new(NewDbPath());
}
