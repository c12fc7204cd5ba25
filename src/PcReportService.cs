/*
 * Gathers a health text, the drive list, startup entries, maintenance runs and privacy toggle
 * state, then renders them into one HTML string with inline styles. Save writes that string to a
 * timestamped file under the settings directory and returns its path. The health and startup scans
 * go through Safe, so a thrown exception yields placeholder text or an empty list instead of
 * ending the report. Privacy scanning is guarded separately. Callers build the HTML first, then
 * pass it to Save.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Syrenex;

/// <summary>
/// Builds a single self‑contained HTML report covering system health, storage,
/// privacy posture, startup items and maintenance history.
/// </summary>
public sealed class PcReportService
{
    public async Task<string> BuildHtmlAsync(CancellationToken ct)
    {
        var health = await Safe(() => new SystemHealthService().BuildReportAsync(ct), "health report unavailable");
        var drives = DiskScanner.GetDrives();
        var startup = await Safe<IReadOnlyList<StartupEntry>>(() => new StartupScanner().ScanAsync(ct), new List<StartupEntry>());
        var runs = MaintenanceHistory.Load();

        var privacy = new PrivacyService();
        var toggles = privacy.BuildToggles();
        // Scan must run before Score so the score reflects detected state; if it throws, Score
        // still runs on whatever the toggles hold.
        try { privacy.Scan(toggles); } catch { /* detection best‑effort */ }
        int score = privacy.Score(toggles);

        var sb = new StringBuilder();
        sb.Append(@"<meta charset=""utf-8""><title>Syrenex PC report</title>
<style>
body{font:14px/1.5 Segoe UI,system-ui,sans-serif;margin:32px;color:#1b1f27;background:#fff}
h1{margin:0 0 4px}h2{margin:28px 0 8px;border-bottom:2px solid #2f81f7;padding-bottom:4px}
.sub{color:#666;margin-bottom:20px}
table{border-collapse:collapse;width:100%;margin:6px 0}
th,td{border:1px solid #ddd;padding:6px 10px;text-align:left;font-size:13px}
th{background:#f4f6fa}
pre{background:#0d1117;color:#c9d1d9;padding:14px;border-radius:8px;overflow:auto;font-size:12px}
.score{font-size:34px;font-weight:700;color:#2f81f7}
</style>");
        sb.Append($"<h1>Syrenex PC report</h1><div class=sub>{WebUtility.HtmlEncode(Environment.MachineName)} &middot; {DateTime.Now:yyyy-MM-dd HH:mm}</div>");

        sb.Append("<h2>Storage</h2><table><tr><th>Drive</th><th>Label</th><th>Free</th><th>Total</th><th>Used %</th></tr>");
        foreach (var d in drives)
            sb.Append($"<tr><td>{d.Root}</td><td>{WebUtility.HtmlEncode(d.Label)}</td><td>{Sizes.Human(d.FreeBytes)}</td>" +
                      $"<td>{Sizes.Human(d.TotalBytes)}</td><td>{d.UsedPercent:0}%</td></tr>");
        sb.Append("</table>");

        // Action toggles are excluded from both counts; for example, 7 hardened of 10 non-action
        // toggles prints "7 of 10".
        sb.Append($"<h2>Privacy</h2><p class=score>{score}%</p>" +
                  $"<p>{toggles.Count(t => !t.IsAction && t.Hardened)} of {toggles.Count(t => !t.IsAction)} settings hardened.</p>");

        // The heading shows the full count, but only the first 60 entries get rows.
        sb.Append($"<h2>Startup items ({startup.Count})</h2><table><tr><th>Name</th><th>Where</th><th>Enabled</th></tr>");
        foreach (var s in startup.Take(60))
            sb.Append($"<tr><td>{WebUtility.HtmlEncode(s.Name)}</td><td>{WebUtility.HtmlEncode(s.Location)}</td><td>{s.Enabled}</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>Maintenance history</h2>");
        if (runs.Count == 0) sb.Append("<p>No maintenance runs recorded.</p>");
        else
        {
            sb.Append("<table><tr><th>When</th><th>Trigger</th><th>Freed</th><th>Updates</th><th>Outcome</th></tr>");
            // Only the first 20 runs in the order Load returns them are listed.
            foreach (var r in runs.Take(20))
                sb.Append($"<tr><td>{r.When}</td><td>{r.Trigger}</td><td>{r.FreedText}</td><td>{WebUtility.HtmlEncode(r.UpdatesText)}</td><td>{r.Outcome}</td></tr>");
            sb.Append("</table>");
        }

        // The health text is HTML-encoded inside pre, so any markup in it shows literally.
        sb.Append($"<h2>System health</h2><pre>{WebUtility.HtmlEncode(health)}</pre>");
        return sb.ToString();
    }

    public string Save(string html)
    {
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        // The name has one-second resolution, so two saves within the same second target the same
        // file, and WriteAllText replaces it.
        var file = Path.Combine(SettingsStore.DirectoryPath, $"pc-report-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        File.WriteAllText(file, html);
        return file;
    }

    /// <summary>
    /// Every exception from f, cancellation included, is swallowed and replaced by fallback.
    /// </summary>
    private static async Task<T> Safe<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); } catch { return fallback; }
    }
}
