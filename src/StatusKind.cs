namespace Syrenex;

/// <summary>
/// The kind of a row's status text. Installed comes first, so a row whose kind was never derived
/// matches the "Installed" text rows start with.
/// </summary>
public enum StatusKind
{
    Installed,
    Available,
    Working,
    Failed,
    Other
}
