using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syrenex;

public sealed class DashboardSnapshot
{
    public IReadOnlyList<DriveUsage> Drives { get; set; } = Array.Empty<DriveUsage>();

    /// <summary>Null when the privacy settings couldn't be read.</summary>
    public int? PrivacyScore { get; set; }
    public int StartupItems { get; set; }

    /// <summary>Null when the driver scan didn't run (it is the slow one).</summary>
    public int? DriverProblems { get; set; }
    public int CrashDumps { get; set; }

    public string PendingReboot { get; set; } = "";
    public string LastMaintenance { get; set; } = "never";

    /// <summary>Null when package updates weren't checked in this run.</summary>
    public int? PackageUpdates { get; set; }

    public int SystemScore { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Drives the "everything at a glance" panel. Each source is gathered in its own
/// try/catch: one failing query never blanks the whole dashboard.
/// </summary>
public sealed class DashboardService
{
    /// <param name="deep">Also run the slower checks (driver scan, update check).</param>
    public async Task<DashboardSnapshot> BuildAsync(bool deep, CancellationToken ct)
    {
        var snap = new DashboardSnapshot();
        var warnings = new List<string>();

        snap.Drives = DiskScanner.GetDrives();
        // Warns below 10% free. Drives with TotalBytes 0, such as an empty reader, are excluded to
        // avoid a false alarm.
        foreach (var d in snap.Drives.Where(d => d.TotalBytes > 0 && d.FreeBytes < d.TotalBytes * 0.10))
            warnings.Add($"{d.Root} is {d.UsedPercent:0}% full");

        try
        {
            var svc = new PrivacyService();
            var toggles = svc.BuildToggles();
            svc.Scan(toggles);
            snap.PrivacyScore = svc.Score(toggles);
            if (snap.PrivacyScore < 50) warnings.Add($"privacy score is {snap.PrivacyScore}%");
        }
        catch { warnings.Add("privacy settings could not be read"); }

        try
        {
            var sys = new SystemIntegrityService();
            snap.PendingReboot = sys.GetPendingReboot();
            // This relies on the integrity service's "No reboot…" wording; any other text counts
            // as a pending reboot.
            if (!snap.PendingReboot.StartsWith("No reboot", StringComparison.OrdinalIgnoreCase))
                warnings.Add(snap.PendingReboot.TrimEnd('.'));
            snap.CrashDumps = sys.GetCrashDumps().Count;
            if (snap.CrashDumps > 0) warnings.Add($"{snap.CrashDumps} kernel crash dump(s)");
        }
        catch { warnings.Add("reboot and crash-dump state could not be read"); }

        try
        {
            var startup = new StartupScanner();
            snap.StartupItems = (await startup.ScanAsync(ct)).Count;
        }
        catch { }

        // The first history entry is taken as the most recent one.
        snap.LastMaintenance = MaintenanceHistory.Load().FirstOrDefault()?.When ?? "never";

        // Without deep, DriverProblems and PackageUpdates stay null, and Score treats a null
        // driver count as 0.
        if (deep)
        {
            try
            {
                var drivers = new DriverScanner();
                var rows = await drivers.InventoryAsync(ct);
                snap.DriverProblems = rows.Count(r => r.IsProblem);
                if (snap.DriverProblems > 0) warnings.Add($"{snap.DriverProblems} device(s) with a driver problem");
            }
            catch { }

            try
            {
                var cat = new WingetCatalogService();
                snap.PackageUpdates = (await cat.ListUpgradableAsync(ct)).Count;
            }
            catch { }
        }

        snap.Warnings = warnings;
        snap.SystemScore = Score(snap);
        return snap;
    }

    private static int Score(DashboardSnapshot s)
    {
        var score = 100;
        // A drive under 5% free also falls under 10%, so it loses 25 in total. Two such drives
        // lose 50.
        score -= s.Drives.Count(d => d.TotalBytes > 0 && d.FreeBytes < d.TotalBytes * 0.10) * 15;
        score -= s.Drives.Count(d => d.TotalBytes > 0 && d.FreeBytes < d.TotalBytes * 0.05) * 10;
        // An unread reboot state (empty) costs nothing.
        if (s.PendingReboot.Length > 0 && !s.PendingReboot.StartsWith("No reboot", StringComparison.OrdinalIgnoreCase)) score -= 5;
        // Crash dumps are capped at -20: 3 dumps give -20, not -21.
        score -= Math.Min(20, s.CrashDumps * 7);
        // Integer division: a privacy score of 37 gives 63/5 = -12. An unread score costs nothing.
        score -= (100 - (s.PrivacyScore ?? 100)) / 5; // up to -20 for a fully-open system
        // Driver problems have no cap; the Clamp below keeps the result within 0..100.
        score -= (s.DriverProblems ?? 0) * 8;
        return Math.Clamp(score, 0, 100);
    }
}
