/*
 * Feeds captured tool output to the parsers that turn text into results: IntegrityParsing maps SFC
 * and DISM output to a RepairOutcome, AppUpdateScanner.ParseWingetList reads the winget table, and
 * ExternalPackageManagerScanner parses Scoop status. The same class also checks how the external
 * package-manager scanner behaves when neither Chocolatey nor Scoop can run, and how UpgradeAsync
 * handles a bad package id or an unknown provider.
 */
namespace Syrenex.Tests;

public class ParsingTests
{
    [Fact]
    public void IntegrityParsing_ClassifiesEachSfcAndDismOutcome()
    {
        // SFC writes UTF-16, which reads back with a NUL between the characters.
        var sfcClean = string.Join("\0", "Windows Resource Protection did not find any integrity violations.".ToCharArray());
        Assert.Equal(RepairOutcome.Clean, IntegrityParsing.ParseSfc(sfcClean));
        // Repaired and unfixable texts begin alike, so the outcome rests on the wording after
        // "found corrupt files".
        Assert.Equal(RepairOutcome.Repaired, IntegrityParsing.ParseSfc("Windows Resource Protection found corrupt files and successfully repaired them."));
        Assert.Equal(RepairOutcome.Unfixable, IntegrityParsing.ParseSfc("Windows Resource Protection found corrupt files but was unable to fix some of them."));
        Assert.Equal(RepairOutcome.Failed, IntegrityParsing.ParseSfc("You must be an administrator running a console session."));

        // A repair mentioned anywhere wins over the closing success line.
        Assert.Equal(RepairOutcome.Repaired, IntegrityParsing.ParseDism("The restore operation completed successfully. The component store corruption was repaired.\r\nThe operation completed successfully."));
        Assert.Equal(RepairOutcome.Clean, IntegrityParsing.ParseDism("The restore operation completed successfully.\r\nThe operation completed successfully."));
        Assert.Equal(RepairOutcome.Clean, IntegrityParsing.ParseDism("No component store corruption detected.\r\nThe operation completed successfully."));
        Assert.Equal(RepairOutcome.Clean, IntegrityParsing.ParseDism("The operation completed successfully."));
        Assert.Equal(RepairOutcome.Failed, IntegrityParsing.ParseDism("Error: 0x800f081f\r\nThe source files could not be found."));
    }

    [Fact]
    public void ParseWingetList_ReadsFiveAndFourColumnTables_StripsColour_DropsWrappedRows_AndThrowsWithoutATable()
    {
        // The header and one name are wrapped in ANSI escape sequences, the indented line
        // continues the previous row, and the last line is a footer; only the two real rows may
        // come out.
        const string five =
            "\x1b[2K\x1b[1mName\x1b[0m                Id                  Version   Available  Source\r\n" +
            "---------------------------------------------------------------------------\r\n" +
            "Git                 Git.Git             2.42.0    2.43.0     winget\r\n" +
            "\x1b[32mNotepad++\x1b[0m           Notepad++.Notepad++ 8.5.8                winget\r\n" +
            "                    Contoso.Wrapped.Id\r\n" +
            "2 upgrades available.\r\n";
        var rows = AppUpdateScanner.ParseWingetList(five);
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Git", "Git.Git", "2.42.0", "2.43.0", "winget"), (rows[0].Name, rows[0].PackageId, rows[0].InstalledVersion, rows[0].AvailableVersion, rows[0].Source));
        Assert.True(rows[0].HasUpdate && rows[0].IsManagedByWinget);
        // An empty Available column gives an empty version and no update.
        Assert.Equal(("Notepad++.Notepad++", ""), (rows[1].PackageId, rows[1].AvailableVersion));
        Assert.False(rows[1].HasUpdate);

        // Without an Available column the fields still line up with the header, so the version
        // inside "7-Zip 23.01" is not taken for the Id, and the ARP row, which has no Source, gets
        // an empty source.
        const string four =
            "Name          Id                 Version  Source\n" +
            "------------------------------------------------\n" +
            "7-Zip 23.01   7zip.7zip          23.01    winget\n" +
            "Local tool    ARP\\Machine\\Tool   1.0\n";
        var listed = AppUpdateScanner.ParseWingetList(four);
        Assert.Equal(new[] { ("7zip.7zip", "23.01", "winget"), ("ARP\\Machine\\Tool", "1.0", "") },
            listed.Select(r => (r.PackageId, r.InstalledVersion, r.Source)));
        Assert.All(listed, r => Assert.False(r.HasUpdate));

        Assert.Throws<InvalidOperationException>(() => AppUpdateScanner.ParseWingetList("No installed package found matching input criteria."));
        // Dashes with no header line above them don't make a table either.
        Assert.Throws<InvalidOperationException>(() => AppUpdateScanner.ParseWingetList("------------------\nGit Git.Git 1.0 winget"));
    }

    [Fact]
    public async Task ExternalPackageManagers_ParseScoopStatus_AndReportToolsThatAreNotInstalled()
    {
        // Git and 7zip have a latest version, the latter followed by trailing spaces; nodejs has
        // none and must be left out.
        const string status =
            "Scoop is up to date.\n" +
            "Name    Installed Version Latest Version Missing Dependencies Info\n" +
            "----    ----------------- -------------- -------------------- ----\n" +
            "git     2.40.0            2.41.0\n" +
            "7zip    22.01             23.01          \n" +
            "nodejs  20.1.0\n";
        Assert.Equal(new[] { ("git", "2.40.0", "2.41.0"), ("7zip", "22.01", "23.01") },
            ExternalPackageManagerScanner.ParseScoopStatus(status).Select(u => (u.PackageId, u.InstalledVersion, u.AvailableVersion)));
        const string olderLayout =
            "Name Installed Version Latest Version Info\n" +
            "---- ----------------- -------------- ----\n" +
            "curl 8.0.1             8.1.0          Manifest removed\n";
        // In the layout without a Missing Dependencies column, text under Info is not read as a
        // version.
        Assert.Equal("8.1.0", Assert.Single(ExternalPackageManagerScanner.ParseScoopStatus(olderLayout)).AvailableVersion);
        Assert.Empty(ExternalPackageManagerScanner.ParseScoopStatus("Latest versions for all apps are installed!"));

        // Neither Chocolatey nor PowerShell (which Scoop needs) is on this machine.
        var scanner = new ExternalPackageManagerScanner();
        var results = await scanner.ScanAsync(scanChocolatey: true, scanScoop: true, CancellationToken.None);
        Assert.Equal(new[] { ("Chocolatey", false), ("Scoop", false) }, results.Select(r => (r.Provider, r.IsInstalled)));
        Assert.Empty(await scanner.ScanAsync(false, false, CancellationToken.None));

        var progress = new ListProgress();
        // A package id with a quote and a semicolon is refused with a single progress report.
        Assert.False(await scanner.UpgradeAsync("chocolatey", "-force\"; calc", progress, CancellationToken.None));
        Assert.StartsWith("Invalid package id", progress.Reports.Single());
        // An unknown provider name throws rather than returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scanner.UpgradeAsync("apt", "git", progress, CancellationToken.None));
    }
}
