namespace Syrenex;

/// <summary>Where a startup item is registered.</summary>
public enum StartupKind
{
    RunHkcu,
    RunHklm,
    RunHklm32,
    StartupFolderUser,
    StartupFolderCommon,
    ScheduledTask
}
