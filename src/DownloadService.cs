/*
 * Downloads an https file into a Syrenex subfolder of the user's downloads folder, and offers
 * helpers to check the saved file's embedded signature and launch it elevated. DownloadAsync
 * resolves the folder, picks a file name from the response headers or URL, makes the path unique,
 * and streams the body to disk while sending throttled progress text. CanRunInstaller,
 * HasTrustedSignature and RunInstaller are static and take the path DownloadAsync returns; the
 * signature check is handed to WinTrust.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Syrenex
{
    public sealed class DownloadService
    {
        /// <summary>
        /// One client is shared by every download made through this instance.
        /// </summary>
        private readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        public async Task<string> DownloadAsync(string url, IProgress<string> progress, CancellationToken cancellationToken)
        {
            var sourceUri = new Uri(url);
            if (sourceUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Only https downloads are allowed.");

            var downloadFolder = Path.Combine(DownloadsFolder(), "Syrenex");
            Directory.CreateDirectory(downloadFolder);
            progress.Report("Download: " + url);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks below instead of being buffered in memory first.
            using var response = await _httpClient.GetAsync(sourceUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var fileName = ResolveFileName(sourceUri, response);
            var targetPath = MakeUniquePath(Path.Combine(downloadFolder, fileName));
            // Null when the server sends no Content-Length; FormatProgress then reports only the
            // megabytes received.
            long? totalBytes = response.Content.Headers.ContentLength;

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(targetPath);
            var buffer = new byte[81920];
            int read;
            long received = 0;
            long lastReportMs = 0;
            var clock = Stopwatch.StartNew();
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // Limits progress to one report per 400 ms; the report after the loop makes sure
                // the final total is always shown.
                if (clock.ElapsedMilliseconds - lastReportMs >= 400)
                {
                    lastReportMs = clock.ElapsedMilliseconds;
                    progress.Report(FormatProgress(received, totalBytes));
                }
            }

            progress.Report(FormatProgress(received, totalBytes));
            progress.Report("Saved: " + targetPath);
            return targetPath;
        }

        public static bool CanRunInstaller(string path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".exe" || extension == ".msi" || extension == ".msix";
        }

        private static string FormatProgress(long received, long? total)
        {
            // Example: 52,428,800 of 104,857,600 bytes gives "50.0 / 100.0 MB (50%)"; the percent
            // uses integer division, so it rounds down.
            var receivedMb = received / 1048576.0;
            if (total is > 0)
            {
                var totalMb = total.Value / 1048576.0;
                var percent = received * 100 / total.Value;
                return $"  {receivedMb:0.0} / {totalMb:0.0} MB ({percent}%)";
            }

            return $"  {receivedMb:0.0} MB";
        }

        private static string DownloadsFolder()
        {
            // A nonzero result from the shell call, an empty path or any exception falls back to
            // the Downloads folder under the user profile.
            try
            {
                var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out var pathPointer) == 0)
                {
                    try
                    {
                        var path = Marshal.PtrToStringUni(pathPointer);
                        if (!string.IsNullOrWhiteSpace(path))
                            return path;
                    }
                    finally
                    {
                        // The shell allocates the returned string with the COM task allocator, so
                        // it is released here once it has been copied into a managed string.
                        Marshal.FreeCoTaskMem(pathPointer);
                    }
                }
            }
            catch
            {
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        public static bool HasTrustedSignature(string path)
        {
            try
            {
                return WinTrust.VerifyEmbeddedSignature(path);
            }
            catch
            {
                return false;
            }
        }

        public static void RunInstaller(string path)
        {
            var startInfo = Path.GetExtension(path).ToLowerInvariant() == ".msi"
                ? new ProcessStartInfo("msiexec.exe", "/i \"" + path + "\"")
                : new ProcessStartInfo(path);
            // Shell execution with the runas verb asks Windows to start the process elevated; .msi
            // files go through msiexec /i because they are not executables themselves.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            Process.Start(startInfo);
        }

        private static string ResolveFileName(Uri uri, HttpResponseMessage response)
        {
            var disposition = response.Content.Headers.ContentDisposition;
            // Preference order is the encoded filename* parameter, then the plain filename, then
            // the last segment of the URL path.
            var rawName = disposition?.FileNameStar ?? disposition?.FileName ?? Path.GetFileName(uri.LocalPath);
            var name = MakeSafeFileName(rawName.Trim('"', ' '));
            // A URL ending in "/" yields an empty name, and a name without an extension is also
            // replaced, both by the host name plus ".download".
            if (string.IsNullOrWhiteSpace(name) || !Path.HasExtension(name))
                name = MakeSafeFileName(uri.Host) + ".download";
            return name;
        }

        private static string MakeUniquePath(string path)
        {
            if (!File.Exists(path))
                return path;

            var folder = Path.GetDirectoryName(path)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            // Example: if setup.exe exists, setup (1).exe through setup (999).exe are tried in
            // turn, and a GUID suffix ends the search after that.
            for (var i = 1; i < 1000; i++)
            {
                var candidate = Path.Combine(folder, $"{name} ({i}){extension}");
                if (!File.Exists(candidate))
                    return candidate;
            }

            return Path.Combine(folder, $"{name} ({Guid.NewGuid():N}){extension}");
        }

        private static string MakeSafeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '-');
            return value;
        }
    }
}
