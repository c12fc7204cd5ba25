namespace Syrenex;

/// <summary>The heading a cleanup category is listed under.</summary>
public enum CleanupGroup
{
    TempCache,
    System,
    Browsers
}
