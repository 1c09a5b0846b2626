/*
 * Immutable positional record grouping one saved styling profile's settings and images.
 */
namespace DravaFen.Application;

/// <summary>
/// Generated equality compares StyleImages by array reference, not by element contents.
/// </summary>
public sealed record StyleBackupProfile(
    int DetailLevel,
    bool PaletteEnabled,
    int PaletteColors,
    StyleBackupImage[] StyleImages,
    StyleBackupImage PaletteImage);
