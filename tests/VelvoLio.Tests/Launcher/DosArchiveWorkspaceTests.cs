/*
 * Exercises DosArchiveWorkspace.Prepare, which reads a DOS game's zip, lists runnable candidates,
 * picks an entry and extracts into a workspace. Saved choices come from
 * DosArchiveWorkspace.SaveSelection and are removed by DosLaunchSelectionStore.Clear, keyed by
 * game id and archive checksum. Each test writes a real zip into a new directory through the
 * TestSupport helpers and wraps it as cached content for game 301. Order within a test matters: a
 * save must come before the Prepare call that should remember it, and a clear before the one that
 * should not. The last test passes a ready context to RuntimeLaunchPlanner to check the DOSBox
 * arguments and the generated configuration.
 */
using VelvoLio.FolioSpace;
using VelvoLio.Launcher;
using static VelvoLio.Tests.TestSupport;

namespace VelvoLio.Tests.Launcher;

public sealed class DosArchiveWorkspaceTests
{
    private static readonly FolioSpaceGame DosGame = Game("301", "dos", "game.zip");

    /// <summary>
    /// Builds content whose directory, main file and entry file all point at the zip. The given
    /// checksum serves as the archive revision, and the optional entry and dosLaunch act as
    /// manifest data.
    /// </summary>
    private static CachedGameContent Archive(string sha1, (string Name, string Content)[] entries, FolioSpaceDosLaunch? dosLaunch = null, string? entry = null)
    {
        var zip = WriteZip(NewDirectory(), "game.zip", entries);
        return new CachedGameContent("301", Path.GetDirectoryName(zip)!, zip, zip, [], sha1, entry, dosLaunch);
    }

    [Fact]
    public void Prepare_ChoosesTheOneStartScriptAtTheRoot()
    {
        // Only PLAY.BAT and SETUP.BAT sit at the root. SETUP.BAT is flagged as a likely tool,
        // which leaves PLAY.BAT as the single start script to fall back on.
        var content = Archive("A1", [("PLAY.BAT", "game"), ("SETUP.BAT", "setup"), ("GAME/GAME.EXE", "exe")]);

        var result = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: true);

