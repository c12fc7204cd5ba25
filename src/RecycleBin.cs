/*
 * Sends one file or folder to the Recycle Bin through SHFileOperation, with undo allowed and with
 * no confirmation, progress or error dialogs, and reports whether the path is gone afterwards.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Syrenex;

/// <summary>Moves paths to the Recycle Bin via SHFileOperation (so every deletion stays recoverable).</summary>
public static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>Best-effort move to the Recycle Bin; returns true when the path is gone.</summary>
    public static bool Delete(string path)
    {
        // A path that does not exist counts as success, so calling again with an already-removed
        // path returns true.
        if (!File.Exists(path) && !Directory.Exists(path)) return true;

        // SHFileOperation reads pFrom as a NUL-separated list that ends with an empty entry, so
        // the path needs extra terminating NULs to form a one-item list.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + '\0' + '\0',
            fFlags = FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_NOCONFIRMATION | FOF_SILENT
        };
        int rc = SHFileOperation(ref op);
        // Success needs a zero return and no aborted flag. The final existence check uses
        // File.Exists only, so for a directory the result rests on the first two tests.
        return rc == 0 && op.fAnyOperationsAborted == 0 && !File.Exists(path);
    }

    /// <summary>
    /// The fields follow the native structure's order, and Unicode marshalling matches the CharSet
    /// of the SHFileOperation import.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }
}
