/*
 * Checks the two consumers of maintenance history and system state: the HTML PC report built by
 * PcReportService and the snapshot built by DashboardService. Each test records one run first, so
 * both outputs have a last maintenance to show, and the expected privacy figures are those of a
 * machine with nothing hardened.
 */
namespace Syrenex.Tests;

public class DashboardAndReportTests
{
    private static MaintenanceRunResult RecordRun()
    {
        // Resetting settings first also clears the history, so the appended run is the only one
        // and comes first.
        TestFolders.ResetSettings();
        var run = new MaintenanceRunResult { StartedUtc = DateTimeOffset.UtcNow.AddHours(-2), Trigger = "scheduled", BytesFreed = 2048, UpdatesFound = 3 };
        MaintenanceHistory.Append(run);
        return run;
    }

    [Fact]
    public async Task PcReport_HoldsTheDrives_ThePrivacyScore_AndTheMaintenanceHistory()
    {
        var run = RecordRun();
        var report = new PcReportService();

        var html = await report.BuildHtmlAsync(CancellationToken.None);

        foreach (var drive in DiskScanner.GetDrives())
            Assert.Contains($"<tr><td>{drive.Root}</td>", html);
        // No privacy setting is hardened where the registry can't be read.
        Assert.Contains("<p class=score>0%</p><p>0 of 11 settings hardened.</p>", html);
        // 2048 bytes show as 2.0 KB, and the 3 updates found show as apps, with no driver updates.
        Assert.Contains($"<tr><td>{run.When}</td><td>scheduled</td><td>2.0 KB</td><td>3 apps / 0 drivers</td><td>OK</td></tr>", html);
        Assert.Contains("<h2>Startup items (0)</h2>", html);
        Assert.Contains("<pre>health report unavailable</pre>", html);

        var path = report.Save(html);
        Assert.Equal(SettingsStore.DirectoryPath, Path.GetDirectoryName(path));
        Assert.Equal(html, File.ReadAllText(path));
    }

    [Fact]
    public async Task Dashboard_ShowsTheLastMaintenance_AndWarnsAboutTheOpenPrivacySettings()
    {
        var run = RecordRun();

        var snapshot = await new DashboardService().BuildAsync(deep: false, CancellationToken.None);

        Assert.Equal(run.When, snapshot.LastMaintenance);
        Assert.Equal(0, snapshot.PrivacyScore);
        Assert.Contains("privacy score is 0%", snapshot.Warnings);
        Assert.Equal("No reboot pending.", snapshot.PendingReboot);
        Assert.Null(snapshot.DriverProblems);
        Assert.Null(snapshot.PackageUpdates);
        // A fully open privacy posture costs 20 points.
        Assert.InRange(snapshot.SystemScore, 0, 80);

        TestFolders.ResetSettings();
        // Once the history is cleared again, the dashboard falls back to "never".
        Assert.Equal("never", (await new DashboardService().BuildAsync(deep: false, CancellationToken.None)).LastMaintenance);
    }
}
