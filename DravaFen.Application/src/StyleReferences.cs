/*
 * Reads a project's stored list of style images, checks it, and builds prompt text that tells
 * image models to copy only the style. ReadPaths checks the raw JSON value, Read passes each
 * accepted entry through project.Resolve, and RequireFiles also demands that every resolved file
 * exists. ToJson writes a list back as a JSON array of strings.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class StyleReferences
{
    public const string Key = "style_reference_images"; public const int Limit = 2;
    /// <summary>Returns at most two unique current image paths.</summary>
    public static IReadOnlyList<string> Read(ProjectDocument project) => ReadPaths(project.Data[Key]).Select(project.Resolve).ToArray();
    /// <summary>Validates persisted stored paths without resolving them against the caller's working directory.</summary>
    public static IReadOnlyList<string> ReadPaths(JsonNode? value)
    {
        // A missing key gives an empty list instead of an error.
        if (value is null) return [];
        // Lists that are too long are rejected, not trimmed. The count is checked before
        // duplicates are removed, so three entries fail even when two of them match.
        if (value is not JsonArray array || array.Count > Limit) throw new InvalidDataException($"Es sind bis zu {Limit} Stilbilder möglich.");
        var paths = new List<string>();
        foreach (var node in array)
        {
            // One bad entry fails the whole read. The extension check ignores case, so "A.PNG"
            // passes.
            if (node is not JsonValue v || !v.TryGetValue<string>(out var raw) || string.IsNullOrWhiteSpace(raw) || Path.GetExtension(raw).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".webp")) throw new InvalidDataException("Stilbilder müssen als PNG, JPEG oder WebP angegeben sein.");
            // Duplicates are compared ignoring case, and the first spelling is kept:
            // ["a.png","A.PNG"] gives ["a.png"].
            if (!paths.Contains(raw, StringComparer.OrdinalIgnoreCase)) paths.Add(raw);
        }
        return paths;
    }
    public static JsonArray ToJson(IEnumerable<string> paths) => new([.. paths.Select(path => JsonValue.Create(path)!)]);
    public static IReadOnlyList<string> RequireFiles(ProjectDocument project)
    {
        var files = Read(project);
        // Stops at the first missing file and reports only that path.
        foreach (var file in files) if (!File.Exists(file)) throw new FileNotFoundException("Stilbild fehlt. Bitte im Drehbuch unter „Stilbilder“ neu zuweisen.", file);
        return files;
    }
    /// <summary>
    /// Numbered as "Referenzbild n", while PictureRule below uses the "&lt;Picture n&gt;" tag form.
    /// </summary>
    public static string FluxPictureRule(int number) => $"Referenzbild {number} ist eine Stilvorlage. Übertrage dessen Maltechnik, Strichführung, " +
        "Oberflächen und Tonwerte auf die gesamte neue Szene. Motive, Personen, Gegenstände und Bildaufbau folgen der Szenenbeschreibung.";
    public static string PictureRule(int number) => $"<Picture {number}> gibt den projektweiten Bildstil vor. Übernimm die sichtbare künstlerische Technik, " +
        "Linien oder Pinseltextur, Materialdarstellung, Tonwerte und Farbwirkung für jedes Bild des Clips. Das Stilbild liefert keine Besetzung, keinen Schauplatz und keine Kameraführung. Identität, Handlung und Bildausschnitt folgen ihren eigenen Vorgaben.";
}
