/*
 * Keeps a manifest of segment video versions in the project's history folder, keyed by file name,
 * plus a copy of each version's render and audio metadata. Record and RecordDerivative read the
 * whole manifest, change one entry and write it back, so every call sees the latest file. List
 * collects matching files from the project folders and collapses copies that share a content_id.
 * ActivateAsync uses List, Record and the media, store and repository services to make a chosen
 * version the active one, rolling back the in-memory project data if any step fails.
 */
using DravaFen.Application;
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

public record SegmentVideoVersion(string Path, string Label);

public static class SegmentVersions
{
    /// <summary>
    /// Keys copied between a segment's data and its manifest entry; recording, deriving and
    /// activating all use this same set.
    /// </summary>
    static readonly string[] MetadataFields =
    [
        "seed", "effective_renderer", "csharp_render_roles", "csharp_render_roles_mode",
        "csharp_render_role_names", "csharp_render_seconds", "scene_audio_path",
        "scene_audio_sha256", "scene_audio_video_sha256", "scene_sound_wav_result",
        "csharp_render_audio_anchor"
    ];

    /// <summary>
    /// Returns the segment's own data object when the video is its active file (full paths compared
    /// ignoring case), otherwise that file's manifest entry, or an empty object if there is none.
    /// </summary>
    public static JsonObject MetadataFor(ProjectDocument project, Segment row, string video)
        => string.Equals(project.Resolve(row.Video), Path.GetFullPath(video), StringComparison.OrdinalIgnoreCase)
            ? row.Data
            : Read(project)[Path.GetFileName(video)] as JsonObject ?? [];

    static string Manifest(ProjectDocument p) => Path.Combine(p.WorkDirectory("history"), "versions.json");

    /// <summary>
    /// A missing manifest, or one whose root is not a JSON object, reads as empty.
    /// </summary>
    static JsonObject Read(ProjectDocument p) => File.Exists(Manifest(p)) && JsonNode.Parse(File.ReadAllText(Manifest(p))) is JsonObject o ? o : [];

    public static void Record(ProjectDocument p, Segment row, string? contentId = null)
    {
        var all = Read(p);
        // An explicit contentId wins; otherwise the existing entry's id is kept, falling back to
        // the file name.
        var meta = new JsonObject { ["content_id"] = contentId ?? JsonValues.Text(all[Path.GetFileName(row.Video)], "content_id", Path.GetFileName(row.Video)) };
        // Fields missing from the row are still written, with null values.
        foreach (var key in MetadataFields) meta[key] = row.Data[key]?.DeepClone();
        all[Path.GetFileName(row.Video)] = meta;
        // The manifest is written to a uniquely named temp file and then moved over the old one,
        // so a failed write leaves the previous manifest in place; finally removes any leftover
        // temp file.
        var temp = Manifest(p) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, all.ToJsonString()); File.Move(temp, Manifest(p), true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static IReadOnlyList<SegmentVideoVersion> List(ProjectDocument p, Segment row)
    {
        var all = Read(p);
        var active = p.Resolve(row.Video);
        // The active file comes first, then each folder's files newest first, so when copies share
        // an id the active or newest one is kept.
        var candidates = new List<string>();
        if (File.Exists(active)) candidates.Add(active);
        foreach (var folder in new[] { Path.Combine(p.Directory, "renders_raw"), p.WorkDirectory("history"), Path.Combine(p.Directory, "csharp_output", "renders") })
            if (Directory.Exists(folder)) candidates.AddRange(Directory.GetFiles(folder, $"seg_{row.Index:000}_*.mp4").OrderByDescending(File.GetLastWriteTimeUtc));
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<SegmentVideoVersion>();
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var id = JsonValues.Text(all[Path.GetFileName(path)], "content_id", Path.GetFileName(path));
            // Files with the same content_id count as one version.
            if (!ids.Add(id)) continue;
            var label = (string.Equals(path, active, StringComparison.OrdinalIgnoreCase) ? "Aktiv · " : "") + File.GetLastWriteTime(path).ToString("dd.MM. HH:mm:ss") + " · " + Path.GetFileNameWithoutExtension(path);
            result.Add(new(path, label));
        }
        return result;
    }

    static readonly string[] DerivativeActions =
    [
        "faceswitch", "lipsync", "postproduction", "realesrgan_upscale",
        "framelock_upscale"
    ];

