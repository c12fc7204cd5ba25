/*
 * Finds pending updates from the Chocolatey and Scoop command-line package managers and applies an
 * update to one named package. ScanAsync runs the selected provider scans at the same time. Each
 * scan starts an external process through ProcessRunner, checks the timeout and exit code, and
 * parses the combined output into ExternalPackageUpdate rows. Timeouts, failures and missing tools
 * all come back as a PackageProviderScanResult value, not an exception; only cancellation
 * propagates. UpgradeAsync checks the package id against a fixed pattern before building any
 * command line.
 */
using System.Text.RegularExpressions;

namespace Syrenex;

/// <summary>
/// IsInstalled and ScanSucceeded separate a missing tool (both false) from a tool that ran but
/// failed (true, false) and from a good scan (both true).
/// </summary>
public sealed record PackageProviderScanResult(
    string Provider,
    bool IsInstalled,
    bool ScanSucceeded,
    IReadOnlyList<ExternalPackageUpdate> Updates,
    string Error)
{
    public static PackageProviderScanResult Available(string provider, IReadOnlyList<ExternalPackageUpdate> updates)
    {
        return new PackageProviderScanResult(provider, true, true, updates, "");
    }

    public static PackageProviderScanResult NotInstalled(string provider)
    {
        return new PackageProviderScanResult(provider, false, false, Array.Empty<ExternalPackageUpdate>(), "");
    }

    /// <summary>
    /// Timeouts and caught exceptions pass -1, so Error reads "Exit code -1: scan timed out".
    /// </summary>
    public static PackageProviderScanResult Failed(string provider, string output, int exitCode)
    {
        return new PackageProviderScanResult(provider, true, false, Array.Empty<ExternalPackageUpdate>(), $"Exit code {exitCode}: {output.Trim()}");
    }
}

public sealed record ExternalPackageUpdate(
    string PackageId,
    string InstalledVersion,
    string AvailableVersion,
    string Provider);

