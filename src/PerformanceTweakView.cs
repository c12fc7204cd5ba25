/*
 * Runs the performance tune-up page: it shows power plans and a fixed list of tweaks in two grids,
 * reads their current state, and applies the actions the user asks for. Tweak state is read when
 * the page is rescanned, while the plan list loads in the background. Plan, Ultimate and memory
 * actions go through RunAsync, which gives each run a fresh cancellation token, reports to the
 * shell and can reload the plans. Tweak changes go through ApplyAsync, which applies items one at
 * a time on the thread pool. Both wrap their work in SetBusy so overlapping runs are blocked.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex;

/// <summary>
/// Performance Tune-up page - power plans, tweaks, boot-time check and a quick
/// RAM trim.
/// </summary>
public partial class PerformanceTweakView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly PerformanceTweakService _svc = new();
    private readonly ObservableCollection<PowerPlan> _plans = new();
    private readonly ObservableCollection<PerfTweak> _tweaks = new();
    private CancellationTokenSource? _cts;

    public PerformanceTweakView(MainWindow shell)
    {
        // Named controls exist only after InitializeComponent, so the grid bindings must come
        // after it.
        InitializeComponent();
        _shell = shell;
        PlansGrid.ItemsSource = _plans;
        TweaksGrid.ItemsSource = _tweaks;

        // The tweak rows are built once here; Rescan only refreshes their state and never rebuilds
        // the list.
        foreach (var t in _svc.BuildTweaks()) _tweaks.Add(t);
    }

    public void OnFirstShown() => Rescan();

    public void Rescan()
    {
        _svc.Scan(_tweaks);
        // The task is discarded on purpose: LoadPlansAsync catches and logs its own errors, so the
        // scan returns without waiting for the plan list.
        _ = LoadPlansAsync();
    }

    private async Task LoadPlansAsync()
    {
        try
        {
            var plans = await _svc.GetPowerPlansAsync();
            _plans.Clear();
            foreach (var p in plans) _plans.Add(p);
            // The active plan is preselected; if no plan is marked Active, FirstOrDefault returns
            // null and the selection is cleared.
            PlansGrid.SelectedItem = _plans.FirstOrDefault(p => p.Active);
        }
        catch (Exception ex) { _shell.Log($"Tune-up: power plan list failed - {ex.Message}"); }
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => Rescan();

    private async void ActivatePlan_Click(object sender, RoutedEventArgs e)
    {
        // With no plan selected the click does nothing and logs nothing.
        if (PlansGrid.SelectedItem is not PowerPlan plan) return;
        await RunAsync($"Activate '{plan.Name}'", ct => _svc.SetActivePlanAsync(plan.Guid, ct),
            reloadPlans: true);
    }

    private async void Ultimate_Click(object sender, RoutedEventArgs e)
        => await RunAsync("Add Ultimate Performance plan", _svc.UnlockUltimateAsync, reloadPlans: true);

    private async void TrimMemory_Click(object sender, RoutedEventArgs e)
        => await RunAsync("Trim memory", _svc.TrimMemoryAsync);

    private async void BootTime_Click(object sender, RoutedEventArgs e)
    {
        // BootTimeButton is not covered by SetBusy, so it disables itself here and is re-enabled
        // in the finally block whether or not the read throws.
        BootTimeButton.IsEnabled = false;
        try { BootTimeText.Text = await _svc.GetBootTimeAsync(); }
        finally { BootTimeButton.IsEnabled = true; }
    }

    private async void ApplySelected_Click(object sender, RoutedEventArgs e)
    {
        // Rows already on are skipped, so with three selected rows where one is on, only two are
        // applied.
        var sel = _tweaks.Where(t => t.Selected && !t.On).ToList();
        await ApplyAsync(sel, on: true);
    }

    private async void RevertSelected_Click(object sender, RoutedEventArgs e)
    {
        var sel = _tweaks.Where(t => t.Selected && t.On).ToList();
        await ApplyAsync(sel, on: false);
    }

    private async void RowApply_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is PerfTweak t) await ApplyAsync(new List<PerfTweak> { t }, on: true);
    }

    private async void RowRevert_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is PerfTweak t) await ApplyAsync(new List<PerfTweak> { t }, on: false);
    }

    private async Task ApplyAsync(List<PerfTweak> items, bool on)
    {
        // An empty list returns before SetBusy, so the buttons are never toggled.
        if (items.Count == 0) { _shell.Log("Tune-up: nothing to change."); return; }
        SetBusy(true);
        try
        {
            foreach (var t in items)
            {
                try
                {
                    // Apply is synchronous, so it runs on the thread pool; the await resumes on
                    // the UI thread, where setting Status is allowed.
                    t.Status = await Task.Run(() => _svc.Apply(t, on));
                    _shell.Log($"Tune-up: {t.Name} - {t.Status}");
                }
                catch (Exception ex) { t.Status = "Failed"; _shell.Log($"Tune-up: {t.Name} failed - {ex.Message}"); }
            }
            // This status is set even when some items were marked Failed, because each failure is
            // handled inside the loop.
            _shell.SetStatus("Tweaks updated");
        }
        finally { SetBusy(false); }
    }

    private async Task RunAsync(string label, Func<CancellationToken, Task<string>> action, bool reloadPlans = false)
    {
        // Each run replaces the previous token source.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus($"{label}...");
        try
        {
            var result = await action(_cts.Token);
            _shell.Log($"Tune-up: {label} - {result}");
            _shell.SetStatus($"{label} done");
            // Plans are reloaded only after the action succeeds, so an activation shows its new
            // active plan.
            if (reloadPlans) await LoadPlansAsync();
        }
        catch (OperationCanceledException) { _shell.SetStatus("Canceled"); }
        catch (Exception ex) { _shell.Log($"Tune-up: {label} failed - {ex.Message}"); _shell.SetStatus("Error"); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The page buttons and the shell's busy indicator are switched together.
    /// </summary>
    private void SetBusy(bool busy)
    {
        RescanButton.IsEnabled = !busy;
        ApplyButton.IsEnabled = !busy;
        RevertButton.IsEnabled = !busy;
        ActivatePlanButton.IsEnabled = !busy;
        UltimateButton.IsEnabled = !busy;
        TrimMemoryButton.IsEnabled = !busy;
        _shell.SetWorkBusy(busy);
    }
}
