namespace Syrenex;

/// <summary>An installed Store (AppX) package, with a remove/keep tick box and a removal status.</summary>
public sealed class AppxPackage : SelectableItem
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string PackageFullName { get; init; } = "";
    /// <summary>The provisioned package name; "" when the package is not provisioned for new users.</summary>
    public string ProvisionedName { get; init; } = "";
    public bool Provisioned { get; init; }
    /// <summary>Never removed and never shown, even with "Show all" ticked.</summary>
    public bool SystemCritical { get; init; }
    public bool BloatCandidate { get; init; }
}
