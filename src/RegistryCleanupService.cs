using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// Registry cleaning: scan-first — find candidate entries (dead App Paths, dead uninstall
/// leftovers, stale Explorer typed paths), back everything up to a .reg file, then remove. Kept
/// deliberately conservative: only well-understood, high-confidence issue types.
/// </summary>
public sealed class RegistryCleanupService
{
    /// <summary>
    /// Runs off the calling thread because enumerating uninstall and App Paths subkeys and probing
    /// the disk for each entry can be slow. The current-user uninstall hive is scanned in one view
    /// only, while the machine hive is scanned in both the 64-bit and 32-bit views.
    /// </summary>
    public Task<IReadOnlyList<RegistryFinding>> ScanAsync(CancellationToken ct) => Task.Run<IReadOnlyList<RegistryFinding>>(() =>
    {
        var findings = new List<RegistryFinding>();
        ScanUninstall(findings, RegistryHive.LocalMachine, RegistryView.Registry64, ct);
        ScanUninstall(findings, RegistryHive.LocalMachine, RegistryView.Registry32, ct);
        ScanUninstall(findings, RegistryHive.CurrentUser, RegistryView.Registry64, ct);
        ScanAppPaths(findings, ct);
        ScanMru(findings, ct);
        return findings;
    }, ct);

