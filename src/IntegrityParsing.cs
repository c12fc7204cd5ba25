namespace Syrenex;

/// <summary>
/// Turns raw SFC/DISM output into a <see cref="RepairOutcome"/>. Kept free of
/// process and registry code so the wording rules can be unit-tested directly.
/// </summary>
public static class IntegrityParsing
{
    public static RepairOutcome ParseSfc(string output)
    {
        // Output can carry embedded NUL characters, which would split the phrases matched below,
        // so they are removed before any search.
        var text = output.Replace("\0", "");

        if (text.Contains("did not find any integrity violations", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Clean;

        if (text.Contains("successfully repaired", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Repaired;

        if (text.Contains("unable to fix", StringComparison.OrdinalIgnoreCase)
            || text.Contains("could not perform the requested operation", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Unfixable;

        return RepairOutcome.Failed;
    }

    public static RepairOutcome ParseDism(string output)
    {
        // A restore run prints its success line whether or not there was anything to fix; only
        // the repaired line means corruption was found and mended.
        if (output.Contains("The component store corruption was repaired", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Repaired;

        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Clean;

        // Any other run that reports plain success is treated as Clean.
        if (output.Contains("The operation completed successfully", StringComparison.OrdinalIgnoreCase))
            return RepairOutcome.Clean;

        return RepairOutcome.Failed;
    }
}
