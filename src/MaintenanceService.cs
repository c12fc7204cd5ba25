/*
 * Runs the maintenance steps switched on in a plan taken from settings, in a fixed order: temp
 * cleanup, app update check, driver check, then a health snapshot. Each step runs through Step,
 * which reports progress before and after, records a step result and counts failures in the shared
 * run result, while the step bodies write their own totals into that same result. Once the steps
 * finish, the elapsed time is stored and the run is appended to the history. A cancellation
 * escapes Step, so a cancelled run is neither timed nor saved.
 */
using System.Globalization;
using System.IO;

namespace Syrenex;

/// <summary>What the run will do. Derived from settings.</summary>
public sealed record MaintenancePlan(
    bool CleanTemp, bool CheckAppUpdates, bool CheckDrivers, bool HealthSnapshot)
{
    public static MaintenancePlan FromSettings(AppSettings s) => new(
        s.MaintenanceCleanTemp, s.MaintenanceCheckApps,
        s.MaintenanceCheckDrivers, s.MaintenanceHealthSnapshot);

    /// <summary>
    /// When every flag is false, RunAsync runs no step but still times and saves an empty run.
    /// </summary>
    public bool Any => CleanTemp || CheckAppUpdates || CheckDrivers || HealthSnapshot;
}

public sealed class MaintenanceStepResult
{
    public string Step { get; set; } = "";
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class MaintenanceRunResult
{
    public DateTimeOffset StartedUtc { get; set; }
    public string Trigger { get; set; } = "manual";
    public List<MaintenanceStepResult> Steps { get; set; } = new();
    public double DurationSeconds { get; set; }
    public long BytesFreed { get; set; }
    public int UpdatesFound { get; set; }
    public int DriverUpdatesFound { get; set; }
    public int Errors { get; set; }
    public string? HealthReportPath { get; set; }

    public string When => StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string Duration => string.Format(CultureInfo.InvariantCulture, "{0:0.0}s", DurationSeconds);
    public string FreedText => Sizes.Human(BytesFreed);
    public string UpdatesText => $"{UpdatesFound} apps / {DriverUpdatesFound} drivers";
    /// <summary>
    /// Errors counts failed steps, so two failing steps give "2 error(s)".
    /// </summary>
    public string Outcome => Errors == 0 ? "OK" : $"{Errors} error(s)";
}

public sealed class MaintenanceService
{
    // Safe-by-default cleanup: only clearly regenerable caches. Never the
    // recycle bin (some users keep deleted files there on purpose).
    private static readonly string[] SafeCleanupIds =
        { "user-temp", "windows-temp", "thumb-cache", "delivery-opt", "crash-dumps" };

    public async Task<MaintenanceRunResult> RunAsync(
        MaintenancePlan plan, IProgress<string>? progress, string trigger, CancellationToken ct)
    {
        var result = new MaintenanceRunResult { StartedUtc = DateTimeOffset.UtcNow, Trigger = trigger };
        // TickCount64 is a monotonic millisecond counter, so wall clock changes do not skew the
        // duration.
        var t0 = Environment.TickCount64;

        if (plan.CleanTemp)
            await Step(result, "Clean temp & caches", progress, async () =>
            {
                var svc = new CleanupService();
                // Only categories whose Id is in the safe list are kept, and each is marked
                // Selected so the analyse and clean calls act on it.
                var cats = svc.BuildCategories().Where(c => SafeCleanupIds.Contains(c.Id)).ToList();
                foreach (var c in cats) c.Selected = true;
                await svc.AnalyzeAsync(cats, ct);
                // Cleanup progress goes to a fresh Progress that nobody reads, so only the step's
                // start and end lines reach the caller.
                var r = await svc.CleanAsync(cats, new Progress<string>(), ct);
                result.BytesFreed += r.BytesFreed;
                return $"freed {Sizes.Human(r.BytesFreed)} in {r.FilesDeleted} files";
            });

        if (plan.CheckAppUpdates)
            await Step(result, "Check app updates", progress, async () =>
            {
                var updates = await new AppUpdateScanner().ScanWingetPackagesAsync(ct);
                // Only packages with a non-blank AvailableVersion count as updates.
                var n = updates.Count(p => !string.IsNullOrWhiteSpace(p.AvailableVersion));
                result.UpdatesFound = n;
                return $"{n} winget update(s) available";
            });

        if (plan.CheckDrivers)
            await Step(result, "Check drivers", progress, async () =>
            {
                var drivers = await new DriverScanner().ScanWindowsUpdateAsync(ct);
                result.DriverUpdatesFound = drivers.Count;
                return $"{drivers.Count} driver update(s) from Windows Update";
            });

        if (plan.HealthSnapshot)
            await Step(result, "System health snapshot", progress, async () =>
            {
                var report = await new SystemHealthService().BuildReportAsync(ct);
                Directory.CreateDirectory(SettingsStore.DirectoryPath);
                var path = Path.Combine(SettingsStore.DirectoryPath,
                    $"health-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                await File.WriteAllTextAsync(path, report, ct);
                result.HealthReportPath = path;
                return "saved " + Path.GetFileName(path);
            });

        // A 2500 ms difference gives 2.5, which Duration shows as "2.5s".
        result.DurationSeconds = (Environment.TickCount64 - t0) / 1000.0;
        // Append swallows its own failures, so a failed save never fails the run.
        MaintenanceHistory.Append(result);
        return result;
    }

    /// <summary>Runs one step; failures are recorded, cancellation propagates.</summary>
    private static async Task Step(MaintenanceRunResult result, string name,
        IProgress<string>? progress, Func<Task<string>> body)
    {
        progress?.Report(name + "...");
        var step = new MaintenanceStepResult { Step = name };
        // Ok is set only after the body returns; any other exception puts its message in Detail
        // and adds one to Errors.
        try { step.Detail = await body(); step.Ok = true; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { step.Ok = false; step.Detail = ex.Message; result.Errors++; }
        // The step is recorded whether it succeeded or failed, so Steps keeps the order the steps
        // ran in.
        result.Steps.Add(step);
        progress?.Report(name + ": " + step.Detail);
    }
}
