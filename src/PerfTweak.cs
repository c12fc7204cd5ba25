/*
 * Holds one bindable performance tweak: its identity, text and registry entries are fixed at
 * creation, while On and Status change later and raise change notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Syrenex;

public sealed class PerfTweak : INotifyPropertyChanged
{
    private bool _on;
    private string _status = "";

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public bool NeedsSignOut { get; init; }

    internal IReadOnlyList<RegEntry> Entries { get; init; } = Array.Empty<RegEntry>();

    /// <summary>
    /// Selected raises no PropertyChanged, unlike On and Status.
    /// </summary>
    public bool Selected { get; set; }
    /// <summary>
    /// Setting On also announces StateText, because StateText is computed from _on and has no
    /// setter to raise its own notification.
    /// </summary>
    public bool On { get => _on; set { _on = value; Raise(); Raise(nameof(StateText)); } }
    public string Status { get => _status; set { _status = value; Raise(); } }
    public string StateText => _on ? "Applied" : "Default";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
