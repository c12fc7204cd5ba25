/*
 * Checks a file's embedded Authenticode signature by calling WinVerifyTrust with the generic
 * verify action, no UI and no revocation checks. VerifyEmbeddedSignature builds the file-info
 * structure, copies it into unmanaged memory, points the trust data at that copy, and returns true
 * only for a zero result.
 */
using System;
using System.Runtime.InteropServices;

namespace Syrenex;

// Minimal P/Invoke bridge to WinVerifyTrust.
internal static class WinTrust
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice; // File
        public nint pFile;         // pointer to WINTRUST_FILE_INFO
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    public static bool VerifyEmbeddedSignature(string filePath)
    {
        var file = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // StructureToPtr also allocates a native copy of the path string for the LPWStr field;
            // false is passed because the fresh block holds nothing to release yet.
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE — offline-friendly
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 0,       // WTD_STATEACTION_IGNORE — no policy state held
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0x00000010, // WTD_REVOCATION_CHECK_NONE
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero,
            };

            var actionId = GenericVerifyV2;
            // Any nonzero result, such as for an unsigned or altered file, yields false.
            return WinVerifyTrust(IntPtr.Zero, ref actionId, ref data) == 0; // ERROR_SUCCESS
        }
        finally
        {
            // DestroyStructure frees the native path string and has to run before FreeHGlobal
            // releases the block that points to it.
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }
}