    public static void RecordDerivative(ProjectDocument p, Segment row, string source, string candidate, int actor, string purpose = "faceswitch")
    {
        var all = Read(p);
        var sourceMeta = string.Equals(p.Resolve(row.Video), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase)
            ? row.Data
            : all[Path.GetFileName(source)] as JsonObject;
        // The purpose is checked before anything is written, and it also becomes the prefix of the
        // actor key, for example lipsync_actor.
        if (!DerivativeActions.Contains(purpose))
            throw new InvalidDataException("Unbekannte Videonachbearbeitung: " + purpose + ".");
        var derived = new JsonObject
        {
            ["content_id"] = Guid.NewGuid().ToString("N"),
            [purpose + "_actor"] = actor,
            ["derived_from"] = Path.GetFileName(source)
        };
        foreach (var key in MetadataFields)
        {
            var value = sourceMeta?[key];
            if (value is not null) derived[key] = value.DeepClone();
        }
        // When scene audio is present, the audio-video hash is recomputed for the new file so it
        // describes the candidate, not the source.
        if (JsonValues.Text(derived, "scene_audio_path", "").Length > 0)
            derived["scene_audio_video_sha256"] = VideoRoleReferences.Hash(candidate);
        all[Path.GetFileName(candidate)] = derived;
        var temp = Manifest(p) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, all.ToJsonString()); File.Move(temp, Manifest(p), true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static async Task ActivateAsync(ProjectDocument p, int index, string source, IMediaService media, IOutputStore store, IProjectRepository repository, CancellationToken token)
    {
        var row = p.Segments[index];
        // Only files List would show can be activated; the path must match ignoring case.
        if (!List(p, row).Any(v => string.Equals(v.Path, source, StringComparison.OrdinalIgnoreCase))) throw new FileNotFoundException("Diese Videoversion ist nicht mehr vorhanden.", source);
        if (string.Equals(p.Resolve(row.Video), source, StringComparison.OrdinalIgnoreCase)) return;
        var length = await media.DurationAsync(source, token);
        // Allows 0.15 s of drift: with a 5.00 s segment, 5.12 s passes and 5.20 s is rejected.
        if (Math.Abs(length - row.Duration) > .15) throw new InvalidDataException($"Die Version ist {length:0.00} s lang, das Segment {row.Duration:0.00} s. Segmentlänge vor dem Übernehmen passend einstellen.");
        var all = Read(p);
        var meta = all[Path.GetFileName(source)] as JsonObject;
        var id = JsonValues.Text(meta, "content_id", Path.GetFileName(source));
        var attempt = Guid.NewGuid().ToString("N");
        var candidate = Path.Combine(p.WorkDirectory("work"), "select_" + attempt + ".mp4");
        var last = Path.Combine(p.WorkDirectory("images"), $"seg_{row.Index:000}_{attempt}_last.png");
        // Deep copy of the project data, restored by the catch block.
        var snapshot = (JsonObject)p.Data.DeepClone();
        try
        {
            await media.FrameAsync(source, last, true, token);
            if (!File.Exists(last)) throw new IOException("Endbild konnte nicht erstellt werden.");
            // Publishing works on a temp copy, so the source version stays on disk; finally
            // deletes the copy.
            File.Copy(source, candidate);
            // Records the outgoing version first so it stays listed with its metadata.
            if (File.Exists(p.Resolve(row.Video))) Record(p, row);
            var raw = await store.PublishAsync(p, row.Index, candidate, attempt, token);
            row.Data["raw"] = raw;
            row.Data["thumb"] = last;
            row.Data["continuity_frame"] = last;
            row.Data.Remove("lip");
            row.Data.Remove("last_error");
            foreach (var key in MetadataFields)
            {
                // Removing each field first keeps values from the previous version from surviving
                // when the chosen one lacks them.
                row.Data.Remove(key);
                var value = meta?[key];
                if (value is not null) row.Data[key] = value.DeepClone();
            }
            row.Status = "raw_ok";
            if (row.ContinueNext && index + 1 < p.Segments.Count)
            {
                var next = p.Segments[index + 1];
                next.Data["start_image"] = last;
                next.Data["auto_start_image"] = true;
                foreach (var key in new[] { "csharp_pinned_path", "csharp_pinned_sha256", "csharp_pinned_signature" })
                    next.Data.Remove(key);
                // Marks following segments pending along the continuation chain. With index 2,
                // where segment 3 continues and segment 4 does not, segments 3 and 4 become
                // pending, segment 4's automatic start image is cleared, and the loop stops at 4.
                for (var i = index + 1; i < p.Segments.Count; i++)
                {
                    p.Segments[i].Status = "pending";
                    if (i > index + 1 && JsonValues.Flag(p.Segments[i].Data, "auto_start_image", false)) p.Segments[i].Data["start_image"] = "";
                    if (!p.Segments[i].ContinueNext) break;
                }
            }
            // Stores the new active entry under the chosen version's content_id so List still
            // treats it as the same content.
            Record(p, row, id);
            await repository.SaveAsync(p, token);
        }
        catch
        {
            // Puts back every snapshot entry as a fresh copy, then rethrows the original
            // exception.
            p.Data.Clear();
            foreach (var item in snapshot) p.Data[item.Key] = item.Value?.DeepClone();
            OutputStore.RestoreReferences(p.Data, p.Directory);
            throw;
        }
        finally { if (File.Exists(candidate)) File.Delete(candidate); }
    }
}
