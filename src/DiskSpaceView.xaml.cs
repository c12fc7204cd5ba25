/*
 * A WPF page for disk-space work, with three jobs: scanning a drive or folder for its largest
 * folders, files and extensions, finding and applying reclaimable-space actions, and finding
 * duplicate files and sending them to the Recycle Bin. Each job is async and follows the same
 * pattern. It creates a fresh cancellation source in the shared _cts field, calls SetBusy(true),
 * and sends progress text to the shell's status bar. It then fills one of the observable
 * collections bound to the grids, and calls SetBusy(false) in a finally block. The Stop button
 * cancels whichever source was stored last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syrenex;

public partial class DiskSpaceView : UserControl, IFeaturePage
{
    /// <summary>
    /// Host window, used for status text, the log, the busy indicator and as the owner of message
    /// boxes.
    /// </summary>
    private readonly MainWindow _shell;
    private readonly DiskScanner _scanner = new();
    private readonly StorageReclaimService _reclaimSvc = new();
    private readonly DuplicateFinderService _dupSvc = new();

    /// <summary>
    /// The grids are bound directly to these collections, so clearing and refilling them updates
    /// the UI in place.
    /// </summary>
    private readonly ObservableCollection<FolderNode> _folders = new();
    private readonly ObservableCollection<LargeFile> _files = new();
    private readonly ObservableCollection<ExtensionStat> _exts = new();
    private readonly ObservableCollection<ReclaimItem> _reclaim = new();
    private readonly ObservableCollection<DuplicateFileItem> _dupItems = new();
    /// <summary>
    /// Groups from the last duplicate search, kept so a later delete can work on them. It starts
    /// empty, so a delete before any search passes an empty list.
    /// </summary>
    private IReadOnlyList<DuplicateGroup> _dupGroups = System.Array.Empty<DuplicateGroup>();

    /// <summary>
    /// Shared by every operation and replaced each time one starts, so Stop only reaches the most
    /// recent operation.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A folder picked in the dialog, which overrides the selected drive when scanning. It is
    /// cleared whenever the drive selection changes.
    /// </summary>
    private string? _chosenFolder;
    /// <summary>
    /// Set only after a scan succeeds, so Rescan repeats the last target that worked.
    /// </summary>
    private string? _lastScanTarget;

    public DiskSpaceView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;

        FoldersGrid.ItemsSource = _folders;
        FilesGrid.ItemsSource = _files;
        ExtGrid.ItemsSource = _exts;
        ReclaimGrid.ItemsSource = _reclaim;

        // Duplicate results grouped by their group, so the matches
        // each have a clear header above them.
        var view = CollectionViewSource.GetDefaultView(_dupItems);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DuplicateFileItem.Group)));
        DupGrid.ItemsSource = view;

        // Shift values give binary sizes: 1L << 20 is 1,048,576 bytes, 10L << 20 is 10,485,760 and
        // 100L << 20 is 104,857,600.
        MinSizeCombo.ItemsSource = new[]
        {
            new MinSizeOption("1 MB and up", 1L << 20),
            new MinSizeOption("10 MB and up", 10L << 20),
            new MinSizeOption("100 MB and up", 100L << 20),
        };
        MinSizeCombo.DisplayMemberPath = nameof(MinSizeOption.Label);
        MinSizeCombo.SelectedIndex = 0;

        // Treemap navigation rebuilds the breadcrumb bar, and activating a tile narrows the
        // folders panel to that tile's children.
        Treemap.NavigatedChanged += (_, _) => RebuildBreadcrumb();
        Treemap.TileActivated += (_, node) => SyncSidePanels(node);
        // Changing the drive drops any picked folder, so the next scan uses the drive root.
        DriveCombo.SelectionChanged += (_, _) => _chosenFolder = null;
    }

    public void OnFirstShown()
    {
        // The drive list and a reclaim analysis are started when the page is first shown, not in
        // the constructor.
        LoadDrives();
        _ = AnalyzeReclaimAsync();
    }

    public void Rescan()
    {
        // Repeats the last successful scan if there was one; otherwise it refreshes the reclaim
        // analysis.
        if (_lastScanTarget is not null) _ = ScanAsync(_lastScanTarget);
        else _ = AnalyzeReclaimAsync();
    }

    private void LoadDrives()
    {
        var drives = DiskScanner.GetDrives();
        DriveCombo.ItemsSource = drives;
        DriveCombo.DisplayMemberPath = nameof(DriveUsage.Display);
        // Preselects the drive holding the Windows folder, compared case-insensitively, with
        // "C:\\" as the fallback root. If no drive matches it takes the first one, and with no
        // drives the selection stays null.
        var sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
        DriveCombo.SelectedItem = drives.FirstOrDefault(d =>
            string.Equals(d.Root, sys, System.StringComparison.OrdinalIgnoreCase)) ?? drives.FirstOrDefault();
    }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        // A picked folder wins over the drive combo. If neither gives a path, the click only logs
        // a hint.
        var target = _chosenFolder ?? (DriveCombo.SelectedItem as DriveUsage)?.Root;
        if (string.IsNullOrEmpty(target))
        {
            _shell.Log("Disk space: pick a drive or folder first.");
            return;
        }
        _ = ScanAsync(target);
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
            { Description = "Folder to scan", UseDescriptionForTitle = true };
        // A canceled dialog or a blank path leaves the current target unchanged.
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK ||
            string.IsNullOrWhiteSpace(dlg.SelectedPath))
            return;
        _chosenFolder = dlg.SelectedPath;
        SummaryText.Text = "Target: " + _chosenFolder;
    }

    // ---------------------------------------------------------------- scan --

    private async Task ScanAsync(string target)
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Scanning disk...");
        _shell.Log($"Disk space: scanning {target} ...");
        var progress = new Progress<string>(s => _shell.SetStatus(s));
        try
        {
            var result = await _scanner.ScanAsync(target, progress, _cts.Token);
            // The target is recorded before the grids are refilled, and only when the scanner
            // returns without throwing.
            _lastScanTarget = target;
            _folders.Clear();
            // Folder and file lists are capped at 200 rows each, while the extension list is shown
            // in full.
            foreach (var f in result.LargestFolders.Take(200)) _folders.Add(f);
            _files.Clear();
            foreach (var f in result.LargestFiles.Take(200)) _files.Add(f);
            _exts.Clear();
            foreach (var x in result.ByExtension) _exts.Add(x);

            Treemap.SetRoot(result.Root);
            SummaryText.Text = result.Summary;
            _shell.Log("Disk space: " + result.Summary);
            _shell.SetStatus("Scan complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Disk space scan failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Only the most recent cancellation source is reached.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // --------------------------------------------------------------- treemap --

    private void RebuildBreadcrumb()
        => BreadcrumbBar.ItemsSource = Treemap.Breadcrumb();

    private void Up_Click(object sender, RoutedEventArgs e) => Treemap.NavigateUp();

    private void Crumb_Click(object sender, RoutedEventArgs e)
    {
        // Each breadcrumb button carries its FolderNode in Tag, and buttons without one are
        // ignored.
        if (sender is Button { Tag: FolderNode node }) Treemap.NavigateTo(node);
    }

    /// <summary>Activating a treemap tile refreshes the folders panel so it
    /// shows the non-empty subfolders of that tile.</summary>
    private void SyncSidePanels(FolderNode node)
    {
        // A leaf tile has no children to list, so the panel keeps its current contents rather than
        // going blank.
        if (node.Children.Count == 0) return;
        _folders.Clear();
        // Zero-byte subfolders are skipped, and at most 200 rows are shown, the same cap as the
        // scan.
        foreach (var f in node.Children.Where(c => c.TotalBytes > 0).Take(200)) _folders.Add(f);
    }

    private void FolderRow_DoubleClick(object sender, RoutedEventArgs e)
    {
        if (FoldersGrid.SelectedItem is FolderNode node)
        {
            Treemap.NavigateTo(node);
            // Tab index 0 is the tab holding the treemap.
            Tabs.SelectedIndex = 0; // jump back to the map
        }
    }

    private void FileRow_DoubleClick(object sender, RoutedEventArgs e)
    {
        // A file that has gone since the scan is ignored silently. The explorer /select argument
        // quotes the path so spaces survive.
        if (FilesGrid.SelectedItem is LargeFile file && File.Exists(file.Path))
        {
            try { Process.Start("explorer.exe", $"/select,\"{file.Path}\""); }
            catch (Exception ex) { _shell.Log($"Disk space: could not open {file.Path} - {ex.Message}"); }
        }
    }

    // ---------------------------------------------------------------- reclaim --

    private async Task AnalyzeReclaimAsync()
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Analyzing reclaimable space...");
        _shell.Log("Disk space: analyzing reclaimable areas...");
        var progress = new Progress<string>(s => _shell.SetStatus(s));
        try
        {
            var items = await _reclaimSvc.AnalyzeAsync(progress, _cts.Token);
            _reclaim.Clear();
            foreach (var i in items) _reclaim.Add(i);

            // Only positive sizes count toward the logged total. For example, items of 500 MB, 0
            // and -1 give 500 MB.
            var total = items.Where(i => i.Bytes > 0).Sum(i => i.Bytes);
            _shell.Log($"Disk space: {_reclaim.Count} reclaimable areas, about {Sizes.Human(total)} identified.");
            _shell.SetStatus("Reclaim analysis complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Disk space: reclaim analysis failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    private void ReclaimRescan_Click(object sender, RoutedEventArgs e) => _ = AnalyzeReclaimAsync();

    private async void ReclaimApply_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that are both ticked and applicable are acted on.
        var selected = _reclaim.Where(i => i.Selected && i.CanApply).ToList();
        if (selected.Count == 0)
        {
            _shell.Log("Disk space: nothing selected to reclaim.");
            return;
        }
        // Lists the caveat of every selected item that has one, one line each, such as "- Name:
        // warning". Without any caveats the dialog shows just the count question.
        var caveats = string.Join("\n", selected.Where(i => i.Warning.Length > 0).Select(i => "- " + i.Name + ": " + i.Warning));
        var confirm = $"Apply {selected.Count} reclaim action(s)?" +
                      (caveats.Length > 0 ? "\n\n" + caveats : "");
        if (MessageBox.Show(_shell, confirm, "Reclaim space", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        await RunReclaimAsync(selected);
    }

    private async void ReclaimAction_Click(object sender, RoutedEventArgs e)
    {
        // Per-row button whose item arrives through its DataContext. A confirmation is shown only
        // when the item carries a warning.
        if (sender is not Button { DataContext: ReclaimItem item } || !item.CanApply) return;
        if (item.Warning.Length > 0 && MessageBox.Show(
                _shell, $"{item.Name}\n\n{item.Warning}\n\nContinue?", "Reclaim space",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        await RunReclaimAsync(new List<ReclaimItem> { item });
    }

    private void ReclaimOpen_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is opened when the item has no OpenPath.
        if (sender is Button { DataContext: ReclaimItem item } &&
            !string.IsNullOrEmpty(item.OpenPath))
            ShellLauncher.OpenPath(item.OpenPath);
    }

    private async Task RunReclaimAsync(List<ReclaimItem> items)
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        // Unlike the scans, progress here goes to the log as well as the status bar, so each step
        // of an action is recorded.
        var progress = new Progress<string>(s => { _shell.SetStatus(s); _shell.Log(s); });
        try
        {
            // Items run one at a time and in order, each showing "Working..." until its result
            // string replaces it.
            foreach (var item in items)
            {
                item.Status = "Working...";
                try
                {
                    var result = await _reclaimSvc.ApplyAsync(item, progress, _cts.Token);
                    item.Status = result;
                    _shell.Log($"Disk space: {item.Name} - {result}");
                }
                catch (OperationCanceledException) { item.Status = "Canceled"; throw; }
                catch (Exception ex)
                {
                    item.Status = "Failed";
                    _shell.Log($"Disk space: {item.Name} failed - {ex.Message}");
                }
            }
            _shell.SetStatus("Reclaim complete");
            // The refresh makes its own cancellation source and busy cycle, so Stop at this point
            // cancels only the refresh. The outer finally then calls SetBusy(false) a second time.
            await AnalyzeReclaimAsync(); // refresh the numbers
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        finally { SetBusy(false); }
    }

    // ------------------------------------------------------------ duplicates --

    private void DupChoose_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
            { Description = "Folder to search for duplicates", UseDescriptionForTitle = true };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK ||
            string.IsNullOrWhiteSpace(dlg.SelectedPath))
            return;
        DupFolderBox.Text = dlg.SelectedPath;
    }

    private async void DupScan_Click(object sender, RoutedEventArgs e)
    {
        var folder = DupFolderBox.Text.Trim();
        // The path is trimmed first, and a missing folder stops the search before any busy state
        // is set.
        if (!Directory.Exists(folder))
        {
            _shell.Log("Duplicates: choose an existing folder first.");
            return;
        }
        // With no size option selected, 1 MB (1,048,576 bytes) is used.
        var minSize = (MinSizeCombo.SelectedItem as MinSizeOption)?.Bytes ?? (1L << 20);

        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Searching for duplicates...");
        _shell.Log($"Duplicates: scanning {folder} (>= {Sizes.Human(minSize)}) ...");
        var progress = new Progress<string>(s => _shell.SetStatus(s));
        try
        {
            var result = await _dupSvc.ScanAsync(folder, minSize, progress, _cts.Token);
            // The group list is kept for DupDelete_Click, while the grid gets the flattened files,
            // which the grouped view re-splits under headers.
            _dupGroups = result.Groups;
            _dupItems.Clear();
            foreach (var item in result.Groups.SelectMany(g => g.Files)) _dupItems.Add(item);
            // The delete button is enabled only when the search found at least one file.
            DupDeleteButton.IsEnabled = _dupItems.Count > 0;
            SummaryText.Text = result.Summary;
            _shell.Log("Duplicates: " + result.Summary);
            _shell.SetStatus("Duplicate search complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Duplicates: scan failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    private async void DupDelete_Click(object sender, RoutedEventArgs e)
    {
        // The count shown in the prompt is taken from the rows' Selected flags.
        var selectedCount = _dupItems.Count(i => i.Selected);
        if (selectedCount == 0)
        {
            _shell.Log("Duplicates: nothing selected.");
            return;
        }
        if (MessageBox.Show(_shell,
                $"Send {selectedCount} file(s) to the Recycle Bin?\n\nAt least one copy of every group is always kept.",
                "Recycle duplicates", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
            return;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<string>(s => _shell.SetStatus(s));
        try
        {
            // The whole stored group list is passed, not a filtered selection, and the service
            // returns the count and byte total it reports.
            var (deleted, bytes) = await _dupSvc.DeleteAsync(_dupGroups, progress, _cts.Token);
            _shell.Log($"Duplicates: recycled {deleted} file(s), {Sizes.Human(bytes)} freed.");
            _shell.SetStatus($"Recycled {deleted} file(s)");
            // Drop the now-missing rows from the display.
            foreach (var item in _dupItems.Where(i => i.Selected && !File.Exists(i.Path)).ToList())
                _dupItems.Remove(item);
            // The button stays enabled only if some remaining rows are still ticked.
            DupDeleteButton.IsEnabled = _dupItems.Count(i => i.Selected) > 0;
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            // Unlike the other handlers, a failed delete logs the error but leaves the status bar
            // text unchanged.
            _shell.Log("Duplicates: delete failed - " + ex.Message);
        }
        finally { SetBusy(false); }
    }

    // ---------------------------------------------------------------- busy --

    private void SetBusy(bool busy)
    {
        // While busy, every start control is disabled and only Stop is enabled, which keeps the
        // shared _cts from being replaced by a second launch from these buttons.
        ScanButton.IsEnabled = !busy;
        ChooseFolderButton.IsEnabled = !busy;
        DriveCombo.IsEnabled = !busy;
        MinSizeCombo.IsEnabled = !busy;
        ReclaimRescanButton.IsEnabled = !busy;
        DupChooseButton.IsEnabled = !busy;
        DupScanButton.IsEnabled = !busy;
        StopButton.IsEnabled = busy;
        // Apply is re-enabled only when at least one reclaim item can be applied, and Delete only
        // when duplicate rows exist.
        ReclaimApplyButton.IsEnabled = !busy && _reclaim.Any(i => i.CanApply);
        DupDeleteButton.IsEnabled = !busy && _dupItems.Count > 0;
        _shell.SetWorkBusy(busy);
    }

    /// <summary>
    /// Combo entry pairing the label shown through DisplayMemberPath with its byte threshold.
    /// </summary>
    private sealed record MinSizeOption(string Label, long Bytes);
}
