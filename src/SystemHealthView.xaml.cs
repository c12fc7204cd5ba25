/*
 * Builds a system health report through SystemHealthService, shows it in a text box, and lets the
 * user copy it or save it as a .txt file. A _busy flag makes a second build request return at
 * once, and the finally block always clears that flag and re-enables the button. Copy and save
 * take whatever the box currently holds.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex;

/// <summary>
/// System health: machine, drives, battery and Windows gathered into one report, to copy or
/// save as .txt.
/// </summary>
public partial class SystemHealthView : UserControl, IFeaturePage
{
    private readonly MainWindow _shell;
    private readonly SystemHealthService _service = new();
    private bool _busy;

    public SystemHealthView(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
    }

    void IFeaturePage.OnFirstShown() => _ = BuildAsync();

    public void Rebuild() => _ = BuildAsync();

    private void Build_Click(object sender, RoutedEventArgs e) => _ = BuildAsync();

    private async Task BuildAsync()
    {
        // Requests are dropped rather than queued. Clicking Build during the first-show build does
        // nothing.
        if (_busy) return;
        _busy = true;
        BuildButton.IsEnabled = false;
        _shell.SetWorkBusy(true);
        _shell.SetStatus("Building system health report...");
        // This placeholder stays visible while the report is awaited, and is then replaced by the
        // report or by an error line.
        ReportBox.Text = "Collecting hardware, disk, battery and Windows information...";
        try
        {
            ReportBox.Text = await _service.BuildReportAsync();
            _shell.SetStatus("Report ready");
            _shell.Log("System health: report generated.");
        }
        catch (Exception ex)
        {
            // The error goes into the report box itself, so Copy or Save at this point would take
            // the error text.
            ReportBox.Text = "Report failed: " + ex.Message;
            _shell.SetStatus("Error");
        }
        finally
        {
            _busy = false;
            BuildButton.IsEnabled = true;
            _shell.SetWorkBusy(false);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw while another process holds the clipboard. The failure is
        // swallowed, and nothing is logged.
        try { Clipboard.SetText(ReportBox.Text); _shell.Log("System health: report copied to clipboard."); }
        catch { /* clipboard busy - skipped */ }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The default name carries the local year, month, day, hour and minute, so saves made in
        // different minutes get different names.
        var dlg = new SaveFileDialog
        {
            FileName = $"syrenex-health-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Text file (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        // ShowDialog returns a nullable bool. Only true continues; cancel or close returns without
        // writing.
        if (dlg.ShowDialog(_shell) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, ReportBox.Text);
            _shell.Log("System health: saved to " + dlg.FileName);
        }
        catch (Exception ex)
        {
            _shell.Log("System health: save failed - " + ex.Message);
        }
    }
}
