/*
 * Drives performance changes in four ways. It runs powercfg to list, activate and add power plans,
 * and it reads and writes registry-backed tweaks through RegTweaks. It reads the last boot time by
 * running a PowerShell event-log query, and it trims process working sets and the standby list
 * through native calls. BuildTweaks creates fresh PerfTweak objects on each call; Scan then sets
 * their On flags from the registry, and Apply writes their entries and updates On. Most methods
 * report the outcome as text for display.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>Power plans, registry-based system tweaks, boot time and memory trimming.</summary>
public sealed partial class PerformanceTweakService
{
    private const string UltimateGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    /// <summary>
    /// These three values are passed unchanged to the ntdll calls in PurgeStandbyList: the
    /// privilege number to RtlAdjustPrivilege, and the information class and command word to
    /// NtSetSystemInformation.
    /// </summary>
    private const int SeProfileSingleProcessPrivilege = 13;
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    // --- Power plans ------------------------------------------------------------

    public async Task<IReadOnlyList<PowerPlan>> GetPowerPlansAsync(CancellationToken ct = default)
    {
        var r = await ProcessRunner.RunAsync("powercfg", "/list", ct, TimeSpan.FromSeconds(20));
        var plans = new List<PowerPlan>();
        // Text that PlanRegex does not match is skipped, so empty or unexpected powercfg output
        // yields an empty list rather than an error.
        foreach (Match m in PlanRegex().Matches(r.StdOut))
            plans.Add(new PowerPlan(m.Groups[1].Value, m.Groups[2].Value.Trim(), m.Value.Contains('*')));
        return plans;
    }

    public async Task<string> SetActivePlanAsync(string guid, CancellationToken ct)
    {
        var r = await ProcessRunner.RunAsync("powercfg", $"/setactive {guid}", ct, TimeSpan.FromSeconds(20));
        // On failure the process's Combined text is returned trimmed, so the caller shows
        // powercfg's own message.
        return r.Succeeded ? "Power plan activated." : r.Combined.Trim();
    }

    public async Task<string> UnlockUltimateAsync(CancellationToken ct)
    {
        // A failed run whose output mentions "already", in any case, is reported as the plan being
        // present; any other failure passes the process text through.
        var r = await ProcessRunner.RunAsync("powercfg", $"-duplicatescheme {UltimateGuid}", ct, TimeSpan.FromSeconds(20));
        return r.Succeeded ? "Ultimate Performance plan added."
             : r.Combined.Contains("already", StringComparison.OrdinalIgnoreCase) ? "Ultimate Performance plan is already present."
             : r.Combined.Trim();
    }

    // --- System tweaks ----------------------------------------------------------

    public IReadOnlyList<PerfTweak> BuildTweaks() => new[]
    {
        Tweak("visual-effects", "Visual effects: best performance",
              "Turns off window animations, shadows and fades (Performance Options -> 'Adjust for best performance').",
              needsSignOut: true,
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2, 1, RegistryValueKind.DWord),
              new RegEntry(RegistryHive.CurrentUser, @"Control Panel\Desktop", "DragFullWindows", "0", "1", RegistryValueKind.String),
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations", 0, 1, RegistryValueKind.DWord)),

        Tweak("menu-delay", "Instant menus",
              "Removes the ~400 ms delay before menus open.",
              needsSignOut: true,
              new RegEntry(RegistryHive.CurrentUser, @"Control Panel\Desktop", "MenuShowDelay", "0", "400", RegistryValueKind.String)),

        Tweak("startup-delay", "No Startup app delay",
              "Removes the artificial delay Windows adds before launching startup apps.",
              needsSignOut: true,
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", 0, null, RegistryValueKind.DWord)),

        Tweak("game-mode", "Game Mode",
              "Enables Windows Game Mode (prioritises the foreground game).",
              needsSignOut: false,
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0, RegistryValueKind.DWord),
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1, 0, RegistryValueKind.DWord)),

        Tweak("gpu-scheduling", "Hardware-accelerated GPU scheduling",
              "Turns on HAGS (helps latency on modern GPUs). Requires a restart.",
              needsSignOut: true,
              new RegEntry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1, RegistryValueKind.DWord)),

        Tweak("background-apps", "Block background apps",
              "Stops Store apps running in the background for the current user.",
              needsSignOut: false,
              new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1, 0, RegistryValueKind.DWord)),
    };

    /// <summary>
    /// The params array becomes Entries directly; a tweak built with no entries would always Scan
    /// as off.
    /// </summary>
    private static PerfTweak Tweak(string id, string name, string description, bool needsSignOut, params RegEntry[] entries) =>
        new() { Id = id, Name = name, Description = description, NeedsSignOut = needsSignOut, Entries = entries };

    public void Scan(IEnumerable<PerfTweak> tweaks)
    {
        // A tweak reads as on only when it has at least one entry and RegTweaks.IsOn holds for
        // every entry, so one mismatching value makes the whole tweak read as off.
        foreach (var t in tweaks)
            t.On = t.Entries.Count > 0 && t.Entries.All(RegTweaks.IsOn);
    }

    public string Apply(PerfTweak tweak, bool on)
    {
        // Entries are written in order. If a write throws partway, the earlier entries stay
        // changed and On is not updated.
        foreach (var e in tweak.Entries)
            RegTweaks.Apply(e, on);
        // On is set from the request rather than re-read from the registry, so it shows the
        // requested state until the next Scan.
        tweak.On = on;
        return on
            ? (tweak.NeedsSignOut ? "Applied (sign out to see the effect)." : "Applied.")
            : "Reverted.";
    }

    /// <summary>Last boot time in seconds, from the Diagnostics-Performance log (event 100).</summary>
    public async Task<string> GetBootTimeAsync(CancellationToken ct = default)
    {
        // The script takes the BootTime field of the newest event 100, divides it by 1000 and
        // formats the result with one decimal; for example, 23456 becomes 23.5. With -ErrorAction
        // Stop, a missing log or event makes the script fail instead of printing a number.
        const string ps =
            "$e = Get-WinEvent -LogName 'Microsoft-Windows-Diagnostics-Performance/Operational' " +
            "-FilterXPath '*[System[(EventID=100)]]' -MaxEvents 1 -ErrorAction Stop; " +
            "[xml]$x = $e.ToXml(); $d = ($x.Event.EventData.Data | Where-Object {$_.Name -eq 'BootTime'}).'#text'; " +
            "'{0:n1}' -f ($d/1000)";
        // Any exception from starting or awaiting the process, cancellation included, is turned
        // into the could-not-read message.
        try
        {
            // The script is embedded in double quotes, so it must contain no double quotes of its
            // own; the XPath filter is in single quotes.
            var r = await ProcessRunner.RunAsync("powershell", $"-NoProfile -NonInteractive -Command \"{ps}\"", ct, TimeSpan.FromSeconds(30));
            var t = r.StdOut.Trim();
            // Only output that parses as a number counts as success, and it is shown as printed;
            // empty or error output falls to the not-available message.
            return double.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _)
                ? $"Last boot took {t} s (from the Diagnostics-Performance log)."
                : "Boot time is not available yet (the log needs a few restarts).";
        }
        catch { return "Boot time could not be read."; }
    }

    /// <summary>Empties process working sets (win32 EmptyWorkingSet) and purges the standby list.</summary>
    public Task<string> TrimMemoryAsync(CancellationToken ct) => Task.Run(() =>
    {
        // Only processes whose EmptyWorkingSet call returns true are counted. Reading Handle
        // throws for processes that cannot be opened, and those processes are skipped.
        int trimmed = 0;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            // Cancellation is checked before each process, so a cancel stops the loop between
            // processes and faults the task with OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            // The finally block disposes each Process whether the trim succeeded, failed or threw.
            try { if (EmptyWorkingSet(p.Handle)) trimmed++; } catch { }
            finally { p.Dispose(); }
        }

        // Best-effort standby-list purge.
        bool purged = PurgeStandbyList();
        // For example: "Trimmed the working set of 42 processes; standby list not purged."
        return $"Trimmed the working set of {trimmed} processes; {(purged ? "standby list purged" : "standby list not purged")}.";
    }, ct);

    /// <summary>
    /// The privilege is enabled first and then the purge command is sent. Success is judged only by
    /// NtSetSystemInformation returning zero, and any exception from either call gives false.
    /// </summary>
    private static bool PurgeStandbyList()
    {
        try
        {
            RtlAdjustPrivilege(SeProfileSingleProcessPrivilege, true, false, out _);
            int cmd = MemoryPurgeStandbyList;
            // cmd is passed by ref because the native call takes a pointer to its buffer; the
            // length is the buffer's size, four bytes.
            return NtSetSystemInformation(SystemMemoryListInformation, ref cmd, sizeof(int)) == 0;
        }
        catch { return false; }
    }

    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr hProcess);
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
    [DllImport("ntdll.dll")] private static extern int RtlAdjustPrivilege(int privilege, bool enable, bool currentThread, out bool enabled);

    /// <summary>
    /// Group 1 captures the 36-character GUID and group 2 the text inside the parentheses. A
    /// trailing asterisk marks the active plan; for example, "Power Scheme GUID: &lt;guid&gt;
    /// (Balanced) *" gives the name Balanced with IsActive true.
    /// </summary>
    [GeneratedRegex(@"Power Scheme GUID:\s*([0-9a-fA-F-]{36})\s*\(([^)]*)\)\s*(\*?)")]
    private static partial Regex PlanRegex();
}
