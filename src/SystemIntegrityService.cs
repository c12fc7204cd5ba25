using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// Read-only and repair checks for core Windows components: system files, the
/// Windows Update stack, pending reboots, boot security, antivirus state and
/// recent critical errors.
/// </summary>
/// <remarks>
/// Every external command runs through <see cref="ProcessRunner"/> with a timeout.
/// </remarks>
public sealed class SystemIntegrityService
{
    /// <summary>Runs sfc /scannow and classifies the result.</summary>
    public async Task<RepairResult> RunSfcAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Running SFC /scannow (this can take several minutes)...");
        var r = await ProcessRunner.RunAsync("sfc", "/scannow", ct, TimeSpan.FromMinutes(30));
        var outcome = IntegrityParsing.ParseSfc(r.Combined);
        return new RepairResult(outcome, Describe(outcome, "System file check"), r.Combined.Replace("\0", ""));
    }

    /// <summary>Runs DISM /RestoreHealth and classifies the result.</summary>
    public async Task<RepairResult> RunDismRestoreHealthAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Running DISM /RestoreHealth (this can take a while)...");
        var r = await ProcessRunner.RunAsync("Dism.exe", "/Online /Cleanup-Image /RestoreHealth", ct, TimeSpan.FromMinutes(40));
        var outcome = IntegrityParsing.ParseDism(r.Combined);
        return new RepairResult(outcome, Describe(outcome, "Component store repair"), r.Combined);
    }

    /// <summary>
    /// Stops the usual Windows Update background services, renames the two caches
    /// (<c>SoftwareDistribution</c> and <c>catroot2</c>), then starts the services
    /// again. Windows recreates both folders on demand.
    /// </summary>
    /// <remarks>
    /// Renaming rather than deleting keeps a copy on disk. An earlier backup copy
    /// is removed first so the rename does not collide.
    /// </remarks>
    public async Task<string> ResetWindowsUpdateAsync(IProgress<string> progress, CancellationToken ct)
    {
        string[] services = ["wuauserv", "bits", "cryptsvc", "msiserver"];

        // The services are started again in finally, so a cancellation or failure while they are
        // stopped or the caches renamed never leaves Windows Update stopped.
        try
        {
            foreach (var svc in services)
            {
                progress.Report($"Stopping {svc}...");
                // The /y flag answers the prompt to also stop dependent services, so the command never
                // waits for input.
                await ProcessRunner.RunAsync("net", $"stop {svc} /y", ct, TimeSpan.FromSeconds(40));
            }

            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            foreach (var (src, dest) in new[]
            {
                (Path.Combine(windir, "SoftwareDistribution"), Path.Combine(windir, "SoftwareDistribution.bak")),
                (Path.Combine(windir, "System32", "catroot2"), Path.Combine(windir, "System32", "catroot2.bak"))
            })
            {
                try
                {
                    // An old .bak copy would make the move fail, so it is deleted first; a missing
                    // source is skipped and leaves nothing to rename.
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    if (Directory.Exists(src)) Directory.Move(src, dest);
                    progress.Report($"Renamed {Path.GetFileName(src)}.");
                }
                catch (Exception ex)
                {
                    progress.Report($"Could not rename {Path.GetFileName(src)}: {ex.Message}");
                }
            }
        }
        finally
        {
            foreach (var svc in services)
            {
                progress.Report($"Starting {svc}...");
                // Restart ignores the caller's token so a cancellation mid-reset never leaves Windows
                // Update services stopped.
                await ProcessRunner.RunAsync("net", $"start {svc}", CancellationToken.None, TimeSpan.FromSeconds(40));
            }
        }

        return "Windows Update components reset. Check for updates again.";
    }

    /// <summary>Returns which (if any) Windows servicing reboot is pending.</summary>
    public string GetPendingReboot()
    {
        var pending = new List<string>();

        if (KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            pending.Add("servicing (CBS)");
        if (KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            pending.Add("Windows Update");
        if (ValueExists(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations"))
            pending.Add("pending file rename");

        // Example: when two markers exist the text reads "Reboot pending: servicing (CBS), Windows
        // Update.".
        return pending.Count == 0 ? "No reboot pending." : $"Reboot pending: {string.Join(", ", pending)}.";
    }

    /// <summary>Secure Boot + TPM + BitLocker state.</summary>
    public async Task<string> GetSecurityPostureAsync(CancellationToken ct = default)
    {
        return await Ps(
            @"$o = New-Object System.Text.StringBuilder;" +
            @"try { $sb = Confirm-SecureBootUEFI } catch { $sb = 'n/a' }; [void]$o.AppendLine(""Secure Boot: $sb"");" +
            @"try { $t = (Get-Tpm).TpmPresent } catch { $t = 'n/a' }; [void]$o.AppendLine(""TPM present: $t"");" +
            @"try { Get-BitLockerVolume | ForEach-Object { [void]$o.AppendLine(""BitLocker $($_.MountPoint): $($_.ProtectionStatus)"") } } catch { [void]$o.AppendLine('BitLocker: n/a') };" +
            "$o.ToString()", ct, TimeSpan.FromSeconds(40));
    }

    /// <summary>Microsoft Defender antivirus status (read-only).</summary>
    public async Task<string> GetDefenderStatusAsync(CancellationToken ct = default)
    {
        return await Ps(
            @"$s = Get-MpComputerStatus;" +
            @"""Antivirus enabled : $($s.AntivirusEnabled)`n"" +" +
            @"""Real-time         : $($s.RealTimeProtectionEnabled)`n"" +" +
            @"""Signature age     : $($s.AntivirusSignatureAge) day(s)`n"" +" +
            @"""Last quick scan   : $($s.QuickScanAge) day(s) ago`n"" +" +
            @"""Tamper protection : $($s.IsTamperProtected)""",
            ct, TimeSpan.FromSeconds(40));
    }

    /// <summary>Starts a Defender quick scan.</summary>
    public Task<string> RunDefenderQuickScanAsync(CancellationToken ct = default) =>
        Ps("Start-MpScan -ScanType QuickScan; 'Quick scan started.'", ct, TimeSpan.FromMinutes(20));

    /// <summary>Forces a Defender signature update.</summary>
    public Task<string> UpdateDefenderSignaturesAsync(CancellationToken ct = default) =>
        Ps("Update-MpSignature; 'Signature update requested.'", ct, TimeSpan.FromMinutes(10));

    /// <summary>
    /// Critical/error events from the System log in the last week. Driver and
    /// device-stack faults almost always show up here around the time of a crash.
    /// </summary>
    public async Task<IReadOnlyList<CriticalEvent>> GetCriticalEventsAsync(CancellationToken ct = default)
    {
        var output = await Ps(
            @"Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2;StartTime=(Get-Date).AddDays(-7)} -MaxEvents 40 -ErrorAction SilentlyContinue | " +
            @"ForEach-Object { '{0}|{1}|{2}|{3}' -f $_.TimeCreated.ToString('yyyy-MM-dd HH:mm'), $_.Id, $_.ProviderName, (($_.Message -split ""`n"")[0].Trim()) }",
            ct, TimeSpan.FromSeconds(60));

        var events = new List<CriticalEvent>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 4 keeps any '|' inside the message text in the last field instead of
            // dropping the line.
            var parts = line.Split('|', 4);
            // Lines that do not split into four fields or carry a non-numeric id are skipped
            // silently.
            if (parts.Length == 4 && int.TryParse(parts[1], out var id))
                events.Add(new CriticalEvent(parts[0], id, parts[2], parts[3].Trim()));
        }
        return events;
    }

    /// <summary>Minidump files Windows has written, newest first. Read-only — names, timestamps and sizes only.</summary>
    public IReadOnlyList<string> GetCrashDumps()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        try
        {
            return Directory.EnumerateFiles(dir, "*.dmp")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => $"{f.LastWriteTime:yyyy-MM-dd HH:mm}  {f.Name}  ({Sizes.Human(f.Length)})")
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Loaded drivers that fail the digital signature check, from driverquery.</summary>
    public async Task<IReadOnlyList<UnsignedDriver>> GetUnsignedDriversAsync(CancellationToken ct = default)
    {
        var result = await ProcessRunner.RunAsync("driverquery", "/si /fo csv", ct, TimeSpan.FromSeconds(60));
        var list = new List<UnsignedDriver>();
        // The first line is the CSV header row.
        foreach (var line in result.StdOut.Split('\n').Skip(1))
        {
            // Splitting on the quote-comma-quote separator keeps commas inside quoted fields; the
            // outer quotes left on the first and last fields are trimmed below.
            var fields = line.Split("\",\"");
            if (fields.Length < 4) continue;
            var signed = fields[2].Trim().Trim('"');
            // Only rows whose signed column reads FALSE are kept; any other value, including a
            // blank one, is treated as signed.
            if (!signed.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new UnsignedDriver(
                fields[0].Trim().Trim('"'),
                fields[1].Trim().Trim('"'),
                fields.Length > 4 ? fields[4].Trim().Trim('"') : ""));
        }
        return list;
    }

    private static string Describe(RepairOutcome o, string what) => o switch
    {
        RepairOutcome.Clean => $"{what}: no problems found.",
        RepairOutcome.Repaired => $"{what}: problems found and repaired.",
        RepairOutcome.Unfixable => $"{what}: corruption found that could not be repaired - try DISM first, then re-run.",
        _ => $"{what}: did not complete - see the output."
    };

    private static async Task<string> Ps(string script, CancellationToken ct, TimeSpan timeout)
    {
        // EncodedCommand expects UTF-16LE Base64, which avoids quoting problems with the nested
        // quotes and pipes in the scripts.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var r = await ProcessRunner.RunAsync("powershell",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}", ct, timeout);
        // Falls back to combined output when stdout is empty, so a cmdlet error still reaches the
        // caller.
        return string.IsNullOrWhiteSpace(r.StdOut) ? r.Combined.Trim() : r.StdOut.Trim();
    }

    private static bool KeyExists(RegistryHive hive, string path)
    {
        // The 64-bit view is opened explicitly so the servicing keys are read from the native
        // hive, not a redirected one. Any access error counts as absent.
        try { using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64); using var k = b.OpenSubKey(path); return k != null; }
        catch { return false; }
    }

    private static bool ValueExists(RegistryHive hive, string path, string name)
    {
        try { using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64); using var k = b.OpenSubKey(path); return k?.GetValue(name) != null; }
        catch { return false; }
    }
}
