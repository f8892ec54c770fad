/*
 * Starts the executable named by the third argument, passing the remaining arguments, and runs a
 * pipe server loop alongside the wait for that process. Both share the started Process: the loop
 * reports its state or kills it on request, while the main flow waits for exit, cancels the loop's
 * token, awaits the loop, then returns the exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using VelvoLio.Launcher;

// VelvoLio.RuntimeHost owns one runtime process: it starts it, answers status and stop requests on the session's
// control pipe, and exits with the runtime's exit code when the runtime exits.
if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: VelvoLio.RuntimeHost <sessionId> <workingDirectory> <executablePath> [arguments...]");
    // Exit code 2 marks bad usage, distinct from 1 for a runtime that failed to start.
    return 2;
}

// With exactly three arguments, args[3..] is empty and the runtime gets no arguments.
var startInfo = new ProcessStartInfo(args[2], args[3..]) { WorkingDirectory = args[1], UseShellExecute = false };

Process runtime;
try
{
    runtime = Process.Start(startInfo)!;
}
catch (Win32Exception exception)
{
    Console.Error.WriteLine($"The runtime {args[2]} could not be started: {exception.Message}");
    return 1;
}

using var runtimeExited = new CancellationTokenSource();
var serving = ServeAsync(RuntimeHostPipe.Name(args[0]), runtime, runtimeExited.Token);
await runtime.WaitForExitAsync();
runtimeExited.Cancel();
await serving;
return runtime.ExitCode;

static async Task ServeAsync(string pipeName, Process runtime, CancellationToken cancellationToken)
{
    try
    {
        while (true)
        {
            // A new instance is created each iteration, so each connection gets at most one
            // request and one reply before the pipe is disposed.
            await using var pipe = new NamedPipeServerStream(
                pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(cancellationToken);
            // This limit covers reading and replying; it does not watch the exit token, so
            // shutdown can wait up to five seconds for an exchange in progress.
            using var exchange = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                // A missing request or an unknown command gives null, so nothing is written back.
                object? reply = (await RuntimeHostPipe.ReadLineAsync<RuntimeHostRequest>(pipe, exchange.Token))?.Command switch
                {
                    RuntimeHostPipe.StatusCommand => runtime.HasExited
                        ? new RuntimeProcessStatus(false, runtime.Id, $"Runtime process {runtime.Id} has exited.")
                        : new RuntimeProcessStatus(true, runtime.Id, $"Runtime process {runtime.Id} is running."),
                    RuntimeHostPipe.StopCommand => Stop(runtime),
                    _ => null
                };
                if (reply is not null) await RuntimeHostPipe.WriteLineAsync(pipe, reply, exchange.Token);
            }
            catch (Exception exception) when (exception is IOException or JsonException or OperationCanceledException)
            {
                // The client went away, stalled or sent something other than a request; serve the next one.
            }
        }
    }
    catch (OperationCanceledException)
    {
        // The runtime has exited.
    }
}

static RuntimeStopResult Stop(Process runtime)
{
    try
    {
        // Kill does not wait for the exit; the main flow's wait sees it, which is why the reply
        // says the process is being stopped.
        runtime.Kill(entireProcessTree: true);
        return new(true, $"Runtime process {runtime.Id} is being stopped.");
    }
    catch (Exception exception) when (exception is Win32Exception or AggregateException)
    {
        return new(false, $"Runtime process {runtime.Id} could not be stopped: {exception.Message}");
    }
}
