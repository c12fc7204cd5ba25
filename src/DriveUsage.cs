/*
 * Holds one volume's size figures and derives used bytes, used percent and a display line from
 * them; UsedBytes never goes below zero and UsedPercent is 0 for a drive of zero size.
 */
namespace Syrenex;

/// <summary>Usage of one volume.</summary>
public sealed class DriveUsage
{
    public required string Root { get; init; }
    public required string Label { get; init; }
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public string Format { get; init; } = "";

    public long UsedBytes => System.Math.Max(0, TotalBytes - FreeBytes);
    public double UsedPercent => TotalBytes <= 0 ? 0 : UsedBytes * 100.0 / TotalBytes;
    public string Display => $"{Root}  -  {Sizes.Human(FreeBytes)} free of {Sizes.Human(TotalBytes)}";

    public override string ToString() => Display;
}
