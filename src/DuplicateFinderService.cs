using System.IO;
using System.Security.Cryptography;

namespace Syrenex;

/// <summary>
/// Finds byte-identical files. Classic three-stage pipeline so the expensive
/// work only ever happens on genuine candidates:
///     1. group by size        (free, no file is opened)
///     2. hash the first 16 KB (cheap, kills "same size, different content")
///     3. full SHA-256          (exact, run only on the survivors)
/// Reparse points (symlinks/junctions) and inaccessible directories are skipped
/// rather than followed, so a junction can neither recurse forever nor hash the
/// same content twice.
/// </summary>
public sealed class DuplicateFinderService
{
    /// <summary>
    /// Sixteen KB is enough to split most same-size files apart while reading only a small part of
    /// each file.
    /// </summary>
    private const int HeadBytes = 16 * 1024;

    public Task<DuplicateScanResult> ScanAsync(
        string folder, long minBytes, IProgress<string> progress, CancellationToken ct)
        => Task.Run(() => Scan(folder, minBytes, progress, ct), ct);

    /// <summary>
    /// Runs on a worker thread through ScanAsync. A missing folder gives an empty result rather
    /// than an exception.
    /// </summary>
    private static DuplicateScanResult Scan(
        string folder, long minBytes, IProgress<string> progress, CancellationToken ct)
    {
        if (!Directory.Exists(folder))
            return new DuplicateScanResult { Groups = Array.Empty<DuplicateGroup>() };

        // Paths keyed by exact length. Only lengths shared by two or more files go on to hashing.
        var bySize = new Dictionary<long, List<string>>();
        int filesWalked = 0;

        // An explicit stack in place of recursion, so deep trees cannot overflow the call stack
        // and cancellation is checked once per directory.
        var stack = new Stack<string>();
        stack.Push(folder);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = stack.Pop();
            try
            {
                var info = new DirectoryInfo(dir);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue; // a junction/symlink - never follow, never count twice

                foreach (var f in info.EnumerateFiles())
                {
                    long size;
                    // A file can vanish or be locked between enumeration and the length read. Such
                    // a file is dropped rather than aborting the scan.
                    try { size = f.Length; } catch (IOException) { continue; }
                    if (size < minBytes) continue;

                    if (!bySize.TryGetValue(size, out var list))
                        bySize[size] = list = new List<string>();
                    list.Add(f.FullName);

                    // The mask 0x0FFF reports once every 4096 files, which keeps UI updates rare.
                    if ((++filesWalked & 0x0FFF) == 0)
                        progress?.Report($"Listing files... {filesWalked:N0}");
                }

                foreach (var sub in info.EnumerateDirectories())
                    stack.Push(sub.FullName);
            }
            catch (UnauthorizedAccessException) { /* protected - skip */ }
            catch (IOException)                 { /* races with deletes - skip */ }
        }

        var groups = new List<DuplicateGroup>();
        int hashed = 0;

        // A size held by one file cannot have a duplicate, so it is never opened.
        foreach (var (size, paths) in bySize.Where(kv => kv.Value.Count > 1))
        {
            ct.ThrowIfCancellationRequested();

            // Stage 2: compare the first 16 KB. Most same-size files diverge here.
            foreach (var byHead in SplitBy(paths, p => HeadHash(p), ct).Where(b => b.Count > 1))
            {
                // Counts files that survived the head hash. This is also the FilesHashed value
                // returned.
                hashed += byHead.Count;
                progress?.Report($"Hashing... {hashed:N0} files");

                // Stage 3: the survivors of the head-hash only.
                foreach (var byFull in SplitBy(byHead, p => FullHash(p), ct).Where(b => b.Count > 1))
                {
                    // Sorted oldest first by write time. An unreadable time becomes DateTime's
                    // default value and so sorts first.
                    var items = byFull
                        .Select(p => new DuplicateFileItem
                        {
                            Path = p,
                            Bytes = size,
                            ModifiedUtc = SafeWrite(p),
                        })
                        .OrderBy(x => x.ModifiedUtc)
                        .ToList();

                    // Tick every copy except the oldest, which is almost always
                    // the original the user meant to keep.
                    for (int i = 1; i < items.Count; i++)
                        items[i].Selected = true;

                    // The key is the size plus the first file's name, for example
                    // "1048576:photo.jpg".
                    var g = new DuplicateGroup
                    {
                        Key = $"{size}:{items[0].Name}",
                        Bytes = size,
                        Files = items,
                    };
                    foreach (var it in items) it.Group = g.Header;
                    groups.Add(g);
                }
            }
        }

        // Largest waste first, so the most useful groups show at the top.
        groups.Sort((a, b) => b.WastedBytes.CompareTo(a.WastedBytes));
        return new DuplicateScanResult { Groups = groups, FilesHashed = hashed };
    }

    /// <summary>
    /// Returns the number of files recycled and the bytes freed. Only files the recycle call
    /// reports as done are counted.
    /// </summary>
    public async Task<(int deleted, long freed)> DeleteAsync(
        IEnumerable<DuplicateGroup> groups, IProgress<string> progress, CancellationToken ct)
    {
        int deleted = 0;
        long freed = 0;

        foreach (var g in groups)
        {
            ct.ThrowIfCancellationRequested();

            var chosen = g.Files.Where(f => f.Selected).ToList();
            // When every copy is ticked, the first one (the oldest from the scan) is kept.
            if (chosen.Count >= g.Files.Count)
                chosen.RemoveAt(0); // safety: never wipe out every copy of a group

            foreach (var f in chosen)
            {
                progress.Report($"Recycling {f.Name}");
                // Off the UI thread: the recycle call is synchronous.
                var ok = await Task.Run(() => RecycleBin.Delete(f.Path), ct);
                if (ok) { deleted++; freed += f.Bytes; }
            }
        }
        return (deleted, freed);
    }

    /// <summary>Groups a list of paths by an arbitrary key, streaming not needed.</summary>
    private static IEnumerable<List<string>> SplitBy(
        IEnumerable<string> paths, Func<string, string?> key, CancellationToken ct)
    {
        // Built fully before returning, so the key function runs once per path.
        var map = new Dictionary<string, List<string>>();
        foreach (var p in paths)
        {
            ct.ThrowIfCancellationRequested();
            var k = key(p);
            // A file that cannot be read is dropped from every group. Two unreadable files
            // therefore never look equal.
            if (k is null) continue; // unreadable - never merge with others
            if (!map.TryGetValue(k, out var list)) map[k] = list = new List<string>();
            list.Add(p);
        }
        return map.Values;
    }

    private static string? HeadHash(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[HeadBytes];
            // A single Read may return fewer than 16 KB. Only the n bytes actually read are
            // hashed, so a short file hashes its whole content.
            var n = fs.Read(buf, 0, buf.Length);
            return Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, n)));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static string? FullHash(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Streams the whole file through SHA-256 without loading it into memory.
            return Convert.ToHexString(SHA256.HashData(fs));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static DateTime SafeWrite(string path)
    {
        // Any failure maps to DateTime's default value rather than failing the group.
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return default; }
    }
}
