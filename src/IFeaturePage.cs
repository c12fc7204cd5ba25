namespace Syrenex;

/// <summary>
/// A page that does its first load when the main window shows it for the first time, not when it
/// is created.
/// </summary>
public interface IFeaturePage
{
    void OnFirstShown();
}
