namespace Syrenex;

/// <summary>
/// A startup entry with an enable/disable toggle. Changing <see cref="Enabled"/> raises
/// <see cref="ToggleRequested"/> so the owner can apply the change to the entry.
/// </summary>
public sealed class StartupEntry : System.ComponentModel.INotifyPropertyChanged
{
    private bool _enabled;
    private bool _suppress;

    public required string Name { get; init; }
    public required string Command { get; init; }
    public required StartupKind Kind { get; init; }
    /// <summary>
    /// Defaults to empty when the creator does not set it.
    /// </summary>
    internal string Key { get; init; } = "";

    public string Location => Kind switch
    {
        StartupKind.RunHkcu => "Run (current user)",
        StartupKind.RunHklm => "Run (all users)",
        StartupKind.RunHklm32 => "Run (all users, 32-bit)",
        StartupKind.StartupFolderUser => "Startup folder (user)",
        StartupKind.StartupFolderCommon => "Startup folder (all users)",
        StartupKind.ScheduledTask => "Scheduled task (logon)",
        _ => "Unknown",
    };

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value does nothing, so no notification or toggle request repeats.
            if (_enabled == value) return;
            _enabled = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Enabled)));
            // ToggleLabel derives from _enabled, so it is announced together with Enabled.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ToggleLabel)));
            if (!_suppress)
                ToggleRequested?.Invoke(this, value);
        }
    }

    public string ToggleLabel => _enabled ? "Disable" : "Enable";

    /// <summary>Set <see cref="Enabled"/> without echoing the change back out as a toggle request.</summary>
    internal void SetEnabledSilently(bool value)
    {
        // The flag stays set only for this one assignment, so updates made from code raise
        // property notifications but no toggle request.
        _suppress = true;
        Enabled = value;
        _suppress = false;
    }

    public event EventHandler<bool>? ToggleRequested;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
