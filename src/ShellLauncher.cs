using System.Diagnostics;

namespace Syrenex;

/// <summary>Hands a link, a file or a folder to the Windows shell, which opens it with the default
/// program (browser, Explorer, ...).</summary>
public static class ShellLauncher
{
    public static void OpenUrl(string url) => Open(url);

    public static void OpenPath(string path) => Open(path);

    private static void Open(string target)
    {
        using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
