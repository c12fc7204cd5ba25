/*
 * Runs CleanupService against real folders: AnalyzeAsync sizes each CleanupCategory in place,
 * filling Bytes, ItemCount and SizeText, and CleanAsync then empties the same objects and returns
 * a CleanupResult of bytes, files and a third count. Reusing one category list for both calls
 * keeps the analysis and the cleaning on the same paths and patterns. The remaining tests check
 * that a failing category does not stop the others and which folders BuildCategories takes.
 */
namespace Syrenex.Tests;

public class CleanupServiceTests
{
    /// <summary>
    /// Creates missing parent folders and writes a zero-filled file of the given size; since this
    /// helper is named File, the real file API is reached as System.IO.File.
    /// </summary>
    private static string File(string folder, string relative, int bytes)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public async Task AnalyzeThenClean_SizesAndEmptiesTheSelectedFolders_PruningEmptySubfoldersButNotTheRoot()
    {
        var logs = TestFolders.NewFolder("logs");
        File(logs, "a.log", 10);
        var kept = File(logs, "b.txt", 20);
        File(logs, Path.Combine("sub", "c.log"), 30);
        File(logs, Path.Combine("sub", "deeper", "d.log"), 40);
        var keptInFolder = File(logs, Path.Combine("keep", "e.txt"), 5);
        var cache = TestFolders.NewFolder("cache");
        File(cache, "x.bin", 100);
        File(cache, Path.Combine("nested", "y.bin"), 200);
        // A link out of the folder is never followed, so the file behind it is neither counted nor deleted.
        var outside = File(TestFolders.NewFolder("outside"), "z.bin", 400);
        Directory.CreateSymbolicLink(Path.Combine(cache, "link"), Path.GetDirectoryName(outside)!);

        // With the *.log pattern, a.log, sub/c.log and sub/deeper/d.log give 10 + 30 + 40 = 80
        // bytes in 3 items; b.txt and keep/e.txt don't match.
        var logCategory = new CleanupCategory { Id = "logs", Name = "Logs", Note = "", Paths = [logs], FilePattern = "*.log" };
        // No pattern here, so x.bin and nested/y.bin give 100 + 200 = 300 bytes, and the missing
        // second path adds nothing.
        var cacheCategory = new CleanupCategory { Id = "cache", Name = "Cache", Note = "", Paths = [cache, Path.Combine(cache, "missing")] };
        var service = new CleanupService();

        await service.AnalyzeAsync(new[] { logCategory, cacheCategory }, CancellationToken.None);
        Assert.Equal((80L, 3), (logCategory.Bytes, logCategory.ItemCount));
        Assert.Equal((300L, 2), (cacheCategory.Bytes, cacheCategory.ItemCount));
        Assert.Equal("300 B", cacheCategory.SizeText);

        var progress = new ListProgress();
        var result = await service.CleanAsync(new[] { logCategory, cacheCategory }, progress, CancellationToken.None);

        // Both categories together: 80 + 300 = 380 bytes in 3 + 2 = 5 files.
        Assert.Equal(new CleanupResult(380, 5, 0), result);
        Assert.True(System.IO.File.Exists(kept));
        Assert.True(System.IO.File.Exists(keptInFolder));
        // sub and sub/deeper go once emptied; keep stays because e.txt remains in it.
        Assert.False(Directory.Exists(Path.Combine(logs, "sub")));
        Assert.True(Directory.Exists(cache));
        // The cache root itself is kept, and the link is the only entry left in it.
        Assert.Equal(new[] { Path.Combine(cache, "link") }, Directory.EnumerateFileSystemEntries(cache));
        Assert.True(System.IO.File.Exists(outside));
        Assert.Equal("Done. Freed 380 B in 5 files (0 skipped).", progress.Reports[^1]);
    }

    [Fact]
    public async Task Clean_CountsAFailedDnsFlushAsOneError_AndGoesOnWithTheRest()
    {
        // ipconfig is not on this machine, so the flush fails for real.
        var folder = TestFolders.NewFolder("after-dns");
        File(folder, "z.tmp", 7);
        var dns = new CleanupService().BuildCategories().Single(c => c.Id == "dns-flush");
        var files = new CleanupCategory { Id = "files", Name = "Files", Note = "", Paths = [folder] };

        var result = await new CleanupService().CleanAsync(new[] { dns, files }, new ListProgress(), CancellationToken.None);

        // The file category still frees its 7 bytes in 1 file, and the failed flush is the third
        // value, 1.
        Assert.Equal(new CleanupResult(7, 1, 1), result);
    }

    [Fact]
    public void BuildCategories_TakesOnlyTheCacheFoldersOfStandardBrowserProfiles()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var chrome = Path.Combine(local, "Google", "Chrome", "User Data");
        foreach (var profile in new[] { "Default", "Profile 1", "System Profile", "Guest Profile" })
            Directory.CreateDirectory(Path.Combine(chrome, profile));
        var firefoxProfile = Path.Combine(local, "Mozilla", "Firefox", "Profiles", "abcd.default-release");
        Directory.CreateDirectory(firefoxProfile);

        var categories = new CleanupService().BuildCategories();

        var chromeCache = categories.Single(c => c.Id == "chrome-cache");
        Assert.Equal(CleanupGroup.Browsers, chromeCache.Group);
        // Only Default and Profile 1 yield paths, 8 between them; System Profile and Guest Profile
        // add none. The check below assumes a slash as directory separator.
        Assert.Equal(8, chromeCache.Paths.Count);
        Assert.All(chromeCache.Paths, p => Assert.True(
            p.StartsWith(Path.Combine(chrome, "Default") + "/") || p.StartsWith(Path.Combine(chrome, "Profile 1") + "/")));
        Assert.Equal(new[] { Path.Combine(firefoxProfile, "cache2"), Path.Combine(firefoxProfile, "startupCache") },
            categories.Single(c => c.Id == "firefox-cache").Paths);
        Assert.DoesNotContain(categories, c => c.Id is "edge-cache" or "brave-cache");
        Assert.Equal(Path.GetTempPath(), categories.Single(c => c.Id == "user-temp").Paths.Single());
    }
}
