using System.IO;

namespace Syrenex;

/// <summary>
/// Reads and writes the Windows hosts file, keeping a backup of the previous
/// content before each write.
/// </summary>
public sealed class HostsFileService
{
    public string Path { get; }

    public HostsFileService(string? path = null)
    {
        Path = path ?? DefaultPath;
    }

    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "drivers", "etc", "hosts");

    /// <summary>
    /// A missing hosts file reads as empty text.
    /// </summary>
    public string Read()
        => File.Exists(Path) ? File.ReadAllText(Path) : "";

    public void Save(string content)
    {
        // The previous content is copied to the ".syrenex.bak" file beside it before overwriting,
        // so RestoreBackup can undo exactly one save.
        if (File.Exists(Path))
            File.Copy(Path, Path + ".syrenex.bak", overwrite: true);
        // Line endings are first collapsed to "\n" and then expanded, so mixed input ends up as
        // all CRLF with no doubled "\r".
        File.WriteAllText(Path, content.Replace("\r\n", "\n").Replace("\n", "\r\n"));
    }

    public bool RestoreBackup()
    {
        var bak = Path + ".syrenex.bak";
        // Returns false when no save has ever made a backup.
        if (!File.Exists(bak)) return false;
        File.Copy(bak, Path, overwrite: true);
        return true;
    }
}
