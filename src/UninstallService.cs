using System.IO;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// Runs a program's own uninstaller, then finds and removes what it left behind. Folders go to the
/// Recycle Bin and registry keys are exported to a .reg backup before they are deleted.
/// </summary>
public sealed class UninstallService
{
    private const string HkcuPrefix = @"HKEY_CURRENT_USER\";
    private const string HklmPrefix = @"HKEY_LOCAL_MACHINE\";

    /// <summary>Registry keys shared by many programs; never offered even when a name matches.</summary>
    private static readonly string[] SharedKeys = { "Microsoft", "Windows", "Classes", "Policies", "Wow6432Node", "Clients" };

    /// <summary>
    /// True when the uninstaller exits with 0, or with 3010 / 1641 (done, restart needed); false
    /// with a message when the app has no uninstall command.
    /// </summary>
    public async Task<bool> UninstallAsync(InstalledApp app, IProgress<string> progress)
    {
        if (string.IsNullOrWhiteSpace(app.UninstallString))
        {
            progress.Report($"{app.Name} has no uninstall command.");
            return false;
        }

        var (file, args) = SplitCommand(app.UninstallString);
        progress.Report($"Running the uninstaller of {app.Name}: {app.UninstallString}");
        var r = await ProcessRunner.RunAsync(file, args, CancellationToken.None, TimeSpan.FromMinutes(30));
        if (r.TimedOut)
        {
            progress.Report($"The uninstaller of {app.Name} timed out.");
            return false;
        }

        if (r.ExitCode is 3010 or 1641) progress.Report($"{app.Name} removed; restart Windows to finish.");
        else if (r.ExitCode != 0) progress.Report($"The uninstaller of {app.Name} ended with exit code {r.ExitCode}.");
        return r.ExitCode is 0 or 3010 or 1641;
    }

    /// <summary>
    /// The InstallLocation folder if it still exists, folders named &lt;Publisher&gt;\&lt;Name&gt;
    /// or &lt;Name&gt; under Program Files, ProgramData and AppData, and the keys
    /// Software\&lt;Publisher&gt;\&lt;Name&gt; and Software\&lt;Name&gt; in HKCU and HKLM. Never a
    /// drive root, a system folder or a publisher folder that still holds other things; what can't
    /// be read is skipped.
    /// </summary>
    public IReadOnlyList<LeftoverItem> FindLeftovers(InstalledApp app)
    {
        var name = app.Name.Trim();
        var publisher = app.Publisher.Trim();
        if (name.Length == 0) return Array.Empty<LeftoverItem>();
        var roots = new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var folders = new List<string>();
        if (app.InstallLocation.Trim().Trim('"') is { Length: > 0 } location) folders.Add(location);
        foreach (var root in roots)
        {
            if (publisher.Length > 0) folders.Add(Path.Combine(root, publisher, name));
            folders.Add(Path.Combine(root, name));
        }

        var found = new List<LeftoverItem>();
        foreach (var folder in folders)
        {
            try
            {
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
                if (!Directory.Exists(full) || IsProtected(full, roots)
                    || IsSharedPublisherFolder(full, roots, publisher, name)
                    || found.Any(f => f.Path.Equals(full, StringComparison.OrdinalIgnoreCase))) continue;
                found.Add(new LeftoverItem { Display = full, Path = full });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }

        if (SharedKeys.Contains(name, StringComparer.OrdinalIgnoreCase)) return found;
        var keys = new List<string>();
        if (publisher.Length > 0) keys.Add($@"Software\{publisher}\{name}");
        keys.Add($@"Software\{name}");
        foreach (var prefix in new[] { HkcuPrefix, HklmPrefix })
        {
            foreach (var key in keys)
            {
                try
                {
                    using var root = BaseKey(prefix + key);
                    using var open = root.OpenSubKey(key);
                    if (open is not null) found.Add(new LeftoverItem { Display = prefix + key, Path = prefix + key, IsRegistryKey = true });
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { }
            }
        }

        return found;
    }

    /// <summary>
    /// Removes the selected leftovers and reports each. A registry key whose backup failed is left
    /// in place.
    /// </summary>
    public async Task RemoveLeftoversAsync(InstalledApp app, IReadOnlyList<LeftoverItem> leftovers, IProgress<string> progress)
    {
        int n = 0;
        foreach (var item in leftovers.Where(l => l.Selected))
        {
            if (!item.IsRegistryKey)
            {
                var gone = await Task.Run(() => RecycleBin.Delete(item.Path));
                progress.Report(gone ? $"Recycled {item.Display}." : $"Could not remove {item.Display}.");
                continue;
            }

            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            var backup = Path.Combine(SettingsStore.DirectoryPath, $"uninstall-backup-{DateTime.Now:yyyyMMdd-HHmmss}-{++n}.reg");
            var export = await ProcessRunner.RunAsync("reg", $"export \"{item.Path}\" \"{backup}\" /y", CancellationToken.None, TimeSpan.FromSeconds(20));
            if (!export.Succeeded)
            {
                progress.Report($"Kept {item.Display}: the backup failed ({export.Combined.Trim()}).");
                continue;
            }

            try
            {
                var prefix = item.Path.StartsWith(HkcuPrefix, StringComparison.OrdinalIgnoreCase) ? HkcuPrefix : HklmPrefix;
                using var root = BaseKey(item.Path);
                root.DeleteSubKeyTree(item.Path[prefix.Length..], throwOnMissingSubKey: false);
                progress.Report($"Deleted {item.Display} (backup: {backup}).");
            }
            catch (Exception ex)
            {
                progress.Report($"Could not delete {item.Display}: {ex.Message}");
            }
        }

        progress.Report($"{app.Name}: leftover cleanup finished.");
    }

    private static RegistryKey BaseKey(string fullKey) => RegistryKey.OpenBaseKey(
        fullKey.StartsWith(HkcuPrefix, StringComparison.OrdinalIgnoreCase) ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
        RegistryView.Registry64);

    /// <summary>
    /// A drive root, the Windows folder or anything in it, one of the search roots, the user
    /// profile, or a folder that holds any of these.
    /// </summary>
    private static bool IsProtected(string path, IReadOnlyList<string> roots)
    {
        if (string.Equals(Path.GetPathRoot(path), path, StringComparison.OrdinalIgnoreCase)) return true;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && (path + Path.DirectorySeparatorChar).StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        var system = roots.Append(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).Where(p => p.Length > 0);
        return system.Any(p => (Path.TrimEndingDirectorySeparator(p) + Path.DirectorySeparatorChar)
            .StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>&lt;root&gt;\&lt;Publisher&gt; holding anything other than the app's own folder.</summary>
    private static bool IsSharedPublisherFolder(string path, IReadOnlyList<string> roots, string publisher, string name)
        => publisher.Length > 0
           && roots.Any(r => Path.Combine(r, publisher).Equals(path, StringComparison.OrdinalIgnoreCase))
           && Directory.EnumerateFileSystemEntries(path).Any(e => !Path.GetFileName(e).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits an UninstallString into program and arguments: a quoted path, else everything up to
    /// ".exe" (unquoted paths may hold spaces), else up to the first space.
    /// </summary>
    private static (string File, string Args) SplitCommand(string command)
    {
        command = command.Trim();
        int end;
        if (command.StartsWith('"') && (end = command.IndexOf('"', 1)) > 0)
            return (command[1..end], command[(end + 1)..].Trim());
        end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (end < 0) end = command.IndexOf(' ') is var space and >= 0 ? space : command.Length;
        else end += 4;
        return (command[..end], command[end..].Trim());
    }
}
