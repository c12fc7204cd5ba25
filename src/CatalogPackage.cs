namespace Syrenex;

/// <summary>A winget package in the Software Center grids.</summary>
public sealed class CatalogPackage : SelectableItem
{
    public required string Id { get; init; }
}
