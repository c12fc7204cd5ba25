using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syrenex;

/// <summary>
/// The shell: the page list, the log pane, the status bar and the busy indicator. Each page is
/// created on its first visit and gets <see cref="IFeaturePage.OnFirstShown"/> the first time it is
/// shown.
/// </summary>
public partial class MainWindow : Window
{
    private readonly List<NavItem> _pages;
    private readonly RegisteredWaitHandle? _showWait;
    private int _busyCount;

    public AppSettings Settings { get; } = SettingsStore.Load();

    public MainWindow()
    {
        InitializeComponent();
        Loc.Load(Settings.Language);

        // The licence trial counts from the first launch.
        if (Settings.FirstRunUtc == default)
        {
            Settings.FirstRunUtc = DateTimeOffset.UtcNow;
            PersistSettings();
        }

        RestorePlacement();
        ApplyTheme();

        _pages = new List<NavItem>
        {
            Item("dashboard", "Dashboard", () => new DashboardView(this), p => p.Rescan()),
            Item("software", "Software", () => new SoftwareCenterView(this), p => p.Rescan()),
            Item("drivers", "Drivers", () => new DriversView(this), p => p.Scan()),
            Item("cleanPc", "Clean PC", () => new CleanPcView(this), p => p.Analyze()),
            Item("diskSpace", "Disk space", () => new DiskSpaceView(this), p => p.Rescan()),
            Item("autoCare", "Auto-care", () => new AutoCareView(this), p => p.Rescan()),
            Item("privacy", "Privacy", () => new PrivacyView(this), p => p.Rescan()),
            Item("tuneUp", "Tune-up", () => new PerformanceTweakView(this), p => p.Rescan()),
            Item("startup", "Startup", () => new StartupView(this), p => p.Rescan()),
            Item("bloatware", "Bloatware", () => new BloatwareView(this), p => p.Rescan()),
            Item("uninstall", "Uninstall", () => new UninstallView(this), p => p.Rescan()),
            Item("repair", "Repair", () => new SystemIntegrityView(this), p => p.Rescan()),
            Item("health", "System health", () => new SystemHealthView(this), p => p.Rebuild()),
        };
        NavList.ItemsSource = _pages;
        NavigateTo("dashboard");

        // A second launch signals the running instance, which comes forward instead.
        if (Application.Current is App { ShowRequested: { } showRequested })
        {
            _showWait = ThreadPool.RegisterWaitForSingleObject(showRequested,
                (_, _) => Dispatcher.BeginInvoke(BringForward), null, Timeout.Infinite, executeOnlyOnce: false);
        }
    }

    public void PersistSettings() => SettingsStore.Save(Settings);

    public void Log(string text)
    {
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    public void SetStatus(string text) => StatusText.Text = text;

    /// <summary>Pages nest busy calls, so the indicator stays on until every true has its false.</summary>
    public void SetWorkBusy(bool busy)
    {
        _busyCount = Math.Max(0, _busyCount + (busy ? 1 : -1));
        BusyBar.Visibility = _busyCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Takes a page key or a dashboard card's tag. Reboot and CrashDumps open Repair on its Repair
    /// and Triage tabs.
    /// </summary>
    public void NavigateTo(string key)
    {
        var target = key switch
        {
            "Maintenance" => "autoCare",
            "Updates" => "software",
            "Reboot" or "CrashDumps" => "repair",
            _ => key
        };
        var item = _pages.FirstOrDefault(p => p.Key.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (item is null) return;
        ShowPage(item);
        if (item.Page is SystemIntegrityView repair && key is "Reboot" or "CrashDumps")
        {
            repair.Tabs.SelectedIndex = key == "Reboot" ? 0 : 2;
        }
    }

    private NavItem Item<T>(string key, string english, Func<T> create, Action<T> refresh) where T : UserControl
        => new(key, Loc.T("nav." + key, english), create, page => refresh((T)page));

    /// <summary>Creates the page on its first visit and shows it; returns the page.</summary>
    private UserControl ShowPage(NavItem item)
    {
        bool first = item.Page is null;
        item.Page ??= item.Create();
        PageHost.Content = item.Page;
        // Selecting the row raises SelectionChanged, which lands here again with the page shown.
        NavList.SelectedItem = item;
        if (first && item.Page is IFeaturePage page) page.OnFirstShown();
        return item.Page;
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is NavItem item && !ReferenceEquals(PageHost.Content, item.Page)) ShowPage(item);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            // F5 re-runs the shown page's own refresh.
            var shown = _pages.FirstOrDefault(p => p.Page is not null && ReferenceEquals(p.Page, PageHost.Content));
            if (shown?.Page is { } page) shown.RefreshPage(page);
            e.Handled = true;
        }
        else if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenPalette();
            e.Handled = true;
        }
    }

