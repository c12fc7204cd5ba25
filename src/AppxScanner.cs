/*
 * Runs PowerShell to list installed AppX packages across users, parses the JSON it prints into Raw
 * records, and turns them into AppxPackage items classed as critical, bloat or neither by
 * case-insensitive substring matching against two marker lists. The scan result is sorted
 * bloat-first, and recognised bloat comes pre-selected. RemoveAsync takes those items back, runs
 * one removal script per package and writes each outcome into the item's Status. Both methods
 * build a script string, encode it for -EncodedCommand and run it through ProcessRunner with a
 * timeout.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syrenex;

/// <summary>Lists installed UWP/AppX packages, flags recognised bloat and removes selected packages.</summary>
public sealed class AppxScanner
{
    // Known pre-installed / bloat identities (matched case-insensitively as a substring of the package name).
    private static readonly string[] BloatMarkers =
    {
        "BingNews", "BingWeather", "BingSearch", "GamingApp", "XboxGamingOverlay", "XboxSpeechToTextOverlay",
        "549981C3F5F10", "Clipchamp", "SolitaireCollection", "Microsoft.Todos", "PowerAutomateDesktop",
        "Microsoft.People", "windowscommunicationsapps", "MicrosoftTeams", "MSTeams", "ZuneMusic", "ZuneVideo",
        "MixedReality.Portal", "GetHelp", "Getstarted", "WindowsFeedbackHub", "YourPhone", "Windows.Phone",
        "SkypeApp", "Microsoft.Wallet", "Microsoft.3DBuilder", "Microsoft.Print3D", "OneConnect", "Disney",
        "SpotifyAB", "Facebook.", "king.com", "Netflix", "Microsoft.MicrosoftOfficeHub",
        "Microsoft.MicrosoftStickyNotes", "Microsoft.OutlookForWindows"
    };

    /// <summary>
    /// Names containing any of these markers, case-insensitively, are marked SystemCritical, and
    /// that mark overrides a bloat match.
    /// </summary>
    private static readonly string[] CriticalMarkers =
    {
        "WindowsStore", "DesktopAppInstaller", "WindowsTerminal", "VCLibs", "Microsoft.NET.", "Microsoft.UI.Xaml",
        "SecHealthUI", "ShellExperienceHost", "StartMenuExperienceHost", "MicrosoftWindows.Client", "Microsoft.AAD",
        "AccountsControl", "Win32WebViewHost", "WebMediaExtensions", "WindowsCalculator", "ScreenSketch",
        "Microsoft.Paint", "Notepad", "WindowsCamera", "Microsoft.WindowsStore", "XboxIdentityProvider",
        "Microsoft.LanguageExperiencePack", "Microsoft.WindowsAppRuntime", "NcsiUwpApp", "Microsoft.Windows.Photos",
        "immersivecontrolpanel", "MicrosoftWindows.CrossDevice"
    };

    public async Task<IReadOnlyList<AppxPackage>> ScanAsync(CancellationToken ct)
    {
        // The script maps each provisioned package's display name to its package name, falls back
        // to the current user when the all-users query returns nothing, and drops framework and
        // resource packages. It trims Publisher to the text between a leading CN= and the first
        // comma, and keeps one entry per Name.
        var script = "$ErrorActionPreference = 'SilentlyContinue'\r\n"
            + "$prov = @{}\r\n"
            + "foreach ($p in (Get-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue)) {\r\n"
            + "  $prov[$p.DisplayName] = $p.PackageName\r\n"
            + "}\r\n"
            + "$pkgs = Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue\r\n"
            + "if (-not $pkgs) { $pkgs = Get-AppxPackage -ErrorAction SilentlyContinue }\r\n"
            + "$pkgs |\r\n"
            + "  Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage } |\r\n"
            + "  ForEach-Object {\r\n"
            + "    [pscustomobject]@{\r\n"
            + "      Name = $_.Name\r\n"
            + "      Publisher = ($_.Publisher -replace '^CN=', '' -replace ',.*$', '')\r\n"
            + "      PackageFullName = $_.PackageFullName\r\n"
            + "      NonRemovable = [bool]$_.NonRemovable\r\n"
            + "      ProvisionedName = if ($prov.ContainsKey($_.Name)) { $prov[$_.Name] } else { '' }\r\n"
            + "    }\r\n"
            + "  } | Sort-Object Name -Unique | ConvertTo-Json -Depth 3";

        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode, and the
        // script's quotes and newlines need no command-line escaping.
        var encoded = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var r = await ProcessRunner.RunAsync("powershell", encoded, ct, TimeSpan.FromMinutes(2));
        var json = r.StdOut.Trim();
        // Empty output, for example when the query found nothing, yields an empty list rather than
        // an error.
        if (json.Length == 0) return Array.Empty<AppxPackage>();

        List<Raw>? raw;
        try
        {
            // ConvertTo-Json prints a bare object instead of an array when exactly one package
            // survives, so both shapes are handled; any parse error also yields an empty list.
            raw = json.StartsWith('[')
                ? JsonSerializer.Deserialize<List<Raw>>(json)
                : new List<Raw> { JsonSerializer.Deserialize<Raw>(json)! };
        }
        catch { return Array.Empty<AppxPackage>(); }

        return (raw ?? new List<Raw>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x =>
            {
                // NonRemovable or a critical marker makes a package critical, and a critical
                // package is never flagged as bloat or pre-selected, even if its name also
                // contains a bloat marker.
                bool critical = x.NonRemovable || CriticalMarkers.Any(m => x.Name.Contains(m, StringComparison.OrdinalIgnoreCase));
                var isBloat = !critical && BloatMarkers.Any(m => x.Name.Contains(m, StringComparison.OrdinalIgnoreCase));
                return new AppxPackage
                {
                    Name = x.Name,
                    DisplayName = Prettify(x.Name),
                    Publisher = x.Publisher ?? "",
                    PackageFullName = x.PackageFullName ?? "",
                    ProvisionedName = x.ProvisionedName ?? "",
                    Provisioned = !string.IsNullOrEmpty(x.ProvisionedName),
                    SystemCritical = critical,
                    BloatCandidate = isBloat,
                    Selected = isBloat   // pre-tick recognised bloat only
                };
            })
            .OrderByDescending(p => p.BloatCandidate)
            .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task RemoveAsync(IReadOnlyList<AppxPackage> packages, IProgress<string> progress, CancellationToken ct)
    {
        // Packages are removed one at a time, with cancellation checked before each one, and each
        // item's Status moves from Removing... to Removed or Failed.
        foreach (var p in packages)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report("Removing " + p.DisplayName + "...");
            p.Status = "Removing...";
            // Remove for all users, then deprovision so it doesn't come back for new profiles.
            var script = "$ErrorActionPreference='Continue'; "
                + "try { Remove-AppxPackage -Package '" + Esc(p.PackageFullName) + "' -AllUsers -ErrorAction Stop } catch { Write-Output $_.Exception.Message }; "
                + (p.Provisioned ? "try { Remove-AppxProvisionedPackage -Online -PackageName '" + Esc(p.ProvisionedName) + "' -ErrorAction Stop | Out-Null } catch { Write-Output $_.Exception.Message }; " : "")
                + "'DONE'";
            var encoded = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            var r = await ProcessRunner.RunAsync("powershell", encoded, ct, TimeSpan.FromMinutes(3));
            // Each caught error message is printed and DONE is printed last, so a run counts as
            // Removed only when DONE appears and no output mentions HRESULT.
            p.Status = r.Combined.Contains("DONE", StringComparison.Ordinal) && !r.Combined.Contains("HRESULT", StringComparison.OrdinalIgnoreCase) ? "Removed" : "Failed";
            progress.Report(p.DisplayName + ": " + p.Status);
        }
    }

    /// <summary>
    /// Doubles single quotes so the value stays inside the single-quoted PowerShell literal it is
    /// pasted into.
    /// </summary>
    private static string Esc(string s) => s.Replace("'", "''");

    private static string Prettify(string name)
    {
        var s = name;
        var dot = s.IndexOf('.');
        // Strips the prefix up to the first dot only when that dot sits within the first 12
        // characters. Microsoft.WindowsCalculator becomes WindowsCalculator, then Windows
        // Calculator after the regex. MicrosoftWindows.Client keeps its prefix because its dot is
        // at index 16, and becomes Microsoft Windows.Client.
        if (dot > 0 && dot < 12 && (s.StartsWith("Microsoft", StringComparison.Ordinal) || s.StartsWith("MicrosoftWindows", StringComparison.Ordinal)))
            s = s[(dot + 1)..];
        return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>
    /// Property names match the keys the scan script emits; string fields are null when a key is
    /// absent, which the mapping covers with ?? fallbacks.
    /// </summary>
    private sealed record Raw(string Name, string Publisher, string PackageFullName, bool NonRemovable, string ProvisionedName);
}
