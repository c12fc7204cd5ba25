namespace Syrenex;

/// <summary>One area of reclaimable disk space and the action that frees it.</summary>
public sealed class ReclaimItem : SelectableItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Detail { get; set; } = "";
    public string ActionLabel { get; init; } = "";
    /// <summary>False for review-only areas, which have nothing to apply.</summary>
    public bool CanApply { get; init; }
    /// <summary>-1 marks a size that could not be measured.</summary>
    public long Bytes { get; set; } = -1;
    /// <summary>Never null; "" means the action has no caveat and needs no confirmation.</summary>
    public string Warning { get; init; } = "";
    /// <summary>A folder to open for review, or null when there is none.</summary>
    public string? OpenPath { get; init; }
}
