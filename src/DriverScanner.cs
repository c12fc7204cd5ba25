/*
 * Gets the installed driver list and the driver updates Windows Update offers by running
 * PowerShell scripts and parsing the JSON they print, and installs chosen updates by matching
 * their titles. Each script goes Base64-encoded through RunAsync to ProcessRunner, with a
 * three-minute timeout unless the caller passes another; installing allows twenty minutes.
 * Deserialize copes with ConvertTo-Json printing a lone object instead of an array. DriverUpdate
 * raises change notifications so a bound list can show selection and status as they change.
 */
using System.Text.Json;

namespace Syrenex;

/// <summary>A driver currently installed on the machine.</summary>
public sealed class DeviceDriver
{
    public string Device { get; init; } = "";
    public string Class { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string DriverVersion { get; init; } = "";
    public string DriverDate { get; init; } = "";
    /// <summary>"OK" or "Error n", where n is the device's ConfigManagerErrorCode.</summary>
    public string Status { get; init; } = "OK";

    /// <summary>
    /// Blank status counts as no problem, and "ok" in any case is treated as OK.
    /// </summary>
    public bool IsProblem => !string.Equals(Status, "OK", StringComparison.OrdinalIgnoreCase)
                             && !string.IsNullOrWhiteSpace(Status);
}

/// <summary>An update Windows Update says is available for a driver.</summary>
public sealed class DriverUpdate : System.ComponentModel.INotifyPropertyChanged
{
    public string Title { get; init; } = "";
    public string Class { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string Version { get; init; } = "";
    public string Date { get; init; } = "";

    /// <summary>
    /// Updates start selected, so all are installed unless the user unticks some.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; Raise(nameof(IsSelected)); } }
    }

    private string _status = "Available";
    public string Status
    {
        get => _status;
        // StatusKind is derived from _status, so it is announced alongside Status; an unchanged
        // value raises nothing.
        set { if (_status != value) { _status = value; Raise(nameof(Status)); Raise(nameof(StatusKind)); } }
    }

    public StatusKind StatusKind => StatusKinds.FromText(_status);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>
/// ResultCode holds the Windows Update result code, the process exit code when the output could not
/// be parsed, or -1 on timeout.
/// </summary>
public sealed record DriverInstallResult(bool Succeeded, int ResultCode, bool RebootRequired, string Output);

/// <summary>
/// Reads installed drivers and the drivers Windows Update has for this hardware.
///
/// Inventory goes through CIM (Win32_PnPSignedDriver), which gives named
/// properties.
///
/// Update scanning/installing needs COM for IUpdateSession, which this app
/// doesn't reference, so it goes through PowerShell.
/// </summary>
public sealed class DriverScanner
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    /// <summary>Driver inventory. No elevation needed.</summary>
    public async Task<IReadOnlyList<DeviceDriver>> InventoryAsync(CancellationToken ct)
    {
        // Builds a map from PnP device ID to "Error n" for devices with a nonzero
        // ConfigManagerErrorCode, then looks each signed driver up by DeviceID; drivers without a
        // device name are dropped.
        var r = await RunAsync(
            """
            $ErrorActionPreference = 'SilentlyContinue'
            $err = @{}
            foreach ($e in Get-CimInstance Win32_PnPEntity) {
              if ($e.ConfigManagerErrorCode -and $e.ConfigManagerErrorCode -ne 0) {
                $err[$e.PNPDeviceID] = "Error $($e.ConfigManagerErrorCode)"
              }
            }
            Get-CimInstance Win32_PnPSignedDriver |
              Where-Object { $_.DeviceName } |
              ForEach-Object {
                [pscustomobject]@{
                  Device = $_.DeviceName
                  Class = $_.DeviceClass
                  Manufacturer = $_.Manufacturer
                  DriverVersion = $_.DriverVersion
                  DriverDate = if ($_.DriverDate) { ([datetime]$_.DriverDate).ToString('yyyy-MM-dd') } else { '' }
                  Status = if ($err.ContainsKey($_.DeviceID)) { $err[$_.DeviceID] } else { 'OK' }
                }
              } | Sort-Object Class, Device | ConvertTo-Json -Depth 3
            """, ct);
        // Empty or unparsable output gives an empty list.
        return Deserialize<DeviceDriver>(r.StdOut);
    }

