/*
 * Defines a bindable cleanup category whose selection, size and item count raise PropertyChanged,
 * a record for cleanup totals, and a helper that formats byte counts for display.
 */
namespace Syrenex;

/// <summary>One scannable junk category (files / registry / special).</summary>
public sealed class CleanupCategory : System.ComponentModel.INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Note { get; init; }
    public CleanupGroup Group { get; init; }
    public string GroupName => Group switch
    {
        CleanupGroup.TempCache => "Temp & cache",
        CleanupGroup.System => "System",
        CleanupGroup.Browsers => "Browser caches",
        _ => "Other"
    };

    public bool DefaultOn { get; init; } = true;

    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public string? FilePattern { get; init; }
    public string? Special { get; init; }
    public IReadOnlyList<string> StopServices { get; init; } = Array.Empty<string>();

    private bool _selected;
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; OnChanged(nameof(Selected)); } } }
    /// <summary>
    /// -1 marks a category that has not been measured yet, and SizeText stays empty until Bytes is
    /// set.
    /// </summary>
    private long _bytes = -1;
    /// <summary>
    /// SizeText is computed from _bytes, so its change is raised here too.
    /// </summary>
    public long Bytes { get => _bytes; set { _bytes = value; OnChanged(nameof(Bytes)); OnChanged(nameof(SizeText)); } }
    private int _itemCount;
    public int ItemCount { get => _itemCount; set { _itemCount = value; OnChanged(nameof(ItemCount)); } }
    public string SizeText => _bytes < 0 ? "" : Sizes.Human(_bytes);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public sealed record CleanupResult(long BytesFreed, int FilesDeleted, int Errors);

public static class Sizes
{
    public static string Human(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB: 1536 gives 1.5 KB,
        // 500 stays 500 B, and a negative value skips the loop and prints in bytes.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Invariant culture keeps the decimal separator a dot whatever the system locale.
        return i == 0 ? $"{bytes} B" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} {1}", v, units[i]);
    }
}
