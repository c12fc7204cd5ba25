using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// Lists what starts with Windows (Run keys, Startup folders, logon tasks) and switches items on
/// or off the way Task Manager does: through the StartupApproved values, never by deleting the Run
/// value or the file.
/// </summary>
public sealed class StartupScanner
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public async Task<IReadOnlyList<StartupEntry>> ScanAsync(CancellationToken ct)
    {
        var list = await Task.Run(() =>
        {
            var found = new List<StartupEntry>();
            AddRunValues(found, RegistryHive.CurrentUser, RegistryView.Registry64, StartupKind.RunHkcu);
            AddRunValues(found, RegistryHive.LocalMachine, RegistryView.Registry64, StartupKind.RunHklm);
            AddRunValues(found, RegistryHive.LocalMachine, RegistryView.Registry32, StartupKind.RunHklm32);
            AddFolderItems(found, Environment.SpecialFolder.Startup, StartupKind.StartupFolderUser);
            AddFolderItems(found, Environment.SpecialFolder.CommonStartup, StartupKind.StartupFolderCommon);
            return found;
        }, ct);
        list.AddRange(await LogonTasksAsync(ct));
        return list;
    }

    /// <summary>Throws when the change could not be made, so the caller can put the row back.</summary>
    public async Task ApplyAsync(StartupEntry entry, bool enabled)
    {
        if (entry.Kind != StartupKind.ScheduledTask)
        {
            await Task.Run(() => WriteApproved(entry, enabled));
            return;
        }

        if (entry.Key.Contains('"')) throw new InvalidOperationException("Invalid task name: " + entry.Key);
        var r = await ProcessRunner.RunAsync("schtasks.exe",
            $"/change /tn \"{entry.Key}\" {(enabled ? "/enable" : "/disable")}", CancellationToken.None, TimeSpan.FromSeconds(20));
        if (!r.Succeeded) throw new InvalidOperationException("schtasks failed: " + r.Combined.Trim());
    }

    private static void AddRunValues(List<StartupEntry> list, RegistryHive hive, RegistryView view, StartupKind kind)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var run = root.OpenSubKey(RunPath);
        if (run is null) return;
        foreach (var name in run.GetValueNames().Where(n => n.Length > 0))
        {
            var entry = new StartupEntry { Name = name, Command = run.GetValue(name)?.ToString() ?? "", Kind = kind, Key = name };
            entry.SetEnabledSilently(IsApproved(kind, name));
            list.Add(entry);
        }
    }

    private static void AddFolderItems(List<StartupEntry> list, Environment.SpecialFolder folder, StartupKind kind)
    {
        var dir = Environment.GetFolderPath(folder);
        if (dir.Length == 0 || !Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // StartupApproved\StartupFolder names items by their file name, extension included.
            var entry = new StartupEntry { Name = Path.GetFileNameWithoutExtension(file), Command = file, Kind = kind, Key = fileName };
            entry.SetEnabledSilently(IsApproved(kind, fileName));
            list.Add(entry);
        }
    }

    /// <summary>
    /// Logon-triggered tasks outside \Microsoft\, whose tasks belong to Windows itself. Enabled is
    /// the task's own state.
    /// </summary>
    private static async Task<IReadOnlyList<StartupEntry>> LogonTasksAsync(CancellationToken ct)
    {
        const string script =
            "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
            "Get-ScheduledTask | Where-Object { $_.TaskPath -notlike '\\Microsoft\\*' -and ($_.Triggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskLogonTrigger' }) } |\r\n" +
            "  ForEach-Object { [pscustomobject]@{ Path = $_.TaskPath + $_.TaskName; Name = $_.TaskName;\r\n" +
            "    Command = (($_.Actions | ForEach-Object { ($_.Execute + ' ' + $_.Arguments).Trim() }) -join '; ');\r\n" +
            "    Enabled = ($_.State -ne 'Disabled') } } | ConvertTo-Json -Depth 3";
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var r = await ProcessRunner.RunAsync("powershell",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}", ct, TimeSpan.FromMinutes(1));
        var json = r.StdOut.Trim();
        if (json.Length == 0) return Array.Empty<StartupEntry>();

        List<LogonTask> tasks;
        try
        {
            // ConvertTo-Json emits a bare object rather than an array when exactly one task comes
            // back, so both shapes must be handled.
            tasks = json.StartsWith('[')
                ? JsonSerializer.Deserialize<List<LogonTask>>(json) ?? new()
                : new List<LogonTask> { JsonSerializer.Deserialize<LogonTask>(json)! };
        }
        catch (JsonException) { return Array.Empty<StartupEntry>(); }
        return tasks.Select(t =>
        {
            var entry = new StartupEntry { Name = t.Name, Command = t.Command ?? "", Kind = StartupKind.ScheduledTask, Key = t.Path };
            entry.SetEnabledSilently(t.Enabled);
            return entry;
        }).ToList();
    }

    /// <summary>The user's items are approved in HKCU, the machine's in HKLM.</summary>
    private static (RegistryHive Hive, string SubKey) ApprovedKey(StartupKind kind) => kind switch
    {
        StartupKind.RunHkcu => (RegistryHive.CurrentUser, ApprovedPath + "Run"),
        StartupKind.RunHklm => (RegistryHive.LocalMachine, ApprovedPath + "Run"),
        StartupKind.RunHklm32 => (RegistryHive.LocalMachine, ApprovedPath + "Run32"),
        StartupKind.StartupFolderUser => (RegistryHive.CurrentUser, ApprovedPath + "StartupFolder"),
        _ => (RegistryHive.LocalMachine, ApprovedPath + "StartupFolder"),
    };

    /// <summary>
    /// No value means enabled. Otherwise the first byte decides: 2 is enabled and 3 disabled (the
    /// low bit marks disabled).
    /// </summary>
    private static bool IsApproved(StartupKind kind, string name)
    {
        var (hive, subKey) = ApprovedKey(kind);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(subKey);
        return key?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }

    /// <summary>
    /// Writes the 12-byte StartupApproved value: 2 for enabled; 3 for disabled, followed by the
    /// time it was disabled as a FILETIME, as Task Manager writes it.
    /// </summary>
    private static void WriteApproved(StartupEntry entry, bool enabled)
    {
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        var (hive, subKey) = ApprovedKey(entry.Kind);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(subKey, writable: true);
        key.SetValue(entry.Key, data, RegistryValueKind.Binary);
    }

    private sealed record LogonTask(string Path, string Name, string? Command, bool Enabled);
}
