/*
 * Enumerations shared by the launcher for runtime selection, arcade render family, catalog
 * compatibility, diagnostic severity, DOS archive preparation and Model 3 aspect.
 */
namespace VelvoLio.Launcher;

public enum RuntimeKind
{
    Unsupported,
    Flycast,
    Supermodel,
    Mame,
    DosboxStaging,
    Libretro,
    Dolphin,
    Pcsx2,
    Ppsspp
}
public enum ArcadeRenderFamily
{
    Unsupported,
    Naomi,
    Naomi2,
    Model3
}
public enum CatalogCompatibilityState
{
    CatalogReady,
    InvalidMetadata,
    UnsupportedPlatform,
    UnsupportedFormat
}
public enum CatalogCompatibilityIssueSeverity { Warning, Error }
/// <summary>
/// Evaluate's summary looks only for Warning items, not Error ones.
/// </summary>
public enum RuntimeDiagnosticSeverity { Info, Warning, Error }
public enum DosArchivePreparationState
{
    Ready,
    NeedsSelection,
    Failed
}
public enum Model3DisplayAspect
{
    Stretch16By9,
    Original4By3
}
