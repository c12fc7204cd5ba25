using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrenex;

/// <summary>
/// Serialized whole to settings.json; a property absent from the file keeps the initializer value
/// shown here.
/// </summary>
public sealed class AppSettings
{
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    // Last position + theme restored on the next launch. NaN = unset.
    public double WindowLeft { get; set; } = double.NaN;
    /// <summary>
    /// NaN marks a position never saved, so the window falls back to default placement instead of
    /// 0,0.
    /// </summary>
    public double WindowTop { get; set; } = double.NaN;
    public string Theme { get; set; } = "Dark"; // "Dark" | "Light"

    public bool IncludeSystemComponents { get; set; }

    // App Update preferences, persisted so they survive restarts.
    public bool IncludeWindowsApps { get; set; } = true;
    public bool OfficialOnly { get; set; } = true;
    public bool UseWinget { get; set; } = true;
    public bool UseChocolatey { get; set; } = true;
    public bool UseScoop { get; set; } = true;
    public bool PreferStandalone { get; set; }
    public bool IncludeBeta { get; set; }
    public bool RunAfterDownload { get; set; }
    public bool DetailedLog { get; set; }
    public string SkippedUpdateVersion { get; set; } = "";
    public int CriticalPostponesUsed { get; set; }
    /// <summary>
    /// The default value means no postponement is active.
    /// </summary>
    public DateTimeOffset CriticalPostponedUntil { get; set; }

    // One-time tray tip.
    public bool TrayHintShown { get; set; }

    // Maintenance task preferences.
    public bool MaintenanceCleanTemp { get; set; } = true;
    public bool MaintenanceCheckApps { get; set; } = true;
    public bool MaintenanceCheckDrivers { get; set; }
    public bool MaintenanceHealthSnapshot { get; set; }
    /// <summary>
    /// Stored as free text; expected values are off, daily or weekly.
    /// </summary>
    public string MaintenanceSchedule { get; set; } = "off"; // off | daily | weekly
    public string MaintenanceTime { get; set; } = "09:00";

    // First-launch onboarding overlay shown once.
    public bool OnboardingShown { get; set; }
    public DateTimeOffset FirstRunUtc { get; set; }

    // License / email registration.
    public string LicenseEmail { get; set; } = "";
    public string LicenseToken { get; set; } = "";
    public string ActivationEndpoint { get; set; } = "";
    public DateTimeOffset LicenseLastCheckUtc { get; set; }

    // UI language code ("en" | "de" | ...).
    public string Language { get; set; } = "en";
}

public static class SettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syrenex", "settings.json");

    // Named literals let the unset (NaN) window position be saved and read back.
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    public static string DirectoryPath => Path.GetDirectoryName(FilePath)!;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                // JSON "null" deserializes to null, which is replaced by defaults.
                return JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
            }
        }
        catch
        {
            // Corrupt or unreadable settings fall back to defaults.
        }

        // Also reached when the file is missing, so first launch gets defaults without an error.
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // A failed write is swallowed, so changes can be lost without notice.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
        }
        catch
        {
            // Persisting settings is best-effort.
        }
    }
}
