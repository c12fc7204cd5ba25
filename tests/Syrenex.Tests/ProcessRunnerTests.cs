/*
 * Runs real programs through ProcessRunner.RunAsync to check its result: exit code, separate and
 * combined output, a timeout that ends the process early, cancellation that throws, and a program
 * that can't be found.
 */
using System.ComponentModel;

namespace Syrenex.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public async Task RunAsync_CapturesBothStreams_KillsOnTimeoutOrCancel_AndThrowsForAMissingProgram()
    {
        var r = await ProcessRunner.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"", CancellationToken.None, TimeSpan.FromSeconds(20));
        Assert.Equal(3, r.ExitCode);
        Assert.False(r.Succeeded);
        Assert.Equal("out", r.StdOut.Trim());
        // Combined holds stdout and stderr together, here out followed by err.
        Assert.Matches(@"^out\s+err\s*$", r.Combined);

        var ok = await ProcessRunner.RunAsync("sh", "-c \"exit 0\"", CancellationToken.None, TimeSpan.FromSeconds(20));
        Assert.True(ok.Succeeded);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var slow = await ProcessRunner.RunAsync("sleep", "30", CancellationToken.None, TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut);
        Assert.False(slow.Succeeded);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));

        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ProcessRunner.RunAsync("sleep", "30", cts.Token, TimeSpan.FromSeconds(20)));
        // The watch runs on from the timed-out call, so both 30-second sleeps together took under
        // 10 seconds.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));

        // Starting a program that can't be found throws Win32Exception.
        await Assert.ThrowsAsync<Win32Exception>(
            () => ProcessRunner.RunAsync("syrenex-no-such-program", "", CancellationToken.None, TimeSpan.FromSeconds(5)));
    }
}
