/*
 * Lists installed Store packages from AppxScanner and removes the ones the user selects after a
 * confirmation dialog. A filtered default view over one collection always hides system-critical
 * packages and shows only flagged bloat unless Show all is checked. Each scan clears and refills
 * that collection; each removal logs progress to the shell and ends with a fresh scan so the list
 * reflects what is still installed. One cancellation source, replaced by each scan or removal, is
 * what the Cancel button cancels.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syrenex
{
    public partial class BloatwareView : UserControl, IFeaturePage
    {
        private readonly MainWindow _shell;
        private readonly AppxScanner _scanner = new();
        private readonly ObservableCollection<AppxPackage> _all = new();
        /// <summary>
        /// Default view over _all; the grid binds to it, so filtering never removes items from the
        /// collection itself.
        /// </summary>
        private readonly ICollectionView _view;
        private CancellationTokenSource? _cts;

        void IFeaturePage.OnFirstShown() => _ = ScanAsync();

        public BloatwareView(MainWindow shell)
        {
            InitializeComponent();
            _shell = shell;
            _view = CollectionViewSource.GetDefaultView(_all);
            // Reads the checkbox each time the filter runs, which is why ShowAll_Changed must call
            // Refresh for a toggle to take effect.
            _view.Filter = o => o is AppxPackage p && !p.SystemCritical &&
                                 (ShowAllCheckBox.IsChecked == true || p.BloatCandidate);
            Grid.ItemsSource = _view;
            _all.CollectionChanged += (_, _) => UpdateEmpty();
        }

        public void Rescan() => _ = ScanAsync();

        private void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();
        /// <summary>
        /// The visible count can change without the collection changing, so the empty label is
        /// recomputed here too.
        /// </summary>
        private void ShowAll_Changed(object sender, RoutedEventArgs e) { _view.Refresh(); UpdateEmpty(); }

        private async Task ScanAsync()
        {
            _cts = new CancellationTokenSource();
            ScanButton.IsEnabled = false;
            _shell.SetWorkBusy(true);
            _shell.SetStatus("Reading Store apps...");
            try
            {
                // Cleared before the await, so a failed or canceled scan leaves the list empty.
                _all.Clear();
                foreach (var p in await _scanner.ScanAsync(_cts.Token)) _all.Add(p);
                var bloat = _all.Count(p => p.BloatCandidate);
                _shell.Log($"Bloatware: {_all.Count} packages, {bloat} flagged as removable bloat.");
                _shell.SetStatus("Store apps listed");
                // Removal becomes possible only after a scan has completed without error.
                RemoveButton.IsEnabled = true;
            }
            catch (OperationCanceledException) { _shell.SetStatus("Canceled"); }
            catch (Exception ex) { _shell.Log("Bloatware scan failed: " + ex.Message); _shell.SetStatus("Error"); }
            finally
            {
                // Runs whatever the outcome so the filter and empty label match what the
                // collection now holds.
                _view.Refresh();
                UpdateEmpty();
                ScanButton.IsEnabled = true;
                _shell.SetWorkBusy(false);
            }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Reads from _all rather than the view, so selected packages hidden by the filter are
            // included; system-critical ones are excluded again here.
            var selected = _all.Where(p => p.Selected && !p.SystemCritical).ToList();
            if (selected.Count == 0)
            {
                _shell.Log("Bloatware: nothing selected.");
                return;
            }

            // Shows at most 15 names: with 20 selected the dialog lists 15 lines followed by
            // "...".
            var confirm = MessageBox.Show(_shell,
                $"Remove {selected.Count} Store app(s)?\n\n" +
                string.Join("\n", selected.Take(15).Select(p => " - " + p.DisplayName)) +
                (selected.Count > 15 ? "\n ..." : ""),
                "Remove Store apps", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;

            _cts = new CancellationTokenSource();
            SetBusy(true);
            var progress = new Progress<string>(_shell.Log);
            try
            {
                _shell.SetStatus("Removing Store apps...");
                await _scanner.RemoveAsync(selected, progress, _cts.Token);
                // Counts packages whose Status reads "Removed" once RemoveAsync returns; the
                // others count as not removed.
                var done = selected.Count(p => p.Status == "Removed");
                _shell.Log($"Bloatware: removed {done}/{selected.Count}.");
                _shell.SetStatus($"Removed {done} app(s)");
            }
            catch (OperationCanceledException) { _shell.SetStatus("Canceled"); }
            catch (Exception ex) { _shell.Log("Bloatware remove failed: " + ex.Message); _shell.SetStatus("Error"); }
            finally
            {
                SetBusy(false);
                // Rescans after every removal attempt, including cancel and failure; ScanAsync
                // handles its own errors and busy state.
                await ScanAsync();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        private void SetBusy(bool busy)
        {
            ScanButton.IsEnabled = !busy;
            RemoveButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
            _shell.SetWorkBusy(busy);
        }

        /// <summary>
        /// Tests the filtered view, so the empty label also appears when packages exist but all are
        /// filtered out.
        /// </summary>
        private void UpdateEmpty()
            => Empty.Visibility = _view.Cast<object>().Any() ? Visibility.Collapsed : Visibility.Visible;
    }
}
