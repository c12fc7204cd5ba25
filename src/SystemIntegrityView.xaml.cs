/*
 * Runs Windows repair tools (SFC, DISM, a Windows Update reset) with streamed output and
 * cancellation. It also reads status text for pending reboot, Defender and platform security, and
 * fills grids with critical events and unsigned drivers plus a crash dump summary. Repair actions
 * share one _cts that Stop cancels, and SetBusy disables the action buttons while enabling Stop.
 * Progress lines reach RepairOutput through Append. The status and triage refreshes disable only
 * their own buttons, and OnFirstShown and Rescan refresh the status but not the triage.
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
/// Repair page - the place to fix Windows itself:
/// SFC/DISM/Windows Update/Defender and diagnostics (critical events,
/// crash dumps, unsigned drivers).
/// </summary>
public partial class SystemIntegrityView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly SystemIntegrityService _svc = new();
    private readonly ObservableCollection<CriticalEvent> _events = new();
    private readonly ObservableCollection<UnsignedDriver> _unsigned = new();
    private CancellationTokenSource? _cts;

    public SystemIntegrityView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        EventsGrid.ItemsSource = _events;
        UnsignedGrid.ItemsSource = _unsigned;
    }

    public void OnFirstShown()
    {
        // Pending reboot is set at once, before the slower async refresh, which repeats it at the
        // top of StatusOutput.
        PendingRebootText.Text = _svc.GetPendingReboot();
        _ = RefreshStatusAsync();
    }

    public void Rescan()
    {
        PendingRebootText.Text = _svc.GetPendingReboot();
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// The Progress is created on the UI thread, so its callbacks post Append back to that thread.
    /// </summary>
    private async void Sfc_Click(object sender, RoutedEventArgs e)
        => await RepairAsync("SFC", ct => _svc.RunSfcAsync(
            new Progress<string>(Append), ct));

    private async void Dism_Click(object sender, RoutedEventArgs e)
        => await RepairAsync("DISM", ct => _svc.RunDismRestoreHealthAsync(
            new Progress<string>(Append), ct));

    /// <summary>
    /// Nothing runs unless the user answers OK.
    /// </summary>
    private async void WuReset_Click(object sender, RoutedEventArgs e)
    {
        var msg = "Reset the Windows Update components?\n\n" +
                  "SoftwareDistribution and catroot2 are renamed to .bak; the related services are restarted.";
        if (MessageBox.Show(_shell, msg, "Reset Windows Update",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // A fresh token makes Stop cancel this reset. RepairOutput is not cleared here, so the
        // reset's lines follow any earlier output.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            Append(await _svc.ResetWindowsUpdateAsync(
                new Progress<string>(Append), _cts.Token));
            // Re-read afterwards because the reset can change the pending reboot state.
            PendingRebootText.Text = _svc.GetPendingReboot();
        }
        catch (Exception ex) { Append("Failed: " + ex.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The output box is cleared first. The summary and the trimmed raw output are appended after
    /// the run, and the outcome goes to the status bar. Cancellation is reported separately from
    /// other failures.
    /// </summary>
    private async Task RepairAsync(string name,
        Func<CancellationToken, Task<RepairResult>> run)
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        RepairOutput.Clear();
        _shell.SetStatus(name + " running...");
        try
        {
            var result = await run(_cts.Token);
            Append("\n" + result.Summary);
            Append("\n----- raw output -----\n" + Trim(result.Raw));
            _shell.Log("Repair: " + result.Summary);
            _shell.SetStatus($"{name}: {result.Outcome}");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
            Append("\n(canceled)");
        }
        catch (Exception ex)
        {
            Append("\nFailed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        => _ = RefreshStatusAsync();

    /// <summary>
    /// Each section is added as soon as its await finishes. If the Defender read throws, the text
    /// keeps the reboot line plus a failure note, and platform security is skipped.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        // Pending reboot + Defender + platform security, all under one Refresh button.
        RefreshStatusButton.IsEnabled = false;
        try
        {
            StatusOutput.Text = _svc.GetPendingReboot() + "\n\n";
            StatusOutput.Text += "[ Windows Defender ]\n" + await _svc.GetDefenderStatusAsync() + "\n\n";
            StatusOutput.Text += "[ Platform security ]\n" + await _svc.GetSecurityPostureAsync();
        }
        catch (Exception ex) { StatusOutput.Text += "\n(status read failed: " + ex.Message + ")"; }
        finally { RefreshStatusButton.IsEnabled = true; }
    }

    private async void QuickScan_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // The result replaces all status text. On failure, only the exception message is left.
            StatusOutput.Text = await _svc.RunDefenderQuickScanAsync();
        }
        catch (Exception ex) { StatusOutput.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private async void UpdateDefs_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            StatusOutput.Text = await _svc.UpdateDefenderSignaturesAsync();
        }
        catch (Exception ex) { StatusOutput.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private async void RefreshTriage_Click(object sender, RoutedEventArgs e)
    {
        RefreshTriageButton.IsEnabled = false;
        try
        {
            // Cleared before awaiting, so a failed event read leaves the grid empty and skips the
            // dump and driver steps too.
            _events.Clear();
            foreach (var ev in await _svc.GetCriticalEventsAsync())
                _events.Add(ev);

            var dumps = _svc.GetCrashDumps();
            // The count includes every dump, but at most the first six are listed. With nine
            // dumps, the line reads "9 crash dump(s):" followed by six entries.
            CrashDumpsText.Text = dumps.Count == 0
                ? "No kernel crash dumps in C:\\Windows\\Minidump."
                : $"{dumps.Count} crash dump(s):  " +
                  string.Join("   |   ", dumps.Take(6));

            _unsigned.Clear();
            foreach (var d in await _svc.GetUnsignedDriversAsync())
                _unsigned.Add(d);

            _shell.SetStatus($"{_events.Count} critical event(s), {_unsigned.Count} unsigned driver(s)");
        }
        catch (Exception ex) { _shell.Log("Repair: triage failed - " + ex.Message); }
        finally { RefreshTriageButton.IsEnabled = true; }
    }

    /// <summary>
    /// Cancels the most recently created token, which only the repair runs and the Windows Update
    /// reset pass on.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// TrimEnd removes trailing whitespace, including any newline already present, so each call
    /// adds exactly one line break. A leading "\n" from the caller leaves a blank line.
    /// </summary>
    private void Append(string line) => RepairOutput.AppendText(line.TrimEnd() + "\n");

    /// <summary>DISM/SFC logs can be very long; keeps at most the last 40 lines.</summary>
    private static string Trim(string s)
    {
        // The split is on '\n' only, so a trailing newline counts as an empty last element. A
        // 41-element log keeps elements 2 to 41.
        var lines = s.Split('\n');
        return lines.Length > 40 ? string.Join("\n", lines[^40..]) : s;
    }

    /// <summary>
    /// The status and triage refresh buttons are left alone, so they can still run during a repair.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SfcButton.IsEnabled = !busy;
        DismButton.IsEnabled = !busy;
        WuResetButton.IsEnabled = !busy;
        QuickScanButton.IsEnabled = !busy;
        UpdateDefsButton.IsEnabled = !busy;
        StopButton.IsEnabled = busy;
        _shell.SetWorkBusy(busy);
    }
}
