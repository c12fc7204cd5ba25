using System.IO;
using System.Text.Json;

namespace Syrenex;

/// <summary>Install profiles kept as JSON, by default profiles.json in the settings folder.</summary>
public sealed class AppProfileStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    /// <param name="path">The profiles file; null means profiles.json in the settings folder.</param>
    public AppProfileStore(string? path)
    {
        _path = path ?? Path.Combine(SettingsStore.DirectoryPath, "profiles.json");
    }

    public List<AppProfile> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file yields an empty list instead of an error.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<AppProfile>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save(IEnumerable<AppProfile> profiles)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(profiles, Options));
        }
        catch
        {
            // Persisting profiles is best-effort, as for the settings.
        }
    }

    public static void Export(AppProfile profile, string file)
        => File.WriteAllText(file, JsonSerializer.Serialize(profile, Options));

    /// <summary>Throws when the file is not JSON or holds no named profile with a package list.</summary>
    public static AppProfile Import(string file)
    {
        var profile = JsonSerializer.Deserialize<AppProfile>(File.ReadAllText(file));
        if (profile is null || string.IsNullOrWhiteSpace(profile.Name) || profile.PackageIds is null)
            throw new InvalidDataException("The file is not a Syrenex profile.");
        return profile;
    }
}
