/*
 * Manages a prepared start image for a scene. Record stores the image path together with the scene
 * signatures, the file hash and a camera snapshot, and marks the image as pending. PendingPath
 * returns the image while it is pending and its file exists. UsePrepared checks it through
 * Validate, makes it the segment's manual start image, pins its hash and signature, and clears the
 * pending flag. After that, PendingPath returns an empty string.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class SceneImagePreview
{
    public static string PendingPath(ProjectDocument project, Segment row)
    {
        var path = project.Resolve(JsonValues.Text(row.Data, "scene_reference_result"));
        if (!File.Exists(path)) return "";
        // Without an explicit flag, the image is pending only if a preview signature exists and
        // the path differs, ignoring case, from the current start image.
        var defaultPending = JsonValues.Text(row.Data, "csharp_preview_signature").Length > 0 && !string.Equals(path, project.Resolve(row.StartImage), StringComparison.OrdinalIgnoreCase);
        return JsonValues.Flag(row.Data, "csharp_preview_pending", defaultPending) ? path : "";
    }
    public static bool HasAcceptedStart(ProjectDocument project, Segment row) => StartImagePolicy.IsManual(project, row) && File.Exists(project.Resolve(row.StartImage));
    public static void Record(ProjectDocument project, Segment row, string path, string signature, string? contentSignature = null)
    {
        row.Data["scene_reference_result"] = path; row.Data["csharp_preview_signature"] = signature;
        var index = project.Segments.ToList().FindIndex(segment => segment.Index == row.Index);
        row.Data["csharp_preview_content_signature"] = contentSignature ?? RenderCoordinator.SceneContentSignature(project, index);
        // The camera plan is deep-cloned, because a JsonNode can have only one parent. The clone
        // also keeps the snapshot from following later edits.
        row.Data["csharp_preview_sha256"] = RenderCoordinator.Hash(project.Resolve(path)); row.Data["csharp_preview_camera"] = row.Data["camera_plan"]?.DeepClone(); row.Data["csharp_preview_pending"] = true;
    }
    public static void Validate(ProjectDocument project, int index, string path)
    {
        var row = project.Segments[index];
        var contentSignature = JsonValues.Text(row.Data, "csharp_preview_content_signature");
        // The stored content signature is preferred. Rows without one fall back to the full scene
        // signature.
        var signatureMatches = contentSignature.Length > 0
            ? contentSignature == RenderCoordinator.SceneContentSignature(project, index)
            : JsonValues.Text(row.Data, "csharp_preview_signature") == RenderCoordinator.SceneSignature(project, index);
        if (!signatureMatches) throw new InvalidOperationException("Die Szenenvorgaben wurden seit der Bildvorbereitung geändert. Bitte das Bild neu vorbereiten oder bewusst als manuelles Startbild wählen.");
        if (!File.Exists(path) || JsonValues.Text(row.Data, "csharp_preview_sha256") != RenderCoordinator.Hash(path)) throw new InvalidOperationException("Das vorbereitete Szenenbild fehlt oder wurde verändert. Bitte erneut vorbereiten oder als manuelles Startbild wählen.");
    }
    public static bool UsePrepared(ProjectDocument project, int index)
    {
        var row = project.Segments[index]; var image = PendingPath(project, row); if (image.Length == 0) return false;
        // PrepareForRender runs first, so Validate compares signatures against the row as prepared
        // for rendering.
        LocationMemory.PrepareForRender(project, row); Validate(project, index, image);
        // The previous segment stops continuing into this one, because this segment now has a
        // fixed start image.
        var camera = CameraPlan.Effective(project.Segments, index); if (index > 0) project.Segments[index - 1].ContinueNext = false;
        row.Data["camera_plan"] = camera.Json(); StartImagePolicy.AssignManual(row, image);
        // The path, hash and full signature are pinned together. Accepted then clears the pending
        // flag that PendingPath reads.
        row.Data["csharp_pinned_path"] = image; row.Data["csharp_pinned_sha256"] = RenderCoordinator.Hash(image); row.Data["csharp_pinned_signature"] = RenderCoordinator.SceneSignature(project, index); Accepted(row); return true;
    }
    public static void Accepted(Segment row) => row.Data["csharp_preview_pending"] = false;
}
