/*
 * Marks a segment's render as unplayed by storing the output file name in row.Data under Key. The
 * marker counts only while it matches the segment's current video file name and that file exists.
 * MarkPlayed removes it when the played path resolves to the same file.
 */
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Application;

public static class SegmentReviewState
{
    public const string Key = "csharp_unplayed_render";

    public static void MarkRendered(Segment row, string output) => row.Data[Key] = Path.GetFileName(output);

    public static bool IsUnplayed(ProjectDocument project, Segment row)
    {
        string output = JsonValues.Text(row.Data, Key);
        // If row.Video later names a different file, this returns false while the stale marker
        // stays in Data.
        return output.Length > 0 && File.Exists(project.Resolve(row.Video)) &&
            string.Equals(output, Path.GetFileName(row.Video), StringComparison.OrdinalIgnoreCase);
    }

    public static bool MarkPlayed(ProjectDocument project, Segment row, string path)
    {
        // Returns false and keeps the marker for a blank path or a path that resolves elsewhere.
        // The comparison ignores case.
        if (!IsUnplayed(project, row) || string.IsNullOrWhiteSpace(path) ||
            !string.Equals(project.Resolve(path), project.Resolve(row.Video), StringComparison.OrdinalIgnoreCase)) return false;
        row.Data.Remove(Key);
        return true;
    }
}
