/*
 * Keeps reusable continuity templates in the project's "sequence_templates" JSON array and moves
 * them between that array and segment data. Every stored template passes through Snapshot, which
 * reduces details to a fixed shape so that equal templates have equal JSON text. List and Find
 * hand out deep copies. Each method that changes data keeps a copy of what it replaces, saves
 * through the repository, and puts the copy back before rethrowing if the save fails.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class SequenceTemplateLibrary
{
    public const int MaxReferenceImages = 3;

    /// <summary>
    /// Skips entries without a non-empty id or a details object. Sorts by name ignoring case, then
    /// by id so equally named entries keep a stable order. An absent or non-array property gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<SequenceTemplate> List(ProjectDocument project)
    {
        JsonArray templates = project.Data["sequence_templates"] as JsonArray ?? new JsonArray();
        return templates.OfType<JsonObject>()
            .Where(node => JsonValues.Text(node, "id").Length > 0 && node["details"] is JsonObject)
            .Select(node => new SequenceTemplate(JsonValues.Text(node, "id"), JsonValues.Text(node, "name"),
                (JsonObject)node["details"]!.DeepClone()))
            .OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase).ThenBy(node => node.Id).ToArray();
    }

    public static SequenceTemplate? Find(ProjectDocument project, string id)
    {
        JsonArray? templates = project.Data["sequence_templates"] as JsonArray;
        if (templates is null)
            return null;
        return templates.OfType<JsonObject>()
            .Where(node => JsonValues.Text(node, "id") == id && node["details"] is JsonObject)
            .Select(node => new SequenceTemplate(id, JsonValues.Text(node, "name"),
                (JsonObject)node["details"]!.DeepClone()))
            .FirstOrDefault();
    }

    /// <summary>
    /// Writes every continuity field as text in SequenceContinuity.Fields order, then allow_extras
    /// and a copy of reference_images. Because of that fixed order, equal content serializes to the
    /// same string, which the import uses to find duplicates.
    /// </summary>
    private static JsonObject Snapshot(JsonObject source)
    {
        JsonObject result = new();
        foreach ((string field, _) in SequenceContinuity.Fields)
            result[field] = JsonValues.Text(source, field);
        result["allow_extras"] = JsonValues.Flag(source, "allow_extras");
        if (source["reference_images"] is JsonArray images)
            result["reference_images"] = images.DeepClone();
        return result;
    }

    /// <summary>
    /// Only the text continuity fields count, so a source with just reference images or
    /// allow_extras has no details here.
    /// </summary>
    private static bool HasDetails(JsonObject source) =>
        SequenceContinuity.Fields.Any(field => !string.IsNullOrWhiteSpace(JsonValues.Text(source, field.Key)));

    /// <summary>
    /// Runs once per project: the imported flag ends every later call, and the flag is set only
    /// together with a successful save.
    /// </summary>
    public static async Task ImportLegacyAsync(ProjectDocument project, IProjectRepository repository, CancellationToken token = default)
    {
        if (JsonValues.Flag(project.Data, "sequence_templates_imported"))
            return;
        // The working array is a further copy, so the project stays untouched until the assignment
        // after the loop.
        JsonNode? old = project.Data["sequence_templates"]?.DeepClone(), oldFlag = project.Data["sequence_templates_imported"]?.DeepClone();
        JsonArray result = old?.DeepClone() as JsonArray ?? new JsonArray();
        // Seeded with snapshots of existing templates, so a continuity equal to one of them is not
        // imported again.
        HashSet<string> seen = result.OfType<JsonObject>().Where(n => n["details"] is JsonObject)
            .Select(n => Snapshot((JsonObject)n["details"]!).ToJsonString()).ToHashSet(StringComparer.Ordinal);
        foreach (Segment segment in project.Segments)
        {
            List<(string Label, JsonObject Data)> sources = [];
            // Labels pad the index to three digits, e.g. "Segment 007"; history entries add a
            // one-based counter, so history[1] becomes "Segment 007 · Archiv 2".
            if (segment.Data["sequence_continuity"] is JsonObject current) sources.Add(($"Segment {segment.Index:000}", current));
            if (segment.Data["sequence_break_history"] is JsonArray history)
                for (int i = 0; i < history.Count; i++)
                    if (history[i]?["sequence_continuity"] is JsonObject previous) sources.Add(($"Segment {segment.Index:000} · Archiv {i + 1}", previous));
            foreach ((string label, JsonObject continuity) in sources)
            {
                // Empty continuities are skipped, and seen.Add returns false for a snapshot
                // already taken from an earlier source or template.
                if (!HasDetails(continuity)) continue;
                JsonObject details = Snapshot(continuity);
                if (!seen.Add(details.ToJsonString())) continue;
                string setting = JsonValues.Text(details, "setting");
                // A 50-character setting keeps its first 35 characters plus "…" in the name.
                if (setting.Length > 35) setting = setting[..35] + "…";
                result.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = label + (setting.Length > 0 ? " · " + setting : ""),
                    ["details"] = details });
            }
        }
        project.Data["sequence_templates"] = result;
        project.Data["sequence_templates_imported"] = true;
        try { await repository.SaveAsync(project, token); }
        catch { project.Data["sequence_templates"] = old?.DeepClone(); project.Data["sequence_templates_imported"] = oldFlag; throw; }
    }

    /// <summary>
    /// The trimmed name must have 1 to 80 characters and must differ, ignoring case, from every
    /// name that List returns.
    /// </summary>
    public static async Task<SequenceTemplate> CreateAsync(ProjectDocument project, string name, JsonObject details, IProjectRepository repository, CancellationToken token = default)
    {
        name = name.Trim();
        if (name.Length is 0 or > 80) throw new InvalidDataException("Bitte einen Vorlagennamen mit 1 bis 80 Zeichen eingeben.");
        if (!HasDetails(details)) throw new InvalidDataException("Die neue Vorlage enthält noch keine Details. Angaben eingeben oder aus einem akzeptierten Video erfassen.");
        if (List(project).Any(template => string.Equals(template.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Dieser Vorlagenname existiert bereits. Für eine neue Vorlage einen anderen Namen wählen; bestehende Vorlagen bleiben erhalten.");

        JsonNode? old = project.Data["sequence_templates"]?.DeepClone();
        JsonArray templates = old?.DeepClone() as JsonArray ?? [];
        string id = Guid.NewGuid().ToString("N");
        JsonObject snapshot = Snapshot(details);
        templates.Add(new JsonObject { ["id"] = id, ["name"] = name, ["details"] = snapshot, ["created_utc"] = DateTime.UtcNow.ToString("O") });
        project.Data["sequence_templates"] = templates;
        try { await repository.SaveAsync(project, token); }
        catch { project.Data["sequence_templates"] = old; throw; }
        // Returns a copy because the snapshot node itself now belongs to the project's array.
        return new SequenceTemplate(id, name, (JsonObject)snapshot.DeepClone());
    }

    /// <summary>
    /// Unlike CreateAsync, this accepts a template made of reference images alone. The given paths
    /// replace the stored list entirely, so an image left out of imagePaths drops out of the
    /// template.
    /// </summary>
    public static async Task UpdateAsync(ProjectDocument project, string id, string name, JsonObject details, IReadOnlyList<string> imagePaths, IProjectRepository repository, CancellationToken token)
    {
        name = name.Trim();
        if (name.Length is 0 or > 80) throw new InvalidDataException("Bitte einen Vorlagennamen mit 1 bis 80 Zeichen eingeben.");
        if (imagePaths.Count > MaxReferenceImages) throw new InvalidDataException($"Höchstens {MaxReferenceImages} Referenzbilder sind möglich.");
        if (!HasDetails(details) && imagePaths.Count == 0) throw new InvalidDataException("Bitte Details oder Referenzbilder hinzufügen.");
        JsonArray? templates = (JsonArray?)project.Data["sequence_templates"];
        // The lookup does not require a details object, while the name check below uses List and
        // so ignores entries that List filters out.
        JsonObject? entry = templates?.OfType<JsonObject>().FirstOrDefault(node => JsonValues.Text(node, "id") == id);
        if (entry is null) throw new InvalidDataException("Die Vorlage wurde nicht gefunden.");
        if (List(project).Any(item => item.Id != id && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Dieser Vorlagenname ist bereits vergeben.");

        JsonObject snapshot = Snapshot(details);
        JsonArray references = [];
        List<string> createdFiles = [];
        JsonNode? oldName = entry["name"]?.DeepClone(), oldDetails = entry["details"]?.DeepClone();
        try
        {
            foreach (string path in imagePaths)
            {
                token.ThrowIfCancellationRequested();
                string source = project.Resolve(path), ext = Path.GetExtension(source).ToLowerInvariant();
                if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) throw new InvalidDataException("Referenzbilder müssen PNG, JPEG oder WebP sein.");
                if (!File.Exists(source)) throw new FileNotFoundException("Referenzbild fehlt.", source);
                JsonArray? existing = entry["details"]?["reference_images"] as JsonArray;
                // An image this template already references, compared by resolved path ignoring
                // case, is reused rather than copied again.
                if (existing is not null && existing.OfType<JsonValue>().Any(image => image.TryGetValue<string>(out string? value) &&
                    string.Equals(project.Resolve(value), source, StringComparison.OrdinalIgnoreCase)))
                {
                    references.Add(Path.GetRelativePath(project.Directory, source));
                    continue;
                }
                // The target is recorded before copying, so the rollback also deletes a copy that
                // failed partway.
                string target = Path.Combine(project.WorkDirectory("sequence_references"), Guid.NewGuid().ToString("N") + ext);
                createdFiles.Add(target);
                File.Copy(source, target);
                references.Add(Path.GetRelativePath(project.Directory, target));
            }
            snapshot["reference_images"] = references;
            entry["name"] = name;
            entry["details"] = snapshot;
            await repository.SaveAsync(project, token);
        }
        catch
        {
            entry["name"] = oldName;
            entry["details"] = oldDetails;
            // Deletes only files this call created. Delete errors are swallowed so that the
            // original exception is the one rethrown.
            foreach (string file in createdFiles) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            throw;
        }
    }

    /// <summary>
    /// With costumesOnly, only actor1 and actor2 are written, and result keeps its other fields,
    /// allow_extras and reference_images. template_name is set in both cases. reference_images is
    /// deep-copied because a System.Text.Json node can have only one parent.
    /// </summary>
    internal static void ApplyDetails(JsonObject result, SequenceTemplate template, bool costumesOnly)
    {
        foreach ((string field, _) in SequenceContinuity.Fields.Where(field => !costumesOnly || field.Key is "actor1" or "actor2"))
            result[field] = JsonValues.Text(template.Details, field);
        result["template_name"] = template.Name;
        if (!costumesOnly)
        {
            result["allow_extras"] = JsonValues.Flag(template.Details, "allow_extras");
            result["reference_images"] = template.Details["reference_images"]?.DeepClone();
        }
    }

    /// <summary>
    /// Builds an unsaved draft for the segment. If the current continuity is enabled it is the
    /// base, so a costumes-only template changes just the actors. The draft is marked as an
    /// explicit, enabled choice with auto capture off, and analysis metadata is removed.
    /// </summary>
    public static JsonObject Draft(ProjectDocument project, int index, SequenceTemplate template, bool costumesOnly)
    {
        var current = SequenceContinuity.Read(project, index);
        var draft = SequenceContinuity.IsEnabled(current) ? current : new JsonObject();
        ApplyDetails(draft, template, costumesOnly);
        draft["template_id"] = template.Id;
        draft["template_scope"] = costumesOnly ? "costumes" : "all";
        draft["enabled"] = true; draft["explicit_use"] = true; draft["auto_capture"] = false;
        draft.Remove("analysis_sources"); draft.Remove("analysis_format");
        return draft;
    }

    /// <summary>
    /// index is a position in project.Segments. A copy of the draft is stored, so later edits to
    /// the caller's object do not reach the segment.
    /// </summary>
    public static async Task AssignAsync(ProjectDocument project, int index, JsonObject draft, IProjectRepository repository, CancellationToken token = default)
    {
        Segment row = project.Segments[index];
        JsonNode? old = row.Data["sequence_continuity"]?.DeepClone();
        JsonObject stored = (JsonObject)draft.DeepClone();
        stored["local_template_choice"] = true;
        row.Data["sequence_continuity"] = stored;
        try { await repository.SaveAsync(project, token); }
        catch { row.Data["sequence_continuity"] = old; throw; }
    }
}
