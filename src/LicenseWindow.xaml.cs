/*
 * Shows licence status and this machine's fingerprint, and forwards token entry, online activation
 * and deactivation to a LicenseService built from the passed settings, refreshing the status line
 * after each successful change.
 */
using System.Threading;
using System.Windows;

namespace Syrenex;

/// <summary>Licence status + token entry. UI only; logic lives in LicenseService.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseService _service;

    public LicenseWindow(AppSettings settings)
    {
        InitializeComponent();
        _service = new LicenseService(settings);
        EmailBox.Text = settings.LicenseEmail;
        FingerprintText.Text = "This machine: " + LicenseService.MachineFingerprint();
        RefreshStatus();
    }

    /// <summary>
    /// Deactivate is enabled only while a Pro licence is active; a non-Pro status gets a note
    /// appended.
    /// </summary>
    private void RefreshStatus()
    {
        var status = _service.GetStatus();
        StatusText.Text = status.Display + (status.IsPro
            ? ""
            : "  -  all features are available during the scaffold phase.");
        DeactivateButton.IsEnabled = status.IsPro;
    }

    private void ApplyToken_Click(object sender, RoutedEventArgs e)
    {
        // The token is trimmed before validation; on failure the box keeps its text so it can be
        // corrected.
        if (_service.ApplyToken(TokenBox.Text.Trim()))
        {
            MessageText.Text = "Licence token applied. Thank you!";
            TokenBox.Clear();
            RefreshStatus();
        }
        else
        {
            MessageText.Text = "That token is not valid (bad signature, expired, or bound to another machine).";
        }
    }

    /// <summary>Redeems an email+key for a token from the activation service.</summary>
    private async void ActivateOnline_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the request finishes, preventing overlapping
        // activations, and the finally block re-enables it even if the call throws.
        ActivateOnlineButton.IsEnabled = false;
        MessageText.Text = "Contacting activation server...";
        try
        {
            // No cancellation token is passed, so the request runs until the service returns.
            var (ok, message) = await _service.ActivateOnlineAsync(EmailBox.Text.Trim(), KeyBox.Text.Trim(), CancellationToken.None);
            MessageText.Text = message;
            if (ok) RefreshStatus();
        }
        finally
        {
            ActivateOnlineButton.IsEnabled = true;
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        _service.Deactivate();
        MessageText.Text = "Licence removed from this machine.";
        RefreshStatus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
