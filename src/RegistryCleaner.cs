using System.ComponentModel;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// One registry cleanup candidate. The cleanup category, the reason it was flagged, and the
/// exact key/value so a deletion can be rolled back from the backup .reg file.
/// </summary>
public sealed class RegistryFinding : INotifyPropertyChanged
{
    /// <summary>
    /// Findings start selected, so a new scan proposes every candidate for deletion.
    /// </summary>
    private bool _selected = true;

    public required string Category { get; init; }
    public required string Detail { get; init; }      // the value / extra info for the row
    public required string Reason { get; init; }      // why it was flagged
    public required string BackupKey { get; init; }   // human-readable, written into the .reg

    internal RegistryHive Hive { get; init; }
    internal RegistryView View { get; init; }
    internal string SubKeyPath { get; init; } = "";   // hive-relative, e.g. SOFTWARE\Classes
    /// <summary>
    /// Together with Hive, View and SubKeyPath this names exactly what is deleted.
    /// </summary>
    internal string? ValueName { get; init; }         // null = delete the whole sub-key

    public bool Selected
    {
        get => _selected;
        // PropertyChanged fires only on a real change.
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Result of deleting a batch of registry findings.</summary>
public sealed record RegistryCleanupResult(int Removed, int Errors, string? BackupFile);
