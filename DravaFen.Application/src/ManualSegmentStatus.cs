/*
 * Records a reviewer's verdict on one segment, either "raw_ok" or "pending", and saves the
 * project. Marking "raw_ok" requires the active video file to exist, and "pending" also clears the
 * segment's audio timing marker. If saving fails, the status and marker are restored before the
 * error is passed on.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Persist human visual judgement and rewind the affected scene without deleting its chosen active take.</summary>
public static class ManualSegmentStatus
{
    public static async Task SetAsync(ProjectDocument project, int index,
        string status, IProjectRepository repository, CancellationToken token = default)
    {
        if (status is not ("raw_ok" or "pending"))
            throw new ArgumentException("Erlaubt sind raw_ok und pending.", nameof(status));
        var row = project.Segments[index];
        // "raw_ok" can only be set on a segment whose active video exists on disk.
        if (status == "raw_ok" && !File.Exists(project.Resolve(row.Video)))
            throw new FileNotFoundException("Als raw_ok markieren benötigt ein vorhandenes aktives Segmentvideo. Eine andere Videoversion zuerst mit ✓ übernehmen.", project.Resolve(row.Video));
        var previous = row.Status;
        // The marker is copied before anything is removed, so a failed save can put it back.
        JsonNode? timingOnly = row.Data["csharp_audio_timing_only"]?.DeepClone();
        if (status == "pending") row.Data.Remove("csharp_audio_timing_only");
        row.Status = status;
        try { await repository.SaveAsync(project, token); }
        catch { row.Status = previous; if (timingOnly is not null) row.Data["csharp_audio_timing_only"] = timingOnly; throw; }
    }
}
