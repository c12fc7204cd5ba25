/*
 * Holds one installed program and the update candidate found for it, as a bindable object for a
 * user interface. Init-only properties are fixed after construction and raise no events. Settable
 * properties go through SetField, which raises PropertyChanged only when the value really changes.
 * CandidateUrl also raises a change for HasCandidate, and Status also sets StatusKind.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Syrenex;

public sealed class InstalledApp : INotifyPropertyChanged
{
    private bool _isSelected;
    private string _candidateTitle = "";
    private string _candidateUrl = "";
    private string _candidateVersion = "";
    private string _channel = "";
    private string _packageKind = "";
    private int _confidence;
    /// <summary>
    /// The initializer bypasses the Status setter, so StatusKind keeps its default value until
    /// Status is first changed.
    /// </summary>
    private string _status = "Installed";
    private string _packageId = "";
    private string _updateSource = "";
    private StatusKind _statusKind;
    private string _installedVersion = "";

    public string Name { get; init; } = "";
    public string InstalledVersion { get => _installedVersion; set => SetField(ref _installedVersion, value); }
    public string Publisher { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    public string UninstallString { get; init; } = "";
    public string InstallDate { get; init; } = "";
    public string AppGroup { get; init; } = "User / Programs";
    public int GroupSortOrder { get; init; }
    public string PackageId { get => _packageId; set => SetField(ref _packageId, value); }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
    public string CandidateTitle { get => _candidateTitle; set => SetField(ref _candidateTitle, value); }
    /// <summary>
    /// HasCandidate has no backing field, so it is raised here by name whenever the URL changes.
    /// </summary>
    public string CandidateUrl { get => _candidateUrl; set { if (SetField(ref _candidateUrl, value)) OnPropertyChanged(nameof(HasCandidate)); } }
    public string CandidateVersion { get => _candidateVersion; set => SetField(ref _candidateVersion, value); }
    public string Channel { get => _channel; set => SetField(ref _channel, value); }
    public string PackageKind { get => _packageKind; set => SetField(ref _packageKind, value); }
    public string UpdateSource { get => _updateSource; set => SetField(ref _updateSource, value); }
    public int Confidence { get => _confidence; set => SetField(ref _confidence, value); }
    public string ScanSource { get; init; } = "";
    /// <summary>
    /// StatusKind is set only after a real change to Status, and that assignment raises its own
    /// PropertyChanged event.
    /// </summary>
    public string Status { get => _status; set { if (SetField(ref _status, value)) { StatusKind = StatusKinds.FromText(value); } } }
    public StatusKind StatusKind { get => _statusKind; set => SetField(ref _statusKind, value); }
    public bool HasCandidate => !string.IsNullOrWhiteSpace(CandidateUrl);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Uses the default equality comparer, so assigning an equal string raises no event and returns
    /// false. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
