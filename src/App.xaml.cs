using System.IO;
using System.Threading;
using System.Windows;

namespace Syrenex;

public partial class App : Application
{
    private const string MutexName = "Syrenex_SingleInstance_9F2A7C31";
    private const string ShowEventName = "Syrenex_ShowWindow_9F2A7C31";
    private Mutex? _instanceMutex;

    // Signalled by a second launch so the running instance comes forward
    // instead of opening another window.
    internal EventWaitHandle? ShowRequested { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Maintenance runs bypass the single-instance mutex, so a scheduled run still works while
        // the window is open.
        if (e.Args.Any(a => string.Equals(a, "--maintenance", StringComparison.OrdinalIgnoreCase)))
        {
            RunHeadlessMaintenance();
            return;
        }

        // Only the first process creates and owns the mutex; it keeps ownership until OnExit
        // releases it.
        _instanceMutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Another instance is already running - signal it to show the window.
            try
            {
                using EventWaitHandle? existing = EventWaitHandle.OpenExisting(ShowEventName);
                // OpenExisting throws if the first instance has not created the event yet, so the
                // show request is dropped.
                existing.Set();
            }
            catch { }

            // A second instance never owned the mutex, so it disposes without ReleaseMutex, which
            // would throw.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        // AutoReset lets each Set wake exactly one wait, so a single launch shows the window once.
        ShowRequested = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        base.OnStartup(e);
        new MainWindow().Show();
    }

    // Scheduled-task entry point: apply the saved maintenance tasks silently and exit. No UI.
    private void RunHeadlessMaintenance()
    {
        try
        {
            AppSettings settings = SettingsStore.Load();
            MaintenancePlan plan = MaintenancePlan.FromSettings(settings);
            if (!plan.Any)
            {
                // An empty plan would do nothing; temp cleanup and the app check are the fallback.
                plan = new MaintenancePlan(CleanTemp: true, CheckAppUpdates: true, CheckDrivers: false, HealthSnapshot: false);
            }

            var log = new List<string>();
            var progress = new Progress<string>(s => log.Add($"{DateTime.Now:HH:mm:ss}  {s}"));
            // Task.Run keeps the async work off the UI thread, so blocking with GetResult cannot
            // deadlock on the dispatcher.
            MaintenanceRunResult result = Task.Run(() => new MaintenanceService().RunAsync(plan, progress, trigger: "scheduled", CancellationToken.None)).GetAwaiter().GetResult();
            // Progress posts its reports to this blocked dispatcher; a lower-priority no-op runs
            // them all first, so every step line is in the log before it is written.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            // The summary line goes first so the log file opens with the outcome.
            log.Insert(0, $"Syrenex maintenance ({result.When}) - freed {result.FreedText}, {result.UpdatesText}, {result.Outcome}");

            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            File.WriteAllLines(Path.Combine(SettingsStore.DirectoryPath, "maintenance-last.log"), log);
        }
        catch { /* scheduled job must never crash */ }
        finally
        {
            // Runs even on failure, otherwise the headless process would stay alive with no
            // window.
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ShowRequested?.Dispose();
        if (_instanceMutex != null)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex.
            try { _instanceMutex.ReleaseMutex(); } catch (ApplicationException) { }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
