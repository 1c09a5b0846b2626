/*
 * Handles the generative-detail side of post-production. It finds earlier detail results of a
 * segment that can stand in for new work and builds the FFmpeg filter that blends generated detail
 * into original frames. It runs that blend over numbered image sequences and decides from JSON
 * sidecars whether a finished result can be reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>Quality operations that are intentionally independent from ComfyUI control flow.</summary>
public static class PostProductionQuality
{
    /// <summary>
    /// Written into result sidecars; CanReuse accepts only results carrying exactly this value.
    /// </summary>
    public const int PipelineVersion = 3;
    /// <summary>
    /// Candidates are the row's current result plus all its stored versions, excluding the source
    /// itself. A match needs a sidecar marked seedvr2 with the same source hash and fps, plus
    /// enough height. Its duration must be within one result frame plus 2 ms, e.g. 121 frames at 24
    /// fps versus 242 at 48 fps both give 5.04 s.
    /// </summary>
    public static async Task<string?> FindDetailCacheAsync(ProjectDocument project, Segment row, string source,
        string hash, VideoShape original, FaceSwitchService inspect, int height, CancellationToken token)
    {
        var candidates = new[] { project.Resolve(row.Data.Text("postproduction_result", "")) }
            .Concat(SegmentVersions.List(project, row).Select(v => v.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (string.Equals(candidate, source, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate) || !File.Exists(candidate + ".post.json")) continue;
            JsonNode? metadata;
            try { metadata = JsonNode.Parse(await File.ReadAllTextAsync(candidate + ".post.json", token)); }
            catch (JsonException) { continue; }
            if (!metadata.Flag("seedvr2") || metadata.Number("pipeline_version") != PipelineVersion ||
                metadata.Text("source_sha256") != hash || Math.Abs(metadata.Number("source_fps") - original.Fps) > .001) continue;
            var result = await inspect.ShapeAsync(candidate, token);
            if (result.Height >= height && Math.Abs(result.Frames / result.Fps - original.Frames / original.Fps) <= 1 / result.Fps + .002)
                return candidate;
        }
        return null;
    }
    public static void ValidateStrength(double strength)
    {
        if (!double.IsFinite(strength) || strength is < 0 or > 1) throw new InvalidDataException("KI-Detailanteil muss zwischen 0 und 100 % liegen.");
    }
    /// <summary>
    /// Both inputs are split into high-pass detail (image minus Gaussian blur, offset 128). The
    /// source's detail is subtracted from the generated detail, clamped to ±12 levels, scaled by
    /// strength and added to the source. Example: strength 0.5 and a difference of 20 add 6.
    /// Invariant culture keeps a dot decimal in the expression.
    /// </summary>
    public static string DetailFilter(int width, int height, double strength)
    {
        ValidateStrength(strength);
        var amount = strength.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        return $"[0:v]scale={width}:{height}:flags=lanczos,format=gbrp,split=3[src][sh][sl];" +
            "[sl]gblur=sigma=1.4[slo];[sh][slo]blend=all_expr='A-B+128'[sdetail];" +
            $"[1:v]scale={width}:{height}:flags=lanczos,format=gbrp,gblur=sigma=0.4,split=2[ah][al];" +
            "[al]gblur=sigma=1.4[alo];[ah][alo]blend=all_expr='A-B+128'[adetail];" +
            $"[adetail][sdetail]blend=all_expr='128+{amount}*clip(A-B,-12,12)'[delta];" +
            "[src][delta]blend=all_expr='A+B-128',format=rgb24[out]";
    }
    public static async Task<string[]> AnchorDetailsAsync(string ffmpeg, string originals, string generated,
        string output, int width, int height, int frames, double strength, CancellationToken token)
    {
        Directory.CreateDirectory(output);
        await MediaService.RunAsync(ffmpeg, ["-y", "-v", "error", "-framerate", "24", "-start_number", "0", "-i", Path.Combine(originals, "%08d.png"),
            "-framerate", "24", "-start_number", "0", "-i", Path.Combine(generated, "%08d.png"), "-filter_complex_threads", "1", "-filter_complex",
            DetailFilter(width, height, strength), "-map", "[out]", "-frames:v", frames.ToString(),
            "-threads", "1", "-start_number", "0", Path.Combine(output, "%08d.png")], token);
        // Eight-digit zero-padded names make name order equal frame order.
        var result = Directory.GetFiles(output, "*.png").Order().ToArray();
        if (result.Length != frames) throw new InvalidDataException("Detailkorrektur lieferte eine falsche Bildanzahl.");
        return result;
    }
    public static bool WasGenerativelyProcessed(string file)
    {
        if (!File.Exists(file + ".post.json")) return false;
        var document = JsonNode.Parse(File.ReadAllText(file + ".post.json"));
        return document.Flag("seedvr2");
    }
    /// <summary>
    /// Reuse requires an identical non-preview configuration: version, height, strength within
    /// 0.0001, the sixty flag, and the seedvr2 flag matching details with nonzero strength. The
    /// source full path must also match. Malformed JSON counts as not reusable.
    /// </summary>
    public static bool CanReuse(string result, string source, int height, bool details, bool sixty, double strength)
    {
        if (!File.Exists(result) || !File.Exists(result + ".post.json")) return false;
        try {
            var metadata = JsonNode.Parse(File.ReadAllText(result + ".post.json"));
            return !metadata.Flag("preview") && metadata.Number("pipeline_version") == PipelineVersion && metadata.Number("height") == height &&
                metadata.Flag("seedvr2") == (details && strength > 0) && metadata.Flag("sixty_requested") == sixty &&
                Math.Abs(metadata.Number("detail_strength") - strength) < .0001 &&
                string.Equals(metadata.Text("source_full_path"), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase);
        } catch (JsonException) { return false; }
    }
}
