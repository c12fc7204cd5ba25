/*
 * Shows a one-page system summary and builds an HTML PC report on demand. LoadAsync takes a
 * snapshot from the dashboard service in quick or deep mode and writes its score, warnings, drive
 * bars and card values into the controls. The report path builds, saves and opens an HTML file.
 * Neither operation can be canceled, and SetBusy locks the three action buttons while either one
 * runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex;

public partial class DashboardView : UserControl, IFeaturePage
{
    private readonly DashboardService _svc = new();
    private readonly PcReportService _report = new();
    private readonly MainWindow _shell;
    private bool _loadedOnce;

    public DashboardView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
    }

    /// <summary>
    /// Loads only the first time the page is shown. _loadedOnce is set at the start of LoadAsync,
    /// so a failed first load is not retried here.
    /// </summary>
    public void OnFirstShown()
    {
        if (!_loadedOnce)
        {
            _ = LoadAsync(deep: false);
        }
    }

    public void Rescan() => _ = LoadAsync(deep: false);

    /// <summary>
    /// Reuses the button handler, passing this view as the sender.
    /// </summary>
    public void BuildReportFromPalette() => Report_Click(this, new RoutedEventArgs());

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync(deep: false);

    private void DeepRefresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync(deep: true);

    private async Task LoadAsync(bool deep)
    {
        _loadedOnce = true;
        SetBusy(true);
        _shell.SetStatus(deep ? "Building full dashboard snapshot..." : "Building dashboard snapshot...");

        try
        {
            var snapshot = await _svc.BuildAsync(deep: deep, CancellationToken.None);

            // Score + warnings
            ScoreText.Text = $"{snapshot.SystemScore}";
            // Warnings are joined with " - ", so two warnings A and B show as "Attention: A - B".
            WarningsText.Text = snapshot.Warnings.Count == 0
                ? "No problems detected."
                : "Attention: " + string.Join(" - ", snapshot.Warnings);

            // Drive bars
            DriveBars.ItemsSource = snapshot.Drives;

            // Cards
            var cDrive = snapshot.Drives.FirstOrDefault();
            // The first drive in the snapshot feeds the disk card. With no drives, both texts fall
            // back to placeholders.
            DiskValue.Text = cDrive == null ? "-" : $"{Sizes.Human(cDrive.FreeBytes)} free";
            DiskSub.Text = cDrive == null ? "" : $"of {Sizes.Human(cDrive.TotalBytes)} on {cDrive.Root}";

            PrivacyValue.Text = snapshot.PrivacyScore is { } privacy ? $"{privacy}%" : "-";
            // Shortens the "Reboot pending: " prefix to fit the card, and any other text passes
            // through unchanged.
            RebootValue.Text = snapshot.PendingReboot.Replace("Reboot pending: ", "pending: ");
            StartupValue.Text = $"{snapshot.StartupItems}";
            CrashValue.Text = $"{snapshot.CrashDumps}";
            MaintenanceValue.Text = snapshot.LastMaintenance;
            // A null count leaves the card's previous text in place, and zero shows as "none".
            if (snapshot.DriverProblems is { } d)
            {
                DriverValue.Text = d == 0 ? "none" : $"{d}";
            }

            // As with drivers, a null update count keeps whatever the card showed before.
            if (snapshot.PackageUpdates is { } u)
            {
                UpdatesValue.Text = $"{u}";
            }

            _shell.SetStatus("Dashboard ready");
        }
        catch (Exception ex)
        {
            _shell.Log("Dashboard: snapshot failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        _shell.SetStatus("Building PC report...");
        try
        {
            var html = await _report.BuildHtmlAsync(CancellationToken.None);
            var path = _report.Save(html);

            // The path is logged before the file is opened, so it is recorded even if
            // ShellLauncher then throws and the catch reports a failure.
            _shell.Log("Dashboard: PC report saved to " + path);
            _shell.SetStatus("PC report saved");

            ShellLauncher.OpenPath(path);
        }
        catch (Exception ex)
        {
            _shell.Log("Dashboard: report failed - " + ex.Message);
            _shell.SetStatus("Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        // Each card button names its target page in its Tag. Buttons without a string Tag do
        // nothing.
        if (sender is Button { Tag: string tag })
        {
            _shell.NavigateTo(tag);
        }
    }

    /// <summary>
    /// Locks all three action buttons together, so refresh, deep refresh and report cannot be
    /// started from these buttons while another run is in progress.
    /// </summary>
    private void SetBusy(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        DeepRefreshButton.IsEnabled = !busy;
        ReportButton.IsEnabled = !busy;
        _shell.SetWorkBusy(busy);
    }
}
