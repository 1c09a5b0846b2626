/*
 * Keeps one look profile per look mode inside the project data under Key, so each mode remembers
 * its own detail level, style references and palette settings. Snapshot reads the live top-level
 * fields, Capture stores them under the current look_mode, and Apply writes a stored profile (or
 * Default) back over those same fields. Select and Initialize order these calls so the outgoing
 * look is saved before the incoming one replaces it.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class VisualStyleProfiles
{
    public const string Key = "visual_style_profiles";
    /// <summary>
    /// Apply copies exactly these keys between a profile and the top-level data, so a field missing
    /// here never switches with the mode.
    /// </summary>
    public static readonly string[] Fields =
    [
        "look_detail_level",
        "style_reference_images",
        "art_palette_enabled",
        "art_palette_colors",
        "art_palette_image"
    ];

    public static JsonObject Snapshot(ProjectDocument project)
    {
        var data = project.Data;
        var profile = new JsonObject
        {
            ["look_detail_level"] = VisualStyle.DetailLevel(project),
            ["style_reference_images"] = StyleReferences.ToJson(StyleReferences.ReadPaths(data["style_reference_images"])),
            ["art_palette_enabled"] = JsonValues.Flag(data, "art_palette_enabled", false),
            ["art_palette_colors"] = JsonValues.Number(data, "art_palette_colors", 24)
        };
        string image = JsonValues.Text(data, "art_palette_image", "");
        // An empty image is left out rather than stored, and Apply then removes the top-level key.
        if (image is { Length: > 0 }) profile["art_palette_image"] = image;
        return profile;
    }

    public static JsonObject Default() =>
        new()
        {
            ["look_detail_level"] = 50,
            ["style_reference_images"] = new JsonArray(),
            ["art_palette_enabled"] = false,
            ["art_palette_colors"] = 24
        };

    public static void Put(JsonObject catalogue, string mode, JsonObject profile)
    {
        // Mode names are case-insensitive: a differently cased old key is dropped first, so each
        // mode keeps a single entry, for example "Anime" replacing "anime".
        string? existing = catalogue.Select(pair => pair.Key).FirstOrDefault(name => string.Equals(name, mode, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && existing != mode) catalogue.Remove(existing);
        // The deep clone keeps the stored profile separate from the caller's node, which may still
        // be attached elsewhere.
        catalogue[mode] = profile.DeepClone();
    }

    public static JsonObject? Find(JsonObject? catalogue, string mode)
    {
        if (catalogue is not null)
            foreach ((string name, JsonNode? value) in catalogue)
                if (string.Equals(name, mode, StringComparison.OrdinalIgnoreCase)) return value as JsonObject;
        return null;
    }

    public static void Capture(ProjectDocument project)
    {
        string mode = JsonValues.Text(project.Data, "look_mode", "Aus Style / Handlung");
        // Modes outside the project's choices are never stored, so a stale look_mode cannot add
        // catalogue entries.
        if (!VisualStyle.ProjectChoices(project).Contains(mode, StringComparer.OrdinalIgnoreCase)) return;
        Put(JsonValues.Object(project.Data, Key), mode, Snapshot(project));
    }

    public static void Apply(ProjectDocument project, string mode)
    {
        JsonObject profile = Find(project.Data[Key] as JsonObject, mode) ?? Default();
        project.Data["look_mode"] = mode;
        // A field the profile lacks is removed rather than left over from the previous mode.
        foreach (string field in Fields)
            if (profile[field] is { } value) project.Data[field] = value.DeepClone();
            else project.Data.Remove(field);
    }

    public static void Select(ProjectDocument project, string mode)
    {
        // Exact ordinal match here, while Capture and Find ignore case; reselecting the current
        // mode does nothing.
        if (!VisualStyle.ProjectChoices(project).Contains(mode, StringComparer.Ordinal) ||
            JsonValues.Text(project.Data, "look_mode", "Aus Style / Handlung") == mode) return;
        Capture(project);
        Apply(project, mode);
        // The second capture writes the newly applied look back, so a mode first shown with
        // Default now has its own entry.
        Capture(project);
    }

    public static void Initialize(ProjectDocument project, JsonObject? shared)
    {
        string mode = JsonValues.Text(project.Data, "look_mode", "Aus Style / Handlung");
        // Top-level look fields that are already present are captured first, so they win over any
        // stored profile.
        bool explicitSettings = Fields.Any(project.Data.ContainsKey) || project.Data.ContainsKey("look_detail");
        if (explicitSettings) Capture(project);
        JsonObject catalogue = JsonValues.Object(project.Data, Key);
        if (shared is not null)
            foreach ((string name, JsonNode? value) in shared)
                if (value is JsonObject profile && Find(catalogue, name) is null &&
                    VisualStyle.ProjectChoices(project).Contains(name, StringComparer.OrdinalIgnoreCase))
                    Put(catalogue, name, profile);
        if (!explicitSettings) Apply(project, mode);
        Capture(project);
    }

    public static void Remove(ProjectDocument project, string mode)
    {
        if (project.Data[Key] is not JsonObject catalogue) return;
        // Keys are copied to an array first, because removing entries while enumerating the object
        // would fail.
        foreach (string key in catalogue.Select(pair => pair.Key).Where(name => string.Equals(name, mode, StringComparison.OrdinalIgnoreCase)).ToArray())
            catalogue.Remove(key);
    }
}
