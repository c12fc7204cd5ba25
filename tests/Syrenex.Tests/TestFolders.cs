using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Syrenex.Tests;

/// <summary>
/// Points local app data (the settings folder), roaming app data, the user profile, the temp folder
/// and the working directory at a fresh test folder before any test runs, so no test touches the real profile.
/// Tests share these folders, so they run one at a time.
/// </summary>
internal static class TestFolders
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "syrenex-tests-" + Guid.NewGuid().ToString("N"));

    public static string Temp => Path.Combine(Root, "tmp");

    [ModuleInitializer]
    internal static void Redirect()
    {
        // GetFolderPath gives "" for a folder that doesn't exist, so each one is made first.
        foreach (var dir in new[] { "tmp", "local", "roaming", "home" }) Directory.CreateDirectory(Path.Combine(Root, dir));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        Directory.SetCurrentDirectory(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Removes the settings folder, so a test starts without saved settings or history.</summary>
    public static void ResetSettings()
    {
        if (Directory.Exists(SettingsStore.DirectoryPath)) Directory.Delete(SettingsStore.DirectoryPath, true);
    }
}
