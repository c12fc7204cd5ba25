namespace Syrenex;

/// <summary>One update offered by Windows Update.</summary>
public sealed record WindowsUpdateItem(string Title);
