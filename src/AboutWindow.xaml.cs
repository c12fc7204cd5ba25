using System.IO;
using System.Reflection;
using System.Windows;

namespace Syrenex;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        Version? v = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Version {(v ?? new Version(0, 1, 0)).ToString(3)}";
        RuntimeText.Text = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        OsText.Text = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        CopyrightText.Text = attrs.Length > 0 ? ((AssemblyCopyrightAttribute)attrs[0]).Copyright : "Copyright (c) 2026 Evverix (evverix.example). All rights reserved.";
    }

    private const string WebsiteUrl = "https://syrenex.evverix.example/";

    private void Repo_Click(object sender, RoutedEventArgs e) => ShellLauncher.OpenUrl(WebsiteUrl);

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first, because it may not exist before settings are first saved.
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        ShellLauncher.OpenPath(SettingsStore.DirectoryPath);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        string text = string.Join(Environment.NewLine,
            $"Syrenex {VersionText.Text}",
            $"Runtime: {RuntimeText.Text}",
            $"System:  {OsText.Text}",
            WebsiteUrl);
        try { Clipboard.SetText(text); } catch { /* clipboard busy */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
