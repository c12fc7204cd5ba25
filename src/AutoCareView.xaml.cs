/*
 * Lets the user pick maintenance steps, run them now with progress and cancellation, and install,
 * remove or start a scheduled task that runs them later. Checkbox and schedule values are read
 * from the shell's settings on first display and written back before each manual run or schedule
 * save. Past runs come from MaintenanceHistory and are reloaded into an observable collection
 * bound to the grid after each successful run. SetBusy wraps every long operation, disabling the
 * run and schedule buttons and enabling Stop until the work ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syrenex
{
    public partial class AutoCareView : UserControl, IFeaturePage
    {
        /// <summary>
        /// Supplies settings, persistence, logging, the status text and the shared busy indicator
        /// for every handler here.
        /// </summary>
        private readonly MainWindow _shell;
        private readonly MaintenanceService _maintenance = new();
        private readonly ScheduledTaskService _task = new();
        /// <summary>
        /// Bound to the grid in the constructor; its change handler keeps the empty-state label in
        /// step with the count.
        /// </summary>
        private readonly ObservableCollection<MaintenanceRunResult> _history = new();
        /// <summary>
        /// Replaced at the start of each manual run so Stop_Click always cancels the latest one;
        /// null until the first run.
        /// </summary>
        private CancellationTokenSource? _cts;

        public AutoCareView(MainWindow shell)
        {
            InitializeComponent();
            _shell = shell;
            // Each Value is what gets stored in settings and passed to InstallAsync, and "off"
            // selects removal of the task instead.
            FrequencyCombo.ItemsSource = new[]
            {
                new FrequencyOption("Off", "off"),
                new FrequencyOption("Daily", "daily"),
                new FrequencyOption("Weekly (Monday)", "weekly"),
                new FrequencyOption("At logon", "logon")
            };
            FrequencyCombo.DisplayMemberPath = "Label";
            FrequencyCombo.SelectedIndex = 0;
            HistoryGrid.ItemsSource = _history;
            // Clear also raises this event, so the empty label briefly shows while LoadHistory
            // refills the list.
            _history.CollectionChanged += (_, _) => HistoryEmpty.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnFirstShown()
        {
            var s = _shell.Settings;
            StepCleanCheck.IsChecked = s.MaintenanceCleanTemp;
            StepAppsCheck.IsChecked = s.MaintenanceCheckApps;
            StepDriversCheck.IsChecked = s.MaintenanceCheckDrivers;
            StepHealthCheck.IsChecked = s.MaintenanceHealthSnapshot;
            // A blank stored time falls back to 09:00, the same default ParseTime uses for
            // unreadable input.
            TimeBox.Text = string.IsNullOrWhiteSpace(s.MaintenanceTime) ? "09:00" : s.MaintenanceTime;
            // Matches the stored schedule by Value; a null or unknown value selects the first
            // option, "Off".
            FrequencyCombo.SelectedItem = ((FrequencyOption[])FrequencyCombo.ItemsSource!)
                .FirstOrDefault(o => o.Value == s.MaintenanceSchedule) ?? (FrequencyOption)FrequencyCombo.Items[0];
            LoadHistory();
            // Not awaited; RefreshScheduleStatusAsync catches its own exceptions and writes them
            // to the status text.
            _ = RefreshScheduleStatusAsync();
        }

        public void Rescan()
        {
            LoadHistory();
            _ = RefreshScheduleStatusAsync();
        }

        public void RunMaintenanceFromPalette()
        {
            // Reuses the click handler so palette runs get the same validation, persisting and
            // busy handling as the button.
            RunNow_Click(this, new RoutedEventArgs());
        }

        private void LoadHistory()
        {
            _history.Clear();
            foreach (var run in MaintenanceHistory.Load()) _history.Add(run);
            // Treats the first loaded entry as the last run, so the summary depends on the order
            // Load returns.
            HistorySummaryText.Text = _history.Count == 0
                ? ""
                : $"{_history.Count} run(s), last {_history[0].When}";
        }

        /// <summary>
        /// An unchecked or indeterminate (null) checkbox counts as false.
        /// </summary>
        private MaintenancePlan CurrentPlan() => new(
            StepCleanCheck.IsChecked == true,
            StepAppsCheck.IsChecked == true,
            StepDriversCheck.IsChecked == true,
            StepHealthCheck.IsChecked == true);

        private void PersistPlan()
        {
            var s = _shell.Settings;
            s.MaintenanceCleanTemp = StepCleanCheck.IsChecked == true;
            s.MaintenanceCheckApps = StepAppsCheck.IsChecked == true;
            s.MaintenanceCheckDrivers = StepDriversCheck.IsChecked == true;
            s.MaintenanceHealthSnapshot = StepHealthCheck.IsChecked == true;
            _shell.PersistSettings();
        }

        private async void RunNow_Click(object sender, RoutedEventArgs e)
        {
            var plan = CurrentPlan();
            // An empty plan is rejected before settings are saved or the view is marked busy.
            if (!plan.Any)
            {
                _shell.Log("Auto-care: select at least one step.");
                return;
            }
            PersistPlan();
            _cts = new CancellationTokenSource();
            SetBusy(true);
            _shell.SetStatus("Running maintenance...");
            // Progress created on the UI thread posts each message back to it, so the callback can
            // touch controls directly.
            var progress = new Progress<string>(msg =>
            {
                _shell.SetStatus(msg);
                _shell.Log("Auto-care: " + msg);
                RunStatusText.Text = msg;
            });
            try
            {
                var result = await _maintenance.RunAsync(plan, progress, "manual", _cts.Token);
                RunStatusText.Text = $"Done in {result.Duration} - freed {result.FreedText}, {result.UpdatesText}, {result.Outcome}";
                _shell.Log("Auto-care: " + RunStatusText.Text);
                _shell.SetStatus("Maintenance complete");
                LoadHistory();
            }
            catch (OperationCanceledException)
            {
                _shell.SetStatus("Canceled");
                RunStatusText.Text = "Canceled";
            }
            catch (Exception ex)
            {
                _shell.Log("Auto-care: maintenance failed - " + ex.Message);
                _shell.SetStatus("Error");
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the buttons are never left
                // disabled.
                SetBusy(false);
            }
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
        }

        private async void SaveSchedule_Click(object sender, RoutedEventArgs e)
        {
            PersistPlan();
            // Something is always selected because the constructor sets index 0 and OnFirstShown
            // falls back to the first option.
            var schedule = ((FrequencyOption)FrequencyCombo.SelectedItem).Value;
            var time = ParseTime(TimeBox.Text);

            var s = _shell.Settings;
            s.MaintenanceSchedule = schedule;
            s.MaintenanceTime = time.ToString(@"hh\:mm");
            // Settings are saved before the task call, so they are kept even if installing or
            // removing the task fails.
            _shell.PersistSettings();

            SetBusy(true);
            try
            {
                string message = schedule == "off"
                    ? await _task.RemoveAsync(CancellationToken.None)
                    : await _task.InstallAsync(schedule, time, CancellationToken.None);
                _shell.Log("Auto-care: " + message);
                _shell.SetStatus(message);
                await RefreshScheduleStatusAsync();
            }
            catch (Exception ex)
            {
                _shell.Log("Auto-care: schedule change failed - " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Starts the scheduled task now; a failure to start it is logged like the other handlers'.
        /// </summary>
        private async void RunTask_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            try
            {
                var message = await _task.RunNowAsync(CancellationToken.None);
                _shell.Log("Auto-care: " + message);
                _shell.SetStatus(message);
            }
            catch (Exception ex)
            {
                _shell.Log("Auto-care: could not start the task - " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Catches every exception because callers start it without awaiting and would otherwise
        /// lose the error.
        /// </summary>
        private async Task RefreshScheduleStatusAsync()
        {
            try
            {
                var status = await _task.GetStatusAsync(CancellationToken.None);
                ScheduleStatusText.Text = status.Installed
                    ? $"Scheduled task active - type {status.ScheduleType}, next run {status.NextRun}, last result {status.LastResult}."
                    : "No scheduled maintenance task installed.";
            }
            catch (Exception ex)
            {
                ScheduleStatusText.Text = "Could not read schedule state: " + ex.Message;
            }
        }

        private static TimeSpan ParseTime(string? text)
        {
            // Keeps only hours and minutes: "18:30:45" gives 18:30, while "1.02:00" parses to over
            // a day and, like null or "abc", falls back to 09:00.
            return TimeSpan.TryParse(text?.Trim(), out var parsed) && parsed < TimeSpan.FromDays(1)
                ? new TimeSpan(parsed.Hours, parsed.Minutes, 0)
                : new TimeSpan(9, 0, 0);
        }

        private void SetBusy(bool busy)
        {
            RunNowButton.IsEnabled = !busy;
            SaveScheduleButton.IsEnabled = !busy;
            RunTaskButton.IsEnabled = !busy;
            StopButton.IsEnabled = busy;
            _shell.SetWorkBusy(busy);
        }

        private sealed record FrequencyOption(string Label, string Value);
    }
}
