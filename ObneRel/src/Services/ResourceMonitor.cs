using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using ObneRel.Core;
using ObneRel.Web;

namespace ObneRel.Services;

/// <summary>
/// What the app is using, split by who is using it — our process, the UI page, the YouTube
/// Music page, and the WebView2 helpers — so "the app uses too much" is a measurement
/// instead of a guess. A browser helper has no window of its own, so the only way to
/// attribute it is to look at which frames it renders.
/// </summary>
public sealed class ResourceMonitor : IDisposable
{
    public sealed record Part(string Name, long MemoryMb, double Cpu);

    public sealed record Sample(DateTime At, long TotalMb, double TotalCpu, IReadOnlyList<Part> Parts);

    public Sample? Last { get; private set; }

    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Dictionary<int, TimeSpan> _cpuSeen = new();
    private DateTime _lastAt = DateTime.UtcNow;

    public ResourceMonitor()
    {
        // Minute samples are enough: the question is "does it grow without stopping", not second by second.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += async (_, _) =>
        {
            var s = await SampleAsync();
            if (s is not null) LogSample(s);
        };
        _timer.Start();
    }

    public async Task<Sample?> SampleAsync()
    {
        try
        {
            var env = await WebEnv.GetAsync();
            // The app's own process is always included, even when the WebView2 queries fail.
            var pids = new List<(int Pid, string Kind)> { (Environment.ProcessId, "app") };
            try
            {
                foreach (var p in await env.GetProcessExtendedInfosAsync())
                {
                    var kind = p.ProcessInfo.Kind switch
                    {
                        CoreWebView2ProcessKind.Browser => "browser",
                        CoreWebView2ProcessKind.Gpu => "gpu",
                        // A renderer serving several pages stands for whatever those pages are.
                        CoreWebView2ProcessKind.Renderer => RendererName(p.AssociatedFrameInfos),
                        _ => "other",
                    };
                    pids.Add((p.ProcessInfo.ProcessId, kind));
                }
            }
            catch
            {
                // Older runtimes: at least total per kind, without the ui/ytm split.
                foreach (var p in env.GetProcessInfos())
                    pids.Add((p.ProcessId,
                        p.Kind == CoreWebView2ProcessKind.Renderer ? "pages" :
                        p.Kind == CoreWebView2ProcessKind.Gpu ? "gpu" :
                        p.Kind == CoreWebView2ProcessKind.Browser ? "browser" : "other"));
            }

            var now = DateTime.UtcNow;
            // The 0.5 s floor stops a near-zero interval from blowing the percentage up. The first
            // sample measures from construction.
            var secs = Math.Max(0.5, (now - _lastAt).TotalSeconds);
            _lastAt = now;

            var acc = new Dictionary<string, (long Mem, double Cpu)>();
            var alive = new HashSet<int>();
            foreach (var (pid, kind) in pids)
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    alive.Add(pid);

                    // CPU only means something as a DELTA between two samples — the raw
                    // TotalProcessorTime is the lifetime total and goes up as long as the
                    // process exists, busy or idle. Normalised by core count it reads as percent.
                    var cpu = proc.TotalProcessorTime;
                    double pct = 0;
                    // A pid seen for the first time reports 0% this sample, because there is no
                    // earlier reading. Example: 6 s of CPU over 60 s on 4 cores is 2.5%.
                    if (_cpuSeen.TryGetValue(pid, out var before))
                        pct = (cpu - before).TotalSeconds / secs / Environment.ProcessorCount * 100;
                    _cpuSeen[pid] = cpu;

                    // Private bytes is what the process actually owns; the working set also
                    // counts shared pages that several processes would double-count together.
                    var mem = proc.PrivateMemorySize64 / (1024 * 1024);
                    // Several processes of one kind are added together into one part.
                    acc[kind] = acc.TryGetValue(kind, out var a) ? (a.Mem + mem, a.Cpu + pct) : (mem, pct);
                }
                catch { }
            }

            // Dropping exited pids keeps a reused pid from being measured against another
            // process's CPU total.
            foreach (var gone in _cpuSeen.Keys.Where(k => !alive.Contains(k)).ToList()) _cpuSeen.Remove(gone);

            var order = new[] { "app", "ui", "ytm", "gpu", "browser", "pages", "other" };
            // Known names come in a fixed order, and unknown ones go last.
            var parts = acc.OrderBy(p => Array.IndexOf(order, p.Key) is var i && i >= 0 ? i : 99)
                .Select(p => new Part(p.Key, p.Value.Mem, Math.Round(p.Value.Cpu, 1))).ToList();
            var s = new Sample(now, parts.Sum(p => p.MemoryMb), Math.Round(parts.Sum(p => p.Cpu), 1), parts);
            Last = s;
            _history.Enqueue(s);
            while (_history.Count > 90) _history.Dequeue();
            return s;
        }
        catch (Exception ex)
        {
            Log.Warn("resources: " + ex.Message);
            return null;
        }
    }

    private static string RendererName(IReadOnlyList<CoreWebView2FrameInfo> frames)
    {
        foreach (var f in frames)
        {
            var src = f.Source ?? "";
            if (src.Contains("music.youtube.com", StringComparison.OrdinalIgnoreCase)) return "ytm";
            if (src.Contains("obnerel.local", StringComparison.OrdinalIgnoreCase)) return "ui";
        }
        return "other";
    }

    private void LogSample(Sample s)
    {
        // One line per part, so the log shows which one is climbing, not just "more".
        Log.Info($"res: total {s.TotalMb} MB, cpu {s.TotalCpu}% | "
            + string.Join(" | ", s.Parts.Select(p => $"{p.Name} {p.MemoryMb} MB {p.Cpu}%")));

        // A leak is not one spike, it is memory that only ever goes up. Over the last half
        // hour each part must have climbed and never once dropped — that is the signature,
        // and it is not something a busy moment produces.
        if (_history.Count < 30) return;
        // The last 30 samples, about half an hour.
        var window = _history.Skip(_history.Count - 30).ToList();
        foreach (var name in s.Parts.Select(p => p.Name))
        {
            // A part missing from a sample counts as 0 MB, which breaks the rising run.
            var trend = window.Select(x => x.Parts.FirstOrDefault(p => p.Name == name)?.MemoryMb ?? 0).ToList();
            var rising = true;
            for (var i = 1; i < trend.Count; i++) if (trend[i] < trend[i - 1]) { rising = false; break; }
            // It must rise by more than 300 MB overall. Each part warns at most once for the life
            // of the monitor.
            if (rising && trend[^1] - trend[0] > 300 && _warned.Add(name))
                Log.Warn($"res: '{name}' memory grew {trend[0]} → {trend[^1]} MB over 30 min without ever dropping");
        }
    }

    private readonly Queue<Sample> _history = new();
    private readonly HashSet<string> _warned = new();

    public static string PartLabel(string name) => name switch
    {
        "app"     => "Приложение",
        "ui"      => "Интерфейс",
        "ytm"     => "Страница YouTube Music",
        "gpu"     => "Видеокарта (GPU)",
        "browser" => "Движок WebView2",
        "pages"   => "Страницы",
        _         => "Служебные процессы",
    };


    /// <summary>
    /// Stopping the timer ends sampling. A tick already running still finishes.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
