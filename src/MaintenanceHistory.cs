using System.IO;
using System.Text.Json;

namespace Syrenex;

/// <summary>Rolling log of maintenance runs (newest first, capped).</summary>
public static class MaintenanceHistory
{
    private const int MaxEntries = 100;

    private static string FilePath =>
        Path.Combine(SettingsStore.DirectoryPath, "maintenance-history.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static List<MaintenanceRunResult> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file yields an empty list instead of an error.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<MaintenanceRunResult>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public static void Append(MaintenanceRunResult run)
    {
        try
        {
            // Read here and not through Load: a history that is locked or unreadable throws and is
            // kept as it is, instead of being overwritten with this run alone.
            List<MaintenanceRunResult> all;
            try { all = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<MaintenanceRunResult>>(File.ReadAllText(FilePath)) ?? new() : new(); }
            catch (JsonException) { all = new(); }
            all.Insert(0, run);
            // Newest runs are kept at the front, so trimming beyond 100 drops the oldest.
            if (all.Count > MaxEntries) all.RemoveRange(MaxEntries, all.Count - MaxEntries);

            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            // The whole list is rewritten each time; any failure is swallowed so logging never
            // breaks a run.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, Options));
        }
        catch { }
    }
}
