/*
 * Two-way JSON messaging over one CoreWebView2. A page message whose t equals the response tag and
 * which carries a numeric id completes the matching pending Request. Every other object is passed
 * to Message together with its t. Outgoing posts are moved onto the WPF dispatcher first. Request
 * returns null until Attach has run, and Detach cancels all pending requests.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using ObneRel.Core;

namespace ObneRel.Web;

/// <summary>
/// Message bridge for a WebView2 page. Both sides are tagged so neither confuses the
/// other's JSON; requests carry an id so the host can await a response.
/// </summary>
public sealed class PageChannel
{
    private readonly string _name;
    private readonly string _reqType, _resType;
    private long _id;
    /// <summary>
    /// Maps each request id to its awaiter. An entry leaves the map when its response arrives, when
    /// it times out, or when Detach runs.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> _pending = new();
    private CoreWebView2? _core;

    public PageChannel(string name, string reqType, string resType) { _name = name; _reqType = reqType; _resType = resType; }

    public event Action<JsonObject, string>? Message;
    public bool Ready => _core != null;

    public void Attach(CoreWebView2 core)
    {
        _core = core;
        core.WebMessageReceived += OnMessage;
    }

    public void Detach()
    {
        if (_core != null) _core.WebMessageReceived -= OnMessage;
        _core = null;
        foreach (var p in _pending.Values) p.TrySetCanceled();
        _pending.Clear();
    }

    private void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? o;
        // Text that fails to parse and JSON that is not an object are dropped silently.
        try { o = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; } catch { return; }
        if (o == null) return;
        string t = Json.Str(o, "t") ?? "";

        if (t == _resType && o["id"] is JsonValue idv && idv.TryGetValue<long>(out long id))
        {
            // A response whose id is unknown or has already timed out is swallowed here and never
            // reaches Message.
            if (_pending.TryRemove(id, out var tcs))
            {
                // "ok": false fails the request with r as the message. Anything else, including a
                // missing ok, resolves with a detached clone of r.
                if (Json.Bool(o, "ok") == false) tcs.TrySetException(new InvalidOperationException(Json.Str(o, "r") ?? "error"));
                else tcs.TrySetResult(o["r"]?.DeepClone());
            }
            return;
        }

        try { Message?.Invoke(o, t); } catch (Exception ex) { Log.Error($"{_name}: handler for '{t}' failed", ex); }
    }

    public void Post(object msg) => PostJson(JsonSerializer.Serialize(msg, Json.Compact));

    public void PostJson(string json)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // Off the UI thread, the post is queued on the dispatcher and this call returns at once.
        // With no Application present, it posts directly.
        if (d != null && !d.CheckAccess()) { d.InvokeAsync(() => PostJson(json)); return; }
        try { _core?.PostWebMessageAsJson(json); }
        catch (Exception e) { Log.Warn($"{_name}: post failed: {e.Message}"); }
    }

    public void Cmd(string c, object? a = null) => Post(new { t = _reqType, c, a });

    /// <summary>
    /// Ids start at 1. The result is null when the channel is detached, when no reply comes within
    /// timeoutMs, after a Detach, or on a page error. A reply whose r is null looks the same as any
    /// of these.
    /// </summary>
    public async Task<JsonNode?> Request(string c, object? a = null, int timeoutMs = 5000)
    {
        if (_core == null) return null;
        long id = Interlocked.Increment(ref _id);
        // Continuations run asynchronously, so completing the request in OnMessage does not run
        // the caller's code inline inside the message event.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        Post(new { t = _reqType, c, a, id });
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        _pending.TryRemove(id, out _);
        if (done != tcs.Task) return null;
        try { return await tcs.Task; } catch { return null; }
    }
}
