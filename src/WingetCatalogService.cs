namespace Syrenex;

/// <summary>
/// The winget catalogue behind the Software Center: search, install, upgrades and pins. Tables are
/// read with <see cref="AppUpdateScanner.ParseWingetList"/>, which takes the package id from the
/// second column of any of winget's tables.
/// </summary>
public sealed class WingetCatalogService
{
    private const string Agreements = "--accept-source-agreements --disable-interactivity";
    private const string PackageAgreements = "--accept-source-agreements --accept-package-agreements --disable-interactivity";

    /// <summary>A quote, backslash or line break could break out of a quoted argument.</summary>
    private static readonly char[] Unsafe = { '"', '\\', '\r', '\n' };

    public async Task<IReadOnlyList<CatalogPackage>> SearchAsync(string query, CancellationToken ct)
    {
        if (query.IndexOfAny(Unsafe) >= 0)
        {
            throw new ArgumentException("A search may not hold a quote, backslash or line break.");
        }

        var table = await ListAsync($"search \"{query}\" {Agreements}", ct);
        return table.Select(p => new CatalogPackage { Id = p.PackageId }).ToList();
    }

    /// <summary>Packages `winget upgrade` lists with an available version; none when it prints no table.</summary>
    public async Task<IReadOnlyList<CatalogPackage>> ListUpgradableAsync(CancellationToken ct)
    {
        var table = await ListAsync($"upgrade {Agreements}", ct);
        return table.Where(p => p.HasUpdate)
            .Select(p => new CatalogPackage { Id = p.PackageId, Status = "Available" })
            .ToList();
    }

    public async Task<IReadOnlyList<string>> ListPinsAsync(CancellationToken ct)
    {
        var table = await ListAsync($"pin list {Agreements}", ct);
        return table.Select(p => p.PackageId).ToList();
    }

    /// <summary>
    /// A package that is already installed and current (0x8A15002B) counts as done, as for
    /// <see cref="AppUpdateScanner.UpgradeAsync"/>.
    /// </summary>
    public Task<bool> InstallAsync(string packageId, IProgress<string> progress, CancellationToken ct)
        => RunForIdAsync("install", packageId, PackageAgreements, progress, ct, TimeSpan.FromMinutes(15), -1978335189);

    public Task<bool> UpgradeAsync(string packageId, IProgress<string> progress, CancellationToken ct)
        => new AppUpdateScanner().UpgradeAsync(packageId, progress, ct);

    public async Task<bool> UpgradeAllAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("winget upgrade --all");
        var result = await ProcessRunner.RunAsync("winget", $"upgrade --all {PackageAgreements}", ct, TimeSpan.FromMinutes(60));
        return Reported(result, "upgrade --all", progress);
    }

    public Task<bool> AddPinAsync(string packageId, IProgress<string> progress, CancellationToken ct)
        => RunForIdAsync("pin add", packageId, Agreements, progress, ct, TimeSpan.FromMinutes(2));

    public Task<bool> RemovePinAsync(string packageId, IProgress<string> progress, CancellationToken ct)
        => RunForIdAsync("pin remove", packageId, Agreements, progress, ct, TimeSpan.FromMinutes(2));

    /// <summary>
    /// Output without a table ("No installed package found...", "There are no pins configured.")
    /// gives no rows. Footer sentences that reach the table's columns are dropped, since a winget
    /// id never holds a space.
    /// </summary>
    internal static IReadOnlyList<AppUpdateInfo> ReadTable(string output)
    {
        try
        {
            return AppUpdateScanner.ParseWingetList(output).Where(p => !p.PackageId.Any(char.IsWhiteSpace)).ToList();
        }
        catch (InvalidOperationException)
        {
            return Array.Empty<AppUpdateInfo>();
        }
    }

    private static async Task<IReadOnlyList<AppUpdateInfo>> ListAsync(string args, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync("winget", args, ct, TimeSpan.FromSeconds(120));
        if (result.TimedOut)
        {
            throw new TimeoutException($"winget {args.Split(' ')[0]} timed out.");
        }

        return ReadTable(result.Combined);
    }

    private static async Task<bool> RunForIdAsync(string verb, string packageId, string flags, IProgress<string> progress,
        CancellationToken ct, TimeSpan timeout, int alsoSuccess = 0)
    {
        progress.Report($"winget {verb}: {packageId}");
        if (packageId.IndexOfAny(Unsafe) >= 0)
        {
            progress.Report($"winget {verb} skipped: invalid package id {packageId}.");
            return false;
        }

        var result = await ProcessRunner.RunAsync("winget", $"{verb} --id \"{packageId}\" --exact {flags}", ct, timeout);
        return Reported(result, $"{verb} {packageId}", progress, alsoSuccess);
    }

    /// <summary>Reports winget's output and its verdict; exit code 0 (or alsoSuccess) is success.</summary>
    private static bool Reported(ProcessRunResult result, string what, IProgress<string> progress, int alsoSuccess = 0)
    {
        progress.Report(result.Combined.Trim());
        if (result.TimedOut)
        {
            progress.Report($"winget {what} timed out.");
            return false;
        }

        bool ok = result.ExitCode == 0 || result.ExitCode == alsoSuccess;
        if (!ok)
        {
            progress.Report($"winget {what} failed (exit code {result.ExitCode}).");
        }

        return ok;
    }
}
