using System.Globalization;
using System.Runtime.InteropServices;

namespace ObneRel.Core.Storage;

/// <summary>
/// One SQLite connection over <see cref="Native"/>. Every statement runs under <see cref="Gate"/>,
/// so callers on any thread share the handle; parameters are positional "?" bound by their type.
/// </summary>
public sealed unsafe class SqliteDb : IDisposable
{
    private IntPtr _db;

    /// <summary>The lock every statement takes; hold it to keep writes out for a while (backup).</summary>
    public object Gate { get; } = new();

    public SqliteDb(string path)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        int rc;
        fixed (byte* p = Native.ToNullTerminatedUtf8(path))
            rc = Native.sqlite3_open_v2(p, out _db, Native.OPEN_READWRITE | Native.OPEN_CREATE | Native.OPEN_FULLMUTEX, IntPtr.Zero);
        if (rc != Native.OK)
        {
            var msg = Native.Utf8(Native.sqlite3_errmsg(_db)) ?? "open failed";
            Dispose();
            throw new SqliteException(msg, rc);
        }
        Native.sqlite3_busy_timeout(_db, 5000);
        // A file that is not a database opens fine and fails on its first statement; the handle is
        // closed then so the caller can move the file away.
        try { Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;"); }
        catch { Dispose(); throw; }
    }

    /// <summary>Runs a script of one or more statements with no parameters.</summary>
    public void Exec(string sql)
    {
        lock (Gate)
        {
            int rc;
            IntPtr err;
            fixed (byte* p = Native.ToNullTerminatedUtf8(sql))
                rc = Native.sqlite3_exec(Handle, p, IntPtr.Zero, IntPtr.Zero, out err);
            if (rc == Native.OK) return;
            var msg = Native.Utf8(err) ?? Native.Utf8(Native.sqlite3_errmsg(_db)) ?? "exec failed";
            if (err != IntPtr.Zero) Native.sqlite3_free(err);
            throw new SqliteException(msg, rc);
        }
    }

    /// <summary>Runs one statement; returns the number of rows it changed.</summary>
    public int Execute(string sql, params object?[] args)
    {
        lock (Gate)
        {
            Run(sql, args, null);
            return Native.sqlite3_changes(_db);
        }
    }

    /// <summary>Runs one INSERT; returns the new rowid.</summary>
    public long Insert(string sql, params object?[] args)
    {
        lock (Gate)
        {
            Run(sql, args, null);
            return Native.sqlite3_last_insert_rowid(_db);
        }
    }

    /// <summary>First column of the first row as T; default when there is no row or it is NULL.</summary>
    public T? Scalar<T>(string sql, params object?[] args)
    {
        object? value = null;
        lock (Gate) Run(sql, args, r => { value = r.Value(0); return false; });
        if (value is null) return default;
        if (value is T same) return same;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    public List<T> Query<T>(string sql, Func<Row, T> map, params object?[] args)
    {
        var list = new List<T>();
        lock (Gate) Run(sql, args, r => { list.Add(map(r)); return true; });
        return list;
    }

    /// <summary>Runs the body in one transaction: commits, or rolls back and rethrows.</summary>
    public void Transaction(Action body)
    {
        lock (Gate)
        {
            Exec("BEGIN IMMEDIATE");
            try
            {
                body();
                Exec("COMMIT");
            }
            catch
            {
                try { Exec("ROLLBACK"); } catch { }
                throw;
            }
        }
    }

    /// <summary>Prepares, binds and steps one statement; each row goes to onRow until it returns false.</summary>
    private void Run(string sql, object?[] args, Func<Row, bool>? onRow)
    {
        IntPtr stmt;
        fixed (byte* p = Native.ToNullTerminatedUtf8(sql))
            Check(Native.sqlite3_prepare_v2(Handle, p, -1, out stmt, IntPtr.Zero));
        try
        {
            for (int i = 0; i < args.Length; i++) Check(Bind(stmt, i + 1, args[i]));
            while (true)
            {
                int rc = Native.sqlite3_step(stmt);
                if (rc == Native.DONE) return;
                if (rc != Native.ROW) Check(rc);
                if (onRow != null && !onRow(new Row(stmt))) return;
            }
        }
        finally { Native.sqlite3_finalize(stmt); }
    }

    private static int Bind(IntPtr stmt, int i, object? v)
    {
        switch (v)
        {
            case null: return Native.sqlite3_bind_null(stmt, i);
            case long l: return Native.sqlite3_bind_int64(stmt, i, l);
            case int n: return Native.sqlite3_bind_int64(stmt, i, n);
            case bool b: return Native.sqlite3_bind_int64(stmt, i, b ? 1 : 0);
            case double d: return Native.sqlite3_bind_double(stmt, i, d);
            case string s:
                var text = Native.ToNullTerminatedUtf8(s);
                fixed (byte* p = text) return Native.sqlite3_bind_text(stmt, i, p, text.Length - 1, Native.TRANSIENT);
            case byte[] blob:
                fixed (byte* p = blob) return Native.sqlite3_bind_blob(stmt, i, p, blob.Length, Native.TRANSIENT);
            default: throw new ArgumentException($"sqlite: cannot bind a {v.GetType().Name}");
        }
    }

    private void Check(int rc)
    {
        if (rc != Native.OK) throw new SqliteException(Native.Utf8(Native.sqlite3_errmsg(_db)) ?? "sqlite error " + rc, rc);
    }

    private IntPtr Handle => _db != IntPtr.Zero ? _db : throw new ObjectDisposedException(nameof(SqliteDb));

    public void Dispose()
    {
        lock (Gate)
        {
            if (_db != IntPtr.Zero) Native.sqlite3_close_v2(_db);
            _db = IntPtr.Zero;
        }
    }

    /// <summary>The current row of a running statement; valid only inside the map call.</summary>
    public readonly struct Row
    {
        private readonly IntPtr _stmt;
        internal Row(IntPtr stmt) => _stmt = stmt;

        public bool Null(int i) => Native.sqlite3_column_type(_stmt, i) == Native.NULL;
        public string GetString(int i) => GetNullableString(i) ?? "";
        public string? GetNullableString(int i) => Null(i) ? null : Native.Utf8(Native.sqlite3_column_text(_stmt, i)) ?? "";
        public long GetLong(int i) => Native.sqlite3_column_int64(_stmt, i);
        public int GetInt(int i) => (int)GetLong(i);
        public double GetDouble(int i) => Native.sqlite3_column_double(_stmt, i);

        internal object? Value(int i) => Native.sqlite3_column_type(_stmt, i) switch
        {
            Native.INTEGER => GetLong(i),
            Native.FLOAT => GetDouble(i),
            Native.TEXT => GetString(i),
            Native.BLOB => Blob(i),
            _ => null,
        };

        private byte[] Blob(int i)
        {
            var p = Native.sqlite3_column_blob(_stmt, i);
            var bytes = new byte[Native.sqlite3_column_bytes(_stmt, i)];
            if (bytes.Length > 0) Marshal.Copy(p, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