    private void Palette_Click(object sender, RoutedEventArgs e) => OpenPalette();

    private void OpenPalette()
    {
        const string actions = "Command";
        var commands = _pages.Select(p => new PaletteCommand(p.Label, "Go to", () => ShowPage(p))).ToList();
        commands.Add(new PaletteCommand(Loc.T("cmd.runMaintenance", "Run maintenance"), actions, () =>
            // Auto-care is shown first, so its OnFirstShown has loaded the saved steps.
            ((AutoCareView)ShowPage(Find("autoCare"))).RunMaintenanceFromPalette()));
        commands.Add(new PaletteCommand(Loc.T("cmd.pcReport", "Build PC report"), actions, () =>
            ((DashboardView)ShowPage(Find("dashboard"))).BuildReportFromPalette()));
        commands.Add(new PaletteCommand(Loc.T("cmd.toggleTheme", "Toggle theme"), actions, ToggleTheme));
        commands.Add(new PaletteCommand(Loc.T("cmd.openDataFolder", "Open data folder"), actions, () =>
        {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            ShellLauncher.OpenPath(SettingsStore.DirectoryPath);
        }));
        commands.Add(new PaletteCommand(Loc.T("cmd.checkUpdates", "Check for app updates"), actions, () =>
        {
            // A first visit already checks for updates in OnFirstShown.
            var software = Find("software");
            bool shownBefore = software.Page is not null;
            var page = (SoftwareCenterView)ShowPage(software);
            if (shownBefore) page.Rescan();
        }));
        commands.Add(new PaletteCommand("Licence", actions, OpenLicense));
        commands.Add(new PaletteCommand("About", actions, OpenAbout));
        new CommandPaletteWindow(this, commands).ShowDialog();
    }

    private NavItem Find(string key) => _pages.First(p => p.Key == key);

    private void License_Click(object sender, RoutedEventArgs e) => OpenLicense();

    private void About_Click(object sender, RoutedEventArgs e) => OpenAbout();

    private void OpenLicense() => new LicenseWindow(Settings) { Owner = this }.ShowDialog();

    private void OpenAbout() => new AboutWindow { Owner = this }.ShowDialog();

    private void ToggleTheme()
    {
        Settings.Theme = Settings.Theme == "Light" ? "Dark" : "Light";
        ApplyTheme();
        PersistSettings();
    }

    /// <summary>"Light" gives the light theme; anything else the dark one, the default.</summary>
    private void ApplyTheme()
    {
#pragma warning disable WPF0001 // ThemeMode is marked experimental.
        ThemeMode = Settings.Theme == "Light" ? ThemeMode.Light : ThemeMode.Dark;
#pragma warning restore WPF0001
    }

    /// <summary>A size above 0 and a position other than NaN were saved before; others keep the defaults.</summary>
    private void RestorePlacement()
    {
        if (Settings.WindowWidth > 0 && Settings.WindowHeight > 0)
        {
            Width = Settings.WindowWidth;
            Height = Settings.WindowHeight;
        }

        if (!double.IsNaN(Settings.WindowLeft) && !double.IsNaN(Settings.WindowTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Settings.WindowLeft;
            Top = Settings.WindowTop;
        }

        if (Settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // RestoreBounds holds the normal-state size and position while the window is maximized or
        // minimized.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        Settings.WindowMaximized = WindowState == WindowState.Maximized;
        Settings.WindowLeft = bounds.Left;
        Settings.WindowTop = bounds.Top;
        Settings.WindowWidth = bounds.Width;
        Settings.WindowHeight = bounds.Height;
        PersistSettings();
        _showWait?.Unregister(null);
    }

    private void BringForward()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    /// <summary>A page in the list: a class, not a record, so the list selects it by reference.</summary>
    private sealed class NavItem(string key, string label, Func<UserControl> create, Action<UserControl> refreshPage)
    {
        public string Key { get; } = key;
        public string Label { get; } = label;
        public Func<UserControl> Create { get; } = create;
        public Action<UserControl> RefreshPage { get; } = refreshPage;
        public UserControl? Page { get; set; }
    }
}
