/*
 * Picks the reference images of one character-library role for a scene: its approved primary
 * image first, then the detail images whose purpose the scene calls for (costume, full body,
 * expression, prop, identity head), and with preferStyleVariants the role's style variant for
 * the current look ahead of the primary. Every file must still match its stored SHA-256.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class AutomaticRoleReferences
{
    public sealed record Reference(string Path, string Purpose);

    public static IReadOnlyList<Reference> Select(ProjectDocument project, JsonObject role, string scene, bool preferStyleVariants)
    {
        string name = JsonValues.Text(role, "name");
        string primary = project.Resolve(JsonValues.Text(role, "primary"));
        if (!File.Exists(primary) || !string.Equals(VideoRoleReferences.Hash(primary), JsonValues.Text(role, "primary_sha256"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Rollenbild fehlt oder wurde verändert: {name}");
        var result = new List<Reference> { new(primary, "primary") };
        var wanted = new List<string> { "identity_head", "costume" };
        if (Regex.IsMatch(scene, @"\b(?:ganz\w*|körper\w*|steht|läuft|geht|tanzt|rennt|full body)\b", RegexOptions.IgnoreCase)) wanted.Add("full_body");
        if (Regex.IsMatch(scene, @"\b(?:lächel\w*|lacht|weint|schreit|wütend|traurig|mimik|gesicht\w*)\b", RegexOptions.IgnoreCase)) wanted.Add("expression");
        if (RoleKind.IsObject(role) || Regex.IsMatch(scene, @"\b(?:hält|trägt|requisit\w*|prop)\b", RegexOptions.IgnoreCase)) wanted.Add("prop");
        string variant = "style_variant:" + JsonValues.Text(project.Data, "look_mode");
        foreach (var detail in (role["details"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string purpose = JsonValues.Text(detail, "purpose");
            bool style = purpose == variant && preferStyleVariants;
            if (!style && !wanted.Contains(purpose)) continue;
            string image = project.Resolve(JsonValues.Text(detail, "image"));
            if (!File.Exists(image) || !string.Equals(VideoRoleReferences.Hash(image), JsonValues.Text(detail, "image_sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Zusatzbild der Rolle '{name}' fehlt oder wurde verändert.");
            if (style) result.Insert(0, new(image, purpose)); else result.Add(new(image, purpose));
        }
        return result;
    }
}
