/*
 * Starts the program in one of two ways. If the arguments ask for setup work (update, uninstall or
 * the installer UI), that work runs and its exit code is returned. Otherwise the process claims a
 * per-session mutex so that only one copy runs, and a second copy forwards its arguments to the
 * first over a per-user named pipe and exits. The first copy may apply a pending update, then
 * builds the WPF app and creates the AppHost on Startup. Arguments that arrive later on the pipe
 * are routed to the host on the UI dispatcher.
 */
using System.IO.Pipes;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ObneRel.Core;
using ObneRel.Native;
using ObneRel.Services;

namespace ObneRel;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Setup modes run before the mutex is taken, so they run whether or not another copy holds
        // it. Any exception in them is logged and gives exit code 1.
        try
        {
            if (args.Contains("--update")) return Setup.Installer.RunUpdate(args);
            if (args.Contains("--uninstall")) return Setup.Installer.RunUninstall();
            if (Setup.Installer.ShouldRunInstaller(args)) return Setup.Installer.RunInstallerUi();
        }
        catch (Exception e) { Log.Error("setup mode", e); return 1; }

        Win32.SetCurrentProcessExplicitAppUserModelID("ROG.Music");

        // A null result means another copy already owns the mutex and has been sent these
        // arguments, so this process exits with 0. The using keeps the mutex and the pipe listener
        // alive until Main returns.
        using var single = SingleInstance.Acquire(args);
        if (single == null) return 0;

        // If a pending update is applied, this process exits. An argument list that contains
        // --restarted skips the check entirely.
        if (!args.Contains("--restarted") && UpdateService.TryApplyPending())
            return 0;

        Log.Info($"OBNEREL {UpdateService.Current} starting, args: {string.Join(' ', args)}");

        var app = new App();
        app.InitializeComponent();
        AppHost? host = null;
        // The host is created inside Startup, once the dispatcher is running. Subscribing to
        // Activated here is what releases any launch the pipe listener has been holding.
        app.Startup += async (_, _) =>
        {
            host = new AppHost();
            // Pipe arrivals come from an async continuation, so they are marshalled to the
            // dispatcher. --quit takes priority over everything else, and --tray on its own does
            // nothing. Any other list, including the --show that an empty command line is turned
            // into, shows the main window.
            single.Activated += a => app.Dispatcher.InvokeAsync(() =>
            {
                if (a.Contains("--quit")) host.Quit();
                else if (!a.Contains("--tray")) host.ShowMain();
            });
            await host.StartAsync(args);
        };
        // Setting Handled keeps the UI running after a dispatcher exception. The AppDomain handler
        // only logs, and unobserved task faults are marked observed after a warning.
        app.DispatcherUnhandledException += (_, e) => { Log.Error("unhandled (ui)", e.Exception); e.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("unhandled", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Warn("unobserved task: " + e.Exception.GetBaseException().Message); e.SetObserved(); };
        return app.Run();
    }
}

public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The user name in the pipe name keeps each user's listener separate. The Local\ mutex applies
    /// per session.
    /// </summary>
    private static string PipeName => "ROG.Music." + Environment.UserName;
    public event Action<string[]>? Activated;

    private SingleInstance(Mutex m) { _mutex = m; _ = ListenAsync(); }

    public static SingleInstance? Acquire(string[] args)
    {
        // With initiallyOwned set, the process owns the mutex only when created is true. In every
        // other case it hands its arguments to the owner.
        var m = new Mutex(true, @"Local\ROG.Music.Single", out var created);
        if (created) return new SingleInstance(m);
        try
        {
            using var p = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The connect waits up to 1.5 s for the listener. A timeout or any write failure is
            // swallowed, so the second copy still exits quietly.
            p.Connect(1500);
            var payload = Encoding.UTF8.GetBytes(string.Join('\n', args.Length == 0 ? new[] { "--show" } : args));
            p.Write(payload);
        }
        catch { }
        // This copy never owned the mutex, so it only closes its handle.
        m.Dispose();
        return null;
    }

    /// <summary>
    /// Sends arguments without touching the mutex. A true result means only that the bytes were
    /// written, not that they were acted on.
    /// </summary>
    public static bool TrySend(params string[] args)
    {
        try
        {
            using var p = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            p.Connect(1500);
            p.Write(Encoding.UTF8.GetBytes(string.Join('\n', args)));
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Handles one client at a time. Each pass creates a fresh server, reads until the client
    /// closes and splits on newlines with empty entries dropped. Cancellation from Dispose ends the
    /// loop, and any other error is logged and retried after 500 ms.
    /// </summary>
    private async Task ListenAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_cts.Token);
                using var ms = new MemoryStream();
                await server.CopyToAsync(ms, _cts.Token);
                var args = Encoding.UTF8.GetString(ms.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // A launch that arrives before the app has subscribed waits for it instead of
                // being dropped.
                while (Activated is null) await Task.Delay(100, _cts.Token);
                Activated.Invoke(args);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { Log.Warn("single instance: " + e.Message); await Task.Delay(500); }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // ReleaseMutex throws when the calling thread does not own the mutex, which is why the
        // catch is there.
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }
}
