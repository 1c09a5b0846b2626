/*
 * The project's fixed colour palette for renders and scene images. Read gives null while
 * art_palette_enabled is off and throws when the settings can't be used: a colour count outside
 * 4..64, or no reference image (art_palette_image, else the first style image) on disk. The
 * pencil look maps to gray levels only.
 */
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed record ArtPalette(string ReferencePath, int Colors, bool Grayscale)
{
    public static ArtPalette? Read(ProjectDocument project)
    {
        if (!JsonValues.Flag(project.Data, "art_palette_enabled")) return null;
        var colors = JsonValues.Number(project.Data, "art_palette_colors", 24);
        if (colors is < 4 or > 64 || colors != Math.Floor(colors))
            throw new InvalidDataException("Die Palette braucht 4 bis 64 Farben.");
        var reference = project.Asset("art_palette_image");
        if (reference.Length == 0) reference = StyleReferences.Read(project).FirstOrDefault() ?? "";
        if (reference.Length == 0 || !File.Exists(reference))
            throw new FileNotFoundException("Für die feste Palette fehlt ein Palettenbild oder Stilbild.", reference);
        return new ArtPalette(reference, (int)colors,
            JsonValues.Text(project.Data, "look_mode") == VisualStyle.Pencil);
    }
}
