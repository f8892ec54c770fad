/*
 * Ties an archive's SHA-1 hash to a preferred startup file and an install directory.
 */
namespace VelvoLio.Launcher;

public sealed record DosCompatibilityProfile(
    string ArchiveSha1,
    string PreferredEntryFile,
    string InstallDirectory);
