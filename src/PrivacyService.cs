/*
 * Models privacy settings as bindable toggles and applies them. Registry-backed toggles are read
 * with RegTweaks.IsOn and written with RegTweaks.Apply, while action items run a one-shot cleanup
 * delegate instead. BuildToggles creates the set, Scan fills Hardened from the registry, Score
 * turns the result into a percentage, and ApplyAsync either writes entries or runs the action. The
 * two actions delete files under the Recent folders and pipe a command's output into clip.
 */
using System.IO;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// A toggle is either registry-backed, with Entries and no RunAction, or an action, with IsAction
/// and a RunAction delegate; BuildToggles never mixes the two.
/// </summary>
public sealed class PrivacyToggle : System.ComponentModel.INotifyPropertyChanged
{
    private bool _hardened;
    private string _status = "";

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    public bool IsAction { get; init; }                       // one-shot cleanup with no off state
    internal IReadOnlyList<RegEntry> Entries { get; init; } = Array.Empty<RegEntry>();
    /// <summary>
    /// Set only for actions. ApplyAsync calls it with the caller's token and returns the text it
    /// produces.
    /// </summary>
    internal Func<CancellationToken, Task<string>>? RunAction { get; init; }

    /// <summary>
    /// Selected raises no PropertyChanged, unlike Hardened and Status.
    /// </summary>
    public bool Selected { get; set; }
    /// <summary>
    /// Hardened also announces StateText, CanHarden and CanRevert, because all three are computed
    /// from _hardened and have no setters of their own.
    /// </summary>
    public bool Hardened { get => _hardened; set { _hardened = value; Raise(); Raise(nameof(StateText)); Raise(nameof(CanHarden)); Raise(nameof(CanRevert)); } }
    /// <summary>
    /// Both flags are false for actions, so an action can be neither hardened nor reverted through
    /// them, whatever Hardened holds.
    /// </summary>
    public bool CanHarden => !IsAction && !_hardened;
    public bool CanRevert => !IsAction && _hardened;
    public string Status { get => _status; set { _status = value; Raise(); } }
    public string StateText => IsAction ? "Action" : (_hardened ? "Hardened" : "Default");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Registry-driven privacy hardening plus one-shot cleanup actions.</summary>
public sealed class PrivacyService
{
    /// <summary>
    /// New toggle objects are built on each call, so no state is shared with an earlier list. The
    /// last two items are actions, which Scan and Score skip.
    /// </summary>
    public IReadOnlyList<PrivacyToggle> BuildToggles() => new[]
    {
        Toggle("advertising-id", "Advertising ID", "Personalisation",
            "Stops apps using a per-user advertising ID to profile you.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1, RegistryValueKind.DWord)),

        Toggle("tailored-experiences", "Tailored experiences", "Diagnostics",
            "Stops Windows using diagnostic data to show personalised tips and ads.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1, RegistryValueKind.DWord)),

        Toggle("telemetry", "Diagnostic data level", "Diagnostics",
            "Sets the system telemetry policy to the minimum ('Required' only).",
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1, null, RegistryValueKind.DWord)),

        Toggle("activity-history", "Activity history / Timeline", "Activity",
            "Stops Windows collecting and uploading your activity history.",
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0, null, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0, null, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0, null, RegistryValueKind.DWord)),

        Toggle("clipboard-history", "Clipboard history", "Activity",
            "Disables the Win+V clipboard history buffer.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Clipboard", "EnableClipboardHistory", 0, 1, RegistryValueKind.DWord)),

