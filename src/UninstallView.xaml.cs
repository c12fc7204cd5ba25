/*
 * Lists the installed programs found by the scanner in a filterable grid, runs a chosen program's
 * uninstaller, and then offers to remove anything it left behind. The grid binds to the default
 * collection view over a single observable collection. The filter text, the count label and the
 * empty message all read that same view. After each uninstall attempt, Scan runs again to reload
 * the collection and refresh the count.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syrenex;

/// <summary>
/// Installed programs with uninstaller access.
/// </summary>
public partial class UninstallView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly InstalledAppScanner _scanner = new();
    private readonly UninstallService _uninstall = new();
    private readonly ObservableCollection<InstalledApp> _apps = new();
    private readonly ICollectionView _view;
    /// <summary>
    /// Set while an uninstall runs, so further uninstall clicks are ignored until the finally block
    /// clears it.
    /// </summary>
    private bool _busy;

    public UninstallView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        _view = CollectionViewSource.GetDefaultView(_apps);
        // The filter reads the box text each time it is evaluated. An empty or whitespace-only
        // query keeps every row. Otherwise a row stays if its name or publisher contains the
        // query, ignoring case.
        _view.Filter = o =>
        {
            var query = FilterBox.Text.Trim();
            if (query.Length == 0)
            {
                return true;
            }
            return o is InstalledApp app &&
                   (app.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    app.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase));
        };
        Grid.ItemsSource = _view;
        // Keeps the count label current while Scan clears the collection and adds items one by
        // one.
        _apps.CollectionChanged += (_, _) => UpdateCount();
    }

    void IFeaturePage.OnFirstShown() => Scan();

    /// <summary>Rescans the installed programs.</summary>
    public void Rescan() => Scan();

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    private void Scan()
    {
        try
        {
            _apps.Clear();
            foreach (var app in _scanner.Scan(includeSystemComponents: true)
                                        .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                _apps.Add(app);
            }

            _shell.Log($"Uninstall: {_apps.Count} installed programs.");
        }
        catch (Exception ex)
        {
            _shell.Log($"Uninstall scan failed: {ex.Message}");
        }
        finally
        {
            // The empty message text is set in the finally block, so it is in place even when the
            // scan throws.
            Empty.Text = "No programs found.";
            UpdateCount();
        }
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        // The view does not reapply its filter when the box text changes, so Refresh must run
        // before the count is recomputed.
        _view.Refresh();
        UpdateCount();
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is expected to be the row's app; any other sender is
        // ignored.
        if (_busy ||
            (sender as FrameworkElement)?.DataContext is not InstalledApp app)
        {
            return;
        }
        if (MessageBox.Show(_shell, $"Uninstall {app.Name}?", "Uninstall",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        _shell.SetWorkBusy(true);
        _shell.SetStatus($"Uninstalling {app.Name}...");
        var progress = new Progress<string>(_shell.Log);
        try
        {
            var ok = await _uninstall.UninstallAsync(app, progress);
            _shell.Log($"Uninstall: {app.Name} - {(ok ? "done" : "may not have completed")}.");

            var leftovers = _uninstall.FindLeftovers(app);
            // The prompt lists at most 12 leftovers. For example, 15 found shows 12 lines followed
            // by an ellipsis line.
            if (leftovers.Count > 0 &&
                MessageBox.Show(_shell,
                    $"{app.Name} left {leftovers.Count} item(s) behind:\n\n" +
                    string.Join("\n", leftovers.Take(12).Select(l => $" - {l.Kind}: {l.Display}")) +
                    (leftovers.Count > 12 ? "\n ..." : "") +
                    "\n\nRemove them?",
                    "Leftover cleanup",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await _uninstall.RemoveLeftoversAsync(app, leftovers, progress);
            }
            _shell.SetStatus(ok ? "Uninstall complete" : "Uninstall finished with warnings");
        }
        catch (Exception ex)
        {
            _shell.Log("Uninstall failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            _busy = false;
            _shell.SetWorkBusy(false);
            // Rescans whether the uninstall succeeded or threw, so the grid reflects what is still
            // installed.
            Scan();
        }
    }

    private void UpdateCount()
    {
        // Counts the rows that pass the filter by enumerating the view. When that equals the
        // total, only the total is shown; otherwise it shows shown over total, for example "3 /
        // 140".
        var shown = _view.Cast<object>().Count();
        CountText.Text = shown == _apps.Count
            ? $"{_apps.Count} programs"
            : $"{shown} / {_apps.Count}";
        Empty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