    public async Task<RegistryCleanupResult> ApplyAsync(
        IReadOnlyList<RegistryFinding> findings, string backupPath, IProgress<string> progress, CancellationToken ct)
    {
        // An empty list returns with a null backup path and writes no backup file.
        if (findings.Count == 0) return new RegistryCleanupResult(0, 0, null);

        progress.Report("Exporting a .reg backup of the affected keys...");
        // The backup is written before any deletion, so every removed key has already had its
        // export attempted. Cancellation during the backup leaves the registry untouched.
        await BackupAsync(findings, backupPath, ct);

        int removed = 0, failed = 0;
        foreach (var f in findings)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(f.Hive, f.View);
                // A null ValueName means the whole subkey tree is the finding; otherwise only that
                // single value is removed and the key stays.
                if (f.ValueName is null) baseKey.DeleteSubKeyTree(f.SubKeyPath, throwOnMissingSubKey: false);
                else
                {
                    using var key = baseKey.OpenSubKey(f.SubKeyPath, writable: true);
                    // A key that has vanished since the scan is still counted as removed, because
                    // a null key skips the delete without throwing.
                    key?.DeleteValue(f.ValueName, throwOnMissingValue: false);
                }
                removed++;
            }
            catch { failed++; }
        }
        progress.Report($"Registry: removed {removed}, {failed} failed. Backup: {backupPath}");
        return new RegistryCleanupResult(removed, failed, backupPath);
    }

    private static async Task BackupAsync(IReadOnlyList<RegistryFinding> findings, string backupPath, CancellationToken ct)
    {
        // The header is written as UTF-16 to match the encoding of reg.exe exports. The file is
        // closed again straight away so the appends below can reopen it.
        using var writer = new StreamWriter(backupPath, append: false, Encoding.Unicode);
        await writer.WriteLineAsync("Windows Registry Editor Version 5.00");
        await writer.WriteLineAsync();
        await writer.FlushAsync(ct);
        writer.Close();

        // .NET's Registry API can't export, so we shell out to reg.exe per key and concatenate
        // the outputs (each .reg export is a standalone file starting with the version header).
        foreach (var key in findings.Select(f => f.BackupKey).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (key.Contains('"')) continue; // a quote in a key name would break out of the argument
            var tmp = Path.Combine(Path.GetTempPath(), $"inv-reg-{Guid.NewGuid():N}.reg");
            try
            {
                var result = await ProcessRunner.RunAsync("reg", $"export \"{key}\" \"{tmp}\" /y", ct, TimeSpan.FromSeconds(20));
                if (result.ExitCode == 0 && File.Exists(tmp))
                {
                    var text = await File.ReadAllTextAsync(tmp, ct);
                    // strip the per-file header so only the first export carries it
                    var body = string.Join('\n', text.Split('\n').SkipWhile(l =>
                        l.StartsWith("Windows Registry Editor", StringComparison.Ordinal) || l.Trim().Length == 0));
                    // Appended in the header's UTF-16, so the whole file reads as one .reg export.
                    await File.AppendAllTextAsync(backupPath, body + Environment.NewLine + Environment.NewLine, Encoding.Unicode, ct);
                }
            }
            catch { /* best effort — a failed backup of one key shouldn't block the cleanup */ }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }

    /// <summary>Dead entries under an Uninstall hive: InstallLocation pointing at a folder that
    /// no longer exists AND (optionally) an UninstallString pointing at a removed binary.</summary>
    private static void ScanUninstall(List<RegistryFinding> findings, RegistryHive hive, RegistryView view, CancellationToken ct)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall is null) return;
        var hiveName = hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
        // reg.exe sees the 64-bit view, where the 32-bit keys stand under WOW6432Node.
        var wow = view == RegistryView.Registry32 ? @"WOW6432Node\" : "";

        foreach (var name in uninstall.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            using var sub = uninstall.OpenSubKey(name);
            if (sub is null) continue;
            var displayName = sub.GetValue("DisplayName")?.ToString() ?? "";
            // Entries with no DisplayName are not listed as installed apps, so they are never
            // flagged.
            if (string.IsNullOrWhiteSpace(displayName)) continue; // not a real app entry
            var installLocation = sub.GetValue("InstallLocation")?.ToString()?.Trim().Trim('"') ?? "";
            var uninstallString = sub.GetValue("UninstallString")?.ToString() ?? "";
            var systemComponent = sub.GetValue("SystemComponent");

            // Skip Windows-bundled components (no uninstaller, often no install folder either).
            if (systemComponent is int sc && sc == 1) continue;

            bool folderGone = !string.IsNullOrWhiteSpace(installLocation)
                              && installLocation.Contains('\\')
                              && !Directory.Exists(installLocation);
            bool binaryGone = !string.IsNullOrWhiteSpace(uninstallString)
                              && TryExtractPath(uninstallString, out var exePath)
                              && !exePath.Contains("msiexec", StringComparison.OrdinalIgnoreCase)
                              && !File.Exists(exePath);

            // Flag only when the install folder is gone and the uninstaller is gone too (or
            // there is none).
            if (folderGone && (binaryGone || string.IsNullOrWhiteSpace(uninstallString)))
            {
                findings.Add(new RegistryFinding
                {
                    Category = "Dead uninstall entry",
                    Detail = displayName,
                    Reason = "folder missing: " + installLocation,
                    BackupKey = $@"{hiveName}\SOFTWARE\{wow}Microsoft\Windows\CurrentVersion\Uninstall\{name}",
                    Hive = hive, View = view,
                    SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name
                });
            }
        }
    }

    /// <summary>App Paths keys whose default value points to a binary that no longer exists.</summary>
    private static void ScanAppPaths(List<RegistryFinding> findings, CancellationToken ct)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var appPaths = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
            if (appPaths is null) continue;
            foreach (var name in appPaths.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var sub = appPaths.OpenSubKey(name);
                var path = sub?.GetValue(null)?.ToString()?.Trim().Trim('"') ?? "";
                // A path of three characters or fewer, or one with no backslash, is skipped. A
                // bare file name such as "app.exe" is resolved through the search path, so
                // File.Exists would report it missing even when it is present.
                if (path.Length <= 3 || !path.Contains('\\')) continue;
                if (!File.Exists(path))
                {
                    findings.Add(new RegistryFinding
                    {
                        Category = "Dead App Paths entry",
                        Detail = name,
                        Reason = "missing: " + path,
                        // reg.exe sees the 64-bit view, where the 32-bit keys stand under WOW6432Node.
                        BackupKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\" + (view == RegistryView.Registry32 ? @"WOW6432Node\" : "") + @"Microsoft\Windows\CurrentVersion\App Paths\" + name,
                        Hive = RegistryHive.LocalMachine, View = view,
                        SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name
                    });
                }
            }
        }
    }

    /// <summary>Explorer "Typed paths" entries pointing at folders that no longer exist.</summary>
    private static void ScanMru(List<RegistryFinding> findings, CancellationToken ct)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths");
        if (key is null) return;
        foreach (var valueName in key.GetValueNames())
        {
            ct.ThrowIfCancellationRequested();
            var path = key.GetValue(valueName)?.ToString()?.Trim() ?? "";
            var full = Environment.ExpandEnvironmentVariables(path);
            // Drive roots like "C:\" are three characters long, so the length test drops them. UNC
            // paths are skipped so that an offline share is not reported as gone, and so are shell
            // locations such as "This PC" or "shell:Downloads", which are not rooted paths.
            if (path.Length <= 3 || path.StartsWith("\\\\") || !Path.IsPathRooted(full)) continue; // skip UNC + drive roots
            // Typed paths may name either a file or a folder, so the entry is stale only when
            // neither exists. Environment variables such as %USERPROFILE% are expanded first.
            bool isDir = Directory.Exists(full), isFile = File.Exists(full);
            if (!isDir && !isFile)
            {
                findings.Add(new RegistryFinding
                {
                    Category = "Stale Explorer path",
                    Detail = path,
                    Reason = "path no longer exists",
                    BackupKey = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
                    Hive = RegistryHive.CurrentUser, View = RegistryView.Registry64,
                    SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
                    ValueName = valueName
                });
            }
        }
    }

    private static bool TryExtractPath(string command, out string path)
    {
        // UninstallString is typically `"C:\Foo\uninst.exe" /S` or `C:\Foo\uninst.exe /S`
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            path = end > 0 ? command[1..end] : command.Trim('"');
        }
        else
        {
            var space = command.IndexOf(' ');
            // An unquoted path with spaces is cut at the first space. C:\Program Files\x.exe gives
            // "C:\Program", which then fails the existence check.
            path = space > 0 ? command[..space] : command;
        }
        return path.Contains('\\');
    }
}
