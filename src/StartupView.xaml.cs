/*
 * Shows the startup items found by a scanner in a grid and keeps an item and enabled count beside
 * it. Each scan cancels the one before it, unhooks the old entries' ToggleRequested handlers,
 * clears the list and refills it with newly hooked entries. The first showing, Rescan and the scan
 * button all start that same scan without awaiting it. OnToggle handles an entry's ToggleRequested
 * event: it applies the change through the scanner and, if that throws, puts the entry's flag
 * back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex;

/// <summary>
/// Scans the startup items and lets each one be switched on or off.
/// </summary>
public partial class StartupView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly StartupScanner _scanner = new();
    private readonly ObservableCollection<StartupEntry> _entries = new();
    private CancellationTokenSource? _cts;

    public StartupView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        Grid.ItemsSource = _entries;
        // The count is rebuilt only when items are added, removed or cleared. Flipping Enabled on
        // an existing entry leaves the collection unchanged, so OnToggle rewrites CountText
        // itself.
        _entries.CollectionChanged += (_, _) =>
        {
            Empty.Visibility = _entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = $"{_entries.Count} items  -  {_entries.Count(e => e.Enabled)} enabled";
        };
    }

    void IFeaturePage.OnFirstShown() => _ = ScanAsync();

    /// <summary>Scans the list again.</summary>
    public void Rescan() => _ = ScanAsync();

    private void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StartupEntry entry })
        {
            entry.Enabled = !entry.Enabled;
        }
    }

    private async Task ScanAsync()
    {
        // A new scan cancels the one still running, so only the latest scan fills the list.
        _cts?.Cancel();
        // A local copy keeps this scan's own token after a later scan replaces _cts. If scan A is
        // still awaiting when scan B starts, B cancels A's token, and A then stops at the
        // cancellation check instead of adding its results.
        var cts = _cts = new CancellationTokenSource();
        ScanButton.IsEnabled = false;
        _shell.SetWorkBusy(true);
        _shell.SetStatus("Reading startup items...");
        try
        {
            // Handlers are removed before the clear so dropped entries can no longer reach
            // OnToggle.
            foreach (var old in _entries)
                old.ToggleRequested -= OnToggle;
            _entries.Clear();
            var list = await _scanner.ScanAsync(cts.Token);
            // The scanner may return normally even after cancellation. This check keeps a
            // superseded scan from adding its entries to the list that the newer scan owns.
            cts.Token.ThrowIfCancellationRequested();
            foreach (var entry in list)
            {
                entry.ToggleRequested += OnToggle;
                _entries.Add(entry);
            }
            _shell.Log($"Startup: {_entries.Count} items ({_entries.Count(e => e.Enabled)} enabled).");
            _shell.SetStatus("Startup list ready");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Startup scan failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            // This runs after every scan, whether it succeeded, failed or was canceled.
            Empty.Text = "No startup items found.";
            ScanButton.IsEnabled = true;
            _shell.SetWorkBusy(false);
        }
    }

    /// <summary>
    /// An async void event handler, so every failure has to be caught here rather than by a caller.
    /// </summary>
    private async void OnToggle(object? sender, bool enabled)
    {
        // sender is the entry whose state just changed; the real switch happens here.
        if (sender is not StartupEntry entry) return;
        try
        {
            await _scanner.ApplyAsync(entry, enabled);
            _shell.Log($"Startup: {(enabled ? "enabled" : "disabled")} '{entry.Name}' ({entry.Location}).");
            CountText.Text = $"{_entries.Count} items  -  {_entries.Count(e => e.Enabled)} enabled";
        }
        catch (Exception ex)
        {
            _shell.Log($"Startup: could not change '{entry.Name}' - {ex.Message}");
            // Restores the state from before the toggle so the grid matches the item that was left
            // unchanged.
            entry.SetEnabledSilently(!enabled);
        }
    }
}
