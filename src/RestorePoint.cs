using System.Text;

namespace Syrenex;

public sealed record RestorePointResult(bool Created, string Message);

/// <summary>
/// Creates a Windows System Restore point. Windows caps how often a checkpoint can be made
/// (once per 24 hours by default), so success isn't guaranteed -- we surface that honestly
/// instead of pretending the rollback safety net exists when it doesn't.
/// </summary>
public sealed class RestorePointService
{
    public async Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default)
    {
        // -RestorePointType APPLICATION_INSTALL / MODIFY_SETTINGS ... MODIFY_SETTINGS is the
        // right type for performance-tweak changes. Checkpoint-Computer must run elevated.
        var script = "$ErrorActionPreference='Stop'; " +
                     "try { New-ItemProperty -Path 'HKLM:\\Software\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore' -Name 'SystemRestorePointCreationFrequency' -Value 0 -PropertyType DWord -Force | Out-Null } catch {}; " +
                     "Checkpoint-Computer -Description '" + description.Replace("'", "''") + "' -RestorePointType 'MODIFY_SETTINGS'; 'RP_OK'";

        // EncodedCommand expects UTF-16LE base64, which sidesteps command-line quoting of the
        // script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var result = await ProcessRunner.RunAsync("powershell",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            ct, TimeSpan.FromMinutes(3));

        if (result.TimedOut) return new RestorePointResult(false, "Restore point timed out.");

        var combined = result.Combined;
        // Success needs both the marker and exit code 0. Because of ErrorActionPreference Stop, a
        // checkpoint failure ends the script before it can print RP_OK.
        if (combined.Contains("RP_OK", StringComparison.Ordinal) && result.ExitCode == 0)
            return new RestorePointResult(true, "System Restore point created.");

        // Surface the actual reason (e.g. frequency cap, or System Protection is off).
        var reason = combined.Contains("disabled", StringComparison.OrdinalIgnoreCase)
            ? "System Protection is turned off for this drive."
            : (combined.Trim().Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "unknown error");
        return new RestorePointResult(false, "Restore point not created (" + reason + ").");
    }
}
