/*
 * Finds reclaimable disk space and frees it in two steps. AnalyzeAsync builds a list of
 * ReclaimItem entries, measuring each from the file system, shell calls or parsed command output.
 * Sizes that cannot be read are reported as -1, and the component store is always -1. ApplyAsync
 * later takes one of those items and switches on its Id string to run a shell call, a
 * file-deletion walk or an external command, then returns a message for the user. The Id strings
 * are the only link between the two methods, so each Id needs a matching case in ApplyAsync or it
 * gets "Nothing to do.". Cancellation is rethrown throughout, while other failures become 0, -1 or
 * fallback text.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Syrenex;

/// <summary>
/// Finds and removes the large optional files Windows leaves behind.
/// Every item is sized (or marked unknown) and nothing is deleted until the user selects it.
/// </summary>
public sealed partial class StorageReclaimService
{
    // ---- Analysis ------------------------------------------------------------------

    public async Task<IReadOnlyList<ReclaimItem>> AnalyzeAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Only the Windows Temp path below uses this; the other system paths go through
        // SystemDrive.
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var items = new List<ReclaimItem>();

        // Recycle bin — deleted files on every drive.
        var recycle = new ReclaimItem
        {
            Id = "recycle-bin",
            Name = "Recycle Bin",
            Detail = "Deleted files still taking space on every drive.",
            ActionLabel = "Empty",
            CanApply = true,
            Bytes = Math.Max(0, QueryRecycleBinSize())
        };
        // QueryRecycleBinSize returns 0 when the shell query fails, so an unreadable bin and an
        // empty bin both show 0 bytes, which ApplyAsync then treats as nothing to report.
        items.Add(recycle);

        // Hibernation file — tied to the Fast Startup / hibernate feature.
        var hiber = new ReclaimItem
        {
            Id = "hiberfil",
            Name = "Hibernation file (hiberfil.sys)",
            Detail = "Backs hibernate and Fast Startup. Disabling frees the file but turns both off.",
            ActionLabel = "Disable hibernation",
            CanApply = true,
            Warning = "Fast Startup and Hibernate will be turned off until you run \"powercfg /h on\"."
        };
        // If the existence or length check throws one of these two exceptions, Bytes is left
        // unassigned rather than failing the whole analysis.
        try
        {
            var path = Path.Combine(SystemDrive, "hiberfil.sys");
            // A missing file counts as 0 bytes, which is what a machine with hibernation already
            // off shows.
            hiber.Bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        items.Add(hiber);

        // Temp folders — user temp plus the Windows one.
        progress?.Report("Measuring temp folders...");
        var temp = new ReclaimItem
        {
            Id = "temp",
            Name = "Temporary files",
            Detail = "%TEMP% and C:\\Windows\\Temp. Files in use are skipped.",
            ActionLabel = "Delete",
            CanApply = true
        };
        // The user temp folder is measured directly, while Windows Temp goes through SafeSize,
        // which returns 0 for a missing or unreadable folder; both run on the thread pool.
        temp.Bytes = await Task.Run(() => DiskScanner.QuickSize(Path.GetTempPath(), ct)
            + SafeSize(Path.Combine(win, "Temp"), ct), ct);
        items.Add(temp);

        // Downloads older than 90 days — personal, so it stays a review item.
        progress?.Report("Measuring Downloads...");
        // The path is built even when the folder does not exist; OpenPath is then null and
        // OldFilesSize returns 0.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var old = new ReclaimItem
        {
            Id = "downloads-old",
            Name = "Downloads older than 90 days",
            Detail = "Your own files - review before deleting.",
            OpenPath = Directory.Exists(downloads) ? downloads : null
        };
        // This item sets no ActionLabel or CanApply, and ApplyAsync has no "downloads-old" case,
        // so applying it only returns "Nothing to do.".
        old.Bytes = await Task.Run(() => OldFilesSize(downloads, TimeSpan.FromDays(90), ct), ct);
        items.Add(old);

        // Previous Windows installation — only present right after a feature upgrade.
        var winOld = Path.Combine(SystemDrive, "Windows.old");
        // The item is added only when the folder exists, so the returned list has six or seven
        // entries.
        if (Directory.Exists(winOld))
        {
            progress?.Report("Measuring Windows.old...");
            var windowsOld = new ReclaimItem
            {
                Id = "windows-old",
                Name = "Previous Windows installation (Windows.old)",
                Detail = "Left by a feature update or upgrade. Removing it means you can no longer roll back.",
                ActionLabel = "Remove",
                CanApply = true,
                Warning = "You will not be able to go back to the previous Windows version after this.",
                Bytes = await Task.Run(() => DiskScanner.QuickSize(winOld, ct), ct)
            };
            items.Add(windowsOld);
        }

        // System Restore / shadow copies.
        progress?.Report("Checking restore-point storage...");
        var shadow = new ReclaimItem
        {
            Id = "shadow-storage",
            Name = "System Restore & shadow copies",
            Detail = "Space used by restore points on the system drive.",
            ActionLabel = "Delete oldest",
            CanApply = true,
            Warning = "The oldest restore point on this drive will be deleted."
        };
        // Becomes -1 when vssadmin fails or its output holds no parsable size.
        shadow.Bytes = await ReadShadowUsedAsync(ct);
        items.Add(shadow);

        // Component store — analyzed by DISM; surface it as guidance with an action.
        progress?.Report("Analyzing the component store (this can take a minute)...");
        var winSxs = new ReclaimItem
        {
            Id = "component-store",
            Name = "Windows component store (WinSxS) cleanup",
            ActionLabel = "Run cleanup",
            CanApply = true,
            Warning = "Superseded update components are removed; already-installed updates can no longer be uninstalled."
        };
        // Detail is replaced by DISM's own size and recommendation, or by a fallback sentence if
        // the analysis throws.
        winSxs.Detail = await AnalyzeComponentStoreAsync(ct);
        // Set to -1 because DISM's figures are shown only as text and never converted to bytes
        // here.
        winSxs.Bytes = -1;
        items.Add(winSxs);

        return items;
    }

    // ---- Apply ---------------------------------------------------------------------

    public async Task<string> ApplyAsync(ReclaimItem item, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report($"Reclaim: {item.Name}...");
        switch (item.Id)
        {
            case "recycle-bin":
                // These shell flags empty every drive's bin without a confirmation dialog,
                // progress UI or sound. A failed call is reported, unless the bin was already
                // empty, which the shell also answers with a failure.
                return SHEmptyRecycleBin(IntPtr.Zero, null, 0x00000001 | 0x00000002 | 0x00000004) == 0 || item.Bytes == 0
                    ? "Recycle Bin emptied."
                    : "The Recycle Bin could not be emptied.";

            case "hiberfil":
                // A 30-second limit applies; on failure the trimmed combined output is shown to
                // the user.
                var r = await ProcessRunner.RunAsync("powercfg", "/hibernate off", ct, TimeSpan.FromSeconds(30));
                return r.Succeeded ? "Hibernation disabled." : $"powercfg failed: {r.Combined.Trim()}";

            case "temp":
                // Only bytes of files actually deleted are counted, so locked files that were
                // skipped make this smaller than the analyzed size.
                var freed = await Task.Run(() =>
                    DeleteFilesIn(Path.GetTempPath(), ct) +
                    DeleteFilesIn(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), ct), ct);
                return $"Removed {Sizes.Human(freed)} of temporary files.";

            case "windows-old":
                // Take ownership and grant administrators full control so rd can remove the folder.
                var winOld = Path.Combine(SystemDrive, "Windows.old");
                // takeown runs recursively and answers yes to its prompts. Neither its result nor
                // that of icacls is checked, because success is judged only by whether the folder
                // still exists after rd.
                await ProcessRunner.RunAsync("takeown", $"/f \"{winOld}\" /r /d y", ct, TimeSpan.FromMinutes(10));
                await ProcessRunner.RunAsync("icacls", $"\"{winOld}\" /grant administrators:F /t /c", ct, TimeSpan.FromMinutes(10));
                var rm = await ProcessRunner.RunAsync("cmd.exe", $"/c rd /s /q \"{winOld}\"", ct, TimeSpan.FromMinutes(15));
                return Directory.Exists(winOld)
                    ? "Windows.old could not be fully removed: " + rm.Combined.Trim()
                    : "Windows.old removed.";

            case "shadow-storage":
                // SystemDrive ends in a backslash, so "C:\" is trimmed to "C:" for /for=. The "No
                // items found" text is checked first, so that case gets its own message whatever
                // Succeeded reports.
                var sh = await ProcessRunner.RunAsync("vssadmin", $"delete shadows /for={SystemDrive.TrimEnd('\\')} /oldest /quiet", ct, TimeSpan.FromMinutes(2));
                return sh.Combined.Contains("No items found", StringComparison.OrdinalIgnoreCase)
                    ? "No restore points to delete."
                    : sh.Succeeded ? "Oldest restore point deleted." : "vssadmin: " + sh.Combined.Trim();

            case "component-store":
                progress?.Report("DISM: StartComponentCleanup (this can take several minutes)...");
                // On failure, only the last four non-empty lines of DISM's output are kept, via
                // Tail, to keep the message short.
                var dism = await ProcessRunner.RunAsync("Dism.exe", "/Online /Cleanup-Image /StartComponentCleanup", ct, TimeSpan.FromMinutes(40));
                return dism.Succeeded ? "Component store cleanup complete." : $"DISM exit {dism.ExitCode}: {Tail(dism.Combined)}";

            default:
                return "Nothing to do.";
        }
    }

    // ---- Helpers -------------------------------------------------------------------

    private static long SafeSize(string path, CancellationToken ct)
    {
        // Cancellation is rethrown so the caller can still stop the analysis; any other error
        // counts as 0 bytes.
        try { return Directory.Exists(path) ? DiskScanner.QuickSize(path, ct) : 0; }
        catch (OperationCanceledException) { throw; }
        catch { return 0; }
    }

    /// <summary>Sum of files under dir whose last write is older than <paramref name="age"/>.</summary>
    private static long OldFilesSize(string dir, TimeSpan age, CancellationToken ct)
    {
        // The walk uses an explicit stack instead of recursion, so deep trees cannot exhaust the
        // call stack.
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        // With an age of 90 days, a file counts only if it was last written more than 90 days
        // before the current UTC time.
        var cutoff = DateTime.UtcNow - age;
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var d = stack.Pop();
            try
            {
                foreach (var f in new DirectoryInfo(d).EnumerateFiles())
                {
                    // An IOException on one file skips only that file, not the rest of the folder.
                    try { if (f.LastWriteTimeUtc < cutoff) total += f.Length; }
                    catch (IOException) { }
                }
                // If the file enumeration above throws, this line is never reached, so that
                // directory's whole subtree is skipped.
                foreach (var sub in new DirectoryInfo(d).EnumerateDirectories()) stack.Push(sub.FullName);
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return total;
    }

    private static long DeleteFilesIn(string dir, CancellationToken ct)
    {
        if (!Directory.Exists(dir)) return 0;
        long freed = 0;
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var d = stack.Pop();
            try
            {
                foreach (var f in new DirectoryInfo(d).EnumerateFiles())
                {
                    // The length is read before deleting because it cannot be read afterwards.
                    // Attributes are reset so read-only files can be removed, and freed grows only
                    // after Delete succeeds. Directories themselves are left in place.
                    try { var n = f.Length; f.Attributes = FileAttributes.Normal; f.Delete(); freed += n; }
                    catch (IOException) { }        // in use — skip
                    catch (UnauthorizedAccessException) { }
                }
                // Junctions and symlinks are never descended, so nothing outside the folder is deleted.
                foreach (var sub in new DirectoryInfo(d).EnumerateDirectories())
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub.FullName);
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return freed;
    }

    private static async Task<long> ReadShadowUsedAsync(CancellationToken ct)
    {
        try
        {
            // Only the first match is used, so with several volumes listed only the first storage
            // entry is read.
            var r = await ProcessRunner.RunAsync("vssadmin", "list shadowstorage", ct, TimeSpan.FromSeconds(30));
            var m = ShadowUsedRegex().Match(r.StdOut);
            // For example, "Used Shadow Copy Storage space: 2.5 GB" captures "2.5 GB", which
            // TryParseSize turns into 2684354560 bytes.
            return m.Success && TryParseSize(m.Groups[1].Value, out var b) ? b : -1;
        }
        catch (OperationCanceledException) { throw; }
        catch { return -1; }
    }

    private static async Task<string> AnalyzeComponentStoreAsync(CancellationToken ct)
    {
        try
        {
            // A six-minute limit applies; the two regexes read the recommendation word (such as
            // "Yes") and a number with its unit, and each falls back on its own.
            var r = await ProcessRunner.RunAsync("Dism.exe", "/Online /Cleanup-Image /AnalyzeComponentStore", ct, TimeSpan.FromMinutes(6));
            var text = r.Combined;
            var rec = Regex.Match(text, @"Cleanup Recommended\s*:\s*(\w+)", RegexOptions.IgnoreCase);
            var size = Regex.Match(text, @"Actual Size of Component Store\s*:\s*([\d.,]+\s*\w+)", RegexOptions.IgnoreCase);
            var recommended = rec.Success ? rec.Groups[1].Value : "unknown";
            var actual = size.Success ? size.Groups[1].Value.Trim() : "?";
            return $"WinSxS actual size {actual}. Cleanup recommended: {recommended}.";
        }
        catch (OperationCanceledException) { throw; }
        catch { return "Removes superseded Windows update components from WinSxS."; }
    }

    /// <summary>
    /// Splitting on '\n' with empty entries removed keeps the last four non-empty lines; a ten-line
    /// output yields lines seven to ten.
    /// </summary>
    private static string Tail(string s) =>
        string.Join("\n", s.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4)).Trim();

    private static bool TryParseSize(string text, out long bytes)
    {
        bytes = 0;
        // KB, MB, GB and TB are tried before B, so "5 GB" matches GB rather than a bare B.
        var m = Regex.Match(text, @"([\d.,]+)\s*(KB|MB|GB|TB|B)", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        // Commas are treated as thousands separators, so "1,024.5 MB" becomes 1024.5 × 1048576 =
        // 1074266112 bytes after the cast truncates the result.
        if (!double.TryParse(m.Groups[1].Value.Replace(",", ""),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
        // The multipliers are binary (powers of 1024); a bare "B" falls to the default of 1.
        double mult = m.Groups[2].Value.ToUpperInvariant() switch
        {
            "TB" => 1024.0 * 1024 * 1024 * 1024, "GB" => 1024.0 * 1024 * 1024,
            "MB" => 1024.0 * 1024, "KB" => 1024.0, _ => 1.0
        };
        bytes = (long)(v * mult);
        return true;
    }

    private static long QueryRecycleBinSize()
    {
        try
        {
            // cbSize must hold the struct's size before the call. A null root path asks about the
            // bins on all drives, and a return of 0 (S_OK) means info was filled.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Takes the root of the Windows folder, such as "C:\", falling back to "C:\" if no root can be
    /// found.
    /// </summary>
    private static string SystemDrive =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";

    // ---- P/Invoke ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    /// <summary>
    /// Both imports return an HRESULT, where 0 means success, which the callers compare against.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Captures the number and unit after the label, such as "2.5 GB", for TryParseSize.
    /// </summary>
    [GeneratedRegex(@"Used Shadow Copy Storage space\s*:\s*([\d.,]+\s*\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex ShadowUsedRegex();
}
