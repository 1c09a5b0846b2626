/*
 * Smooths the cut between consecutive clips whose segments continue one another. Each adjacent
 * pair of selected clips is checked by the policy: is it a continuation, how many frames each side
 * gives up, and do grayscale thumbnails of the anchor and edge frames match? Only pairs that pass
 * go to ComfyUI, where RIFE interpolates between the anchors. The resulting frames are gathered
 * per clip and spliced in with FFmpeg. Each clip is swapped into the caller's list only after its
 * frame count, rate and size are confirmed unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>
/// Left and Right are the frames replaced at the end of the left clip and the start of the right
/// one. RIFE returns Multiplier + 1 images, counting both anchors, so exactly Left + Right new
/// frames remain and the total length is kept.
/// </summary>
public sealed record JoinWindow(int Left, int Right)
{
    public int Multiplier => Left + Right + 1;
}

public static class PostProductionJoinPolicy
{
    /// <summary>
    /// True only when the left segment is flagged to continue and the right one is the very next
    /// row in project order. Segments adjacent in the selection but not in the project fail, and an
    /// Index not found gives position -1 and false.
    /// </summary>
    public static bool IsContinuation(ProjectDocument project, Segment left, Segment right)
    {
        var rows = project.Segments;
        var position = rows.ToList().FindIndex(r => r.Index == left.Index);
        return left.ContinueNext && position >= 0 && position + 1 < rows.Count
            && rows[position + 1].Index == right.Index;
    }
    /// <summary>
    /// Example: 24 fps and 100 ms give round(2.4) = 2 frames, but a 7-frame clip caps its side at
    /// (7 − 2) / 3 = 1. With the third-of-clip cap, a clip patched at both ends uses at most 2(F −
    /// 2)/3 &lt; F frames, so the windows never meet and the anchor frame stays inside the clip.
    /// Null when either side gets no frame (clips under 5 frames).
    /// </summary>
    public static JoinWindow? Window(int leftFrames, int rightFrames, double fps, int milliseconds)
    {
        if (milliseconds is < 50 or > 200 || !double.IsFinite(fps) || fps < 1)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));
        var requested = Math.Max(1, (int)Math.Round(fps * milliseconds / 1000.0));
        var left = Math.Min(requested, (leftFrames - 2) / 3);
        var right = Math.Min(requested, (rightFrames - 2) / 3);
        return left >= 1 && right >= 1 ? new(left, right) : null;
    }
    /// <summary>
    /// Scores equal-sized gray buffers by mean absolute difference scaled to 0–1, Pearson
    /// correlation and mean brightness gap. For a nearly flat image correlation is undefined, so it
    /// counts as 1 if the difference is under 0.025, else 0. Compatible means difference ≤ 0.14,
    /// correlation ≥ 0.75 and brightness within 25 levels.
    /// </summary>
    public static JoinSimilarity Compare(byte[] left, byte[] right)
    {
        if (left.Length == 0 || left.Length != right.Length)
            throw new InvalidDataException("Anschluss-Prüfbilder haben unterschiedliche Abmessungen.");
        var a = left.Average(x => (double)x);
        var b = right.Average(x => (double)x);
        double products = 0, a2 = 0, b2 = 0, difference = 0;
        for (var i = 0; i < left.Length; i++)
        {
            var x = left[i] - a; var y = right[i] - b;
            products += x * y; a2 += x * x; b2 += y * y; difference += Math.Abs(left[i] - right[i]);
        }
        var meanDifference = difference / left.Length / 255;
        var correlation = a2 > 1 && b2 > 1 ? products / Math.Sqrt(a2 * b2) : meanDifference < 0.025 ? 1 : 0;
        var compatible = meanDifference <= 0.14 && correlation >= 0.75 && Math.Abs(a - b) <= 25;
        return new(compatible, meanDifference, correlation);
    }
}

public sealed class PostProductionJoin(string ffmpeg, string ffprobe, Func<string, IComfyClient>? clientFactory = null)
{
    /// <summary>
    /// clips must be index-aligned with selected and is changed in place. The report gets one entry
    /// per adjacent pair, whether corrected or skipped.
    /// </summary>
    public async Task<JsonArray> ApplyAsync(
        ProjectDocument project, IReadOnlyList<PostProductionInput> selected, IList<string> clips,
        string work, int fps, int milliseconds, IProgress<RenderProgress>? progress,
        CancellationToken token)
    {
        if (clips.Count != selected.Count) throw new ArgumentException("Segmentauswahl und Clips stimmen nicht überein.");
        var report = new JsonArray();
        // A middle clip can hold two patches, one at its head and one at its tail.
        var patches = new Dictionary<int, List<(int Start, string[] Images)>>();
        var shapes = new Dictionary<int, VideoShape>();
        var inspect = new FaceSwitchService(ffmpeg, ffprobe, "");
        var media = new MediaService(ffmpeg, ffprobe);
        // Probes each clip once; the cached shape is the unpatched clip's and is the reference for
        // the final check.
        async Task<VideoShape> Shape(int index) => shapes.TryGetValue(index, out var value) ? value : shapes[index] = await inspect.ShapeAsync(clips[index], token);
        // 96×54 gray at one byte per pixel, so Compare always gets 5184 bytes.
        async Task<byte[]> Pixels(string file) => await MediaService.RunAsync(ffmpeg,
            ["-v", "error", "-i", file, "-vf", "scale=96:54,format=gray", "-frames:v", "1",
             "-threads", "1", "-f", "rawvideo", "-"], token);
        void Add(int index, int start, string[] images)
        {
            if (!patches.ContainsKey(index)) patches[index] = [];
            patches[index].Add((start, images));
        }
        void Skip(JsonObject entry, Segment from, Segment to, string reason)
        {
            PostWork.End(progress);
            entry["status"] = "skipped"; entry["reason"] = reason;
            progress?.Report(new("Anschlusskorrektur", $"{from.Index:000} → {to.Index:000}: {reason}"));
        }
        IComfyClient? client = null;
        JsonObject? info = null;
        try
        {
            var total = Enumerable.Range(0, Math.Max(0, selected.Count - 1))
                .Count(i => PostProductionJoinPolicy.IsContinuation(project, selected[i].Row, selected[i + 1].Row));
            PostWork.Phase(progress, "Anschlüsse berechnen", total, "Anschlüsse");
            for (var i = 0; i < selected.Count - 1; i++)
            {
                token.ThrowIfCancellationRequested();
                var left = selected[i].Row; var right = selected[i + 1].Row;
                var entry = new JsonObject { ["from"] = left.Index, ["to"] = right.Index };
                report.Add(entry);
                if (!PostProductionJoinPolicy.IsContinuation(project, left, right))
                {
                    Skip(entry, left, right, "Schnitt oder nicht benachbarte Auswahl – unverändert.");
                    continue;
                }
                PostWork.Start(progress);
                var a = await Shape(i); var b = await Shape(i + 1);
                if (Math.Abs(a.Fps - fps) > .001 || Math.Abs(b.Fps - fps) > .001 || a.Width != b.Width || a.Height != b.Height)
                    throw new InvalidDataException("Anschlusskorrektur benötigt gleich große Clips mit der Exportbildrate.");
                var window = PostProductionJoinPolicy.Window(a.Frames, b.Frames, fps, milliseconds);
                if (window is null) { Skip(entry, left, right, "Segment zu kurz für eine sichere Anschlusskorrektur."); continue; }
                var join = Path.Combine(work, $"join_{i:0000}");
                Directory.CreateDirectory(join);
                // anchorA is the last frame the left clip keeps and anchorB the first one the
                // right clip keeps.
                var anchorA = Path.Combine(join, "left.png"); var anchorB = Path.Combine(join, "right.png");
                // The frames on both sides of the cut are compared too, so a scene change right at
                // the seam also skips the pair.
                var edgeA = Path.Combine(join, "last.png"); var edgeB = Path.Combine(join, "first.png");
                await media.ImageFrameAsync(clips[i], a.Frames - window.Left - 1, anchorA, token);
                await media.ImageFrameAsync(clips[i + 1], window.Right, anchorB, token);
                await media.ImageFrameAsync(clips[i], a.Frames - 1, edgeA, token);
                await media.ImageFrameAsync(clips[i + 1], 0, edgeB, token);
                var first = await Pixels(anchorA); var second = await Pixels(anchorB);
                var anchors = PostProductionJoinPolicy.Compare(first, second);
                var edges  = await Pixels(edgeA); second = await Pixels(edgeB);
                var seam = PostProductionJoinPolicy.Compare(edges, second);
                entry["anchor_difference"] = anchors.Difference; entry["anchor_correlation"] = anchors.Correlation;
                entry["seam_difference"] = seam.Difference; entry["seam_correlation"] = seam.Correlation;
                if (!anchors.Compatible || !seam.Compatible)
                {
                    Skip(entry, left, right, "Bilder weichen zu stark ab – bitte Anschluss prüfen.");
                    continue;
                }
                // The client and node info are created on the first pair that needs interpolation,
                // then reused.
                client ??= (clientFactory ?? (url => new ComfyClient(url, null, true))) (project.Data.Text("comfy", "http://127.0.0.1:8188"));
                info ??= await client.ObjectInfoAsync(token);
                var uploaded = new List<string>();
                foreach (var file in new[] { anchorA, anchorB }) uploaded.Add(await client.UploadAsync(file, $"join_{Guid.NewGuid():N}.png", token));
                var graph = PostProductionGraph.Build(info, uploaded, a.Height, false, true, window.Multiplier, 0);
                await File.WriteAllTextAsync(Path.Combine(join, "workflow.json"), graph.ToJsonString(), token);
                progress?.Report(new("Anschlusskorrektur", $"{left.Index:000} → {right.Index:000}: {window.Left + window.Right} Anschlussbilder mit RIFE berechnen …"));
                var history = await client.ExecuteAsync(graph, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(15), progress, token);
                await File.WriteAllTextAsync(Path.Combine(join, "history.json"), history.ToJsonString(), token);
                var files = ComfyClient.Files(history["outputs"]?["POST_RESULT"]).ToArray();
                // The first and last images are the anchors; the loop below keeps only the
                // interior Left + Right frames.
                if (files.Length != window.Multiplier + 1)
                    throw new InvalidDataException("RIFE lieferte eine falsche Bildanzahl für den Anschluss. Export wurde nicht übernommen.");
                var images = new List<string>();
                for (var f = 1; f < files.Length - 1; f++)
                {
                    var path = Path.Combine(join, $"{f - 1:00000000}.png");
                    await client.DownloadAsync(files[f], path, token);
                    var (w, h) = await media.ImageSizeAsync(path, token);
                    if (w != a.Width || h != a.Height) throw new InvalidDataException("RIFE-Anschlussbild hat eine falsche Größe.");
                    images.Add(path);
                }
                // Example: 100-frame left clip, Left 2, Right 2: frames 98–99 of the left clip and
                // 0–1 of the right clip are replaced.
                Add(i, a.Frames - window.Left, images.Take(window.Left).ToArray());
                Add(i + 1, 0, images.Skip(window.Left).ToArray());
                entry["status"] = "corrected"; entry["left_frames"] = window.Left; entry["right_frames"] = window.Right;
                entry["fps"] = fps; entry["duration_preserved"] = true;
                PostWork.End(progress);
            }
            PostWork.Phase(progress, "Anschlussclips speichern", patches.Count, "Segmente");
            foreach (var (index, sections) in patches)
            {
                PostWork.Start(progress);
                var item = await Shape(index);
                var filters = new List<string>(); var links = new List<string>();
                var args = new List<string> { "-y", "-v", "error", "-i", clips[index] };
                // cursor is the first original frame not yet emitted, and input is the FFmpeg
                // input index, with 0 being the original clip.
                var cursor = 0; var part = 0; var input = 1;
                void AddClip(int end)
                {
                    // Empty ranges are dropped, e.g. there is no leading trim when a patch starts
                    // at frame 0.
                    if (end <= cursor) return;
                    var link = "p" + part++;
                    filters.Add($"[0:v]trim=start_frame={cursor}:end_frame={end},setpts=PTS-STARTPTS,format=rgb24[{link}]");
                    links.Add("[" + link + "]");
                }
                foreach (var section in sections.OrderBy(s => s.Start))
                {
                    if (section.Start < cursor || section.Start + section.Images.Length > item.Frames) throw new InvalidDataException("Anschlussfenster überlappen.");
                    AddClip(section.Start);
                    var replacement = Path.Combine(work, $"patch_{index:0000}_{input}");
                    Directory.CreateDirectory(replacement);
                    // Renumbered from 0, since the right-hand share keeps join names starting at
                    // Left, while this input reads from start_number 0.
                    for (var f = 0; f < section.Images.Length; f++) File.Copy(section.Images[f], Path.Combine(replacement, $"{f:00000000}.png"));
                    args.AddRange(["-framerate", fps.ToString(), "-start_number", "0", "-i", Path.Combine(replacement, "%08d.png")]);
                    var name = "p" + part++;
                    filters.Add($"[{input++}:v]trim=end_frame={section.Images.Length},setpts=PTS-STARTPTS,format=rgb24[{name}]");
                    links.Add("[" + name + "]"); cursor = section.Start + section.Images.Length;
                }
                AddClip(item.Frames);
                filters.Add(string.Concat(links) + $"concat=n={links.Count}:v=1:a=0,scale=iw:ih:out_color_matrix=bt709:out_range=tv,format=yuv420p,setsar=1[v]");
                var output = Path.Combine(work, $"joined_{index:0000}.mp4");
                args.AddRange(["-filter_complex_threads", "1", "-filter_complex", string.Join(';', filters), "-map", "[v]", "-map",
                    "0:a?", "-frames:v", item.Frames.ToString(), "-r", fps.ToString(), "-c:v", "libx264", "-preset", "medium",
                    "-crf", "17", "-pix_fmt", "yuv420p", "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709",
                    "-color_range", "tv", "-c:a", "copy", output]);
                await MediaService.RunAsync(ffmpeg, args, token);
                var final = await inspect.ShapeAsync(output, token);
                // The clip is replaced only if the re-encode kept frame count, rate and size.
                if (final.Frames != item.Frames || Math.Abs(final.Fps - item.Fps) > .001 || final.Width != item.Width || final.Height != item.Height)
                    throw new InvalidDataException("Anschlusskorrektur hat die Bildfolge verändert. Export wurde nicht übernommen.");
                clips[index] = output;
                PostWork.End(progress);
            }
            return report;
        }
        finally { (client as IDisposable)?.Dispose(); }
    }
}
