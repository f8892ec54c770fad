/*
 * Reports the outcome of preparing a DOS archive for launch; the factory methods pair each state
 * with its message and decide whether a context and candidates are present.
 */
namespace VelvoLio.Launcher;

public sealed record DosArchivePreparationResult(
    DosArchivePreparationState State,
    string Message,
    DosLaunchContext? Context,
    IReadOnlyList<DosLaunchCandidateOption> Candidates)
{
    public static DosArchivePreparationResult Ready(
        DosLaunchContext context,
        IReadOnlyList<DosLaunchCandidateOption> candidates)
    {
        // Only this state carries a launch context; the candidates are passed through as given.
        return new DosArchivePreparationResult(
            DosArchivePreparationState.Ready,
            "DOS archive workspace is ready.",
            context,
            candidates);
    }

    public static DosArchivePreparationResult NeedsSelection(IReadOnlyList<DosLaunchCandidateOption> candidates)
    {
        return new DosArchivePreparationResult(
            DosArchivePreparationState.NeedsSelection,
            candidates.Count == 0
                ? "The DOS archive contains no safe BAT, COM, or EXE launch candidates."
                : "Choose a DOS startup program before launch.",
            null,
            candidates);
    }

    public static DosArchivePreparationResult Failed(string message)
    {
        return new DosArchivePreparationResult(
            DosArchivePreparationState.Failed,
            message,
            null,
            []);
    }
}
