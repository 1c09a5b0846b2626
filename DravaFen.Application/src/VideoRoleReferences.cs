/*
 * Checks that a character's approved reference collection still matches the files on disk, then
 * picks the image to hand on. Collection finds the actor's entry under role_profiles, and Approved
 * and Details split the approved samples by purpose. Validate compares SHA-256 hashes of the
 * source hero image and of every approved sample with the stored values. Resolve runs Validate
 * first, then returns either the multi-view sheet or the primary image.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed record HeadCrop(int X, int Y, int Width, int Height);

public static class VideoRoleReferences
{
    public static JsonObject? Collection(ProjectDocument project, int actor) =>
        project.Data["role_profiles"]?[actor.ToString()]?["video_references"] as JsonObject;

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, and the checks below compare with ordinal ==, so stored
        // hashes must use the same case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A sample with no purpose counts as an identity head, because "identity_head" is passed as
    /// the fallback value.
    /// </summary>
    public static IReadOnlyList<JsonObject> Approved(JsonObject? collection) =>
        (collection?["samples"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Where(sample => JsonValues.Flag(sample, "approved") && JsonValues.Text(sample, "purpose", "identity_head") == "identity_head").ToArray();

    /// <summary>Approved samples whose purpose is not the identity head.</summary>
    public static IReadOnlyList<JsonObject> Details(JsonObject? collection) =>
        (collection?["samples"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Where(sample => JsonValues.Flag(sample, "approved") && JsonValues.Text(sample, "purpose", "identity_head") != "identity_head").ToArray();

    public static void Validate(ProjectDocument project, int actor, JsonObject collection)
    {
        // Only actors 1 and 2 are valid, and they map to the "hero" and "hero2" assets.
        if (actor is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(actor));
        var source = project.Asset(actor == 1 ? "hero" : "hero2");
        // A missing or changed source image makes the whole collection invalid, before any sample
        // is checked.
        if (!File.Exists(source) || Hash(source) != JsonValues.Text(collection, "source_sha256"))
            throw new InvalidDataException($"Die Rollensammlung gehört zu einem anderen oder geänderten Originalbild von Figur {actor}. Eine neue Sammlung beginnen oder die Sammlung deaktivieren.");
        foreach (var sample in Approved(collection).Concat(Details(collection)))
        {
            var image = project.Resolve(JsonValues.Text(sample, "image"));
            if (!File.Exists(image) || Hash(image) != JsonValues.Text(sample, "image_sha256")) throw new InvalidDataException($"Eine freigegebene Rollenreferenz von Figur {actor} fehlt oder wurde geändert.");
        }
    }

    public static string? Resolve(ProjectDocument project, int actor, bool multipleViews = false)
    {
        var collection = Collection(project, actor);
        // An absent or disabled collection returns null without any file checks.
        if (collection is null || !JsonValues.Flag(collection, "enabled")) return null;
        Validate(project, actor, collection);
        var approved = Approved(collection);
        // The primary must be an approved identity-head sample. A primary_id that points at a
        // detail sample throws here.
        var primary = approved.FirstOrDefault(s => JsonValues.Text(s, "id") == JsonValues.Text(collection, "primary_id"))
            ?? throw new InvalidDataException($"Figur {actor}: zuerst eine Hauptansicht freigeben.");
        // The sheet is used only when several views are requested and at least two head samples
        // are approved. With one approved sample, the primary image is returned even if
        // multipleViews is true.
        if (multipleViews && approved.Count > 1)
        {
            var sheet = project.Resolve(JsonValues.Text(collection, "sheet"));
            if (!File.Exists(sheet) || Hash(sheet) != JsonValues.Text(collection, "sheet_sha256")) throw new InvalidDataException($"Der Ansichtenbogen von Figur {actor} fehlt oder wurde geändert. Eine Ansicht erneut freigeben, um ihn neu zu erstellen.");
            return sheet;
        }
        // The primary image's hash has already been checked by Validate.
        return project.Resolve(JsonValues.Text(primary, "image"));
    }
}
