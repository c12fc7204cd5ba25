/*
 * Shows the titles of pending critical updates and how many one-hour postpones remain, then
 * reports the user's choice through DialogResult and UpdateNow.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syrenex
{
    /// <summary>Reminder window shown before critical Windows Updates are installed.</summary>
    public partial class CriticalUpdateReminderWindow : System.Windows.Window
    {
        public bool UpdateNow { get; private set; }

        public CriticalUpdateReminderWindow(IReadOnlyList<WindowsUpdateItem> updates, int postponesUsed, int maxPostpones)
        {
            InitializeComponent();
            UpdatesList.ItemsSource = updates.Select(update => update.Title).ToList();

            // Floored at zero so overuse never shows a negative count; for example 3 allowed and 5
            // used gives 0 and the limit message.
            var remainingPostpones = System.Math.Max(0, maxPostpones - postponesUsed);
            MessageText.Text = remainingPostpones == 0
                ? "Postpone limit is reached. Critical security updates should be installed now."
                : $"You can postpone one hour at a time. Remaining postpones: {remainingPostpones}.";
        }

        private void PostponeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult only works when the window was opened with ShowDialog;
            // UpdateNow stays false on this path.
            DialogResult = false;
            Close();
        }

        private void UpdateNowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateNow = true;
            DialogResult = true;
            Close();
        }
    }
}
