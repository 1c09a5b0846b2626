/*
 * Writes a music section's start, length and song hash as a JSON anchor, and reads it back from
 * Key only when it fits the current song.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class RenderAudioAnchor
{
    public const string Key = "csharp_render_audio_anchor";
    public const string EditKey = "csharp_audio_edit_start";
    public const string PendingKey = "csharp_audio_reorg_pending";

    public static JsonObject Create(double start, double duration, string songHash) => new()
    {
        ["start"] = start,
        ["duration"] = duration,
        ["song_sha256"] = songHash,
    };

    public static bool TryRead(JsonNode? data, string songHash, out double start, out double duration)
    {
        var anchor = data?[Key];
        start = JsonValues.Number(anchor, "start", -1);
        duration = JsonValues.Number(anchor, "duration", 0);
        // An empty songHash always fails, so a blank stored hash can't match, and the fallback
        // values -1 and 0 also fail the range checks.
        return songHash.Length > 0
            && JsonValues.Text(anchor, "song_sha256", "") == songHash
            && start >= 0 && duration > 0;
    }
}
