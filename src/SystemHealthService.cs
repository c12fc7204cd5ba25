/*
 * Builds a plain-text hardware and Windows status report by running one PowerShell script. The
 * script queries CIM classes, formats each row with a Line helper into a padded key column, and
 * appends section headers to an array that is joined with newlines at the end. The C# side
 * base64-encodes the script, runs it with a two-minute limit, and returns the standard output. If
 * standard output is empty it returns the combined output instead, and on timeout it returns a
 * fixed message.
 */
using System.Text;

namespace Syrenex;

/// <summary>
/// A plain-text health report built from <c>powershell</c>'s CIM output so it
/// is readable rather than a raw WMI dump.
/// </summary>
public sealed class SystemHealthService
{
    public async Task<string> BuildReportAsync(CancellationToken ct = default)
    {
        // Fragments are joined with " ; ", so each one must be a complete statement.
        // SilentlyContinue lets a failing query yield empty values instead of stopping the report.
        // Line pads the key to 22 characters, left-aligned. FreePhysicalMemory is in kilobytes, so
        // dividing by 1MB gives gigabytes. Battery wear compares full to design capacity: 40000
        // against 50000 mWh gives (1 - 0.8) × 100 = 20%.
        var script = string.Join(" ; ",
            "$ErrorActionPreference='SilentlyContinue'",
            "function Line($k,$v){ '{0,-22} {1}' -f $k,$v }",

            "$os=Get-CimInstance Win32_OperatingSystem",
            "$cs=Get-CimInstance Win32_ComputerSystem",
            "$cpu=Get-CimInstance Win32_Processor | Select-Object -First 1",
            "$bios=Get-CimInstance Win32_BIOS",
            "$board=Get-CimInstance Win32_BaseBoard",

            "$out=@()",
            "$out+=\"SYRENEX SYSTEM HEALTH REPORT  -  $(Get-Date -Format 'yyyy-MM-dd HH:mm')\"",
            "$out+=('='*64)",
            "$out+=''",
            "$out+='[ System ]'",
            "$out+=Line 'Machine' ($cs.Manufacturer+' '+$cs.Model)",
            "$out+=Line 'Windows' ($os.Caption+'  '+$os.Version+' (build '+$os.BuildNumber+')')",
            "$out+=Line 'Installed' ($os.InstallDate.ToString('yyyy-MM-dd'))",
            "$out+=Line 'Last boot' ($os.LastBootUpTime.ToString('yyyy-MM-dd HH:mm'))",
            "$out+=Line 'BIOS' ($bios.SMBIOSBIOSVersion+'  '+$bios.ReleaseDate)",
            "$out+=Line 'Motherboard' ($board.Manufacturer+' '+$board.Product)",
            "$out+=''",
            "$out+='[ CPU / memory ]'",
            "$out+=Line 'Processor' $cpu.Name.Trim()",
            "$out+=Line 'Cores' \"$($cpu.NumberOfCores) cores / $($cpu.NumberOfLogicalProcessors) threads\"",
            "$ramGb=[math]::Round($cs.TotalPhysicalMemory/1GB,1)",
            "$freeGb=[math]::Round($os.FreePhysicalMemory/1MB,1)",
            "$out+=Line 'RAM' \"$ramGb GB total, $freeGb GB free\"",
            "$out+=''",
            "$out+='[ Graphics ]'",
            "foreach($g in Get-CimInstance Win32_VideoController){ if($g.Name){ $out+=Line 'GPU' ($g.Name+'  (driver '+$g.DriverVersion+')') } }",
            "$out+=''",

            "$out+='[ Storage ]'",
            "try { foreach($d in Get-PhysicalDisk){ $szGb=[math]::Round($d.Size/1GB); $out+=Line ('Disk '+$d.DeviceId) \"$($d.FriendlyName)  $szGb GB  $($d.MediaType)  health: $($d.HealthStatus)\" } } catch {}",
            "foreach($v in Get-CimInstance Win32_LogicalDisk -Filter \"DriveType=3\"){ $tot=[math]::Round($v.Size/1GB,1); $fr=[math]::Round($v.FreeSpace/1GB,1); $out+=Line ('Volume '+$v.DeviceID) \"$fr GB free of $tot GB\" }",
            "$out+=''",

            "$out+='[ Battery ]'",
            "$bat=Get-CimInstance Win32_Battery",
            "if($bat){ $full=(Get-CimInstance -Namespace root\\wmi -Class BatteryFullChargedCapacity).FullChargedCapacity; $design=(Get-CimInstance -Namespace root\\wmi -Class BatteryStaticData).DesignedCapacity; if($design -and $full){ $wear=[math]::Round((1-($full/$design))*100,1); $out+=Line 'Battery wear' \"$wear%  (design $design mWh, now $full mWh)\" }; $out+=Line 'Charge' \"$($bat.EstimatedChargeRemaining)%\" } else { $out+=Line 'Battery' 'none (desktop)' }",
            "$out+=''",

            "$out+='[ Windows state ]'",
            "$act=Get-CimInstance SoftwareLicensingProduct -Filter \"Name like 'Windows%' AND PartialProductKey IS NOT NULL\" | Select-Object -First 1",
            "$actTxt=switch($act.LicenseStatus){1{'Activated'}0{'Unlicensed'}2{'OOB grace'}5{'Notification'}default{\"Status $($act.LicenseStatus)\"}}",
            "$out+=Line 'Activation' $actTxt",
            "$pending=$false",
            "if(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending'){$pending=$true}",
            "if(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired'){$pending=$true}",
            "$out+=Line 'Pending reboot' $(if($pending){'YES'}else{'no'})",
            "$out+=Line '.NET runtime' ([System.Runtime.InteropServices.RuntimeInformation]::FrameworkDescription)",
            "$out -join [Environment]::NewLine");

        // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces, so the script's many quotes need no escaping on the command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var result = await ProcessRunner.RunAsync(
            "powershell", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            ct, TimeSpan.FromMinutes(2));

        // A timed-out run returns only this message, even if some output was captured.
        if (result.TimedOut) return "System health report timed out.";
        // Empty standard output usually means the script failed, so the combined output, which may
        // contain the error text, is returned instead.
        return string.IsNullOrWhiteSpace(result.StdOut) ? result.Combined.Trim() : result.StdOut.Trim();
    }
}
