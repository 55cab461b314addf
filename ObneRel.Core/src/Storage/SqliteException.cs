/*
 * Carries SQLite's result code with the message; IsCorrupt flags codes 11 and 26.
 */
namespace ObneRel.Core.Storage;

public sealed class SqliteException : Exception
{
    public SqliteException(string message, int code) : base(message) => Code = code;
    public int Code { get; }
    public bool IsCorrupt => Code is 11/*SQLITE_CORRUPT*/ or 26/*SQLITE_NOTADB*/;
}
