/*
 * Snapshot of a scheduled task's state; NotInstalled is the empty, not-installed value.
 */
namespace Syrenex;

public sealed record ScheduledTaskStatus(bool Installed, string ScheduleType, string NextRun, string LastRun, string LastResult)
{
    public static readonly ScheduledTaskStatus NotInstalled = new(false, "", "", "", "");
}
