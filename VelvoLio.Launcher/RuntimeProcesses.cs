/*
 * Runs a game's runtime through a separate host process and talks to that host afterwards. Start
 * passes a fresh session id, the working directory, the executable and the plan's arguments on the
 * host's command line. The controller then reaches the same host through a named pipe whose name
 * ends in that session id, writing one JSON request line and reading one JSON reply line.
 * RuntimeHostPipe and RuntimeHostRequest are internal but shared with VelvoLio.RuntimeHost through
 * the assembly attribute, so both sides use the same pipe name and commands.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("VelvoLio.RuntimeHost")]

namespace VelvoLio.Launcher;

public sealed record RuntimeStartResult(bool Started, int? ProcessId, string? SessionId, string Message);

public sealed record RuntimeProcessStatus(bool IsRunning, int? ChildProcessId, string Message);

public sealed record RuntimeStopResult(bool Success, string Message);

/// <summary>
/// Starts a ready launch plan through VelvoLio.RuntimeHost, found beside the application, which owns the runtime process.
/// </summary>
public static class RuntimeProcessLauncher
{
    public static RuntimeStartResult Start(RuntimeLaunchPlan plan)
    {
        // A plan that is not ready, or that lacks an executable or working directory, returns its
        // own message as the failure reason.
        if (!plan.IsReady || plan.ExecutablePath is null || plan.WorkingDirectory is null)
        {
            return new(false, null, null, plan.Message);
        }

        var hostPath = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? RuntimeHostPipe.HostName + ".exe" : RuntimeHostPipe.HostName);
        if (!File.Exists(hostPath))
        {
            return new(false, null, null, $"The runtime host was not found at {hostPath}.");
        }

        // The "N" format gives 32 hex digits with no hyphens, and this string becomes part of the
        // pipe name.
        var sessionId = Guid.NewGuid().ToString("N");
        var startInfo = new ProcessStartInfo(hostPath, [sessionId, plan.WorkingDirectory, plan.ExecutablePath, .. plan.Arguments])
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            // Disposing the Process object only releases its handle; the host keeps running, and
            // its id is returned to the caller.
            using var host = Process.Start(startInfo)!;
            return new(true, host.Id, sessionId, $"Started {plan.Runtime} for game {plan.GameId} (runtime host process {host.Id}).");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            return new(false, null, null, $"The runtime host could not be started: {exception.Message}");
        }
    }
}

/// <summary>
/// Asks a session's runtime host, through its control pipe, for the runtime's status or to stop it.
/// </summary>
public static class RuntimeProcessController
{
    private const int ConnectTimeoutMilliseconds = 1500;

    public static async Task<RuntimeProcessStatus> GetStatusAsync(string sessionId)
    {
        var (reply, error) = await SendAsync<RuntimeProcessStatus>(sessionId, RuntimeHostPipe.StatusCommand);
        return reply ?? new(false, null, error);
    }

    public static async Task<RuntimeStopResult> RequestStopAsync(string sessionId)
    {
        var (reply, error) = await SendAsync<RuntimeStopResult>(sessionId, RuntimeHostPipe.StopCommand);
        return reply ?? new(false, error);
    }

    private static async Task<(T? Reply, string Error)> SendAsync<T>(string sessionId, string command)
        where T : class
    {
        try
        {
            // The whole exchange is bounded to five seconds, while connecting alone may take at
            // most 1.5 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await using var pipe = new NamedPipeClientStream(".", RuntimeHostPipe.Name(sessionId), PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, timeout.Token);
            await RuntimeHostPipe.WriteLineAsync(pipe, new RuntimeHostRequest(command), timeout.Token);
            var reply = await RuntimeHostPipe.ReadLineAsync<T>(pipe, timeout.Token);
            // Callers use this error text only when the reply is null, which happens when the host
            // closed the pipe before writing a line.
            return (reply, $"The runtime host for session {sessionId} closed its control pipe without a reply.");
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or OperationCanceledException or
            JsonException or UnauthorizedAccessException)
        {
            // Exceptions outside this list propagate to the caller.
            return (null, $"The runtime host for session {sessionId} could not be reached: {exception.Message}");
        }
    }
}

internal sealed record RuntimeHostRequest(string Command);

/// <summary>
/// The control pipe between the launcher and VelvoLio.RuntimeHost: one JSON line request, one JSON line reply.
/// </summary>
internal static class RuntimeHostPipe
{
    internal const string HostName = "VelvoLio.RuntimeHost";
    internal const string StatusCommand = "status";
    internal const string StopCommand = "stop";

    /// <summary>
    /// E.g. session "ab12" gives the pipe name "VelvoLio.RuntimeHost.ab12".
    /// </summary>
    internal static string Name(string sessionId) => HostName + "." + sessionId;

    internal static async Task WriteLineAsync<T>(Stream pipe, T message, CancellationToken cancellationToken)
    {
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(message), cancellationToken);
        // The JSON serializer escapes newlines inside strings, so this byte is the only line break
        // and it ends the message.
        pipe.WriteByte((byte)'\n');
        await pipe.FlushAsync(cancellationToken);
    }

    internal static async Task<T?> ReadLineAsync<T>(Stream pipe, CancellationToken cancellationToken)
        where T : class
    {
        // leaveOpen keeps the pipe usable after the reader is disposed, and a null line means the
        // other end closed without replying.
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var line = await reader.ReadLineAsync(cancellationToken);
        return line is null ? null : JsonSerializer.Deserialize<T>(line);
    }
}
