/*
 * Starts real processes. RuntimeProcessLauncher.Start launches VelvoLio.RuntimeHost, which starts
 * the fake-emulator program from the stubs folder. RuntimeProcessController reaches the host by
 * session id for status and stop requests. The emulator's working directory and arguments are read
 * back from the file named by VELVOLIO_FAKE_EMULATOR_RECORD. Because the host runs on its own,
 * waits poll against a deadline, and a finally block kills the host's tree if it is still alive.
 */
using System.Diagnostics;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

/// <summary>
/// A launch plan run through VelvoLio.RuntimeHost and the emulator stand-in, its control pipe, journal and play timer.
/// </summary>
public sealed class RuntimeHostTests
{
    private static async Task<T> WaitUntil<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        // Polls every 100 ms for up to 15 seconds. It returns the last probed value whether or not
        // done held, so callers still assert on that value.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        var value = await probe();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            value = await probe();
        }

        return value;
    }

    private static string FakeEmulator()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs", "emulator", "fake-emulator");
    }

    [Fact]
    public async Task ReadyPlan_RunsThroughHost_ReportsStatusJournalsAndStops()
    {
        var workingDirectory = NewDirectory();
        var record = Path.Combine(workingDirectory, "record.txt");
        Environment.SetEnvironmentVariable("VELVOLIO_FAKE_EMULATOR_RECORD", record);
        // The file name contains a space, so it must reach the emulator as one argument.
        var plan = RuntimeLaunchPlan.Ready("701", RuntimeKind.Dolphin, FakeEmulator(), workingDirectory,
            ["-b", "-e", "game file.iso"], "game file.iso");

        var result = RuntimeProcessLauncher.Start(plan);

        Assert.True(result.Started, result.Message);
        using var host = Process.GetProcessById(result.ProcessId!.Value);
        try
        {
            Assert.Equal("VelvoLio.RuntimeHost", host.ProcessName);
            var status = await WaitUntil(() => RuntimeProcessController.GetStatusAsync(result.SessionId!), status => status.IsRunning);
            Assert.True(status.IsRunning, status.Message);
            // The status reports the emulator's process, which is separate from the host.
            Assert.NotEqual(host.Id, status.ChildProcessId);
            // Expects four lines: the working directory first, then the three arguments.
            var recorded = await WaitUntil(() => Task.FromResult(File.Exists(record) ? File.ReadAllLines(record) : []), lines => lines.Length == 4);
            Assert.Equal([workingDirectory, "-b", "-e", "game file.iso"], recorded);

            RuntimeSessionJournal.Save(new PersistedRuntimeSession(result.SessionId!, plan.GameId, host.Id, DateTimeOffset.UtcNow));
            // Clearing a different session id must leave the saved entry in place.
            RuntimeSessionJournal.Clear("another-session");
            Assert.Equal(host.Id, RuntimeSessionJournal.Load()?.RuntimeHostProcessId);

            var stop = await RuntimeProcessController.RequestStopAsync(result.SessionId!);

            Assert.True(stop.Success, stop.Message);
            Assert.True(host.WaitForExit(15000), "The runtime host did not exit after its runtime was stopped.");
            // After the stop, the emulator's process id no longer resolves to a process.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(status.ChildProcessId!.Value));
            RuntimeSessionJournal.Clear(result.SessionId!);
            Assert.Null(RuntimeSessionJournal.Load());
        }
        finally
        {
            // Kills the host and its children together if an assertion failed before they exited.
            if (!host.HasExited) host.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task UnknownSession_IsNotRunningAndCannotBeStopped()
    {
        var status = await RuntimeProcessController.GetStatusAsync("no-such-session");
        var stop = await RuntimeProcessController.RequestStopAsync("no-such-session");

        Assert.False(status.IsRunning);
        Assert.Null(status.ChildProcessId);
        Assert.Contains("no-such-session", status.Message);
        Assert.False(stop.Success);
    }

    [Fact]
    public void Start_RefusesPlanThatIsNotReady()
    {
        var result = RuntimeProcessLauncher.Start(RuntimeLaunchPlan.Unavailable("702", "No Dolphin runtime is configured."));

        // A plan that is not ready yields no process or session id, and its message is passed
        // through unchanged.
        Assert.Equal(new RuntimeStartResult(false, null, null, "No Dolphin runtime is configured."), result);
    }

    [Fact]
    public void ControllerScan_IsUnavailableWithoutXInput()
    {
        var report = WindowsGameControllerScanner.Scan();

        // Expected to be available exactly when running on Windows, and the summary mentions
        // XInput either way.
        Assert.Equal(OperatingSystem.IsWindows(), report.IsAvailable);
        Assert.Contains("XInput", report.Summary);
    }
}
