/*
 * Holds the results of a duplicate-file search. Each DuplicateFileItem is one copy with display
 * text and a Selected flag that notifies bindings. A DuplicateGroup gathers copies under one key
 * with a per-file size and works out what keeping a single copy frees. DuplicateScanResult sums
 * that over all groups.
 */
using System.ComponentModel;
using System.IO;

namespace Syrenex;

/// <summary>
/// One file that is part of a duplicate group.
/// </summary>
public sealed class DuplicateFileItem : INotifyPropertyChanged
{
    public required string Path { get; init; }
    public required long Bytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public string Group { get; set; } = "";

    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string Name => System.IO.Path.GetFileName(Path);
    public string SizeText => Sizes.Human(Bytes);
    /// <summary>
    /// A default timestamp, as from an unreadable last-write time, shows as blank.
    /// </summary>
    public string Modified => ModifiedUtc == default ? "" : ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    private bool _selected;
    public bool Selected
    {
        get => _selected;
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A confirmed duplicate group - the copies and what keeping only one would free.</summary>
public sealed class DuplicateGroup
{
    public required string Key { get; init; }
    public required long Bytes { get; init; }
    public required IReadOnlyList<DuplicateFileItem> Files { get; init; }

    /// <summary>
    /// Every copy but one is waste: 3 copies of 100 MB give 200 MB, and an empty group gives 0
    /// rather than a negative size.
    /// </summary>
    public long WastedBytes => Bytes * Math.Max(0, Files.Count - 1);
    public string SizeText => Sizes.Human(Bytes);
    public string WastedText => Sizes.Human(WastedBytes);
    public string Header => $"{Files.Count} copies x {Sizes.Human(Bytes)}  ->  {Sizes.Human(WastedBytes)} wasted";
}

public sealed class DuplicateScanResult
{
    public required IReadOnlyList<DuplicateGroup> Groups { get; init; }
    public int FilesHashed { get; init; }

    /// <summary>
    /// Recomputed from the groups on every read.
    /// </summary>
    public long TotalWasted => Groups.Sum(g => g.WastedBytes);
    public string Summary => Groups.Count == 0
        ? "No duplicate files found."
        : $"{Groups.Count} groups, {Sizes.Human(TotalWasted)} wasted ({FilesHashed:N0} files hashed).";
}
