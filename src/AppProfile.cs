namespace Syrenex;

/// <summary>A named list of winget package ids to install together.</summary>
public sealed class AppProfile
{
    public string Name { get; set; } = "";
    public List<string> PackageIds { get; set; } = new();
}
