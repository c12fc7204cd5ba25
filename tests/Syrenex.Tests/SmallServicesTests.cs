/*
 * Covers several small services in isolation: the privacy score, hosts file editing with a backup,
 * download and installer checks, the game detection heuristics and the human-readable size format.
 */
namespace Syrenex.Tests;

public class SmallServicesTests
{
    [Fact]
    public void PrivacyScore_IsTheRoundedShareOfHardenedSettings_AndZeroWithoutSettings()
    {
        var service = new PrivacyService();
        var toggles = service.BuildToggles();
        var settings = toggles.Where(t => !t.IsAction).ToList();
        Assert.Equal(11, settings.Count);
        foreach (var t in settings.Take(7)) t.Hardened = true;
        // 7 of 11 settings hardened: 7 / 11 ≈ 63.6%, rounded to 64.
        Assert.Equal(64, service.Score(toggles));

        Assert.Equal(0, service.Score(Array.Empty<PrivacyToggle>()));
        // With no setting to count, the score is 0 rather than a division by zero.
        Assert.Equal(0, service.Score(toggles.Where(t => t.IsAction)));
        // Actions are never hardened by a scan.
        service.Scan(toggles);
        Assert.All(toggles.Where(t => t.IsAction), t => Assert.Equal("Action", t.StateText));
    }

    [Fact]
    public void HostsFile_SaveKeepsABackupAndWritesCrlf_RestoreBringsItBack()
    {
        var path = Path.Combine(TestFolders.NewFolder("etc"), "hosts");
        var hosts = new HostsFileService(path);
        // The hosts file doesn't exist yet: reading gives an empty string and there is no backup
        // to restore.
        Assert.Equal("", hosts.Read());
        Assert.False(hosts.RestoreBackup());

        File.WriteAllText(path, "127.0.0.1 localhost\n");
        hosts.Save("0.0.0.0 ads.example\n0.0.0.0 track.example\r\n");
        // Lone LF line ends become CRLF, and an existing CRLF is not doubled.
        Assert.Equal("0.0.0.0 ads.example\r\n0.0.0.0 track.example\r\n", File.ReadAllText(path));
        // The backup holds the previous contents under the same name plus .syrenex.bak.
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(path + ".syrenex.bak"));

        Assert.True(hosts.RestoreBackup());
        Assert.Equal("127.0.0.1 localhost\n", hosts.Read());
    }

    [Fact]
    public async Task Downloads_RefuseAnythingButHttps_AndRunOnlyInstallers()
    {
        var progress = new ListProgress();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new DownloadService().DownloadAsync("http://downloads.example/setup.exe", progress, CancellationToken.None));
        Assert.Equal("Only https downloads are allowed.", error.Message);
        // The URL is refused before any progress is reported.
        Assert.Empty(progress.Reports);

        // The extension check ignores case.
        Assert.True(DownloadService.CanRunInstaller("Setup.EXE"));
        Assert.True(DownloadService.CanRunInstaller(@"C:\x\tool.msi"));
        Assert.False(DownloadService.CanRunInstaller("downloads.example.download"));
    }

    [Fact]
    public void GameHeuristics_StrongMarkersWin_LauncherIsNotForDriversOrRuntimes_BlankIsNoGame()
    {
        Assert.True(GameHeuristics.LooksLikeGame("Steam", "Valve Corporation"));
        // A strong marker wins even though the name also says Driver.
        Assert.True(GameHeuristics.LooksLikeGame("Steam Runtime Driver"));
        Assert.True(GameHeuristics.LooksLikeGame("Contoso Launcher", "", @"C:\Games\Contoso"));
        Assert.False(GameHeuristics.LooksLikeGame("Contoso Launcher Driver"));
        Assert.False(GameHeuristics.LooksLikeGame("Microsoft Visual C++ 2015 Redistributable", "launcher"));
        Assert.False(GameHeuristics.LooksLikeGame("Contoso Notes", "Contoso"));
        Assert.False(GameHeuristics.LooksLikeGame("", "  ", null!));
    }

    [Fact]
    public void SizesHuman_ScalesBy1024_WithOneDecimalAndAnInvariantDot()
    {
        Assert.Equal("1023 B", Sizes.Human(1023));
        Assert.Equal("1.5 KB", Sizes.Human(1536));
        // 2^51 bytes is 2048 TB: the value stays in TB rather than moving to a larger unit.
        Assert.Equal("2048.0 TB", Sizes.Human(1L << 51));
    }
}
