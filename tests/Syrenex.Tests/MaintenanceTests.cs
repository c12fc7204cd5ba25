/*
 * Tests MaintenanceService.RunAsync and MaintenanceHistory: a plan's steps run in order, each step
 * reports an ok flag and detail, failures are counted instead of stopping the run, and a finished
 * run is appended to the history kept in the settings folder. Settings are reset at the start of
 * each test because the history file lives beside them.
 */
namespace Syrenex.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// Deletes and recreates the shared temp folder so only the files this test writes are there to
    /// be cleaned.
    /// </summary>
    private static void EmptyTemp()
    {
        Directory.Delete(TestFolders.Temp, true);
        Directory.CreateDirectory(TestFolders.Temp);
    }

    [Fact]
    public async Task ScheduledRun_CleansTheTempFolder_AndRecordsTheRunInHistory()
    {
        // As the --maintenance run does: the plan comes from the saved settings.
        TestFolders.ResetSettings();
        EmptyTemp();
        SettingsStore.Save(new AppSettings { MaintenanceCleanTemp = true, MaintenanceCheckApps = false });
        File.WriteAllBytes(Path.Combine(TestFolders.Temp, "a.tmp"), new byte[100]);
        Directory.CreateDirectory(Path.Combine(TestFolders.Temp, "sub", "deeper"));
        File.WriteAllBytes(Path.Combine(TestFolders.Temp, "sub", "deeper", "b.tmp"), new byte[200]);

        var plan = MaintenancePlan.FromSettings(SettingsStore.Load());
        var result = await new MaintenanceService().RunAsync(plan, null, "scheduled", CancellationToken.None);

        Assert.Equal(300, result.BytesFreed);
        Assert.Equal("OK", result.Outcome);
        var step = Assert.Single(result.Steps);
        Assert.True(step.Ok);
        // 100 + 200 = 300 bytes in 2 files.
        Assert.Equal("freed 300 B in 2 files", step.Detail);
        Assert.True(Directory.Exists(TestFolders.Temp));
        // The folder itself survives, but sub and sub/deeper are removed along with the files.
        Assert.Empty(Directory.EnumerateFileSystemEntries(TestFolders.Temp));

        var last = MaintenanceHistory.Load()[0];
        Assert.Equal("scheduled", last.Trigger);
        Assert.Equal(300, last.BytesFreed);
        Assert.Equal("300 B", last.FreedText);
    }

    [Fact]
    public async Task RunAsync_CountsAFailingStep_RunsTheLaterOnes_AndRecordsNothingWhenCanceled()
    {
        TestFolders.ResetSettings();
        var progress = new ListProgress();
        // winget and PowerShell are not on this machine, so both steps fail for real.
        var plan = new MaintenancePlan(CleanTemp: false, CheckAppUpdates: true, CheckDrivers: false, HealthSnapshot: true);
        var result = await new MaintenanceService().RunAsync(plan, progress, "manual", CancellationToken.None);

        Assert.Equal(new[] { "Check app updates", "System health snapshot" }, result.Steps.Select(s => s.Step));
        Assert.All(result.Steps, s => Assert.False(s.Ok));
        Assert.Equal(2, result.Errors);
        Assert.Equal("2 error(s)", result.Outcome);
        Assert.Contains("System health snapshot...", progress.Reports);
        // Even a run whose steps all fail is recorded.
        Assert.Single(MaintenanceHistory.Load());

        using var canceled = new CancellationTokenSource();
        canceled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new MaintenanceService().RunAsync(new MaintenancePlan(true, false, false, false), null, "manual", canceled.Token));
        // A canceled run throws and is not added to the history, which still holds only the
        // earlier run.
        Assert.Single(MaintenanceHistory.Load());
    }

    [Fact]
    public void History_KeepsTheNewestFirst_AtMost100_AndReadsACorruptFileAsEmpty()
    {
        TestFolders.ResetSettings();
        var start = DateTimeOffset.UtcNow.AddDays(-1);
        for (int i = 0; i < 102; i++)
            MaintenanceHistory.Append(new MaintenanceRunResult { StartedUtc = start.AddMinutes(i), BytesFreed = i });

        var runs = MaintenanceHistory.Load();
        Assert.Equal(100, runs.Count);
        // 102 runs with BytesFreed 0 to 101: the newest, 101, comes first, and the oldest two, 0
        // and 1, were dropped, leaving 2 last.
        Assert.Equal(101, runs[0].BytesFreed);
        Assert.Equal(2, runs[^1].BytesFreed);

        File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "maintenance-history.json"), "[{ broken");
        Assert.Empty(MaintenanceHistory.Load());
    }
}
