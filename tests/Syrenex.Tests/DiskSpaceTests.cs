/*
 * Tests the disk-space tools on small folder trees built on the spot: DiskScanner rolls file sizes
 * up into a tree and derives ranked lists from it, and DuplicateFinderService groups files with
 * identical content. Sizes, timestamps and fill bytes are chosen so every expected total and
 * ordering below can be worked out by hand.
 */
namespace Syrenex.Tests;

public class DiskSpaceTests
{
    /// <summary>
    /// Writes a file of the given size filled with one byte value, optionally backdating its last
    /// write time; files with the same size and fill have identical content.
    /// </summary>
    private static void Write(string root, string relative, int bytes, DateTime? modifiedUtc = null, byte fill = 0)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[bytes];
        Array.Fill(data, fill);
        File.WriteAllBytes(path, data);
        if (modifiedUtc is { } when) File.SetLastWriteTimeUtc(path, when);
    }

    [Fact]
    public async Task DiskScanner_RollsSizesUp_AndListsLargestFilesFoldersAndExtensions()
    {
        var root = TestFolders.NewFolder("disk");
        Write(root, "a.txt", 100);
        Write(root, "b.log", 300);
        Write(root, Path.Combine("x", "c.txt"), 1000);
        Write(root, Path.Combine("x", "y", "d.bin"), 5000);
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        Write(root, Path.Combine("z", "e.TXT"), 50);
        Write(root, Path.Combine("z", "README"), 25);

        // A link back to the root is never followed, so nothing is counted twice.
        Directory.CreateSymbolicLink(Path.Combine(root, "x", "loop"), root);

        var result = await new DiskScanner().ScanAsync(root, null, CancellationToken.None);

        // Root: a.txt 100 + b.log 300 = 400 own bytes; x holds c.txt 1000 and y/d.bin 5000 = 6000;
        // z holds e.TXT 50 and README 25 = 75; 400 + 6000 + 75 = 6475.
        Assert.Equal(6475, result.Root.TotalBytes);
        Assert.Equal(6, result.Root.FileCount);
        Assert.Equal(400, result.Root.OwnBytes);
        Assert.Equal(6, result.TotalFiles);
        Assert.Equal(new[] { "d.bin", "c.txt", "b.log", "a.txt", "e.TXT", "README" }, result.LargestFiles.Select(f => f.Name));
        // Folders rank by total size: x 6000, y 5000, z 75.
        Assert.Equal(new[] { "x", "y", "z" }, result.LargestFolders.Take(3).Select(f => f.Name));
        var x = result.LargestFolders[0];
        Assert.Equal((6000L, 1000L), (x.TotalBytes, x.OwnBytes));
        Assert.Equal(6000.0 / 6475, x.Fraction, 6);
        Assert.Equal("x", result.Root.Children[0].Name);
        // Extensions group case-insensitively: .txt sums a.txt 100, c.txt 1000 and e.TXT 50 into
        // 1150 over 3 files, and README goes under "(no extension)".
        Assert.Equal(
            new[] { (".bin", 5000L, 1), (".txt", 1150L, 3), (".log", 300L, 1), ("(no extension)", 25L, 1) },
            result.ByExtension.Select(e => (e.Extension, e.Bytes, e.Count)));
        Assert.Equal(6475, DiskScanner.QuickSize(root, CancellationToken.None));
    }

    [Fact]
    public async Task DuplicateFinder_GroupsIdenticalCopies_KeepsTheOldestUnticked_AndSkipsLookalikesAndSmallFiles()
    {
        var root = TestFolders.NewFolder("dups");
        var now = DateTime.UtcNow;
        Write(root, "copy1.bin", 2000, now.AddDays(-1), fill: 1);
        Write(root, "original.bin", 2000, now.AddDays(-30), fill: 1);
        Write(root, Path.Combine("sub", "copy2.bin"), 2000, now, fill: 1);
        Write(root, "same-size.bin", 2000, fill: 2);
        Write(root, "small1.bin", 100, fill: 3);
        Write(root, "small2.bin", 100, fill: 3);
        // Equal in their first 16 KB, different after it.
        Write(root, "big1.bin", 20000, fill: 4);
        Write(root, "big2.bin", 20000, fill: 4);
        // Overwrites the last byte of big2.bin, so the two big files differ only in their final
        // byte.
        using (var tail = File.OpenWrite(Path.Combine(root, "big2.bin"))) { tail.Seek(-1, SeekOrigin.End); tail.WriteByte(9); }

        var result = await new DuplicateFinderService().ScanAsync(root, 1000, new ListProgress(), CancellationToken.None);

        var group = Assert.Single(result.Groups);
        Assert.Equal(new[] { "original.bin", "copy1.bin", "copy2.bin" }, group.Files.Select(f => f.Name));
        Assert.Equal(new[] { false, true, true }, group.Files.Select(f => f.Selected));
        // Only copy1.bin and copy2.bin are surplus: 2 × 2000 = 4000 bytes, which the summary shows
        // as 3.9 KB.
        Assert.Equal(4000, group.WastedBytes);
        Assert.Equal(5, result.FilesHashed);
        Assert.Equal("1 groups, 3.9 KB wasted (5 files hashed).", result.Summary);

        var none = await new DuplicateFinderService().ScanAsync(Path.Combine(root, "missing"), 1, new ListProgress(), CancellationToken.None);
        Assert.Equal("No duplicate files found.", none.Summary);
    }
}
