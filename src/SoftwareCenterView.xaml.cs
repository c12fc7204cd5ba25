/*
 * Drives the software workspace by turning button clicks into calls on a winget catalog service
 * and showing the results in bound grids. Search results, updates and pins each fill their own
 * observable collection, which the constructor binds once and later code clears and refills.
 * Profiles are loaded from an AppProfileStore and saved back after every edit, and a field mirrors
 * the profile picked in the list. Most long operations share one pattern: make a fresh
 * cancellation source, call SetBusy(true), report through the shell's status bar and log, then
 * call SetBusy(false) in finally. Stop cancels whichever source was made last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Syrenex;

/// <summary>
/// Software Center workspace: winget search and install, updates, pins and install profiles.
/// </summary>
public partial class SoftwareCenterView : UserControl, IFeaturePage
{
    /// <summary>
    /// Host window that receives status text, log lines and the shell-wide busy flag.
    /// </summary>
    private readonly MainWindow _shell;
    private readonly WingetCatalogService _svc = new WingetCatalogService();
    /// <summary>
    /// Persists the whole profile list; every profile edit below calls Save with the full
    /// collection.
    /// </summary>
    private readonly AppProfileStore _store = new AppProfileStore(null);
    private readonly ObservableCollection<CatalogPackage> _search = new ObservableCollection<CatalogPackage>();
    private readonly ObservableCollection<CatalogPackage> _updates = new ObservableCollection<CatalogPackage>();
    private readonly ObservableCollection<string> _pins = new ObservableCollection<string>();
    private readonly ObservableCollection<AppProfile> _profiles = new ObservableCollection<AppProfile>();
    /// <summary>
    /// Holds a copy of the selected profile's package ids. PackageIds is a List (RemoveAll is used
    /// on it), so the grid is bound to this copy instead.
    /// </summary>
    private readonly ObservableCollection<string> _profilePackages = new ObservableCollection<string>();
    /// <summary>
    /// Mirrors ProfileList's selection. It is null when nothing is selected, and every profile
    /// action checks for that first.
    /// </summary>
    private AppProfile? _selectedProfile;
    /// <summary>
    /// Replaced by each operation that supports cancelling. Stop only ever reaches the newest one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public SoftwareCenterView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        // Binding happens once here. Later code changes the collections' contents and never
        // reassigns ItemsSource.
        SearchGrid.ItemsSource = _search;
        UpdatesGrid.ItemsSource = _updates;
        PinsGrid.ItemsSource = _pins;
        ProfileList.ItemsSource = _profiles;
        ProfilePackagesGrid.ItemsSource = _profilePackages;
    }

    public void OnFirstShown()
    {
        // Profiles load synchronously. The update check is started without awaiting, and its
        // exceptions are caught inside it, so the discarded task can't fault.
        LoadProfiles();
        _ = RefreshUpdatesAsync();
    }

    public void Rescan()
    {
        _ = RefreshUpdatesAsync();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter does nothing while another operation has the Search button disabled.
        if (e.Key == Key.Enter && SearchButton.IsEnabled)
        {
            // Enter reuses the Search button handler, so the same length check applies.
            Search_Click(sender, e);
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // Trimming comes before the length check. "a" is ignored silently, while "  vs " becomes
        // "vs" and runs.
        string query = SearchBox.Text.Trim();
        if (query.Length < 2)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Searching winget for \"" + query + "\"...");
        try
        {
            IReadOnlyList<CatalogPackage> found = await _svc.SearchAsync(query, _cts.Token);
            // The old results are cleared only after the search returns. On cancel or error the
            // previous list stays on screen.
            _search.Clear();
            foreach (CatalogPackage package in found)
            {
                _search.Add(package);
            }

            _shell.SetStatus($"{_search.Count} package(s) found");
            _shell.Log($"Software: search \"{query}\" -> {_search.Count} results.");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: search failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The button sits in a SearchGrid row, so its DataContext is the row's package. Any other
        // sender is ignored.
        if (sender is not Button { DataContext: CatalogPackage pkg })
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        pkg.Status = "Installing...";
        // A Progress<string> created on the UI thread posts each callback back to that thread, so
        // _shell.Log is not called from a worker thread.
        var progress = new Progress<string>(_shell.Log);
        try
        {
            bool ok = await _svc.InstallAsync(pkg.Id, progress, _cts.Token);
            // Status is set on the package object itself. Its row keeps showing Installing,
            // Installed, Failed or Canceled until the search list is refilled.
            pkg.Status = ok ? "Installed" : "Failed";
            _shell.SetStatus(ok ? "Installed " + pkg.Id : "Install failed: " + pkg.Id);
        }
        catch (OperationCanceledException)
        {
            pkg.Status = "Canceled";
        }
        catch (Exception ex)
        {
            pkg.Status = "Failed";
            _shell.Log("Software: install " + pkg.Id + " - " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void AddToProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: CatalogPackage pkg })
        {
            return;
        }

        if (_selectedProfile is null)
        {
            _shell.Log("Software: select a profile on the Profiles tab first.");
            return;
        }

        // The duplicate check ignores case, so "Git.Git" and "git.git" count as the same id. A
        // duplicate is skipped without saving or logging.
        if (!_selectedProfile.PackageIds.Contains(pkg.Id, StringComparer.OrdinalIgnoreCase))
        {
            _selectedProfile.PackageIds.Add(pkg.Id);
            _store.Save(_profiles);
            RefreshProfilePackages();
            _shell.Log($"Software: added {pkg.Id} to profile \"{_selectedProfile.Name}\".");
        }
    }

    private void RefreshUpdates_Click(object sender, RoutedEventArgs e)
    {
        _ = RefreshUpdatesAsync();
    }

    /// <summary>
    /// Returns a Task so the upgrade paths can await a fresh list. The click, first-show and Rescan
    /// paths discard it.
    /// </summary>
    private async Task RefreshUpdatesAsync()
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Checking for package updates...");
        try
        {
            IReadOnlyList<CatalogPackage> upgradable = await _svc.ListUpgradableAsync(_cts.Token);
            _updates.Clear();
            foreach (CatalogPackage package in upgradable)
            {
                _updates.Add(package);
            }

            // Enables the update buttons only when there is something to update. SetBusy(false) in
            // finally applies the same count rule again.
            UpdateAllButton.IsEnabled = _updates.Count > 0;
            UpdateSelectedButton.IsEnabled = _updates.Count > 0;
            _shell.SetStatus($"{_updates.Count} update(s) available");
            _shell.Log($"Software: {_updates.Count} winget update(s) available.");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: update check failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void UpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose Selected flag is set are upgraded. They keep their order in the updates
        // list.
        List<CatalogPackage> selected = _updates.Where(p => p.Selected).ToList();
        if (selected.Count == 0)
        {
            _shell.Log("Software: nothing selected.");
            return;
        }

        await RunUpgradesAsync(selected);
    }

    private async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        // The count in the prompt comes from the last refresh, not from a fresh query.
        if (MessageBox.Show(_shell, $"Update all {_updates.Count} package(s) via winget?", "Update all",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<string>(_shell.Log);
        try
        {
            bool ok = await _svc.UpgradeAllAsync(progress, _cts.Token);
            _shell.SetStatus(ok ? "Update all complete" : "Update all finished with issues");
            // Refilling the list replaces the package rows, so it shows what winget still reports
            // as upgradable.
            await RefreshUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: update all failed - " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Upgrades run one package at a time, in order. A false result marks that row Failed and moves
    /// on. A cancel or exception skips the rest, and the current row stays at "Updating...".
    /// </summary>
    private async Task RunUpgradesAsync(List<CatalogPackage> packages)
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<string>(_shell.Log);
        try
        {
            foreach (CatalogPackage package in packages)
            {
                package.Status = "Updating...";
                bool ok = await _svc.UpgradeAsync(package.Id, progress, _cts.Token);
                package.Status = ok ? "Updated" : "Failed";
            }

            _shell.SetStatus("Updates complete");
            // Clears _updates and refills it, so the Updated and Failed statuses set above
            // disappear once the refresh finishes.
            await RefreshUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: update failed - " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void RefreshPins_Click(object sender, RoutedEventArgs e)
    {
        _ = RefreshPinsAsync();
    }

    /// <summary>
    /// Callers that hold their own SetBusy(true) lose the busy state when this method's finally
    /// runs. They then clear it again themselves.
    /// </summary>
    private async Task RefreshPinsAsync()
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            IReadOnlyList<string> pins = await _svc.ListPinsAsync(_cts.Token);
            _pins.Clear();
            foreach (string pin in pins)
            {
                _pins.Add(pin);
            }

            _shell.SetStatus($"{_pins.Count} pinned package(s)");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: pin list failed - " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void AddPin_Click(object sender, RoutedEventArgs e)
    {
        string id = PinIdBox.Text.Trim();
        // Ids shorter than two characters after trimming are ignored without a message.
        if (id.Length < 2)
        {
            return;
        }

        // Adding a pin creates no cancellation source and passes CancellationToken.None, so Stop
        // cannot interrupt it.
        SetBusy(true);
        try
        {
            // The inner catch only logs a failed pin, so the pin list is still reloaded to show
            // winget's actual state.
            try
            {
                bool ok = await _svc.AddPinAsync(id, new Progress<string>(_shell.Log), CancellationToken.None);
                _shell.Log(ok ? "Software: pinned " + id + "." : "Software: could not pin " + id + ".");
            }
            catch (Exception ex)
            {
                _shell.Log("Software: could not pin " + id + " - " + ex.Message);
            }
            await RefreshPinsAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Unpin_Click(object sender, RoutedEventArgs e)
    {
        // The button belongs to a PinsGrid row, whose DataContext is the pin string itself.
        if (sender is not Button { DataContext: string id })
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The result of the removal is not checked. The pin list reload that follows shows
            // whether it took effect.
            try { await _svc.RemovePinAsync(id, new Progress<string>(_shell.Log), CancellationToken.None); }
            catch (Exception ex) { _shell.Log("Software: could not unpin " + id + " - " + ex.Message); }
            await RefreshPinsAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void LoadProfiles()
    {
        _profiles.Clear();
        // Replaces the whole list with what the store returns.
        foreach (AppProfile profile in _store.Load())
        {
            _profiles.Add(profile);
        }

        if (_profiles.Count > 0)
        {
            // Setting SelectedIndex raises SelectionChanged, which fills _selectedProfile, the
            // name box and the package grid.
            ProfileList.SelectedIndex = 0;
        }
    }

    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any non-profile selection, including none, gives null. That empties the name box and the
        // package grid.
        _selectedProfile = ProfileList.SelectedItem as AppProfile;
        ProfileNameBox.Text = _selectedProfile?.Name ?? "";
        RefreshProfilePackages();
    }

    private void RefreshProfilePackages()
    {
        _profilePackages.Clear();
        // A null profile becomes an empty list, so the grid is simply cleared.
        foreach (string id in _selectedProfile?.PackageIds ?? new List<string>())
        {
            _profilePackages.Add(id);
        }
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        // The name is built from the current count, with no uniqueness check. After "Profile 1" to
        // "Profile 3" and one deletion, the next new profile is again "Profile 3".
        var profile = new AppProfile { Name = $"Profile {_profiles.Count + 1}" };
        _profiles.Add(profile);
        _store.Save(_profiles);
        // Selecting the new profile runs SelectionChanged, which sets the name box and the empty
        // package grid.
        ProfileList.SelectedItem = profile;
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            return;
        }

        _profiles.Remove(_selectedProfile);
        _store.Save(_profiles);
        // Clearing the field makes later profile actions no-ops until another profile is picked.
        _selectedProfile = null;
        RefreshProfilePackages();
    }

    private void ProfileName_LostFocus(object sender, RoutedEventArgs e)
    {
        // A blank name is never saved. The box keeps the blank text, but the profile keeps its old
        // name.
        if (_selectedProfile is null || string.IsNullOrWhiteSpace(ProfileNameBox.Text))
        {
            return;
        }

        _selectedProfile.Name = ProfileNameBox.Text.Trim();
        _store.Save(_profiles);
        // Makes the list re-read its items so the new name is displayed.
        ProfileList.Items.Refresh();
    }

    private void RemoveFromProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: string id } && _selectedProfile is not null)
        {
            // Removes every entry matching the id in any letter case, not only the first one.
            _selectedProfile.PackageIds.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            _store.Save(_profiles);
            RefreshProfilePackages();
        }
    }

    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            return;
        }

        // The suggested file name is the profile name plus the ".syrenex-profile.json" suffix.
        var dialog = new SaveFileDialog
        {
            FileName = _selectedProfile.Name + ".syrenex-profile.json",
            Filter = "Syrenex profile (*.json)|*.json"
        };
        // ShowDialog returns a nullable bool. GetValueOrDefault treats null the same as Cancel.
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            AppProfileStore.Export(_selectedProfile, dialog.FileName);
            _shell.Log("Software: exported profile to " + dialog.FileName + ".");
        }
    }

    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Syrenex profile (*.json)|*.json|All files (*.*)|*.*"
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        try
        {
            AppProfile profile = AppProfileStore.Import(dialog.FileName);
            // The imported profile is added as a new entry even if one with the same name already
            // exists.
            _profiles.Add(profile);
            _store.Save(_profiles);
            ProfileList.SelectedItem = profile;
            _shell.Log($"Software: imported profile \"{profile.Name}\" ({profile.PackageIds.Count} packages).");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: import failed - " + ex.Message);
        }
    }

    private async void InstallProfile_Click(object sender, RoutedEventArgs e)
    {
        // A missing selection and an empty profile both log the same message.
        if (_selectedProfile is null || _selectedProfile.PackageIds.Count == 0)
        {
            _shell.Log("Software: profile has no packages.");
            return;
        }

        if (MessageBox.Show(_shell,
                $"Install {_selectedProfile.PackageIds.Count} package(s) from \"{_selectedProfile.Name}\"?\n\n"
                + "Packages already installed are skipped by winget.",
                "Install profile", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<string>(_shell.Log);
        int done = 0;
        // Held here, so deleting or switching the selected profile mid-install can't end the run.
        var profile = _selectedProfile;
        try
        {
            // The loop walks a copy, so adding or removing ids during the run doesn't break
            // enumeration. The count shown after the slash is read live from the profile.
            foreach (string id in profile.PackageIds.ToList())
            {
                // Pre-increment makes the counter 1-based. With three ids the status reads 1/3,
                // 2/3, then 3/3.
                _shell.SetStatus($"Installing {id} ({++done}/{profile.PackageIds.Count})...");
                // The result is not checked. A failed install moves on to the next id, and only a
                // cancel or exception ends the run early.
                await _svc.InstallAsync(id, progress, _cts.Token);
            }

            _shell.SetStatus("Profile install complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Software: profile install failed - " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Cancels only the newest source. Pin add and remove pass CancellationToken.None, so they
        // can't be stopped this way.
        _cts?.Cancel();
    }

    /// <summary>
    /// Update buttons need both idle and a non-empty update list. Stop is enabled only while busy.
    /// The install, add-to-profile, unpin and profile edit buttons are not disabled here.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SearchButton.IsEnabled = !busy;
        RefreshUpdatesButton.IsEnabled = !busy;
        UpdateSelectedButton.IsEnabled = !busy && _updates.Count > 0;
        UpdateAllButton.IsEnabled = !busy && _updates.Count > 0;
        AddPinButton.IsEnabled = !busy;
        RefreshPinsButton.IsEnabled = !busy;
        InstallProfileButton.IsEnabled = !busy;
        StopButton.IsEnabled = busy;
        _shell.SetWorkBusy(busy);
    }
}
