/*
 * Lists installed programs from the Windows Uninstall registry keys in both machine and user hives
 * and both 64- and 32-bit views. Scan walks each subkey that has a display name, builds an
 * InstalledApp from the private readers, and calls Classify for its group and sort order. It then
 * deduplicates by name and publisher, drops games, optionally filters the remaining groups, and
 * sorts by group then name.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Syrenex;

public sealed class InstalledAppScanner
{
    /// <summary>
    /// Win32 registry query used only to fetch a key's last-write FILETIME; every other output is
    /// discarded.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(
        SafeRegistryHandle hKey,
        StringBuilder? lpClass,
        IntPtr lpcchClass,
        IntPtr lpReserved,
        out int lpcSubKeys,
        out int lpcbMaxSubKeyLen,
        out int lpcbMaxClassLen,
        out int lpcValues,
        out int lpcbMaxValueNameLen,
        out int lpcbMaxValueLen,
        IntPtr lpcbSecurityDescriptor,
        out long lpftLastWriteTime);

    /// <summary>
    /// Searched in this order, which matters because the first entry seen for a name and publisher
    /// wins during deduplication.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View, string Path)[] RegistryLocations =
    [
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
    ];

    /// <summary>
    /// System components are hidden by default while Windows apps are shown; games are dropped
    /// regardless of either flag.
    /// </summary>
    public IReadOnlyList<InstalledApp> Scan(bool includeWindowsApps = true, bool includeSystemComponents = false)
    {
        var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        foreach (var location in RegistryLocations)
        {
            using var root = RegistryKey.OpenBaseKey(location.Hive, location.View);
            using var key = root.OpenSubKey(location.Path);
            if (key is null)
            {
                continue;
            }

            foreach (var childName in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(childName);
                if (child is null)
                {
                    continue;
                }

                var name = ReadString(child, "DisplayName");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var systemComponent = IsSystemComponent(child);
                var publisher = ReadString(child, "Publisher");
                var installLocation = ReadString(child, "InstallLocation");
                var (group, sortOrder) = Classify(name, publisher, installLocation, systemComponent);
                var app = new InstalledApp
                {
                    Name = name.Trim(),
                    InstalledVersion = ReadInstalledVersion(child),
                    Publisher = publisher,
                    InstallLocation = installLocation,
                    UninstallString = ReadString(child, "UninstallString"),
                    InstallDate = ReadInstallDate(child),
                    AppGroup = group,
                    GroupSortOrder = sortOrder,
                    ScanSource = $"{location.Hive}/{location.View}/{childName}"
                };

                var dedupeKey = app.Name + "|" + app.Publisher;
                // TryAdd keeps the first entry for a case-insensitive name|publisher pair and
                // ignores later duplicates from other locations.
                apps.TryAdd(dedupeKey, app);
            }
        }

        // GroupSortOrder lists User / Programs (1), then Windows apps (2), then System components
        // (3).
        return apps.Values
            .Where(app => app.AppGroup != "Excluded / Games")
            .Where(app => includeWindowsApps || app.AppGroup != "Windows apps")
            .Where(app => includeSystemComponents || app.AppGroup != "System components")
            .OrderBy(app => app.GroupSortOrder)
            .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Missing values become an empty string, and non-string values such as DWORDs go through
    /// ToString, so callers never see null.
    /// </summary>
    private static string ReadString(RegistryKey key, string valueName) =>
        key.GetValue(valueName)?.ToString()?.Trim() ?? "";

    /// <summary>
    /// Tries an exact yyyyMMdd value, then any invariant-culture parse later than 1990, then the
    /// subkey's last write time in local time; each is formatted as yyyy-MM-dd, or an empty string
    /// is returned when all fail.
    /// </summary>
    private static string ReadInstallDate(RegistryKey key)
    {
        var raw = ReadString(key, "InstallDate");
        if (raw.Length == 8 &&
            DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) &&
            date.Year > 1990)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        var writeTime = GetKeyLastWriteTime(key);
        return writeTime?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    }

    private static DateTime? GetKeyLastWriteTime(RegistryKey key)
    {
        try
        {
            // A non-zero return is a Win32 error code and yields null; on success the FILETIME is
            // read as UTC.
            return RegQueryInfoKey(
                key.Handle,
                null,
                IntPtr.Zero, IntPtr.Zero, out _, out _, out _, out _, out _, out _,
                IntPtr.Zero,
                out var lastWrite) == 0
                    ? DateTime.FromFileTimeUtc(lastWrite)
                    : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls through DisplayVersion, a string Version, a packed integer Version, then
    /// VersionMajor.VersionMinor, returning "Not reported" if none gives a value.
    /// </summary>
    private static string ReadInstalledVersion(RegistryKey key)
    {
        var displayVersion = ReadString(key, "DisplayVersion");
        if (!string.IsNullOrWhiteSpace(displayVersion))
        {
            return displayVersion;
        }

        var version = key.GetValue("Version");
        if (version is string textVersion && !string.IsNullOrWhiteSpace(textVersion))
        {
            return textVersion.Trim();
        }

        if (version is int numericVersion && numericVersion > 0)
        {
            // The packed integer holds major in the top byte, minor in the next byte and build in
            // the low 16 bits; for example 0x05020010 gives 5.2.16. Only positive values reach
            // here.
            var value = unchecked((uint)numericVersion);
            return $"{value >> 24}.{(value >> 16) & 0xff}.{value & 0xffff}";
        }

        var major = ReadString(key, "VersionMajor");
        var minor = ReadString(key, "VersionMinor");
        if (!string.IsNullOrWhiteSpace(major) && !string.IsNullOrWhiteSpace(minor))
        {
            return $"{major}.{minor}";
        }

        return "Not reported";
    }

    /// <summary>
    /// Only a DWORD equal to 1 counts; a string "1" or any other value does not.
    /// </summary>
    private static bool IsSystemComponent(RegistryKey key) =>
        key.GetValue("SystemComponent") is int value && value == 1;

    private static (string Group, int SortOrder) Classify(string name, string publisher, string installLocation, bool isSystemComponent)
    {
        var text = $"{name} {publisher} {installLocation}".ToLowerInvariant();

        // The game check runs first, so a game marked as a system component or published by
        // Microsoft is still excluded.
        if (GameHeuristics.LooksLikeGame(new[] { name, publisher, installLocation }))
        {
            return ("Excluded / Games", 0);
        }
        if (isSystemComponent)
        {
            return ("System components", 3);
        }
        // Any mention of microsoft or windows in the name, publisher or install path puts the
        // entry in Windows apps.
        if (text.Contains("microsoft") || text.Contains("windows") || text.Contains("c:\\windows"))
        {
            return ("Windows apps", 2);
        }
        return ("User / Programs", 1);
    }
}