        Assert.Equal(DosArchivePreparationState.Ready, result.State);
        Assert.True(result.Context!.UsesAutomaticFallback);
        Assert.Equal("PLAY.BAT", result.Context.EntryRelativePath);
        // The entry is read from the extracted workspace copy, not from inside the zip.
        Assert.Equal("game", File.ReadAllText(result.Context.EntryFilePath!));
        Assert.Contains(".velvolio-dos-archive", result.Context.EntryFilePath);
        Assert.True(result.Candidates.Single(item => item.RelativePath == "SETUP.BAT").IsLikelyTool);
    }

    [Fact]
    public void Prepare_AsksForASelectionThenUsesTheSavedOneUntilCleared()
    {
        (string, string)[] entries = [("START.EXE", "a"), ("RUN.COM", "b"), ("INSTALL.EXE", "c")];
        var content = Archive("B2", entries);

        // There are three root programs and no saved choice, so automatic selection cannot settle
        // on one and Prepare asks the user to choose.
        var first = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: true);
        // An explicit entry argument is accepted even with automatic selection off.
        var chosen = DosArchiveWorkspace.Prepare(DosGame, content, "RUN.COM", allowAutomaticSelection: false);
        DosArchiveWorkspace.SaveSelection("301", chosen.Context!.ArchiveSha1, chosen.Context.EntryRelativePath);
        var remembered = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: false);
        // The same entries under checksum C3 do not inherit the choice saved for B2.
        var newRevision = DosArchiveWorkspace.Prepare(DosGame, Archive("C3", entries), allowAutomaticSelection: false);
        DosLaunchSelectionStore.Clear("301", "B2");
        var cleared = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: false);

        Assert.Equal(DosArchivePreparationState.NeedsSelection, first.State);
        // Candidates come back in alphabetical order, not in archive order.
        Assert.Equal(["INSTALL.EXE", "RUN.COM", "START.EXE"], first.Candidates.Select(item => item.RelativePath));
        Assert.Equal(DosArchivePreparationState.Ready, chosen.State);
        Assert.Equal("RUN.COM", remembered.Context!.EntryRelativePath);
        Assert.Equal(DosArchivePreparationState.NeedsSelection, newRevision.State);
        Assert.Equal(DosArchivePreparationState.NeedsSelection, cleared.State);
    }

    [Fact]
    public void Prepare_PrefersTheAuthoritativeManifestEntryUntilAChoiceIsSaved()
    {
        // A curated launch with DATA as the working directory, -fast as the argument and one
        // keymap hint. The content's entry BIN/START.EXE is what the test expects to be used as
        // authoritative.
        var dosLaunch = new FolioSpaceDosLaunch("curated", "DATA", null, null, null, ["-fast"],
            new Dictionary<string, string> { ["F1"] = "Help" });
        var content = Archive("D4", [("PLAY.BAT", "p"), ("BIN/START.EXE", "s"), ("DATA/LEVEL.DAT", "d")], dosLaunch, "BIN/START.EXE");

        var context = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: true).Context!;
        // A saved choice overrides the authoritative entry, and the test expects it to drop the
        // manifest's arguments as well.
        DosArchiveWorkspace.SaveSelection("301", "D4", "PLAY.BAT");
        var saved = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: true).Context!;
        DosLaunchSelectionStore.Clear("301", "D4");
        var cleared = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: true).Context!;

        Assert.Equal("PLAY.BAT", saved.EntryRelativePath);
        Assert.False(saved.UsesAuthoritativeEntry || saved.UsesAutomaticFallback);
        Assert.Empty(saved.Arguments);
        Assert.True(cleared.UsesAuthoritativeEntry);
        Assert.Equal("BIN/START.EXE", cleared.EntryRelativePath);
        Assert.True(context.UsesAuthoritativeEntry);
        Assert.Equal("BIN/START.EXE", context.EntryRelativePath);
        Assert.Equal(["-fast"], context.Arguments);
        Assert.Equal("Help", context.KeymapHints["F1"]);
        // The working directory is DATA beside BIN. Taking the directory of BIN/START.EXE twice
        // reaches the extraction root, and DATA is joined onto that root.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(context.EntryFilePath))!, "DATA"), context.WorkingDirectory);
    }

    [Fact]
    public void Prepare_RefusesUnsafeOrCorruptArchivesAndExtractsNothing()
    {
        // The second entry names a path above the archive root.
        var escaping = Archive("E5", [("PLAY.BAT", "p"), ("../EVIL.BAT", "x")]);
        var corrupt = Archive("F6", [("PLAY.BAT", "p")]);
        // Overwrites the written zip with a few raw bytes, leaving a file that Prepare cannot
        // read.
        File.WriteAllBytes(corrupt.MainFilePath, [0x50, 0x4B, 0x03, 0x04, 1, 2, 3]);

        var escaped = DosArchiveWorkspace.Prepare(DosGame, escaping, allowAutomaticSelection: true);
        var broken = DosArchiveWorkspace.Prepare(DosGame, corrupt, allowAutomaticSelection: true);

        Assert.Equal(DosArchivePreparationState.Failed, escaped.State);
        Assert.Contains("EVIL.BAT", escaped.Message);
        // Nothing may be extracted for E5, not even the harmless PLAY.BAT. The workspace folder
        // for that checksum must not exist at all.
        Assert.False(Directory.Exists(Path.Combine(DataRoot, "DOS", "game-301", ".velvolio-dos-archive", "E5")));
        Assert.Equal(DosArchivePreparationState.Failed, broken.State);
    }

    [Fact]
    public void ReadyContext_PlansDosboxWithTheGeneratedConfiguration()
    {
        var runtime = NewDirectory();
        var executable = WriteFile(runtime, "dosbox.exe");
        var dosLaunch = new FolioSpaceDosLaunch("curated", "BIN", "GAMES", null, null, ["-fast"]);
        var content = Archive("A7", [("BIN/START.EXE", "s")], dosLaunch, "BIN/START.EXE");
        var context = DosArchiveWorkspace.Prepare(DosGame, content, allowAutomaticSelection: false).Context!;
        // A DOSBox Staging profile discovered from a folder that holds only the executable.
        var profiles = new RuntimeProfileDocument([RuntimeAutoConfigurator.DiscoverDosboxStaging([executable]).Profile!]);

        var plan = RuntimeLaunchPlanner.CreatePlan(DosGame, content, profiles, prepareWritableContent: true, dosLaunchContext: context);
        var report = RuntimePrerequisiteDiagnostics.Evaluate(DosGame, content, plan);

        var generated = Path.Combine(context.WorkspaceRoot, "dosbox.generated.conf");
        // The plan points DOSBox at the generated configuration in the workspace root and adds no
        // entry path of its own.
        Assert.Equal(["--fullscreen", "-noprimaryconf", "-nolocalconf", "-conf", generated], plan.Arguments);
        // The expected autoexec mounts drive_c, changes into GAMES\BIN, and runs the entry with
        // -fast. Line endings are normalized and a bare c: line is removed before matching.
        Assert.Contains($"mount c \"{Path.Combine(context.WorkspaceRoot, "drive_c")}\"\ncd \\GAMES\\BIN\nC:\\GAMES\\BIN\\START.EXE -fast\n",
            File.ReadAllText(generated).ReplaceLineEndings("\n").Replace("c:\n", string.Empty));
        Assert.All(report.Items.Where(item => item.Severity == RuntimeDiagnosticSeverity.Error),
            item => Assert.StartsWith("DOSBox Staging", item.Message));
        // Exactly three errors remain, and all of them start with DOSBox Staging. None concern the
        // prepared archive.
        Assert.Equal(3, report.Items.Count(item => item.Severity == RuntimeDiagnosticSeverity.Error));
    }
}
