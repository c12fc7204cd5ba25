/*
 * Builds a list of cleanup categories, then measures or empties them. A category is either a set
 * of folders to sweep, optionally with a file pattern and services to pause, or a special action
 * for the Recycle Bin or the DNS cache. BuildCategories sets which categories exist and their
 * order. AnalyzeAsync and CleanAsync then handle the given categories one at a time. Both go
 * through Sweep, which walks each root with SafeEnumerateFiles and deletes only when asked, so
 * analysis and cleaning count files the same way. AnalyzeAsync writes its figures back into the
 * categories, while CleanAsync returns its totals in a CleanupResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Syrenex;

/// <summary>
/// Holds no state of its own: the three public methods are instance methods and everything else is
/// static, so one instance can serve any number of runs.
/// </summary>
public sealed class CleanupService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        /// <summary>
        /// Total bytes held in the queried bin or bins, read by QueryRecycleBinSize.
        /// </summary>
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Both imports return an HRESULT, where 0 means success; the callers here only compare the
    /// result against 0.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Folder paths are resolved from the current user's environment on each call. Categories come
    /// back in the order CleanAsync handles them: nine fixed ones, then the browser caches. Fixed
    /// categories are listed even when their folders are missing, because Sweep skips absent roots.
    /// </summary>
    public IReadOnlyList<CleanupCategory> BuildCategories()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var tempRoot = Path.GetTempPath();

        var list = new List<CleanupCategory>
        {
            new()
            {
                // The recycle-bin and dns-flush categories carry a Special value that Measure and
                // CleanAsync check before any path handling, so they need no Paths.
                Id = "user-temp", Name = "User temporary files", Group = CleanupGroup.TempCache,
                Note = "%TEMP% - files still in use are skipped.",
                Paths = [tempRoot]
            },
            new()
            {
                Id = "windows-temp", Name = "Windows temporary files", Group = CleanupGroup.TempCache,
                Note = @"C:\Windows\Temp.",
                Paths = [Path.Combine(windows, "Temp")]
            },
            new()
            {
                Id = "recycle-bin", Name = "Recycle Bin", Group = CleanupGroup.TempCache,
                Note = "Empties the Recycle Bin on all drives.",
                Special = "recycle-bin"
            },
            new()
            {
                Id = "thumb-cache", Name = "Thumbnail & icon cache", Group = CleanupGroup.System,
                Note = "Rebuilt automatically by Explorer.",
                Paths = [Path.Combine(local, "Microsoft", "Windows", "Explorer")],
                FilePattern = "*cache_*.db"
            },
            new()
            {
                Id = "crash-dumps", Name = "Crash dumps & error reports", Group = CleanupGroup.System,
                Note = "WER queue and per-app crash dumps.", DefaultOn = false,
                Paths =
                [
                    Path.Combine(local, "CrashDumps"),
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"),
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue")
                ]
            },
            new()
            {
                Id = "old-logs", Name = "Old setup & servicing logs", Group = CleanupGroup.System,
                Note = "CBS / DISM / Panther logs.", DefaultOn = false,
                Paths =
                [
                    Path.Combine(windows, "Logs", "CBS"),
                    Path.Combine(windows, "Logs", "DISM"),
                    Path.Combine(windows, "Panther")
                ],
                FilePattern = "*.log"
            },
            new()
            {
                Id = "wu-cache", Name = "Windows Update download cache", Group = CleanupGroup.System,
                Note = @"SoftwareDistribution\Download - pauses Windows Update while cleaning.", DefaultOn = false,
                Paths = [Path.Combine(windows, "SoftwareDistribution", "Download")],
                StopServices = ["wuauserv", "bits"]
            },
            new()
            {
                Id = "delivery-opt", Name = "Delivery Optimization files", Group = CleanupGroup.System,
                Note = "Peer-to-peer update cache.", DefaultOn = false,
                Paths = [Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization"),
                         Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization")]
            },
            new()
            {
                Id = "dns-flush", Name = "Flush DNS resolver cache", Group = CleanupGroup.System,
                Note = "ipconfig /flushdns.", Special = "dns-flush"
            }
        };

        // Each browser adds at most one category, and none when its User Data folder is absent, so
        // the list holds nine to thirteen entries depending on the machine.
        AddBrowser(list, "edge-cache", "Microsoft Edge cache",
            Path.Combine(local, "Microsoft", "Edge", "User Data"));
        AddBrowser(list, "chrome-cache", "Google Chrome cache",
            Path.Combine(local, "Google", "Chrome", "User Data"));
        AddBrowser(list, "brave-cache", "Brave cache",
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"));
        AddFirefox(list, local);

        return list;
    }

    /// <summary>
    /// Collects four cache subfolders for each profile without checking that they exist; Sweep
    /// skips any that are missing.
    /// </summary>
    private static void AddBrowser(List<CleanupCategory> list, string id, string name, string userData)
    {
        if (!Directory.Exists(userData)) return;
        var paths = new List<string>();
        // Only cache folders of the standard profiles - never touch bookmarks/credentials.
        foreach (var profile in SafeDirs(userData))
        {
            var leaf = Path.GetFileName(profile);
            // Keeps Default (exact, case-sensitive) and any folder whose name starts with Profile
            // in any case, e.g. Profile 1; any other subfolder, such as one named System Profile,
            // is skipped.
            if (leaf != "Default" && !leaf.StartsWith("Profile", StringComparison.OrdinalIgnoreCase)) continue;
            paths.Add(Path.Combine(profile, "Cache"));
            paths.Add(Path.Combine(profile, "Code Cache"));
            paths.Add(Path.Combine(profile, "GPUCache"));
            paths.Add(Path.Combine(profile, "Service Worker", "CacheStorage"));
        }
        // A User Data folder with no matching profile adds no category.
        if (paths.Count > 0)
        {
            list.Add(new CleanupCategory
            {
                Id = id, Name = name, Group = CleanupGroup.Browsers,
                Note = "Cache only - history, cookies and passwords are left alone.", Paths = paths
            });
        }
    }

    /// <summary>
    /// Unlike AddBrowser, every subfolder of Profiles is treated as a profile, with two cache
    /// folders each.
    /// </summary>
    private static void AddFirefox(List<CleanupCategory> list, string local)
    {
        var profilesRoot = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
        if (!Directory.Exists(profilesRoot)) return;
        var paths = new List<string>();
        foreach (var profile in SafeDirs(profilesRoot))
        {
            paths.Add(Path.Combine(profile, "cache2"));
            paths.Add(Path.Combine(profile, "startupCache"));
        }
        if (paths.Count > 0)
        {
            list.Add(new CleanupCategory
            {
                Id = "firefox-cache", Name = "Firefox cache", Group = CleanupGroup.Browsers,
                Note = "Cache only.", Paths = paths
            });
        }
    }

    /// <summary>
    /// Measures categories one after another, each on a thread-pool thread, and deletes nothing.
    /// Cancellation is checked before each category and during the walk, so categories already
    /// measured keep their new figures and later ones keep their old ones.
    /// </summary>
    public async Task AnalyzeAsync(IEnumerable<CleanupCategory> categories, CancellationToken ct)
    {
        foreach (var category in categories)
        {
            ct.ThrowIfCancellationRequested();
            var (bytes, count) = await Task.Run(() => Measure(category, ct), ct);
            category.Bytes = bytes;
            category.ItemCount = count;
        }
    }

    /// <summary>
    /// Handles categories in list order and adds up freed bytes, deleted files and errors across
    /// all of them. Cancellation throws out of the loop, so in that case no summary is reported and
    /// no result is returned.
    /// </summary>
    public async Task<CleanupResult> CleanAsync(IReadOnlyList<CleanupCategory> categories,
                                                IProgress<string> progress, CancellationToken ct)
    {
        long freed = 0;
        int files = 0;
        int errors = 0;

        foreach (var category in categories)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report("Cleaning: " + category.Name);

            if (category.Special == "recycle-bin")
            {
                var before = QueryRecycleBinSize();
                // Flags 0x7 combine no-confirmation, no-progress-UI and no-sound; a null root path
                // empties the bin on every drive. A failed call on a bin that held something counts
                // as one error and frees nothing; an already empty bin is not an error.
                if (SHEmptyRecycleBin(IntPtr.Zero, null, 0x7) != 0 && before > 0) { errors++; continue; }
                // Freed bytes are taken from the size measured before emptying, because the bin
                // holds nothing afterwards.
                freed += Math.Max(0, before);
                continue;
            }

            if (category.Special == "dns-flush")
            {
                // Any failure of ipconfig, including a timeout or cancellation, counts as one
                // error; a flush adds no freed bytes.
                try { await ProcessRunner.RunAsync("ipconfig", "/flushdns", ct, timeout: TimeSpan.FromSeconds(15)); }
                catch { errors++; }
                continue;
            }

            // Services that hold a file lock (Windows Update) are stopped for the sweep only.
            var stopped = await StopServicesAsync(category.StopServices, ct);
            // The finally block restarts the services stopped for this category even when the
            // sweep throws or is cancelled.
            try
            {
                var (bytes, count, err) = await Task.Run(() => Sweep(category, delete: true, ct), ct);
                freed += bytes; files += count; errors += err;
            }
            finally
            {
                if (stopped) await StartServicesAsync(category.StopServices, ct);
            }
        }

        progress.Report($"Done. Freed {Sizes.Human(freed)} in {files} files ({errors} skipped).");
        return new CleanupResult(freed, files, errors);
    }

    /// <summary>
    /// Returns what a clean would free, without deleting anything. A non-empty Recycle Bin gives
    /// (size, 1) and an empty one gives (0, 0); a DNS flush always measures as zero.
    /// </summary>
    private static (long bytes, int count) Measure(CleanupCategory c, CancellationToken ct)
    {
        if (c.Special == "recycle-bin")
        {
            var size = QueryRecycleBinSize();
            return (Math.Max(0, size), size > 0 ? 1 : 0);
        }
        if (c.Special == "dns-flush") return (0, 0);
        var (bytes, count, _) = Sweep(c, delete: false, ct);
        return (bytes, count);
    }

    /// <summary>Walks and optionally deletes, counting locked/in-use files as errors.</summary>
    private static (long bytes, int count, int errors) Sweep(CleanupCategory c, bool delete, CancellationToken ct)
    {
        // Bytes and count go up only for files handled without an exception, which in delete mode
        // means files actually deleted. A failing file adds one error and nothing else.
        long bytes = 0;
        int count = 0;
        int errors = 0;

        foreach (var root in c.Paths)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var file in SafeEnumerateFiles(root, c.FilePattern ?? "*", ct))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var info = new FileInfo(file);
                    // The length is read before deleting, since it can't be read afterwards.
                    // During analysis, a file that vanished after enumeration is counted with 0
                    // bytes.
                    var len = info.Exists ? info.Length : 0;
                    if (delete)
                    {
                        // Clearing the attributes first lets read-only files be deleted;
                        // FileInfo.Delete throws on a read-only file.
                        info.Attributes = FileAttributes.Normal;
                        info.Delete();
                    }
                    bytes += len;
                    count++;
                }
                catch
                {
                    errors++; // locked by a running process - expected for caches
                }
            }
            // Empty folders are pruned per root, after that root's files are processed, and only
            // in delete mode, so analysis never removes anything.
            if (delete) RemoveEmptyDirs(root, ct);
        }
        return (bytes, count, errors);
    }

    /// <summary>Prunes now-empty directories, deepest paths first, keeping the root itself.</summary>
    private static void RemoveEmptyDirs(string root, CancellationToken ct)
    {
        try
        {
            // Sorting by path length handles children before parents. For example, root\a\b is
            // tried before root\a, so once b is removed, a can be found empty and removed in the
            // same pass. OrderByDescending gathers the full list before the first deletion.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                                         .OrderByDescending(p => p.Length))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The delete is non-recursive, so a folder that gained an entry after the
                    // check throws and is left in place.
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir, false);
                }
                catch { /* not empty or locked */ }
            }
        }
        catch { /* root may have vanished */ }
    }

    /// <summary>
    /// Returns the immediate subfolders, or an empty sequence if the listing call throws.
    /// </summary>
    private static IEnumerable<string> SafeDirs(string path)
    {
        try { return Directory.EnumerateDirectories(path); }
        catch { return []; }
    }

    /// <summary>Recursive file walk that never aborts on a single denied folder.</summary>
    private static IEnumerable<string> SafeEnumerateFiles(string root, string pattern, CancellationToken ct)
    {
        // An explicit stack gives a depth-first walk without recursion, and a folder's files are
        // yielded before its subfolders are listed. As an iterator, this walks nothing until the
        // caller enumerates it, so Sweep's deletions happen between yields.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            string[] files;
            // The pattern filters files only; subfolders are always listed in full, so *.log finds
            // logs at any depth. A folder that can't be read yields no files but doesn't stop the
            // walk.
            try { files = Directory.GetFiles(dir, pattern); }
            catch { files = []; }
            foreach (var f in files) yield return f;

            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { subs = []; }
            // Junctions and symlinks are never descended, so the sweep stays inside its folders
            // and a link loop can't keep it going.
            foreach (var s in subs)
                if ((new DirectoryInfo(s).Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(s);
        }
    }

    /// <summary>
    /// Runs net stop for each service in order and returns true whenever the list is non-empty,
    /// even if a stop failed, so CleanAsync always tries to restart every listed service.
    /// </summary>
    private static async Task<bool> StopServicesAsync(IReadOnlyList<string> services, CancellationToken ct)
    {
        if (services.Count == 0) return false;
        foreach (var svc in services)
        {
            try { await ProcessRunner.RunAsync("net", "stop " + svc + " /y", ct, timeout: TimeSpan.FromSeconds(40)); }
            catch { /* already stopped */ }
        }
        return true;
    }

    private static async Task StartServicesAsync(IReadOnlyList<string> services, CancellationToken ct)
    {
        foreach (var svc in services)
        {
            // CancellationToken.None keeps a cancelled clean from leaving the services stopped.
            // Start failures are ignored.
            try { await ProcessRunner.RunAsync("net", "start " + svc, CancellationToken.None, timeout: TimeSpan.FromSeconds(40)); }
            catch { }
        }
    }

    /// <summary>
    /// Reports total bytes across the bins of all drives, because the root path is null. Returns 0
    /// when the query gives a non-zero HRESULT or the call throws.
    /// </summary>
    private static long QueryRecycleBinSize()
    {
        try
        {
            // cbSize has to hold the marshalled size of the struct before the native call.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
        }
        catch { return 0; }
    }
}
