namespace Syrenex;

/// <summary>What an outside command printed and how it ended. A timed-out run has exit code -1.</summary>
public sealed record ProcessRunResult(int ExitCode, string StdOut, string StdErr, bool TimedOut)
{
    /// <summary>Standard output, then standard error on the lines after it.</summary>
    public string Combined => StdErr.Length == 0 ? StdOut : StdOut + Environment.NewLine + StdErr;

    public bool Succeeded => ExitCode == 0 && !TimedOut;
}
