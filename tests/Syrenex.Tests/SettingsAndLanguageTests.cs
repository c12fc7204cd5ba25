/*
 * Tests SettingsStore and Loc, both of which read files from SettingsStore.DirectoryPath: settings
 * fall back to defaults when their file is missing or unreadable, and Loc layers an optional
 * lang.<code>.json file over its built-in translations. Loc's language is static, so the second
 * test puts English back in a finally block.
 */
namespace Syrenex.Tests;

public class SettingsAndLanguageTests
{
    [Fact]
    public void SettingsStore_GivesDefaultsForAMissingOrCorruptFile_AndRoundTripsASave()
    {
        TestFolders.ResetSettings();
        var fresh = SettingsStore.Load();
        Assert.Equal("Dark", fresh.Theme);
        Assert.True(double.IsNaN(fresh.WindowLeft));
        Assert.True(fresh.MaintenanceCleanTemp);

        var file = Path.Combine(SettingsStore.DirectoryPath, "settings.json");
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        // Both a syntax error and a JSON null give default settings.
        foreach (var bad in new[] { "{ not json", "null" })
        {
            File.WriteAllText(file, bad);
            Assert.Equal("en", SettingsStore.Load().Language);
        }

        var saved = new AppSettings { Theme = "Light", Language = "sr", WindowLeft = 40, MaintenanceSchedule = "weekly", FirstRunUtc = DateTimeOffset.UtcNow };
        SettingsStore.Save(saved);
        var loaded = SettingsStore.Load();
        Assert.Equal("Light", loaded.Theme);
        Assert.Equal("sr", loaded.Language);
        Assert.Equal(40, loaded.WindowLeft);
        Assert.Equal("weekly", loaded.MaintenanceSchedule);
        Assert.Equal(saved.FirstRunUtc, loaded.FirstRunUtc);
    }

    [Fact]
    public void Loc_TranslatesBuiltInKeys_LetsALanguageFileOverride_AndFallsBackOnBlank()
    {
        TestFolders.ResetSettings();
        try
        {
            // The language code is trimmed and lowercased.
            Loc.Load(" SR ");
            Assert.Equal("sr", Loc.Language);
            Assert.Equal("Kontrolna tabla", Loc.T("nav.dashboard", "Dashboard"));
            // An unknown key returns the fallback text passed in.
            Assert.Equal("Command palette", Loc.T("cmd.unknown", "Command palette"));

            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "lang.sr.json"),
                """{ "nav.dashboard": "Pregled", "nav.drivers": "  " }""");
            Loc.Load("sr");
            Assert.Equal("Pregled", Loc.T("nav.dashboard", "Dashboard"));
            // A blank entry in the file gives the fallback text passed in.
            Assert.Equal("Drivers", Loc.T("nav.drivers", "Drivers"));
            // Keys the file doesn't have keep their built-in translation.
            Assert.Equal("Softver", Loc.T("nav.software", "Software"));

            File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "lang.sr.json"), "{ broken");
            Loc.Load("sr");
            // An unreadable file is ignored, leaving the built-in translations.
            Assert.Equal("Kontrolna tabla", Loc.T("nav.dashboard", "Dashboard"));

            // An empty code means English.
            Loc.Load("");
            Assert.Equal("en", Loc.Language);
            Assert.Equal("Dashboard", Loc.T("nav.dashboard", "Dashboard"));
        }
        finally
        {
            Loc.Load("en");
        }
    }
}
