/*
 * Lets the user measure and then remove disk clutter and registry findings. The constructor loads
 * the cleanup categories, preselects each one by its DefaultOn flag and groups them by GroupName
 * for the list. AnalyzeAsync fills in category sizes and replaces the registry findings, and only
 * a successful analysis enables the Clean button. Clean_Click then cleans the selected items and
 * analyzes again. Both operations share _cts, so Cancel stops whichever run started last, and
 * SetBusy wraps each run to lock the view's buttons and mark the shell busy.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syrenex;

public partial class CleanPcView : UserControl
{
    private readonly CleanupService _cleanup = new();
    private readonly RegistryCleanupService _registry = new();
    private readonly RestorePointService _restore = new();
    private readonly MainWindow _shell;
    private readonly ObservableCollection<CleanupCategory> _categories = new();
    private readonly ObservableCollection<RegistryFinding> _findings = new();
    /// <summary>
    /// Replaced by each analyze or clean run, so Cancel_Click only reaches the most recent source.
    /// </summary>
    private CancellationTokenSource? _cts;

    public CleanPcView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;

        foreach (var category in _cleanup.BuildCategories())
        {
            category.Selected = category.DefaultOn;
            _categories.Add(category);
        }

        // The list binds to this grouped default view of _categories, so categories are updated in
        // place rather than by swapping the collection.
        var view = CollectionViewSource.GetDefaultView(_categories);
        view.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        CategoryList.ItemsSource = view;

        RegistryGrid.ItemsSource = _findings;
        // Keeps the empty-state placeholder in step with every add and clear, including the clear
        // at the start of each rescan.
        _findings.CollectionChanged += (_, _) => UpdateRegistryEmpty();
        UpdateRegistryEmpty();
    }

    /// <summary>
    /// Entry point for callers outside the view. The task is discarded because AnalyzeAsync catches
    /// failures inside its try and reports them through the shell log and status.
    /// </summary>
    public void Analyze() => _ = AnalyzeAsync();

    private void Analyze_Click(object sender, RoutedEventArgs e) => _ = AnalyzeAsync();

    private async Task AnalyzeAsync()
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Analyzing disk...");
        _shell.Log("Clean PC: analyzing...");
        try
        {
            await _cleanup.AnalyzeAsync(_categories, _cts.Token);

            _findings.Clear();
            foreach (var finding in await _registry.ScanAsync(_cts.Token))
            {
                _findings.Add(finding);
            }

            // Only selected categories with a positive size count. For example, a selected 300 MB,
            // a selected 0 B and an unselected 1 GB give 300 MB.
            var reclaimable = _categories.Where(c => c.Selected && c.Bytes > 0).Sum(c => c.Bytes);
            SummaryText.Text = $"Reclaimable (selected): {Sizes.Human(reclaimable)}   |   registry items: {_findings.Count}";
            _shell.Log($"Clean PC: {Sizes.Human(reclaimable)} reclaimable across selected categories; {_findings.Count} registry findings.");
            _shell.SetStatus("Analysis complete");
            // Clean is enabled only here, so a canceled or failed analysis leaves it disabled.
            CleanButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Clean PC analyze failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Selections are captured before the confirmation dialog, so the run works on exactly what
        // the user confirmed.
        var files = _categories.Where(c => c.Selected).ToList();
        var regs = _findings.Where(f => f.Selected).ToList();
        if (files.Count == 0 && regs.Count == 0)
        {
            _shell.Log("Clean PC: nothing selected.");
            return;
        }

        var summary = $"Clean {files.Count} categories" + (regs.Count > 0 ? $" and remove {regs.Count} registry items" : "") + "?";
        if (regs.Count > 0)
        {
            // The restore-point wording follows the same checkbox test used later, so the message
            // matches what actually happens.
            summary += "\n\nA .reg backup" + (RestorePointCheckBox.IsChecked == true ? " and a System Restore point" : "") + " are created first.";
        }

        if (MessageBox.Show(_shell, summary, "Clean PC", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        // Created on the UI thread, so Progress<T> posts each log line back through that thread's
        // synchronization context.
        var progress = new Progress<string>(_shell.Log);

        try
        {
            // A restore point is considered only when registry items are selected, and it is made
            // before any file or registry change.
            if (regs.Count > 0)
            {
                if (RestorePointCheckBox.IsChecked == true)
                {
                    _shell.SetStatus("Creating restore point...");
                    var result = await _restore.CreateAsync("Before Syrenex registry cleanup", _cts.Token);
                    _shell.Log("Clean PC: " + result.Message);
                }
            }

            if (files.Count > 0)
            {
                _shell.SetStatus("Cleaning files...");
                await _cleanup.CleanAsync(files, progress, _cts.Token);
            }

            if (regs.Count > 0)
            {
                _shell.SetStatus("Cleaning registry...");
                // Registry backup is mandatory before any registry change.
                Directory.CreateDirectory(SettingsStore.DirectoryPath);
                // Timestamped to the second, so successive runs write separate backup files.
                var backupPath = Path.Combine(SettingsStore.DirectoryPath, $"registry-backup-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
                await _registry.ApplyAsync(regs, backupPath, progress, _cts.Token);
            }

            // Re-analyze in place to update sizes and drop cleaned items.
            await _cleanup.AnalyzeAsync(_categories, CancellationToken.None);
            // Like the category refresh just before it, this rescan ignores Cancel, so the view
            // reflects what remains after cleanup. A cancellation earlier in the run jumps to the
            // catch and skips both refreshes.
            _findings.Clear();
            foreach (var finding in await _registry.ScanAsync(CancellationToken.None))
            {
                _findings.Add(finding);
            }

            SummaryText.Text = $"Reclaimable (selected): {Sizes.Human(_categories.Where(c => c.Selected && c.Bytes > 0).Sum(c => c.Bytes))}   |   registry items: {_findings.Count}";
            _shell.SetStatus("Cleanup complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Clean PC failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Null before the first run, when there is nothing to cancel.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void RegistrySelectAll_Changed(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox counts as unchecked and clears every finding.
        var value = RegistrySelectAll.IsChecked == true;
        foreach (var finding in _findings)
        {
            finding.Selected = value;
        }
    }

    /// <summary>
    /// Disables Analyze and Clean while busy, but on release only Analyze and Cancel change. Clean
    /// waits for the next successful analysis.
    /// </summary>
    private void SetBusy(bool busy)
    {
        AnalyzeButton.IsEnabled = !busy;
        if (busy)
        {
            CleanButton.IsEnabled = false;
        }

        CancelButton.IsEnabled = busy;
        _shell.SetWorkBusy(busy);
    }

    private void UpdateRegistryEmpty()
    {
        RegistryEmpty.Visibility = _findings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
