using System.Collections.Generic;

namespace Syrenex;

/// <summary>One folder in the scanned tree.</summary>
public sealed class FolderNode
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public FolderNode? Parent { get; set; }

    /// <summary>Bytes of files directly in this folder (not descendants).</summary>
    public long OwnBytes;

    /// <summary>Bytes of this folder and everything under it.</summary>
    public long TotalBytes;

    public int OwnFileCount;
    /// <summary>
    /// This counts files in the whole subtree, as opposed to OwnFileCount.
    /// </summary>
    public int FileCount;
    /// <summary>
    /// Set when the folder could not be listed; its sizes then cover only what was readable.
    /// </summary>
    public bool Denied;

    /// <summary>Share of the root's total, 0..1.</summary>
    public double Fraction;

    public readonly List<FolderNode> Children = [];

    public string SizeText => Sizes.Human(TotalBytes);
}

/// <summary>A line in the "largest files" list.</summary>
public sealed record LargeFile(string Path, string Name, long Bytes, System.DateTime ModifiedUtc, string Extension)
{
    public string SizeText => Sizes.Human(Bytes);
    /// <summary>
    /// DateTime.MinValue marks an unknown modification time and shows as blank.
    /// </summary>
    public string Modified => ModifiedUtc == System.DateTime.MinValue
        ? ""
        : ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd");
}

/// <summary>One row of the "by extension" breakdown.</summary>
public sealed record ExtensionStat(string Extension, long Bytes, int Count)
{
    public string SizeText => Sizes.Human(Bytes);
}

public sealed class DiskScanResult
{
    public required FolderNode Root { get; init; }
    public required IReadOnlyList<LargeFile> LargestFiles { get; init; }
    public required IReadOnlyList<FolderNode> LargestFolders { get; init; }
    public required IReadOnlyList<ExtensionStat> ByExtension { get; init; }
    public int TotalFiles { get; init; }
    public int TotalFolders { get; init; }
    public int DeniedFolders { get; init; }
    public System.TimeSpan Elapsed { get; init; }

    public string Summary =>
        $"{Sizes.Human(Root.TotalBytes)} in {TotalFiles:N0} files, {TotalFolders:N0} folders"
        + (DeniedFolders > 0 ? $"  -  {DeniedFolders:N0} folders skipped (no access)" : "")
        + $"  -  {Elapsed.TotalSeconds:0.0}s";
}
