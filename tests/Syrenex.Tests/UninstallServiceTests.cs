/*
 * Exercises the uninstall service's leftover search and its running of uninstall commands, using
 * folders under the redirected test profile. Leftovers for an app are its install folder, with
 * surrounding quotes removed, and a local app data folder named by publisher and app name; a
 * publisher folder that also holds another product, the file system root, local app data, its
 * parent and the user profile are never offered. A missing install folder gives nothing.
 * Uninstalling needs a command, runs it and treats a non-zero exit code as failure.
 */
namespace Syrenex.Tests;

public class UninstallServiceTests
{
    [Fact]
    public void FindLeftovers_OffersTheAppsOwnFolders_ButNeverAProtectedOrSharedOne()
    {
        var install = TestFolders.NewFolder("Contoso Notes");
        File.WriteAllText(Path.Combine(install, "notes.log"), "left behind");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dataFolder = Path.Combine(local, "Contoso", "Contoso Notes");
        Directory.CreateDirectory(dataFolder);
        // The install location is wrapped in quotes, as it may be stored, and must still match the
        // plain path.
        var app = new InstalledApp { Name = "Contoso Notes", Publisher = "Contoso", InstallLocation = "\"" + install + "\"" };
        var service = new UninstallService();

        var found = service.FindLeftovers(app);

        // The install folder comes first, then the data folder found from publisher and name.
        Assert.Equal(new[] { install, dataFolder }, found.Select(l => l.Path));
        // Each leftover starts selected and is a folder, not a registry key.
        Assert.All(found, l => Assert.True(l.Selected && !l.IsRegistryKey));

        // The publisher folder still holds another product, so only the app's own folder is offered.
        Directory.CreateDirectory(Path.Combine(local, "Contoso", "Contoso Paint"));
        // Here the install location is the publisher folder itself, which now holds two products.
        var inPublisherFolder = new InstalledApp { Name = "Contoso Notes", Publisher = "Contoso", InstallLocation = Path.Combine(local, "Contoso") };
        Assert.Equal(new[] { dataFolder }, service.FindLeftovers(inPublisherFolder).Select(l => l.Path));

        // These are the root, local app data, its parent and the user profile; offering any of
        // them would delete far more than one app.
        foreach (var unsafeLocation in new[] { "/", local, Path.GetDirectoryName(local)!, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
            Assert.Empty(service.FindLeftovers(new InstalledApp { Name = "Other Tool", InstallLocation = unsafeLocation }));
    }

    [Fact]
    public void FindLeftovers_FindsNothingWhenTheFolderIsGone()
    {
        // The folder is never created, so the search must find it absent and return nothing.
        var gone = Path.Combine(TestFolders.Root, "removed-" + Guid.NewGuid().ToString("N"));
        Assert.Empty(new UninstallService().FindLeftovers(new InstalledApp { Name = "Removed App", Publisher = "Gone Ltd", InstallLocation = gone }));
    }

    [Fact]
    public async Task UninstallAsync_NeedsAnUninstallCommand_AndReadsTheUninstallersExitCode()
    {
        var service = new UninstallService();
        var progress = new ListProgress();
        Assert.False(await service.UninstallAsync(new InstalledApp { Name = "No Uninstaller" }, progress));
        // Single also proves the failure produced exactly one report.
        Assert.Equal("No Uninstaller has no uninstall command.", progress.Reports.Single());

        // A quoted program path, or an unquoted one up to the first space; a non-zero exit is a failure.
        Assert.True(await service.UninstallAsync(new InstalledApp { Name = "A", UninstallString = "\"/bin/sh\" -c \"exit 0\"" }, progress));
        // The unquoted form takes "sh" up to the first space as the program; exit code 7 makes the
        // call return false.
        Assert.False(await service.UninstallAsync(new InstalledApp { Name = "C", UninstallString = "sh -c \"exit 7\"" }, progress));
        // The progress sink is shared with the calls above, so Contains searches all reports so
        // far.
        Assert.Contains("The uninstaller of C ended with exit code 7.", progress.Reports);
    }
}
