/*
 * Decides whether a segment's start image was set by hand, and records a manual choice. IsManual
 * reads provenance keys in row.Data in a fixed priority order. AssignManual writes those keys so
 * that a later IsManual call on a non-empty path stops at the manual source check.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class StartImagePolicy
{
    /// <summary>
    /// A manual start image must be explicit.  The older reference-pipeline
    /// marker could survive a relock and replace a newly approved half-length
    /// anchor, so that stale process flag is intentionally ignored here.
    /// Authoritative source fields still decide the row's intent.
    /// </summary>
    public static bool IsManual(ProjectDocument project, Segment row)
    {
        // The first decisive check wins, in this order: an empty image, an automatic flag, a
        // manual source, then a pinned path.
        if (row.StartImage.Length == 0) return false;
        if (JsonValues.Flag(row.Data, "auto_start_image")) return false;
        if (JsonValues.Text(row.Data, "start_image_source") == "manual") return true;

        string pinned = JsonValues.Text(row.Data, "csharp_pinned_path");
        // Both paths are resolved and compared ignoring case, so relative and absolute forms of
        // one file still match.
        if (pinned.Length > 0 && string.Equals(project.Resolve(pinned), project.Resolve(row.StartImage), StringComparison.OrdinalIgnoreCase)) return true;

        // The reference-image pipeline records both a one-shot automatic key
        // and the produced result.  If a prior circuit was interrupted before
        // writing auto_start_image, an image which is still that exact result
        // is automatic, not operator-manual.
        if (row.Data["auto_start_image"] is not null) return true;
        // Reached only when auto_start_image is absent or null. Only an image equal to the
        // recorded reference result counts as automatic.
        string produced = JsonValues.Text(row.Data, "scene_reference_result");
        if (produced.Length > 0 && string.Equals(project.Resolve(produced), project.Resolve(row.StartImage), StringComparison.OrdinalIgnoreCase))
            return false;

        // Any other non-empty launcher field is treated as intentional.  In
        // particular it covers a legacy manual anchor whose provenance marker
        // was introduced after the file import.
        return true;
    }

    public static void AssignManual(Segment row, string path)
    {
        // An empty path leaves the source empty, so IsManual returns false at its first check.
        row.StartImage = path;
        row.Data["auto_start_image"] = false;
        row.Data["csharp_preview_pending"] = false;
        row.Data["start_image_source"] = path.Length > 0 ? "manual" : "";
        row.Data.Remove("csharp_pinned_path");
        row.Data.Remove("csharp_pinned_sha256");
        row.Data.Remove("csharp_pinned_signature");
    }
}
