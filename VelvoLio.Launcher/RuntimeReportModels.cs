namespace VelvoLio.Launcher;

/// Represents a diagnostic message with its severity.
public sealed record RuntimeDiagnosticItem(
    RuntimeDiagnosticSeverity Severity,
    string Message)
{
    /// Creates an informational diagnostic item.
    public static RuntimeDiagnosticItem Info(string message) =>
        new(RuntimeDiagnosticSeverity.Info, message);

    /// Creates a warning diagnostic item.
    public static RuntimeDiagnosticItem Warning(string message) =>
        new(RuntimeDiagnosticSeverity.Warning, message);

    /// Creates an error diagnostic item.
    public static RuntimeDiagnosticItem Error(string message) =>
        new(RuntimeDiagnosticSeverity.Error, message);
}

/// Represents the prerequisite check result for a runtime.
public sealed record RuntimePrerequisiteReport(
    RuntimeKind? Runtime,
    bool CanLaunch,
    string Summary,
    IReadOnlyList<RuntimeDiagnosticItem> Items)
{
    /// Builds a report whose summary is the first error, else the first warning, else a ready message.
    public static RuntimePrerequisiteReport Create(
        RuntimeKind? runtime,
        IReadOnlyList<RuntimeDiagnosticItem> items)
    {
        // Only errors block launch: CanLaunch is false exactly when an error exists, and warnings
        // can only change the summary.
        var firstError = items.FirstOrDefault(item => item.Severity == RuntimeDiagnosticSeverity.Error);
        var firstWarning = items.FirstOrDefault(item => item.Severity == RuntimeDiagnosticSeverity.Warning);
        // The summary takes the first matching item in list order, not the most serious-looking
        // one. With no error or warning it names the kind, e.g. "Dolphin prerequisites are
        // ready.", or uses "Runtime" when the kind is null.
        var summary = firstError?.Message
            ?? firstWarning?.Message
            ?? $"{runtime?.ToString() ?? "Runtime"} prerequisites are ready.";

        // Items are kept as given, including info, warning and error entries alike, so callers can
        // show or filter the full list.
        return new RuntimePrerequisiteReport(runtime, firstError is null, summary, items);
    }
}

/// Represents the outcome of searching for a runtime.
public sealed record RuntimeDiscoveryResult(
    bool Found,
    RuntimeProfile? Profile,
    string Message,
    IReadOnlyList<string> CheckedPaths)
{
    /// Creates a result for a found runtime profile.
    public static RuntimeDiscoveryResult Success(
        RuntimeProfile profile,
        IReadOnlyList<string> checkedPaths,
        string message) =>
        new(true, profile, message, checkedPaths);

    /// Creates a result for a runtime that was not found.
    public static RuntimeDiscoveryResult NotFound(
        IReadOnlyList<string> checkedPaths,
        string message) =>
        new(false, null, message, checkedPaths);
}

/// Represents the outcome of automatically configuring a runtime.
public sealed record RuntimeAutoConfigurationResult(
    RuntimeKind Kind,
    bool IsReady,
    bool WasUpdated,
    RuntimeProfile? Profile,
    string Message,
    IReadOnlyList<string> CheckedPaths)
{
    /// Creates a result for a ready runtime profile.
    public static RuntimeAutoConfigurationResult Ready(
        RuntimeProfile profile,
        bool profileWasSaved,
        string message) =>
        new(profile.Kind, true, profileWasSaved, profile, message, Array.Empty<string>());

    /// Creates a result for a runtime that could not be found.
    public static RuntimeAutoConfigurationResult NotFound(
        RuntimeKind kind,
        IReadOnlyList<string> checkedPaths,
        string message) =>
        new(kind, false, false, null, message, checkedPaths);
}
