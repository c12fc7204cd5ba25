namespace Syrenex;

public static class StatusKinds
{
    /// <summary>
    /// Text ending in "..." is work in progress ("Installing..."); text naming a failure is Failed;
    /// "Available" is an offered update; "Installed", "Updated" and "Removed" are done; anything
    /// else is Other.
    /// </summary>
    public static StatusKind FromText(string text)
    {
        var t = text.Trim();
        if (t.EndsWith("...", StringComparison.Ordinal)) return StatusKind.Working;
        if (t.Contains("fail", StringComparison.OrdinalIgnoreCase)) return StatusKind.Failed;
        if (t.Equals("Available", StringComparison.OrdinalIgnoreCase)) return StatusKind.Available;
        return t.ToLowerInvariant() is "installed" or "updated" or "removed" ? StatusKind.Installed : StatusKind.Other;
    }
}
