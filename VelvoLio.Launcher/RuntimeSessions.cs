using System.Diagnostics;

namespace VelvoLio.Launcher;

/// <summary>The one active runtime session, kept so a restarted launcher can find its runtime host again.</summary>
public sealed record PersistedRuntimeSession(string SessionId, string GameId, int RuntimeHostProcessId, DateTimeOffset StartedAtUtc);

/// <summary>
/// The journal holds one file, so saving a session overwrites whichever session was recorded
/// before.
/// </summary>
public static class RuntimeSessionJournal
{
    private static string JournalPath => LauncherDataFiles.UnderDataRoot("runtime-session.json");

    public static void Save(PersistedRuntimeSession session) => LauncherDataFiles.WriteJson(JournalPath, session);

    public static PersistedRuntimeSession? Load() => LauncherDataFiles.ReadJson<PersistedRuntimeSession>(JournalPath);

    /// <summary>Removes the journal only when it records the given session.</summary>
    public static void Clear(string sessionId)
    {
        // The ordinal id match keeps an older session that finishes late from deleting the journal
        // of a newer one.
        if (string.Equals(Load()?.SessionId, sessionId, StringComparison.Ordinal))
        {
            File.Delete(JournalPath);
        }
    }
}

public sealed record RuntimePlaySessionResult(string GameId, long AccumulatedSeconds)
{
    private const int SyncThresholdSeconds = 10;

    /// <summary>
    /// A session of exactly 10 seconds meets the threshold; 9 does not.
    /// </summary>
    public bool MeetsSyncThreshold => AccumulatedSeconds >= SyncThresholdSeconds;
}

/// <summary>Measures one runtime session's play time from its start until <see cref="Complete"/>.</summary>
public sealed class RuntimePlaySessionTimer(string sessionId, string gameId)
{
    /// <summary>
    /// Timing starts when the timer is constructed.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public string SessionId { get; } = sessionId;

    /// <summary>
    /// Elapsed seconds are truncated, not rounded: 9.9 s becomes 9 and misses the sync threshold.
    /// </summary>
    public RuntimePlaySessionResult Complete() => new(gameId, (long)_stopwatch.Elapsed.TotalSeconds);
}
