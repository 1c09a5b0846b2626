/*
 * Starts a new sequence at one segment by clearing the previous row's ContinueNext. The segment's
 * image, reference, camera and continuity fields are archived into its sequence_break_history,
 * then cleared, and the segment gets a fresh sequence id. Segments chained after it are reset to
 * pending. Every row's Data is snapshotted first, so a failed or cancelled save restores it.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Starts an explicitly new music sequence without deleting its predecessor.</summary>
public static class NewSequenceService
{
    /// <summary>Marks the previous row as a cut, archives this row's continuity data, and saves the project; on failure the rows are restored.</summary>
    public static async Task StartAsync(ProjectDocument project, int index, IProjectRepository repository, CancellationToken token = default)
    {
        var rows = project.Segments;
        if (index < 0 || index >= rows.Count) throw new ArgumentOutOfRangeException(nameof(index));
        token.ThrowIfCancellationRequested();
        // Takes deep clones so the changes below cannot reach the snapshots.
        var snapshots = rows.Select(r => (JsonObject)r.Data.DeepClone()).ToArray();
        try
        {
            if (index > 0) rows[index - 1].ContinueNext = false;
            var row = rows[index];
            var archived = new JsonObject { ["created_utc"] = DateTime.UtcNow.ToString("O") };
            foreach (var key in new[] { "start_image", "end_image", "scene_reference", "scene_reference_result", "camera_plan", "sequence_continuity" })
                if (row.Data[key] is { } value) archived[key] = value.DeepClone();
            (row.Data["sequence_break_history"] as JsonArray ?? (JsonArray)(row.Data["sequence_break_history"] = new JsonArray())).Add(archived);
            row.StartImage = "";
            row.EndImage = "";
            row.SceneReference = "";
            foreach (var key in new[] { "csharp_pinned_path", "csharp_pinned_signature", "csharp_pinned_sha256" }) row.Data.Remove(key);
            row.Data["csharp_preview_pending"] = false;
            row.Data["sequence_continuity"] = new JsonObject { ["enabled"] = false, ["explicit_use"] = false, ["auto_capture"] = false };
            row.Data["sequence_id"] = Guid.NewGuid().ToString("N");
            row.Status = "pending";
            // Keeps the camera plan only when its enabled flag is true.
            if (!JsonValues.Flag(row.Data["camera_plan"], "enabled", false)) row.Data.Remove("camera_plan");
            // Walks forward while each preceding row continues into the next, stopping at the
            // first break in the chain.
            for (int continuation = index + 1; continuation < rows.Count && rows[continuation - 1].ContinueNext; continuation++)
            {
                rows[continuation].Status = "pending";
                // Only rows that take their start image automatically lose it.
                if (JsonValues.Flag(rows[continuation].Data, "auto_start_image", false)) rows[continuation].Data["start_image"] = "";
            }
            await repository.SaveAsync(project, token);
        }
        catch
        {
            // Each Data object is emptied and refilled in place from its snapshot, so references
            // to it stay valid; the original exception is then rethrown.
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Data.Clear();
                foreach (var kvp in snapshots[i]) rows[i].Data[kvp.Key] = kvp.Value?.DeepClone();
            }
            throw;
        }
    }
}