public sealed class ExternalPackageManagerScanner
{
    /// <summary>
    /// A scan is a quick status query and gets three minutes, while an upgrade may download and
    /// install packages and gets fifteen.
    /// </summary>
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan UpgradeTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The first character must be a letter or digit, and only letters, digits and . _ + @ / - may
    /// follow, so spaces and quote characters never reach the command lines built below.
    /// </summary>
    private static readonly Regex SafePackageId = new(@"^[A-Za-z0-9][A-Za-z0-9._+@/\-]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// If both flags are false, no scan runs and the result is an empty array.
    /// </summary>
    public async Task<IReadOnlyList<PackageProviderScanResult>> ScanAsync(bool scanChocolatey, bool scanScoop, CancellationToken cancellationToken)
    {
        var tasks = new List<Task<PackageProviderScanResult>>();
        if (scanChocolatey)
        {
            tasks.Add(ScanChocolateyAsync(cancellationToken));
        }

        if (scanScoop)
        {
            tasks.Add(ScanScoopAsync(cancellationToken));
        }

        // WhenAll keeps the order in which tasks were added, so Chocolatey's result always comes
        // before Scoop's.
        return await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Returns false for a bad id, a timeout or a non-zero exit code, and throws for an unknown
    /// provider; progress receives the tool output in every case that reaches a process run.
    /// </summary>
    public async Task<bool> UpgradeAsync(string provider, string packageId, IProgress<string> progress, CancellationToken cancellationToken)
    {
        if (!IsSafePackageId(packageId))
        {
            progress.Report($"Invalid package id: {packageId}");
            return false;
        }

        ProcessRunResult result;
        if (provider.Equals("chocolatey", StringComparison.OrdinalIgnoreCase))
        {
            progress.Report($"Chocolatey upgrade: {packageId}");
            result = await ProcessRunner.RunAsync(
                "choco.exe",
                $"upgrade \"{packageId}\" --yes --no-progress --limit-output --fail-on-not-installed",
                cancellationToken,
                UpgradeTimeout);
        }
        else if (provider.Equals("scoop", StringComparison.OrdinalIgnoreCase))
        {
            progress.Report($"Scoop update: {packageId}");
            // Doubling single quotes keeps the id inside the single-quoted PowerShell literal, and
            // ErrorActionPreference Stop makes script errors end the command.
            var command = $"$ErrorActionPreference='Stop'; scoop update '{EscapePowerShell(packageId)}'";
            result = await ProcessRunner.RunAsync(
                "powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{command}\"",
                cancellationToken,
                UpgradeTimeout);
        }
        else
        {
            throw new InvalidOperationException("Unsupported package provider: " + provider);
        }

        // The output is reported before the timeout and exit checks, so a failed run still shows
        // what the tool printed.
        progress.Report(result.Combined.Trim());
        if (result.TimedOut)
        {
            progress.Report($"{provider} update timed out for {packageId}.");
            return false;
        }

        if (result.ExitCode != 0)
        {
            progress.Report($"{provider} update failed for {packageId} (exit code {result.ExitCode}).");
            return false;
        }

        return true;
    }

    /// <summary>
    /// choco outdated with --limit-output prints one pipe-separated line per outdated package: id,
    /// installed version and available version.
    /// </summary>
    private static async Task<PackageProviderScanResult> ScanChocolateyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var result = await ProcessRunner.RunAsync(
                "choco.exe",
                "outdated --limit-output --ignore-unfound --no-color --no-progress",
                cancellationToken,
                ScanTimeout);
            if (result.TimedOut)
            {
                return PackageProviderScanResult.Failed("Chocolatey", "scan timed out", -1);
            }

            // Exit codes 0 and 2 are both accepted as a completed scan; any other code becomes
            // Failed with the full output.
            if (result.ExitCode is not 0 and not 2)
            {
                return PackageProviderScanResult.Failed("Chocolatey", result.Combined, result.ExitCode);
            }

            var updates = new List<ExternalPackageUpdate>();
            foreach (var line in SplitLines(result.Combined))
            {
                // A line needs at least three fields and a non-blank id; any further fields are
                // ignored, and lines with no pipe produce a single field and are skipped.
                var parts = line.Split('|');
                if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    updates.Add(new ExternalPackageUpdate(parts[0].Trim(), parts[1].Trim(), parts[2].Trim(), "Chocolatey"));
                }
            }

            return PackageProviderScanResult.Available("Chocolatey", updates);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception is treated as meaning choco.exe is absent.
            return PackageProviderScanResult.NotInstalled("Chocolatey");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The when filter lets OperationCanceledException propagate, so cancellation is never
            // reported as a failed scan.
            return PackageProviderScanResult.Failed("Chocolatey", ex.Message, -1);
        }
    }

    private static async Task<PackageProviderScanResult> ScanScoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // One PowerShell process exits 127 when the scoop command is missing, otherwise
            // refreshes Scoop with scoop update and stops on its failure code, then runs scoop
            // status and exits with that code.
            var updateResult = await ProcessRunner.RunAsync(
                "powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"if (-not (Get-Command scoop -ErrorAction SilentlyContinue)) { exit 127 }; scoop update; if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; scoop status; exit $LASTEXITCODE\"",
                cancellationToken,
                ScanTimeout);
            if (updateResult.TimedOut)
            {
                return PackageProviderScanResult.Failed("Scoop", "scan timed out", -1);
            }

            // 127 is the code the script above sets itself when scoop is missing.
            if (updateResult.ExitCode == 127)
            {
                return PackageProviderScanResult.NotInstalled("Scoop");
            }

            if (updateResult.ExitCode != 0)
            {
                return PackageProviderScanResult.Failed("Scoop", updateResult.Combined, updateResult.ExitCode);
            }

            return PackageProviderScanResult.Available("Scoop", ParseScoopStatus(updateResult.Combined));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return PackageProviderScanResult.NotInstalled("Scoop");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return PackageProviderScanResult.Failed("Scoop", ex.Message, -1);
        }
    }

    /// <summary>
    /// Reads scoop status as a fixed-width table, with column boundaries taken from where the
    /// header titles start.
    /// </summary>
    internal static IReadOnlyList<ExternalPackageUpdate> ParseScoopStatus(string output)
    {
        var lines = SplitLines(output).ToArray();
        var headerIndex = Array.FindIndex(lines, line =>
            line.Contains("Installed Version", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("Latest Version", StringComparison.OrdinalIgnoreCase));
        if (headerIndex < 0)
        {
            return Array.Empty<ExternalPackageUpdate>();
        }

        var header = lines[headerIndex];
        var installedStart = header.IndexOf("Installed Version", StringComparison.OrdinalIgnoreCase);
        var latestStart = header.IndexOf("Latest Version", StringComparison.OrdinalIgnoreCase);
        var missingStart = header.IndexOf("Missing Dependencies", StringComparison.OrdinalIgnoreCase);
        // When there is no Missing Dependencies column, an Info title found at or after the
        // latest-version column ends that column; if neither exists, the latest version runs to
        // the end of each line.
        if (missingStart < 0)
        {
            missingStart = header.IndexOf("Info", latestStart, StringComparison.OrdinalIgnoreCase);
        }

        var updates = new List<ExternalPackageUpdate>();
        foreach (var line in lines.Skip(headerIndex + 1))
        {
            // Separator rows of dashes and rows too short to reach the latest-version column are
            // skipped.
            if (line.TrimStart().StartsWith("---", StringComparison.Ordinal) || line.Length <= latestStart)
            {
                continue;
            }

            var name = ReadColumn(line, 0, installedStart);
            var installed = ReadColumn(line, installedStart, latestStart);
            // Example: if the header has Installed Version at 5 and Latest Version at 23 and
            // nothing after it, a row gives the name from 0–5, installed from 5–23 and latest from
            // 23 to the end of the line.
            var latest = ReadColumn(line, latestStart, missingStart < 0 ? int.MaxValue : missingStart);
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(installed) && !string.IsNullOrWhiteSpace(latest))
            {
                updates.Add(new ExternalPackageUpdate(name, installed, latest, "Scoop"));
            }
        }

        return updates;
    }

    /// <summary>
    /// Empty lines are dropped before trimming, so a whitespace-only line survives as an empty
    /// string, which both parsers then skip.
    /// </summary>
    private static IEnumerable<string> SplitLines(string value)
    {
        return value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd());
    }

    private static string ReadColumn(string line, int start, int end)
    {
        if (start < 0 || start >= line.Length)
        {
            return "";
        }

        // The end is clamped to the line length. Example: line length 20, start 5, end 23 gives
        // length 15, which is the rest of the line.
        var length = end == int.MaxValue ? line.Length - start : Math.Min(end, line.Length) - start;
        return length <= 0 ? "" : line.Substring(start, length).Trim();
    }

    /// <summary>
    /// Doubling a single quote is how PowerShell writes a literal quote inside a single-quoted
    /// string.
    /// </summary>
    private static string EscapePowerShell(string value)
    {
        return value.Replace("'", "''", StringComparison.Ordinal);
    }

    private static bool IsSafePackageId(string value)
    {
        return !string.IsNullOrEmpty(value) && SafePackageId.IsMatch(value);
    }
}
