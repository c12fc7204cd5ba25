/*
 * Runs the privacy page: it builds a fixed set of toggles grouped by category, reads each one's
 * state, and hardens, reverts or runs them on request, refreshing a score. The grid binds to a
 * grouped view of the toggle collection. Row and bulk buttons all go through RunAsync, which
 * handles items in order with a fresh cancellation token and updates the score at the end.
 * Action-type toggles are one-off cleanups and are left out of the hardened counts.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syrenex;

/// <summary>
/// Privacy &amp; Telemetry page - reads each privacy setting's current state, lets the
/// user harden or revert toggles (or run one-off cleanups), and shows a score.
/// </summary>
public partial class PrivacyView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly PrivacyService _svc = new();
    private readonly ObservableCollection<PrivacyToggle> _toggles = new();
    private CancellationTokenSource? _cts;

    public PrivacyView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;

        foreach (var t in _svc.BuildToggles()) _toggles.Add(t);
        // The grid binds to the default view, not the raw collection, so the Category grouping
        // shows up as grouped rows.
        var view = CollectionViewSource.GetDefaultView(_toggles);
        view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        Grid.ItemsSource = view;
    }

    public void OnFirstShown() => Rescan();

    public void Rescan()
    {
        try
        {
            // If the scan throws, the error is logged and the score keeps its old value.
            _svc.Scan(_toggles);
            UpdateScore();
            _shell.SetStatus("Privacy settings scanned");
        }
        catch (Exception ex) { _shell.Log($"Privacy: scan failed - {ex.Message}"); }
    }

    private void UpdateScore()
    {
        var score = _svc.Score(_toggles);
        // Action entries have no lasting state, so they count toward neither the hardened number
        // nor the total.
        var done = _toggles.Count(t => !t.IsAction && t.Hardened);
        var total = _toggles.Count(t => !t.IsAction);
        ScoreText.Text = $"{score}%";
        ScoreDetailText.Text = $"{done} of {total} settings hardened.";
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => Rescan();

    private async void HardenSelected_Click(object sender, RoutedEventArgs e)
        => await RunAsync(_toggles.Where(t => t.Selected && t.CanHarden).ToList(), harden: true);

    /// <summary>
    /// CanRevert limits the bulk revert to rows that can be reverted; other selected rows are
    /// silently dropped.
    /// </summary>
    private async void RevertSelected_Click(object sender, RoutedEventArgs e)
        => await RunAsync(_toggles.Where(t => t.Selected && t.CanRevert).ToList(), harden: false);

    private async void RowHarden_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is PrivacyToggle t)
            await RunAsync(new List<PrivacyToggle> { t }, harden: true);
    }

    private async void RowRevert_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is PrivacyToggle t)
            await RunAsync(new List<PrivacyToggle> { t }, harden: false);
    }

    private async void RowRun_Click(object sender, RoutedEventArgs e)
    {
        // One-off actions have no revert, so running one uses the harden path.
        if (sender is Button b && b.DataContext is PrivacyToggle t)
            await RunAsync(new List<PrivacyToggle> { t }, harden: true);
    }

    private async Task RunAsync(List<PrivacyToggle> items, bool harden)
    {
        if (items.Count == 0) { _shell.Log("Privacy: nothing selected."); return; }
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            foreach (var t in items)
            {
                // The row shows progress before the await, so a slow item is visibly in work.
                t.Status = "Working...";
                try
                {
                    var result = await _svc.ApplyAsync(t, harden, _cts.Token);
                    t.Status = result;
                    _shell.Log($"Privacy: {t.Name} - {result}");
                }
                catch (OperationCanceledException) { t.Status = "Canceled"; throw; }
                catch (Exception ex) { t.Status = "Failed"; _shell.Log($"Privacy: {t.Name} failed - {ex.Message}"); }
            }
            UpdateScore();
            _shell.SetStatus("Privacy changes applied");
        }
        catch (OperationCanceledException) { _shell.SetStatus("Canceled"); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Only the three page buttons are locked; the row buttons are not switched here.
    /// </summary>
    private void SetBusy(bool busy)
    {
        RescanButton.IsEnabled = !busy;
        HardenButton.IsEnabled = !busy;
        RevertButton.IsEnabled = !busy;
        _shell.SetWorkBusy(busy);
    }
}
