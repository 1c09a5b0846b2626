/*
 * Publishes a rendered candidate file as a segment's new raw render. Older attempt files for the
 * same segment are moved into a history folder, and a JSON map records each old path against its
 * archived path. On any failure the moves are undone in reverse. Completed renders under
 * csharp_output/renders can be copied back into renders_raw and recorded on their segment. A
 * project JSON tree can have missing file references swapped for existing archived copies taken
 * from the map.
 */
using DravaFen.Application;
using DravaFen.Domain;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

public sealed class OutputStore : IOutputStore
{
    public async Task<string> PublishAsync(ProjectDocument project, int index, string candidate, string attempt, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var segment = project.Segments.FirstOrDefault(s => s.Index == index);
        // SegmentVersions.Record is called only while the segment's current video still exists,
        // and before any file is moved.
        if (segment is not null && File.Exists(project.Resolve(segment.Video)))
            SegmentVersions.Record(project, segment, null);
        var renders = Path.Combine(project.Directory, "renders_raw");
        Directory.CreateDirectory(renders);
        var history = project.WorkDirectory("history");
        var mapFile = Path.Combine(history, "index.json");
        // A map file that parses to something other than a JSON object, such as an array or null,
        // is treated as an empty map.
        var map = File.Exists(mapFile) ? JsonNode.Parse(await File.ReadAllTextAsync(mapFile, token)) as JsonObject ?? new() : new JsonObject();
        // For index 7 and attempt abc the destination is renders_raw/seg_007_abc.mp4.
        var destination = Path.Combine(renders, $"seg_{index:000}_{attempt}.mp4");
        // moved drives the rollback. duplicates are deleted only after commit. The unique temp
        // name lets the map be replaced in a single move.
        var moved = new List<(string From, string To)>();
        var duplicates = new List<string>();
        var temporary = mapFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var legacy = Path.Combine(project.Directory, "csharp_output", "renders");
            // Older files for this index are gathered from renders_raw and from the legacy
            // csharp_output/renders folder, whichever of them exist.
            foreach (var file in new[] { renders, legacy }.Where(Directory.Exists).SelectMany(folder => Directory.GetFiles(folder, $"seg_{index:000}_*.mp4")))
            {
                // Only names of the form seg_NNN_ followed by exactly 32 hex digits are archived;
                // any other file for the segment stays where it is.
                if (!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), $"^seg_{index:000}_[a-f0-9]{{32}}\\.mp4$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                var target = Path.Combine(history, Path.GetFileName(file));
                // If a history file of the same name exists and RenderCoordinator.Hash gives the
                // same value for both, the file is only mapped and queued for deletion. Otherwise
                // it is archived under a name with a fresh 32-digit suffix, so history is never
                // overwritten.
                if (File.Exists(target))
                {
                    if (RenderCoordinator.Hash(file) == RenderCoordinator.Hash(target))
                    {
                        map[file] = target;
                        duplicates.Add(file);
                        continue;
                    }
                    target = Path.Combine(history, Path.GetFileNameWithoutExtension(file) + "_" + Guid.NewGuid().ToString("N") + ".mp4");
                }
                File.Move(file, target);
                moved.Add((file, target));
                map[file] = target;
            }
            // This is the last cancellation point before the candidate is moved and the map is
            // written.
            token.ThrowIfCancellationRequested();
            File.Move(candidate, destination);
            // Writing a temp file and moving it over with overwrite means the map on disk is
            // either the old one or the complete new one.
            await File.WriteAllTextAsync(temporary, map.ToJsonString(), token);
            File.Move(temporary, mapFile, true);
            // Duplicates are removed only after the map is committed. A file that cannot be
            // deleted is left in place.
            foreach (var duplicate in duplicates)
            {
                try { File.Delete(duplicate); }
                catch (IOException) { }
            }
            return destination;
        }
        catch
        {
            // The candidate is moved back only if it is gone, so a failure before its own move
            // leaves any existing destination alone.
            if (File.Exists(destination) && !File.Exists(candidate)) File.Move(destination, candidate);
            // Archive moves are undone newest first. Any move whose original path has been
            // reoccupied is skipped.
            foreach (var entry in moved.AsEnumerable().Reverse())
                if (File.Exists(entry.To) && !File.Exists(entry.From)) File.Move(entry.To, entry.From);
            throw;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static async Task<bool> ImportCompletedAsync(ProjectDocument project, CancellationToken token = default)
    {
        var changed = false;
        // The trailing separator stops a sibling folder whose name merely begins with renders from
        // matching.
        var selectedFolder = Path.GetFullPath(Path.Combine(project.Directory, "csharp_output", "renders")) + Path.DirectorySeparatorChar;
        foreach (var segment in project.Segments)
        {
            var video = project.Resolve(segment.Video);
            if (!video.StartsWith(selectedFolder, StringComparison.OrdinalIgnoreCase) || !File.Exists(video)) continue;
            var rawFolder = Path.Combine(project.Directory, "renders_raw");
            Directory.CreateDirectory(rawFolder);
            var restored = Path.Combine(rawFolder, Path.GetFileName(video));
            // The copy goes to a temp name and is then moved in, so renders_raw never holds a
            // partial file under the final name. Cancellation after the copy leaves only the temp
            // file, which finally deletes.
            if (!File.Exists(restored))
            {
                var temporary = restored + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.Copy(video, temporary); token.ThrowIfCancellationRequested(); File.Move(temporary, restored); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            else if (RenderCoordinator.Hash(video) != RenderCoordinator.Hash(restored)) throw new IOException("Abweichende Zieldatei bereits vorhanden: " + restored);
            segment.Data["raw"] = restored;
            // changed is set even when an identical file was already present in renders_raw.
            changed = true;
        }
        await Task.CompletedTask;
        return changed;
    }

    public static void RestoreReferences(JsonObject project, string directory)
    {
        var historyFile = Path.Combine(directory, "csharp_output", "history", "index.json");
        if (!File.Exists(historyFile)) return;
        var map = JsonNode.Parse(File.ReadAllText(historyFile)) as JsonObject;
        if (map is not null) Fix(project, map);
    }

    /// <summary>
    /// Walks the tree depth-first. A raw, lip, source_render or path string is replaced only when
    /// its file is missing and the map gives a replacement that exists. Every other value is
    /// descended into, including such keys when no replacement applies. ToArray snapshots the
    /// entries because assigning obj[key] changes the object being enumerated.
    /// </summary>
    private static void Fix(JsonNode node, JsonObject map)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj.ToArray())
            {
                if (pair.Key is "raw" or "lip" or "source_render" or "path" &&
                    pair.Value is JsonValue value && value.TryGetValue<string>(out var current) && !File.Exists(current) &&
                    map[current] is JsonValue mapped && mapped.TryGetValue<string>(out var replacement) && File.Exists(replacement)) obj[pair.Key] = replacement;
                else Fix(pair.Value, map);
            }
        }
        if (node is JsonArray array) foreach (var item in array) Fix(item, map);
    }
}