        Toggle("web-search", "Web results in Start / Search", "Search",
            "Removes Bing web results and Cortana suggestions from the Start menu search.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, 1, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "CortanaConsent", 0, 1, RegistryValueKind.DWord)),

        Toggle("suggested-content", "Suggested content & tips", "Personalisation",
            "Turns off Start-menu suggestions, tips and 'spotlight' promotional content.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", 0, 1, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338393Enabled", 0, 1, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353694Enabled", 0, 1, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353696Enabled", 0, 1, RegistryValueKind.DWord)),

        Toggle("feedback", "Feedback requests", "Diagnostics",
            "Stops Windows asking for feedback.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0, null, RegistryValueKind.DWord)),

        Toggle("location", "Location access (this device)", "Sensors",
            "Denies location access for the device.",
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", "Deny", "Allow", RegistryValueKind.String)),

        Toggle("app-diagnostics", "App access to diagnostics", "Sensors",
            "Denies apps access to diagnostic information about other running apps.",
            new RegEntry(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appDiagnostics", "Value", "Deny", "Allow", RegistryValueKind.String)),

        Toggle("inking-typing", "Inking & typing personalisation", "Personalisation",
            "Stops Windows collecting your typing and handwriting to build a personal dictionary.",
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1, 0, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1, 0, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", 0, 1, RegistryValueKind.DWord),
            new RegEntry(RegistryHive.CurrentUser, @"Software\Microsoft\Personalization\Settings", "AcceptedPrivacyPolicy", 0, 1, RegistryValueKind.DWord)),

        new PrivacyToggle { Id = "clear-recent", Name = "Clear recent files & jump lists", Category = "Cleanup",
            Description = "Empties the Recent Items folder and Explorer / taskbar jump lists.",
            IsAction = true, RunAction = ClearRecentAsync },

        new PrivacyToggle { Id = "clear-clipboard", Name = "Clear clipboard now", Category = "Cleanup",
            Description = "Wipes the current clipboard contents and history.",
            IsAction = true, RunAction = ClearClipboardAsync },
    };

    /// <summary>
    /// The params array becomes Entries directly, and RunAction stays null, so toggles built here
    /// are always registry-backed.
    /// </summary>
    private static PrivacyToggle Toggle(string id, string name, string category, string description, params RegEntry[] entries) =>
        new() { Id = id, Name = name, Category = category, Description = description, Entries = entries };

    public void Scan(IEnumerable<PrivacyToggle> toggles)
    {
        foreach (var t in toggles)
        {
            // Actions have no registry state; they keep Hardened false, and their StateText stays
            // "Action".
            if (t.IsAction) continue;
            // A toggle is hardened only when it has at least one entry and every entry reads as
            // on; one mismatch marks it Default.
            t.Hardened = t.Entries.Count > 0 && t.Entries.All(RegTweaks.IsOn);
        }
    }

    public int Score(IEnumerable<PrivacyToggle> toggles)
    {
        // Actions are left out of both the count and the total. With the 11 registry toggles and 7
        // hardened, 700/11 = 63.6 rounds to 64. An empty list gives 0 instead of dividing by zero,
        // and Math.Round rounds exact halves to even.
        var cfg = toggles.Where(t => !t.IsAction).ToList();
        return cfg.Count == 0 ? 0 : (int)Math.Round(cfg.Count(t => t.Hardened) * 100.0 / cfg.Count);
    }

    public async Task<string> ApplyAsync(PrivacyToggle toggle, bool harden, CancellationToken ct)
    {
        // The action path returns the delegate's text without touching Hardened; a null delegate
        // gives "No action.".
        if (toggle.IsAction)
            return toggle.RunAction is null ? "No action." : await toggle.RunAction(ct);

        // Entries are written in order. If a write throws partway, the earlier entries stay
        // changed and Hardened keeps its old value.
        foreach (var e in toggle.Entries)
            RegTweaks.Apply(e, harden);
        // Hardened is set from the request rather than re-read, so it shows the requested state
        // until the next Scan.
        toggle.Hardened = harden;
        return harden ? "Hardened." : "Reverted.";
    }

    private static Task<string> ClearRecentAsync(CancellationToken ct) => Task.Run(() =>
    {
        // The Recent folder and its two jump-list subfolders are listed separately, because
        // EnumerateFiles without options returns only top-level files.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string[] roots =
        {
            Path.Combine(appData, @"Microsoft\Windows\Recent"),
            Path.Combine(appData, @"Microsoft\Windows\Recent\AutomaticDestinations"),
            Path.Combine(appData, @"Microsoft\Windows\Recent\CustomDestinations"),
        };
        int removed = 0;
        // Folders that do not exist are skipped instead of making EnumerateFiles throw.
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var f in Directory.EnumerateFiles(root))
            {
                // Cancellation is checked before each file, so a cancel faults the task and leaves
                // the remaining files in place.
                ct.ThrowIfCancellationRequested();
                // Locked or access-denied files are skipped and not counted; other exception types
                // propagate and fault the task.
                try { File.Delete(f); removed++; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        // The count is the total across all three folders.
        return $"Removed {removed} recent-item entries.";
    }, ct);

    private static async Task<string> ClearClipboardAsync(CancellationToken ct)
    {
        try
        {
            // echo off prints nothing, so clip receives empty input. The run's exit status is not
            // inspected; only an exception from RunAsync produces the failure text.
            await ProcessRunner.RunAsync("cmd.exe", "/c echo off | clip", ct, TimeSpan.FromSeconds(10));
            return "Clipboard cleared.";
        }
        catch { return "Could not clear the clipboard."; }
    }
}
