/*
 * Checks the winget catalog service and the install-profile store against fixed text and a scratch
 * settings folder. ReadTable gets search, upgrade and pin listings, plus plain messages with no
 * table, and must return the Id of each row in order. Install and pin calls given an id holding a
 * quote or backslash must return false and report it through the progress sink, while a bad search
 * query throws. Profiles go through save, reload, export and import, then a wrong-shaped file,
 * non-JSON text and a corrupted store file are fed in.
 */
namespace Syrenex.Tests;

public class SoftwareCenterTests
{
    [Fact]
    public void WingetTables_ReadSearchUpgradeAndPinOutput_AndNoTableAsNoRows()
    {
        // Splitting on spaces would misplace fields here: the first row's Match value holds a
        // space and the second row's Match cell is empty, so only column positions from the header
        // line keep Id aligned.
        const string search =
            "Name                Id                          Version  Match            Source\r\n" +
            "--------------------------------------------------------------------------------\r\n" +
            "Visual Studio Code  Microsoft.VisualStudioCode  1.95.3   Moniker: vscode  winget\r\n" +
            "VSCodium            VSCodium.VSCodium           1.95.3.2                  winget\r\n";
        Assert.Equal(new[] { "Microsoft.VisualStudioCode", "VSCodium.VSCodium" }, WingetCatalogService.ReadTable(search).Select(p => p.PackageId));

        // The two lines after the rows are a count and a note, not packages, so only two ids may
        // come back.
        const string upgrade =
            "Name         Id                   Version  Available  Source\r\n" +
            "-------------------------------------------------------------\r\n" +
            "Git          Git.Git              2.42.0   2.43.0     winget\r\n" +
            "PowerToys    Microsoft.PowerToys  0.75.1   0.76.0     winget\r\n" +
            "2 upgrades available.\r\n" +
            "1 package(s) have version numbers that cannot be determined. Use --include-unknown to see all results.\r\n";
        var upgrades = WingetCatalogService.ReadTable(upgrade);
        Assert.Equal(new[] { "Git.Git", "Microsoft.PowerToys" }, upgrades.Select(p => p.PackageId));
        // Every row of a listing with an Available column is expected to carry HasUpdate.
        Assert.All(upgrades, p => Assert.True(p.HasUpdate));

        // The last header, "Pin type", holds a space, yet the Id column must still be found.
        const string pins =
            "Name  Id        Version  Source  Pin type\r\n" +
            "-----------------------------------------\r\n" +
            "Git   Git.Git   2.43.0   winget  Pinning\r\n";
        Assert.Equal("Git.Git", Assert.Single(WingetCatalogService.ReadTable(pins)).PackageId);

        // Text without a header and dash line gives an empty list, not an exception.
        Assert.Empty(WingetCatalogService.ReadTable("No installed package found matching input criteria.\r\n"));
        Assert.Empty(WingetCatalogService.ReadTable("There are no pins configured.\r\n"));
    }

    [Fact]
    public async Task WingetCatalog_RefusesAQueryOrIdThatCouldBreakOutOfItsQuotes()
    {
        var service = new WingetCatalogService();
        // A quote in the query would end the quoted argument and let the rest pass as an extra
        // option, so the call throws instead.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SearchAsync("code\" --source x", CancellationToken.None));

        var progress = new ListProgress();
        Assert.False(await service.InstallAsync("Git.Git\" --override x", progress, CancellationToken.None));
        // A backslash is refused too, and this call reports on the same progress sink as the
        // install.
        Assert.False(await service.AddPinAsync("Git\\Git", progress, CancellationToken.None));
        // Two refused calls give exactly two matching reports; the search above used no progress
        // sink.
        Assert.Equal(2, progress.Reports.Count(r => r.Contains("skipped: invalid package id")));
    }

    [Fact]
    public void InstallProfiles_SaveAndLoad_ExportAndImport_AndRefuseAFileThatIsNotAProfile()
    {
        // Deleting the settings folder lets Load start from nothing, so the first assertion sees
        // an empty list.
        TestFolders.ResetSettings();
        var store = new AppProfileStore(null);
        Assert.Empty(store.Load());
        var dev = new AppProfile { Name = "Developer", PackageIds = { "Git.Git", "Microsoft.VisualStudioCode" } };
        // A profile with no package ids is still saved and comes back.
        store.Save(new[] { dev, new AppProfile { Name = "Empty" } });

        Assert.True(File.Exists(Path.Combine(SettingsStore.DirectoryPath, "profiles.json")));
        // A fresh store reads the file from disk, so this checks what was written, not what the
        // first instance holds.
        var loaded = new AppProfileStore(null).Load();
        Assert.Equal(new[] { "Developer", "Empty" }, loaded.Select(p => p.Name));
        Assert.Equal(dev.PackageIds, loaded[0].PackageIds);

        var file = Path.Combine(TestFolders.NewFolder("profiles"), "Developer.syrenex-profile.json");
        AppProfileStore.Export(dev, file);
        var imported = AppProfileStore.Import(file);
        Assert.Equal("Developer", imported.Name);
        Assert.Equal(dev.PackageIds, imported.PackageIds);

        // Valid JSON shaped like settings rather than a profile must raise InvalidDataException.
        File.WriteAllText(file, """{ "Theme": "Dark", "Language": "en" }""");
        Assert.Throws<InvalidDataException>(() => AppProfileStore.Import(file));
        File.WriteAllText(file, "not json");
        // ThrowsAny also accepts types derived from JsonException.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AppProfileStore.Import(file));

        // A corrupt store file makes Load return an empty list instead of throwing.
        File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "profiles.json"), "[ { broken");
        Assert.Empty(store.Load());
    }
}
