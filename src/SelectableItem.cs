using System.ComponentModel;

namespace Syrenex;

/// <summary>
/// A grid row with a tick box and a status text, both raising change notifications so the grid
/// follows them.
/// </summary>
public abstract class SelectableItem : INotifyPropertyChanged
{
    private bool _selected;
    private string _status = "";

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
