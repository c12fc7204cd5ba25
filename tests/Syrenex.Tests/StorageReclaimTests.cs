/*
 * Fills the redirected temp folder with nested files and a symbolic link leading out of it, and
 * Downloads with one recent and one 120-day-old file, then runs the reclaim service's analysis and
 * apply steps. Analysis must size temp at 1000 bytes (300 + 700, without the 50 bytes behind the
 * link) and old downloads at 2000, leave shadow-storage and component-store at -1, and mark old
 * downloads as not applicable with Downloads as its open path. Applying temp must remove the files
 * but keep subfolders and the linked file.
 */
namespace Syrenex.Tests;

public class StorageReclaimTests
{
    [Fact]
    public async Task Analyze_SizesTempAndOldDownloads_MarksUnmeasuredAreas_AndApplyEmptiesTemp()
    {
        // The temp folder is shared by all tests, so it is wiped first to make the 1000-byte total
        // exact.
        Directory.Delete(TestFolders.Temp, true);
        Directory.CreateDirectory(Path.Combine(TestFolders.Temp, "setup"));
        File.WriteAllBytes(Path.Combine(TestFolders.Temp, "a.tmp"), new byte[300]);
        File.WriteAllBytes(Path.Combine(TestFolders.Temp, "setup", "b.tmp"), new byte[700]);
        // A link out of the temp folder is never followed, so the file behind it stays.
        var outside = Path.Combine(TestFolders.NewFolder("outside"), "keep.txt");
        File.WriteAllBytes(outside, new byte[50]);
        Directory.CreateSymbolicLink(Path.Combine(TestFolders.Temp, "link"), Path.GetDirectoryName(outside)!);
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(Path.Combine(downloads, "old"));
        // Only the 120-day-old file counts: 2000 bytes expected, this 5000-byte recent file left
        // out.
        File.WriteAllBytes(Path.Combine(downloads, "recent.zip"), new byte[5000]);
        var old = Path.Combine(downloads, "old", "installer.exe");
        File.WriteAllBytes(old, new byte[2000]);
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-120));
        var service = new StorageReclaimService();

        // Results are keyed by Id; ToDictionary throws if two items share one.
        var items = (await service.AnalyzeAsync(new ListProgress(), CancellationToken.None)).ToDictionary(i => i.Id);

        Assert.Equal(1000, items["temp"].Bytes);
        Assert.Equal(2000, items["downloads-old"].Bytes);
        Assert.False(items["downloads-old"].CanApply);
        Assert.Equal(downloads, items["downloads-old"].OpenPath);
        // vssadmin and DISM are not on this machine, so those sizes stay unknown.
        Assert.Equal(-1, items["shadow-storage"].Bytes);
        Assert.Equal(-1, items["component-store"].Bytes);

        // 1000 bytes is shown as "1000 B", unscaled.
        Assert.Equal("Removed 1000 B of temporary files.", await service.ApplyAsync(items["temp"], null, CancellationToken.None));
        Assert.True(File.Exists(outside));
        // The link is removed before the check so it looks only at the temp tree itself.
        Directory.Delete(Path.Combine(TestFolders.Temp, "link"));
        Assert.Empty(Directory.EnumerateFiles(TestFolders.Temp, "*", SearchOption.AllDirectories));
        // Applying removes files but leaves the folders that held them.
        Assert.True(Directory.Exists(Path.Combine(TestFolders.Temp, "setup")));
        // An item marked not applicable gives this message and leaves the old download on disk.
        Assert.Equal("Nothing to do.", await service.ApplyAsync(items["downloads-old"], null, CancellationToken.None));
        Assert.True(File.Exists(old));
    }
}
