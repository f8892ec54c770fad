/*
 * Builds launch plans through two factories. A ready plan carries a runtime, an executable and a
 * working directory; an unavailable one carries none of them, no arguments and an empty entry
 * file.
 */
namespace VelvoLio.Launcher;

/// <summary>
/// The runtime command line for one game, or the reason no launch is possible.
/// </summary>
public sealed record RuntimeLaunchPlan(
    string GameId,
    bool IsReady,
    RuntimeKind? Runtime,
    string? ExecutablePath,
    string? WorkingDirectory,
    IReadOnlyList<string> Arguments,
    string EntryFilePath,
    string Message)
{
    /// <summary>
    /// A null game id becomes empty, and the message names the runtime, e.g. "Dolphin launch plan
    /// is ready."
    /// </summary>
    public static RuntimeLaunchPlan Ready(
        string? gameId,
        RuntimeKind runtime,
        string executablePath,
        string workingDirectory,
        IReadOnlyList<string> arguments,
        string entryFilePath)
        => new(gameId ?? string.Empty, true, runtime, executablePath, workingDirectory, arguments, entryFilePath,
            $"{runtime} launch plan is ready.");

    public static RuntimeLaunchPlan Unavailable(string? gameId, string message)
        => new(gameId ?? string.Empty, false, null, null, null, [], string.Empty, message);
}
