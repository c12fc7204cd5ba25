using System.IO;
using System.Text.Json;

namespace Syrenex;

/// <summary>
/// Tiny runtime localization: `Loc.T("key", "English fallback")` returns the
/// active language's string, falling back to the English the markup already
/// shows. Language files are optional JSON in the settings folder
/// (`lang.&lt;code&gt;.json`, flat key->text map) so translations can be
/// added without rebuilding. English is the zero-file baseline and always
/// wins when a key is missing from another language.
/// </summary>
public static class Loc
{
    private static string _lang = "en";
    private static Dictionary<string, string> _table = new(StringComparer.OrdinalIgnoreCase);

    public static string Language => _lang;

    public static void Load(string? code)
    {
        // Codes are trimmed and lower-cased, so " SR " loads "sr". A blank code means English.
        _lang = string.IsNullOrWhiteSpace(code) ? "en" : code.Trim().ToLowerInvariant();
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Built-in baseline first (covers the UI sections that already have
        // translations; anything new simply falls through to the English
        // fallback until a translation file overrides it)...
        if (BuiltIn.TryGetValue(_lang, out var builtIn))
            foreach (var (k, v) in builtIn) table[k] = v;

        // ...then an optional user/translator-supplied file overrides keys.
        try
        {
            // The file path uses the normalized code, for example "lang.sr.json".
            var path = Path.Combine(SettingsStore.DirectoryPath, $"lang.{_lang}.json");
            if (File.Exists(path))
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (dict is not null)
                    foreach (var (k, v) in dict) table[k] = v;
            }
        }
        catch { /* a bad translation file must never break the app */ }
        // Built in a new table and swapped in with one assignment, so T never sees a half-loaded
        // table.
        _table = table;
    }

    /// <summary>Built-in translations shipped in code so a fresh install is
    /// already multilingual (no extra files needed). Only keys present
    /// here translate; the rest fall back to English.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> BuiltIn = new()
    {
        ["sr"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["nav.dashboard"] = "Kontrolna tabla",
            ["nav.updateApps"] = "Ažuriranje aplikacija",
            ["nav.software"] = "Softver",
            ["nav.drivers"] = "Drajveri",
            ["nav.cleanPc"] = "Čišćenje PC-a",
            ["nav.diskSpace"] = "Prostor na disku",
            ["nav.autoCare"] = "Auto-održavanje",
            ["nav.privacy"] = "Privatnost",
            ["nav.network"] = "Mreža",
            ["nav.tuneUp"] = "Optimizacija",
            ["nav.startup"] = "Pokretanje",
            ["nav.bloatware"] = "Bloatware",
            ["nav.uninstall"] = "Deinstalacija",
            ["nav.repair"] = "Popravka",
            ["nav.health"] = "Zdravlje sistema",
            ["cmd.runMaintenance"] = "Pokreni održavanje",
            ["cmd.pcReport"] = "Napravi izveštaj o računaru",
            ["cmd.toggleTheme"] = "Promeni temu",
            ["cmd.openDataFolder"] = "Otvori folder sa podacima",
            ["cmd.checkUpdates"] = "Proveri ažuriranja aplikacije"
        }
    };

    /// <summary>
    /// A blank translation counts as missing, so an empty value in a file cannot blank out a label.
    /// </summary>
    public static string T(string key, string fallback)
        => _table.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
}
