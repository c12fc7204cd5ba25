namespace Syrenex;

/// <summary>Outcome categories shared by the repair tools.</summary>
public enum RepairOutcome
{
    /// <summary>Nothing was wrong.</summary>
    Clean,
    /// <summary>Problems were found and fixed.</summary>
    Repaired,
    /// <summary>Problems were found but could not be corrected with the tool run.</summary>
    Unfixable,
    /// <summary>The tool stopped before it could finish (permission, tool error, timeout).</summary>
    Failed
}

/// <summary>A finished repair run: headline outcome, one-line summary and raw output.</summary>
public sealed record RepairResult(RepairOutcome Outcome, string Summary, string Raw)
{
    /// <summary>True when the machine is healthy now (clean) or was repaired.</summary>
    public bool Ok => Outcome is RepairOutcome.Clean or RepairOutcome.Repaired;
}

/// <summary>One critical or error event from the System log.</summary>
public sealed record CriticalEvent(string Time, int Id, string Source, string Message);

/// <summary>A loaded driver whose Windows signature could not be verified.</summary>
public sealed record UnsignedDriver(string Name, string DisplayName, string Path);
