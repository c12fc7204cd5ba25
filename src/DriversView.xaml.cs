/*
 * Scans and lists the device inventory and Windows Update driver updates, then installs the
 * updates the user selects. A scan first reloads the inventory and then asks the scanner for
 * updates. If the update check fails for any reason other than cancellation, the failure is only
 * logged and the inventory stays on screen. Install confirms with the user, passes the selected
 * titles to the scanner and labels each row with the outcome. Both operations share one
 * cancellation source, which Cancel signals, and SetBusy switches the buttons and the shell's busy
 * state around each run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex;

/// <summary>Drivers view: scan hardware against Windows Update driver metadata, install driver updates,
/// and show the device inventory.</summary>
public partial class DriversView : UserControl
{
    private readonly MainWindow _shell;
    private readonly DriverScanner _scanner = new();
    /// <summary>
    /// Replaced at the start of every scan or install, so Cancel signals only the most recently
    /// started operation.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly ObservableCollection<DriverUpdate> _updates = new();
    private readonly ObservableCollection<DeviceDriver> _devices = new();

    public DriversView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        UpdatesGrid.ItemsSource = _updates;
        InventoryGrid.ItemsSource = _devices;
        // These handlers run on every add and every clear, so the empty placeholders and the count
        // text follow the collections without explicit refresh calls.
        _updates.CollectionChanged += (_, _) =>
            UpdatesEmpty.Visibility = _updates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _devices.CollectionChanged += (_, _) =>
        {
            InventoryEmpty.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, 40 devices with 2 problems reads "40 devices  -  2 with a problem", and
            // with no problems it reads just "40 devices".
            int problems = _devices.Count(d => d.IsProblem);
            DeviceCountText.Text = $"{_devices.Count} devices" + (problems > 0 ? $"  -  {problems} with a problem" : "");
        };
    }

    /// <summary>
    /// The task is discarded, so ScanAsync has to catch its own exceptions, which its catch blocks
    /// do.
    /// </summary>
    public void Scan() => _ = ScanAsync();

    private void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private async Task ScanAsync()
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _shell.SetStatus("Scanning drivers...");
        _shell.Log("Drivers: reading device inventory...");
        try
        {
            _devices.Clear();
            foreach (var d in await _scanner.InventoryAsync(_cts.Token))
                _devices.Add(d);
            _shell.Log($"Drivers: {_devices.Count} devices, {_devices.Count(d => d.IsProblem)} with a problem.");

            _shell.SetStatus("Checking Windows Update for drivers...");
            _updates.Clear();
            // Only this step is guarded: a failed Windows Update check is logged and the scan
            // still reports complete, while cancellation passes to the outer handler.
            try
            {
                foreach (var u in await _scanner.ScanWindowsUpdateAsync(_cts.Token))
                    _updates.Add(u);
                _shell.Log($"Drivers: {_updates.Count} driver update(s) from Windows Update.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _shell.Log("Drivers: Windows Update driver check failed - " + ex.Message);
            }
            InstallButton.IsEnabled = _updates.Count > 0;
            _shell.SetStatus("Driver scan complete");
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            _shell.Log("Driver scan failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The selection is snapshotted before the dialog, so checkbox changes made later do not
        // alter which rows are installed or relabeled.
        var selected = _updates.Where(u => u.IsSelected).ToList();
        if (selected.Count == 0)
        {
            _shell.Log("Drivers: no updates selected.");
            return;
        }
        var confirm = MessageBox.Show(_shell,
            $"Download and install {selected.Count} driver update(s) from Windows Update?\n\n" +
            "A restart may be required afterwards.",
            "Install drivers", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        foreach (var u in selected) u.Status = "Installing...";
        // Created on the UI thread, so each progress message from the scanner is posted back there
        // before it is logged.
        var progress = new Progress<string>(_shell.Log);
        try
        {
            _shell.SetStatus("Installing driver updates...");
            // The scanner receives only the titles, and the result is not per update, so every
            // selected row gets the same final status.
            var result = await _scanner.InstallAsync(selected.Select(u => u.Title).ToList(), progress, _cts.Token);
            foreach (var u in selected)
                u.Status = result.Succeeded ? "Installed" : "Failed";
            _shell.Log(result.Succeeded
                ? $"Drivers: install completed (result {result.ResultCode})." + (result.RebootRequired ? " Restart required." : "")
                : $"Drivers: install did not fully succeed (result {result.ResultCode}).");
            _shell.SetStatus(result.Succeeded ? "Driver install complete" : "Driver install failed");
        }
        catch (OperationCanceledException)
        {
            foreach (var u in selected) u.Status = "Canceled";
            _shell.SetStatus("Canceled");
        }
        catch (Exception ex)
        {
            foreach (var u in selected) u.Status = "Failed";
            _shell.Log("Driver install failed: " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Does nothing if no operation has been started yet.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        // Runs again in the finally blocks, so after any run Install is enabled only when at least
        // one update is listed.
        InstallButton.IsEnabled = !busy && _updates.Count > 0;
        CancelButton.IsEnabled = busy;
        _shell.SetWorkBusy(busy);
    }
}
