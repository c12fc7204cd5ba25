/*
 * Reads, writes and deletes single registry values described by RegEntry records, always through
 * the 64-bit registry view. IsOn compares the stored value with OnValue. Apply writes OnValue when
 * turning on, otherwise writes OffValue, or deletes the value when OffValue is null.
 */
using Microsoft.Win32;

namespace Syrenex;

// A single managed registry-backed tweak.
internal sealed record RegEntry(
    RegistryHive Hive, string SubKey, string Name, object OnValue, object? OffValue, RegistryValueKind Kind);

internal static class RegTweaks
{
    public static bool IsOn(RegEntry e)
    {
        var val = Read(e);
        // A missing key or value, or any read error swallowed by Read, counts as off.
        if (val is null) return false;
        if (e.Kind == RegistryValueKind.String)
            return string.Equals(val.ToString(), e.OnValue.ToString(), StringComparison.OrdinalIgnoreCase);
        // Non-string kinds compare through ToInt, so a stored 1 matches an OnValue of "1".
        return ToInt(val) == ToInt(e.OnValue);
    }

    public static void Apply(RegEntry e, bool on)
    {
        if (on) Write(e, e.OnValue);
        else if (e.OffValue is null) Delete(e);
        else Write(e, e.OffValue);
    }

    public static object? Read(RegEntry e)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(e.Hive, RegistryView.Registry64);
            using var key = hive.OpenSubKey(e.SubKey);
            return key?.GetValue(e.Name);
        }
        catch { return null; }
    }

    private static void Write(RegEntry e, object value)
    {
        using var hive = RegistryKey.OpenBaseKey(e.Hive, RegistryView.Registry64);
        using var key = hive.CreateSubKey(e.SubKey, writable: true);
        // DWord values pass through ToInt, so a string "1" is stored as the integer 1.
        key.SetValue(e.Name, e.Kind == RegistryValueKind.DWord ? ToInt(value) : value, e.Kind);
    }

    private static void Delete(RegEntry e)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(e.Hive, RegistryView.Registry64);
            using var key = hive.OpenSubKey(e.SubKey, writable: true);
            key?.DeleteValue(e.Name, false);
        }
        catch { }
    }

    /// <summary>
    /// Other types, and strings that don't parse, become 0, so they match an OnValue of 0.
    /// </summary>
    public static int ToInt(object? o) => o switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var n) => n,
        _ => 0
    };
}
