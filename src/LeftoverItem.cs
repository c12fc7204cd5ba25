using System.ComponentModel;

namespace Syrenex;

/// <summary>A leftover the sweep found, with a remove/keep checkbox.</summary>
public sealed class LeftoverItem : INotifyPropertyChanged
{
    /// <summary>
    /// New items start selected, so everything the sweep found is marked for removal unless the
    /// user unticks it.
    /// </summary>
    private bool _selected = true;

    /// <summary>What is shown on screen - a friendly path or a registry key name.</summary>
    public required string Display { get; init; }
    /// <summary>
    /// The actual filesystem path or registry key acted on; Display is only what is shown.
    /// </summary>
    public required string Path { get; init; }
    public bool IsRegistryKey { get; init; }

    public string Kind => IsRegistryKey ? "Registry key" : "Folder";

    public bool Selected
    {
        get => _selected;
        set
        {
            // Skipping unchanged values avoids raising change events when the binding writes back
            // the same value.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
