/*
 * Declares the SQLite C functions SqliteDb calls and picks the native library at run time. The
 * static constructor registers an import resolver before any import runs: on Windows it loads
 * winsqlite3.dll from System32, elsewhere it tries the usual libsqlite3 file names in turn.
 * Strings go in as null-terminated UTF-8 made by ToNullTerminatedUtf8 and come back through Utf8.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ObneRel.Core.Storage;

// ---- тонкий (без csbindgen) набор экспортов sqlite3 (winsqlite3 / libsqlite3) ----
internal static unsafe class Native
{
    /// <summary>
    /// The import name the resolver maps to a real file; other library names are left to default
    /// loading.
    /// </summary>
    public const string Lib = "winsqlite3";

    /// <summary>
    /// SQLite's SQLITE_TRANSIENT: SQLite copies bound text or blobs during the bind call, so
    /// SqliteDb can release its pinned buffers right after.
    /// </summary>
    public static readonly IntPtr TRANSIENT = new(-1);
    public const int OK = 0, ROW = 100, DONE = 101;
    /// <summary>
    /// FULLMUTEX opens the connection in SQLite's serialized threading mode.
    /// </summary>
    public const int OPEN_READWRITE = 2, OPEN_CREATE = 4, OPEN_FULLMUTEX = 65536;
    public const int INTEGER = 1, FLOAT = 2, TEXT = 3, BLOB = 4, NULL = 5;

    static Native()
    {
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, asm, path) =>
        {
            // Returning IntPtr.Zero hands the lookup back to the runtime's default probing.
            if (name != Lib) return IntPtr.Zero;
            if (OperatingSystem.IsWindows())
                return NativeLibrary.Load("winsqlite3.dll", asm, DllImportSearchPath.System32);
            // Versioned Linux name first, then the plain one, then the macOS name; if none loads,
            // default probing still runs.
            foreach (var candidate in new[] { "libsqlite3.so.0", "libsqlite3.so", "libsqlite3.dylib" })
                if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
            return IntPtr.Zero;
        });
    }

    [DllImport(Lib)] public static extern int sqlite3_open_v2(byte* filename, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Lib)] public static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Lib)] public static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(Lib)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport(Lib)] public static extern int sqlite3_exec(IntPtr db, byte* sql, IntPtr cb, IntPtr arg, out IntPtr err);
    [DllImport(Lib)] public static extern void sqlite3_free(IntPtr p);
    [DllImport(Lib)] public static extern int sqlite3_prepare_v2(IntPtr db, byte* sql, int n, out IntPtr stmt, IntPtr tail);
    [DllImport(Lib)] public static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Lib)] public static extern int sqlite3_reset(IntPtr stmt);
    [DllImport(Lib)] public static extern int sqlite3_clear_bindings(IntPtr stmt);
    [DllImport(Lib)] public static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(Lib)] public static extern int sqlite3_bind_parameter_index(IntPtr stmt, byte* name);
    [DllImport(Lib)] public static extern int sqlite3_bind_int64(IntPtr stmt, int i, long v);
    [DllImport(Lib)] public static extern int sqlite3_bind_double(IntPtr stmt, int i, double v);
    /// <summary>
    /// n is a byte count; SqliteDb passes it without the trailing zero.
    /// </summary>
    [DllImport(Lib)] public static extern int sqlite3_bind_text(IntPtr stmt, int i, byte* v, int n, IntPtr destructor);
    [DllImport(Lib)] public static extern int sqlite3_bind_blob(IntPtr stmt, int i, byte* v, int n, IntPtr destructor);
    [DllImport(Lib)] public static extern int sqlite3_bind_null(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern int sqlite3_column_count(IntPtr stmt);
    [DllImport(Lib)] public static extern IntPtr sqlite3_column_name(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern int sqlite3_column_type(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern long sqlite3_column_int64(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern double sqlite3_column_double(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern IntPtr sqlite3_column_text(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern int sqlite3_column_bytes(IntPtr stmt, int i);
    [DllImport(Lib)] public static extern int sqlite3_changes(IntPtr db);
    [DllImport(Lib)] public static extern long sqlite3_last_insert_rowid(IntPtr db);

    public static string? Utf8(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
    /// <summary>
    /// The array is one byte longer than the text and starts zeroed, so its last byte is the
    /// terminator; "é" gives two letter bytes and a zero.
    /// </summary>
    public static byte[] ToNullTerminatedUtf8(string s) { var b = new byte[Encoding.UTF8.GetByteCount(s) + 1]; Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0); return b; }
}
