/*
 * Lists installed packages through the winget command line and upgrades single packages by id.
 * ScanWingetPackagesAsync runs winget list with a two-minute limit and passes the combined output
 * to ParseWingetList. That parser strips ANSI codes, finds the dashed separator row, takes column
 * offsets from the header above it and cuts each later row at those offsets into AppUpdateInfo
 * records. UpgradeAsync runs one exact-id upgrade with a fifteen-minute limit and reports the
 * output and the outcome through the progress sink.
 */
using System.Text.RegularExpressions;

namespace Syrenex;

public sealed class AppUpdateScanner
{
    // Runs `winget list` and parses its fixed-width table. An app with an upgrade
    // available shows it in the "Available" column.
    public async Task<IReadOnlyList<AppUpdateInfo>> ScanWingetPackagesAsync(CancellationToken cancellationToken)
    {
        ProcessRunResult result = await ProcessRunner.RunAsync(
            "winget", "list --accept-source-agreements --disable-interactivity",
            cancellationToken, TimeSpan.FromSeconds(120));

        // A timeout throws instead of returning a list.
        if (result.TimedOut)
        {
            throw new TimeoutException("winget list timed out.");
        }

        return ParseWingetList(result.Combined);
    }

    // Runs one `winget upgrade` and returns whether it succeeded.
    public async Task<bool> UpgradeAsync(string packageId, IProgress<string> progress, CancellationToken cancellationToken)
    {
        progress.Report($"winget upgrade: {packageId}");
        // The id is placed inside double quotes in the argument string, so any id containing a
        // quote, backslash or line break is refused.
        if (packageId != null && packageId.IndexOfAny(new[] { '"', '\\', '\r', '\n' }) >= 0)
        {
            progress.Report($"winget upgrade skipped: invalid package id {packageId}.");
            return false;
        }

        string args = $"upgrade --id \"{packageId}\" --exact --accept-source-agreements --accept-package-agreements --disable-interactivity";

        ProcessRunResult result = await ProcessRunner.RunAsync(
            "winget", args, cancellationToken, TimeSpan.FromMinutes(15));

        progress.Report(result.Combined.Trim());
        if (result.TimedOut)
        {
            progress.Report($"winget upgrade timed out for {packageId}.");
            return false;
        }

        // Any exit code other than these two is reported with its value and returns false.
        bool ok = result.ExitCode == 0 || result.ExitCode == -1978335189; // 0x8A15002B: already up to date
        if (!ok)
        {
            progress.Report($"winget upgrade failed for {packageId} (exit code {result.ExitCode}).");
        }

        return ok;
    }

    // winget table: Name | Id | Version | Available | Source, separated by whitespace, with a
    // ---- separator row. Column positions are taken from the header, so rows line up by index.
    internal static IReadOnlyList<AppUpdateInfo> ParseWingetList(string output)
    {
        string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(StripAnsi)
            .ToArray();

        int tableStart = Array.FindIndex(lines, IsSeparatorLine);
        // A value below 1 means either that no separator was found (-1) or that it is the first
        // line, which leaves no header row above it.
        if (tableStart < 1)
        {
            throw new InvalidOperationException("winget returned an unexpected package list format.");
        }

        int[] columns = ColumnStarts(lines[tableStart - 1]); // header row
        if (columns.Length < 4)
        {
            throw new InvalidOperationException("winget package columns could not be detected.");
        }

        int nameStart = columns[0];
        int idStart = columns[1];
        int versionStart = columns[2];
        // With five or more headers, the fourth is Available and the fifth is Source. With exactly
        // four there is no Available column, so available stays empty and Source is the fourth.
        int availableStart = columns.Length >= 5 ? columns[3] : -1;
        int sourceStart = columns.Length >= 5 ? columns[4] : columns[3];
        // For example, the header "Name   Id   Version   Available   Source" gives starts
        // [0,7,12,22,34], so the version is read from offset 12 up to 22.
        int versionEnd = availableStart >= 0 ? availableStart : sourceStart;

        var results = new List<AppUpdateInfo>();

        foreach (string raw in lines.Skip(tableStart + 1))
        {
            string line = raw.TrimEnd();
            if (line.Trim().Length < 3 || IsSeparatorLine(line))
            {
                continue;
            }

            string name = ReadColumn(line, nameStart, idStart);
            string id = ReadColumn(line, idStart, versionStart);
            string installed = ReadColumn(line, versionStart, versionEnd);
            string available = availableStart >= 0 ? ReadColumn(line, availableStart, sourceStart) : "";
            string source = ReadColumn(line, sourceStart, int.MaxValue);

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(installed))
            {
                continue; // continuation/wrapped row
            }

            results.Add(new AppUpdateInfo
            {
                Name = name,
                PackageId = id,
                InstalledVersion = installed,
                AvailableVersion = available,
                Source = source
            });
        }

        return results;
    }

    // Column start offsets from the header row: the beginning index of each non-whitespace run.
    internal static int[] ColumnStarts(string header)
    {
        var starts = new List<int>();
        bool inToken = false;
        // An offset is recorded whenever a non-whitespace character follows whitespace or the
        // start of the string, so "Name  Id" yields [0, 6].
        for (int i = 0; i < header.Length; i++)
        {
            bool blank = char.IsWhiteSpace(header[i]);
            if (!blank && !inToken)
            {
                starts.Add(i);
            }

            inToken = !blank;
        }

        return starts.ToArray();
    }

    private static bool IsSeparatorLine(string line)
    {
        string trimmed = line.Trim();
        // A line must be at least 10 characters after trimming and at least 80% dashes, so a short
        // "---" is not treated as a separator.
        return trimmed.Length >= 10 && trimmed.Count(c => c == '-') >= trimmed.Length * 0.8;
    }

    // Substring of columns [start, end): "" if start is out of range, to end-of-line for the last.
    private static string ReadColumn(string line, int start, int end)
    {
        if (start < 0 || start >= line.Length)
        {
            return "";
        }

        // The last column takes the rest of the line. Other ends are clamped to the line length,
        // so a line of length 15 with start 12 and end 22 gives 3 characters.
        int length = end == int.MaxValue ? line.Length - start : Math.Min(end, line.Length) - start;
        return length > 0 ? line.Substring(start, length).Trim() : "";
    }

    private static string StripAnsi(string value) => Regex.Replace(value, @"\x1B\[[0-?]*[ -/]*[@-~]", "");
}

public sealed class AppUpdateInfo
{
    public string Name { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string AvailableVersion { get; init; } = "";
    public string Source { get; init; } = "";

    /// <summary>
    /// An update is flagged only by a non-blank Available value, so a four-column table never marks
    /// any update.
    /// </summary>
    public bool HasUpdate => !string.IsNullOrWhiteSpace(AvailableVersion);
    public bool IsManagedByWinget => Source.Equals("winget", StringComparison.OrdinalIgnoreCase);
}
