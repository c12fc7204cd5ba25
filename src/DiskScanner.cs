/*
 * Lists fixed, ready drives with their capacity and walks a folder tree to find what uses the
 * space. Scan pops paths from an explicit stack, creates a FolderNode for each subdirectory it
 * finds and registers it in byPath so a later pop can look it up, while tallying bytes per
 * extension and keeping the biggest files in a bounded heap. After the walk it rolls sizes up from
 * children to parents, computes each folder's share of the root, and builds the top lists.
 * QuickSize repeats the walk for a bare byte total, and ScanAsync runs Scan on the thread pool.
 */
using System.IO;

namespace Syrenex;

/// <summary>
/// Walks a drive and reports what is using the space.
///
/// Done with a single explicit stack rather than recursion, so a folder tree
/// thousands of levels deep (which does happen with node_modules) can't blow
/// the stack. Directories you cannot read are counted, not fatal.
/// </summary>
public sealed class DiskScanner
{
    /// <summary>
    /// Caps both the largest-files heap and the largest-folders list; the extension list has its
    /// own limit of 60.
    /// </summary>
    private const int TopCount = 250;

    public static IReadOnlyList<DriveUsage> GetDrives()
    {
        var list = new List<DriveUsage>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // A drive whose properties throw while being read is skipped by the catches below
                // instead of ending the loop.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                list.Add(new DriveUsage
                {
                    Root = d.RootDirectory.FullName,
                    Label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel,
                    Format = d.DriveFormat,
                    TotalBytes = d.TotalSize,
                    FreeBytes = d.AvailableFreeSpace,
                });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return list;
    }

    /// <summary>Runs the scan on a worker thread so the window stays responsive.</summary>
    public Task<DiskScanResult> ScanAsync(string root, IProgress<string>? progress, CancellationToken ct)
        => Task.Run(() => Scan(root, progress, ct), ct);

    /// <summary>
    /// Fast total - just sums file sizes, no folder tree, no extension tally.
    /// </summary>
    public static long QuickSize(string root, CancellationToken ct)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var path = stack.Pop();
            try
            {
                var dir = new DirectoryInfo(path);
                // Unlike Scan, this check also applies to root itself, so a root that is a reparse
                // point contributes nothing.
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                foreach (var f in dir.EnumerateFiles())
                {
                    try { total += f.Length; } catch (IOException) { }
                }
                foreach (var sub in dir.EnumerateDirectories())
                    stack.Push(sub.FullName);
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { }
        }
        return total;
    }

    private static DiskScanResult Scan(string root, IProgress<string>? progress, CancellationToken ct)
    {
        // Start of Elapsed, taken from the monotonic tick count so wall-clock changes do not skew
        // it.
        var started = Environment.TickCount64;
        // Normalises to exactly one trailing separator, so "D:\data" and "D:\data\" both become
        // "D:\data\" and a drive root stays "C:\"; the key matches byPath and the root check below.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        var rootNode = new FolderNode { Path = root, Name = root };
        // Every path is registered here before it is pushed (root now, children as they are
        // found), so the lookup after each pop can index directly; keys ignore case.
        var byPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { [root] = rootNode };
        var all = new List<FolderNode> { rootNode };

        // PriorityQueue dequeues the smallest priority first, so keyed by length it keeps the
        // biggest files: with 250 held and the smallest at 10 MB, a new 5 MB file is enqueued and
        // removed again at once.
        var largest = new PriorityQueue<LargeFile, long>();
        var extStats = new Dictionary<string, (long Bytes, int Count)>(StringComparer.OrdinalIgnoreCase);

        var stack = new Stack<string>();
        stack.Push(root);

        int folders = 0, files = 0, denied = 0;

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var path = stack.Pop();
            var node = byPath[path];
            folders++;

            // Masking with 1023 reports at 1024, 2048 and so on, so the callback is not called for
            // every folder.
            if ((folders & 1023) == 0)
                progress?.Report($"Scanning... {folders:N0} folders, {files:N0} files");

            DirectoryInfo dir;
            try
            {
                // The root is exempt from the reparse check so a scan started on a junction still
                // runs; a skipped junction keeps its node with zero size.
                dir = new DirectoryInfo(path);
                // Never follow junctions/symlinks - they can point back to a parent.
                if (path != root && (dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Reading attributes failed, so nothing inside this folder is listed.
                node.Denied = true;
                denied++;
                continue;
            }

            try
            {
                // Files first.
                foreach (var f in dir.EnumerateFiles())
                {
                    long len;
                    // A file whose length cannot be read adds no bytes, no count and no extension
                    // or largest-file entry.
                    try { len = f.Length; } catch (IOException) { continue; }

                    node.OwnBytes += len;
                    node.OwnFileCount++;
                    files++;

                    var ext = string.IsNullOrEmpty(f.Extension) ? "(no extension)" : f.Extension.ToLowerInvariant();
                    // For a new extension TryGetValue leaves stat at (0, 0), so the first file
                    // stores (len, 1).
                    extStats.TryGetValue(ext, out var stat);
                    extStats[ext] = (stat.Bytes + len, stat.Count + 1);

                    largest.Enqueue(new LargeFile(f.FullName, f.Name, len, SafeWriteUtc(f), ext), len);
                    if (largest.Count > TopCount)
                        largest.Dequeue();
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                node.Denied = true;
                denied++;
            }

            try
            {
                foreach (var sub in dir.EnumerateDirectories())
                {
                    // The child is linked to its parent and registered in byPath before its path
                    // is pushed; a listing that fails partway keeps the children already added.
                    var child = new FolderNode { Path = sub.FullName, Name = sub.Name, Parent = node };
                    node.Children.Add(child);
                    byPath[sub.FullName] = child;
                    all.Add(child);
                    stack.Push(sub.FullName);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A folder whose file listing already failed is counted once.
                if (!node.Denied) denied++;
                node.Denied = true;
            }
        }

        // Roll sizes up the tree. Sorting by path length descending guarantees
        // every child is processed before its parent.
        foreach (var n in all.OrderByDescending(n => n.Path.Length))
        {
            // By the time a folder is reached, its children have already added their totals, so
            // e.g. a folder owning 10 bytes with one child owning 5 ends at 15.
            n.TotalBytes += n.OwnBytes;
            n.FileCount += n.OwnFileCount;

            var parent = n.Parent;
            if (parent != null)
            {
                parent.TotalBytes += n.TotalBytes;
                parent.FileCount += n.FileCount;
                // Denied spreads upward step by step, so every ancestor of an unreadable folder,
                // up to the root, is flagged.
                if (n.Denied) parent.Denied = true;
            }
        }

        // Clamping to 1 avoids dividing by zero when the root holds no bytes; every fraction is
        // then 0.
        double denom = Math.Max(1L, rootNode.TotalBytes);
        foreach (var n in all)
        {
            n.Fraction = n.TotalBytes / denom;
            n.Children.Sort((a, b) => b.TotalBytes.CompareTo(a.TotalBytes));
        }

        // UnorderedItems comes out in heap order, so the kept files are sorted again, largest
        // first.
        var top = largest.UnorderedItems.Select(i => i.Element).OrderByDescending(f => f.Bytes).ToList();
        // The root would always top this list, so it is left out; a folder and its own subfolders
        // can both appear.
        var folderTop = all.Where(n => !ReferenceEquals(n, rootNode))
                           .OrderByDescending(n => n.TotalBytes)
                           .Take(TopCount)
                           .ToList();
        var byExtension = extStats.Select(kv => new ExtensionStat(kv.Key, kv.Value.Bytes, kv.Value.Count))
                           .OrderByDescending(e => e.Bytes)
                           .Take(60)
                           .ToList();

        return new DiskScanResult
        {
            Root = rootNode,
            LargestFiles = top,
            LargestFolders = folderTop,
            ByExtension = byExtension,
            TotalFiles = files,
            TotalFolders = folders,
            DeniedFolders = denied,
            Elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - started),
        };
    }

    private static DateTime SafeWriteUtc(FileInfo f)
    {
        // Any exception reading the timestamp gives default(DateTime) instead.
        try { return f.LastWriteTimeUtc; } catch { return default; }
    }
}
