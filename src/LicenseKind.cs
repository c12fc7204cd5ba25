namespace Syrenex;

/// <summary>What the licence check found: a valid token, a token in its offline grace window, the
/// trial, or an ended trial.</summary>
public enum LicenseKind
{
    Pro,
    Grace,
    Trial,
    Expired
}
