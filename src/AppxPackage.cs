using System.ComponentModel;

namespace Syrenex;

/// <summary>An installed Store (AppX) package, with a remove/keep checkbox and a removal status.</summary>
public sealed class AppxPackage : INotifyPropertyChanged
{
    private bool _selected;
    private string _status = "";

    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string PackageFullName { get; init; } = "";
    /// <summary>The provisioned package name; "" when the package is not provisioned for new users.</summary>
    public string ProvisionedName { get; init; } = "";
    public bool Provisioned { get; init; }
    /// <summary>Never removed and never shown, even with "Show all" ticked.</summary>
    public bool SystemCritical { get; init; }
    public bool BloatCandidate { get; init; }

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
