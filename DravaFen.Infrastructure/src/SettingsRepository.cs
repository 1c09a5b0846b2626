/*
 * Keeps a fixed list of settings keys and the shared visual style profiles in settings.json, and a
 * session object in session.json in the same folder. Both reads return an empty object when the
 * file is absent or its root is not a JSON object. Both saves write a uniquely named temporary
 * file and then move it over the target, so a reader never sees a half-written file. Saving with a
 * project document also copies each chosen profile's images into a style_assets folder beside the
 * settings and drops shared profiles the project no longer chooses.
 */
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

public sealed class SettingsRepository
{
    /// <summary>
    /// Only these keys are copied from a project into settings.json, and every other project key is
    /// dropped on save, so a new persisted setting has to be added here.
    /// </summary>
    public static readonly string[] Keys =
        ["avoid", "post_height", "post_details", "post_sixty", "comfy", "width", "height", "segment_length", "ref_fidelity", "ref2va_turbo", "keep_seed", "review_fades", "csharp_ffmpeg", "csharp_ffprobe", "workflow_paths", "csharp_crossview_lora", "csharp_crossview_moge", "prepare_scene_image", "look_mode", "visual_style_custom", "csharp_identity_reference", "csharp_identity_strength", "csharp_keep_chain_renderer", "csharp_faceswitch_backend", "csharp_faceswitch_python", "csharp_faceswitch_provider", "csharp_faceswitch_all_sources",
         "csharp_faceswitch_distance"];
    /// <summary>
    /// Without a path, settings go under the user's roaming application data folder; session.json
    /// and style_assets always sit next to whichever path is used.
    /// </summary>
    public SettingsRepository(string? path = null) => Path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DravaFen.CSharp", "settings.json");
    public string Path { get; }
    public JsonObject Read()
    {
        if (!File.Exists(Path)) return [];
        // Malformed JSON throws from JsonNode.Parse, while a valid file whose root is an array or
        // a plain value yields an empty object.
        return JsonNode.Parse(File.ReadAllText(Path)) as JsonObject ?? [];
    }

    private string SessionPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "session.json");

    public JsonObject ReadSession()
    {
        if (!File.Exists(SessionPath)) return [];
        return JsonNode.Parse(File.ReadAllText(SessionPath)) as JsonObject ?? [];
    }

    public async Task SaveSessionAsync(JsonObject state)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temporary = SessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temporary file only when the write or move failed, because after
        // a successful move it no longer exists.
        try { await File.WriteAllTextAsync(temporary, state.ToJsonString()); File.Move(temporary, SessionPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// This overload passes no document, so the stored shared profiles are written back unchanged
    /// and no images are copied.
    /// </summary>
    public Task SaveAsync(JsonObject project) => SaveCoreAsync(project, null);
    public Task SaveAsync(Domain.ProjectDocument project) => SaveCoreAsync(project.Data, project);

    private async Task SaveCoreAsync(JsonObject project, Domain.ProjectDocument? document)
    {
        var values = new JsonObject();
        foreach (var key in Keys)
            if (project[key] is { } node) values[key] = node.DeepClone();
        // The profiles already on disk are the starting point, so profiles from earlier saves
        // survive unless the filter below removes them.
        var shared = Read()["visual_style_profiles"] as JsonObject ?? [];
        if (document is not null && project["visual_style_profiles"] is JsonObject projectProfiles)
        {
            // Iterates a deep clone so the project's own profile nodes are neither reparented nor
            // changed.
            foreach (var pair in (JsonObject)projectProfiles.DeepClone())
            {
                var (name, node) = pair;
                // Only object entries whose name appears in VisualStyle.ProjectChoices for this
                // document, compared case-insensitively, are stored.
                if (node is JsonObject source && Application.VisualStyle.ProjectChoices(document)
                    .Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    var copy = (JsonObject)source.DeepClone();
                    var paths = new List<string>();
                    // Each reference is resolved against the document and replaced by its stored
                    // copy; a path to a missing file is kept as it was.
                    foreach (var reference in Application.StyleReferences.ReadPaths(copy["style_reference_images"]))
                        paths.Add(await StoreStyleImageAsync(document.Resolve(reference)));
                    copy["style_reference_images"] = Application.StyleReferences.ToJson(paths);
                    var palette = Domain.JsonValues.Text(copy, "art_palette_image");
                    // The palette image is stored only when the profile names one.
                    if (!string.IsNullOrEmpty(palette))
                        copy["art_palette_image"] = await StoreStyleImageAsync(document.Resolve(palette));
                    Application.VisualStyleProfiles.Put(shared, name, copy);
                }
            }
            // Keys are snapshotted with ToArray because removing from a JsonObject while
            // enumerating it would throw.
            foreach (var name in shared.Select(pair => pair.Key).ToArray())
                if (!Application.VisualStyle.ProjectChoices(document).Contains(name,
                        StringComparer.OrdinalIgnoreCase))
                    shared.Remove(name);
        }
        // Cloned because a JsonNode can belong to only one parent.
        values["visual_style_profiles"] = shared.DeepClone();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Same write-then-move pattern as the session save.
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temporary, values.ToJsonString()); File.Move(temporary, Path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task<string> StoreStyleImageAsync(string source)
    {
        if (!File.Exists(source)) return source;
        var root = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "style_assets");
        // A file already inside style_assets is returned unchanged, so repeated saves do not copy
        // stored copies again.
        if (string.Equals(System.IO.Path.GetDirectoryName(source), root,
                StringComparison.OrdinalIgnoreCase)) return source;
        var info = new FileInfo(source);
        // The stored name depends on source path, size and last write time: an unchanged file
        // reuses its existing copy, while the same path with a newer timestamp hashes to a
        // different 64-character hex name and is copied again.
        var version = $"{source}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(version)));
        var target = System.IO.Path.Combine(root,
            hash + info.Extension.ToLowerInvariant());
        // An existing target is reused without copying; otherwise the bytes go to a temporary file
        // that is then moved into place.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(root);
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var input = File.OpenRead(source))
                await using (var output = File.Create(temporary))
                    await input.CopyToAsync(output);
                File.Move(temporary, target, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return target;
    }
}