    /// <summary>Driver updates Windows Update offers for this machine.</summary>
    public async Task<IReadOnlyList<DriverUpdate>> ScanWindowsUpdateAsync(CancellationToken ct)
    {
        // With 'Stop', a failing COM call ends the script instead of printing a partial list; only
        // updates not yet installed and of type Driver are searched.
        var r = await RunAsync(
            """
            $ErrorActionPreference = 'Stop'
            $session = New-Object -ComObject Microsoft.Update.Session
            $searcher = $session.CreateUpdateSearcher()
            $result = $searcher.Search("IsInstalled=0 and Type='Driver'")
            $items = @()
            foreach ($u in $result.Updates) {
              $items += [pscustomobject]@{
                Title = $u.Title
                Class = [string]$u.DriverClass
                Vendor = [string]$u.DriverManufacturer
                Version = [string]$u.DriverVerVersion
                Date = if ($u.DriverVerDate) { ([datetime]$u.DriverVerDate).ToString('yyyy-MM-dd') } else { '' }
              }
            }
            $items | ConvertTo-Json -Depth 3
            """, ct);

        // Inventory ignores timeouts and returns what it parsed; a scan with no output would
        // wrongly look like "nothing to update", so a timeout or a failed scan throws instead.
        if (r.TimedOut)
            throw new TimeoutException("Windows Update driver scan timed out.");
        if (r.ExitCode != 0)
            throw new InvalidOperationException("Windows Update driver scan failed: " + r.Combined.Trim());
        return Deserialize<DriverUpdate>(r.StdOut);
    }

    /// <summary>Downloads and installs the selected updates. Needs elevation.</summary>
    public async Task<DriverInstallResult> InstallAsync(IReadOnlyList<string> titles,
        System.IProgress<string> progress, CancellationToken ct)
    {
        progress.Report($"Installing {titles.Count} driver update(s) from Windows Update...");
        // The titles go into PowerShell as a single-quoted JSON string; doubling each quote
        // escapes it there, so "Vendor's driver" becomes 'Vendor''s driver' and ConvertFrom-Json
        // rebuilds the list.
        var titlesJson = JsonSerializer.Serialize(titles);

        // The script searches again and keeps only updates whose title exactly matches one wanted,
        // accepting each EULA and ignoring its failure; with no match it prints NOMATCH and exits
        // with 0.
        var r = await RunAsync(
            "$ErrorActionPreference = 'Stop'\r\n" +
            $"$wanted = '{titlesJson.Replace("'", "''")}' | ConvertFrom-Json\r\n" +
            """
            $session = New-Object -ComObject Microsoft.Update.Session
            $result = $session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Driver'")
            $coll = New-Object -ComObject Microsoft.Update.UpdateColl
            foreach ($u in $result.Updates) {
              if ($wanted -contains $u.Title) { try { $u.AcceptEula() } catch {}; [void]$coll.Add($u) }
            }
            if ($coll.Count -eq 0) { Write-Output 'NOMATCH'; exit 0 }
            $dl = $session.CreateUpdateDownloader(); $dl.Updates = $coll; [void]$dl.Download()
            $inst = $session.CreateUpdateInstaller(); $inst.Updates = $coll
            $r = $inst.Install()
            [pscustomobject]@{ ResultCode = $r.ResultCode; RebootRequired = $r.RebootRequired } | ConvertTo-Json
            """, ct, timeout: TimeSpan.FromMinutes(20));

        progress.Report(r.Combined.Trim());

        if (r.TimedOut) return new(false, -1, false, "timed out");

        try
        {
            // NOMATCH has no brace, so FirstJson returns it unchanged, parsing throws, and the
            // catch reports failure with ResultCode 0.
            using var doc = JsonDocument.Parse(FirstJson(r.StdOut));
            // Only code 2 counts as success; 3 gives Succeeded false while keeping the code.
            var code = doc.RootElement.GetProperty("ResultCode").GetInt32();
            var reboot = doc.RootElement.TryGetProperty("RebootRequired", out var rb) && rb.GetBoolean();
            // OperationResultCode 2 = orcSucceeded, 3 = orcSucceededWithErrors.
            return new(code == 2, code, reboot, r.Combined);
        }
        catch
        {
            return new(false, r.ExitCode, false, r.Combined);
        }
    }

    private static async Task<ProcessRunResult> RunAsync(string script, CancellationToken ct,
        TimeSpan? timeout = null)
    {
        // EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces,
        // so the multi-line script needs no quoting on the command line.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        return await ProcessRunner.RunAsync("powershell",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            ct, timeout ?? Timeout);
    }

    /// <summary>ConvertTo-Json emits a bare object (not an array) when there is one result.</summary>
    private static IReadOnlyList<T> Deserialize<T>(string stdout)
    {
        stdout = stdout.Trim();
        if (string.IsNullOrEmpty(stdout)) return Array.Empty<T>();
        try
        {
            // A leading '[' means a list; anything else is read as one object and wrapped, and any
            // JSON error yields an empty list.
            return stdout.StartsWith('[')
                ? JsonSerializer.Deserialize<List<T>>(stdout) ?? []
                : [JsonSerializer.Deserialize<T>(stdout)!];
        }
        catch { return Array.Empty<T>(); }
    }

    /// <summary>WUA can write progress text ahead of the JSON - skip to the first object/array.</summary>
    private static string FirstJson(string s)
    {
        // With neither brace nor bracket the whole string is returned.
        var i = s.IndexOfAny(['{', '[']);
        return i < 0 ? s : s[i..];
    }
}
