using System.ComponentModel;

namespace Syrenex;

/// <summary>A winget package in the Software Center grids.</summary>
public sealed class CatalogPackage : INotifyPropertyChanged
{
    private bool _selected;
    private string _status = "";

    public required string Id { get; init; }

    public bool Selected
    {
        get => _selected;
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    }

    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
