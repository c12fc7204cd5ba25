/*
 * Wraps schtasks.exe to query, create, delete and start one scheduled task, named by TaskName,
 * that runs this executable with --maintenance. Each method runs schtasks through ProcessRunner
 * with a timeout and turns the exit status into a result or message; the status query parses the
 * verbose LIST output field by field.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Syrenex;

public sealed class ScheduledTaskService
{
    public const string TaskName = @"Syrenex Maintenance";

    /// <summary>
    /// Falls back to Syrenex.exe in the base directory when the process's main module path is
    /// unavailable.
    /// </summary>
    private static string ExePath =>
        Process.GetCurrentProcess().MainModule?.FileName
        ?? Path.Combine(AppContext.BaseDirectory, "Syrenex.exe");

    public async Task<ScheduledTaskStatus> GetStatusAsync(CancellationToken ct)
    {
        var res = await ProcessRunner.RunAsync("schtasks.exe", $"/query /tn \"{TaskName}\" /fo LIST /v", ct, TimeSpan.FromSeconds(20));
        // A failed query or empty output both count as not installed.
        if (!res.Succeeded || res.StdOut.Length == 0)
            return ScheduledTaskStatus.NotInstalled;

        return new ScheduledTaskStatus(
            Installed: true,
            ScheduleType: Field(res.StdOut, "Schedule Type"),
            NextRun: Field(res.StdOut, "Next Run Time"),
            LastRun: Field(res.StdOut, "Last Run Time"),
            LastResult: Field(res.StdOut, "Last Result"));
    }

    /// <param name="frequency">"daily" | "weekly" | "logon"</param>
    public async Task<string> InstallAsync(string frequency, TimeSpan timeOfDay, CancellationToken ct)
    {
        // The backslash-escaped quotes keep a path with spaces intact inside the outer quoted /tr
        // argument.
        var cmd = $"\\\"{ExePath}\\\" --maintenance";
        // Any unrecognized frequency falls through to daily; a 7:05 timeOfDay becomes "07:05".
        string sched = frequency.ToLowerInvariant() switch
        {
            "weekly" => $"/sc WEEKLY /d MON /st {timeOfDay:hh\\:mm}",
            "logon" => "/sc ONLOGON /delay 0002:00",
            _ => $"/sc DAILY /st {timeOfDay:hh\\:mm}",
        };

        // /f overwrites an existing task of the same name, so reinstalling replaces the schedule.
        var res = await ProcessRunner.RunAsync("schtasks.exe",
            $"/create /tn \"{TaskName}\" /tr \"{cmd}\" {sched} /rl HIGHEST /f", ct, TimeSpan.FromSeconds(30));
        return res.Succeeded ? $"Scheduled ({frequency})." : "schtasks failed: " + res.Combined.Trim();
    }

    public async Task<string> RemoveAsync(CancellationToken ct)
    {
        var res = await ProcessRunner.RunAsync("schtasks.exe", $"/delete /tn \"{TaskName}\" /f", ct, TimeSpan.FromSeconds(20));
        return res.Succeeded ? "Schedule removed." : "schtasks failed: " + res.Combined.Trim();
    }

    public async Task<string> RunNowAsync(CancellationToken ct)
    {
        var res = await ProcessRunner.RunAsync("schtasks.exe", $"/run /tn \"{TaskName}\"", ct, TimeSpan.FromSeconds(20));
        return res.Succeeded ? "Started." : "schtasks failed: " + res.Combined.Trim();
    }

    private static string Field(string listOutput, string label)
    {
        // Multiline lets ^ and $ match each line; for "Last Result: 0" the group yields "0", and a
        // missing label yields "".
        var m = Regex.Match(listOutput, @"^" + Regex.Escape(label) + @":\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }
}
