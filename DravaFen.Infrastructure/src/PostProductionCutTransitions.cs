/*
 * Replaces hard cuts between selected segments with short FFmpeg xfade crossfades or wipes,
 * keeping every segment's frame count unchanged. Mode and length come from the row's JSON data,
 * falling back to the project's. ApplyAsync first renders one transition clip per eligible cut
 * from the original prepared clips. It then re-encodes each affected segment with halves of its
 * neighbouring transition clips spliced over its head and tail, replacing its entry in prepared.
 * Every encode is checked for exact frame count, rate and duration.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class PostProductionCutTransitions(string ffmpeg, string ffprobe)
{
    /// <summary>
    /// The first entry is the hard cut. It has no filter, so it never yields a transition.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } = Array.AsReadOnly(new[] {
        "Keine (harter Schnitt)", "Weiche Überblendung", "Schwarzblende", "Weißblende", "Wischen nach links", "Wischen nach rechts" });

    public static bool IsCut(ProjectDocument project, Segment left, Segment right)
    {
        var rows = project.Segments;
        var index = rows.ToList().FindIndex(row => row.Index == left.Index);
        // A cut needs left not to continue into the next row, and right to be its direct successor
        // in project order.
        return !left.ContinueNext && index >= 0 && index + 1 < rows.Count && rows[index + 1].Index == right.Index;
    }
    public static bool IsTransitionMode(string mode) => mode is not null && Filter(mode) is not null;
    /// <summary>
    /// Rows that continue, or that carry a fade-in or fade-out setting, always get the hard cut. A
    /// row mode, else the project mode, is used only if it maps to a filter.
    /// </summary>
    public static string Mode(ProjectDocument project, Segment row) => row.ContinueNext || JsonValues.Text(row.Data, "post_fade_mode", "") is "Einblenden" or "Ausblenden" or "Ein- und Ausblenden" ? Modes[0] :
        JsonValues.Text(row.Data, "post_cut_transition", JsonValues.Text(project.Data, "post_cut_transition", "")) is { } mode && IsTransitionMode(mode) ? mode : Modes[0];
    public static double Seconds(ProjectDocument project, Segment row) => JsonValues.Number(row.Data, "post_cut_transition_seconds", JsonValues.Number(project.Data, "post_cut_transition_seconds", 0.75));
    /// <summary>
    /// Seconds are clamped to 0.25..2, and each side is limited to a third of (clip length − 1).
    /// For 25 fps, 0.75 s and clips of 100 and 30 frames: round(9.375)=9, the limits are 33 and 9,
    /// so half is 9. Below 2, the result 0 means no transition.
    /// </summary>
    public static int HalfWindow(int leftFrames, int rightFrames, int fps, double seconds)
    {
        if (fps <= 0 || !double.IsFinite(seconds)) return 0;
        var half = Math.Min(Math.Max(2, (int)Math.Round(fps * Math.Clamp(seconds, .25, 2) / 2)),
            Math.Min((leftFrames - 1) / 3, (rightFrames - 1) / 3));
        return half >= 2 ? half : 0;
    }

    private static string? Filter(string mode) => mode switch
    {
        "Weiche Überblendung" => "fade", "Schwarzblende" => "fadeblack", "Weißblende" => "fadewhite", "Wischen nach links" => "wipeleft", "Wischen nach rechts" => "wiperight", _ => null
    };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the filter text.
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    public async Task ApplyAsync(ProjectDocument project, IReadOnlyList<PostProductionInput> selected, List<string> prepared,
        IReadOnlyList<int> frameCounts, string work, int fps, IProgress<RenderProgress>? progress, CancellationToken token)
    {
        // Only cuts with a filter and a nonzero half window are kept. Each cut is keyed by the
        // index of its left item.
        var changed = Enumerable.Range(0, Math.Max(0, selected.Count - 1))
            .Where(i => IsCut(project, selected[i].Row, selected[i + 1].Row))
            .Select(i => (i, mode: Filter(Mode(project, selected[i].Row)), half: HalfWindow(frameCounts[i], frameCounts[i + 1], fps, Seconds(project, selected[i].Row))))
            .Where(c => c.half > 0 && c.mode is not null)
            .ToArray();
        if (changed.Length == 0) return;
        var starts = new Dictionary<int, Patch>();
        var ends = new Dictionary<int, Patch>();
        var inspector = new FaceSwitchService(ffmpeg, ffprobe, "");
        PostWork.Phase(progress, "Schnitt-Überblendungen berechnen", changed.Length, "Schnitte");
        foreach (var (i, mode, half) in changed)
        {
            token.ThrowIfCancellationRequested();
            PostWork.Start(progress, 1);
            // The left clip's last half frames are padded by cloning its final frame up to k. The
            // right clip's first half frames are padded in front by cloning its first frame. xfade
            // then blends across all k frames. With half 9 and 100 left frames, frames 91..99 are
            // taken, k is 18 and the duration is 17/fps.
            var k = half * 2;
            var path = Path.Combine(work, $"transition_{i:0000}.mp4");
            var filter = $"[0:v]trim=start_frame={frameCounts[i] - half}:end_frame={frameCounts[i]},setpts=PTS-STARTPTS,fps={fps}:eof_action=pass,tpad=stop_mode=clone:stop={half},trim=end_frame={k},format=yuv444p[a];" +
                $"[1:v]trim=end_frame={half},setpts=PTS-STARTPTS,fps={fps}:eof_action=pass,tpad=start_mode=clone:start={half},trim=end_frame={k},format=yuv444p[b];" +
                $"[a][b]xfade=transition={mode}:duration={N((double)(k - 1) / fps)}:offset=0,trim=end_frame={k},format=yuv420p,setsar=1[v]";
            progress?.Report(new RenderProgress("Export", $"Schnitt {selected[i].Row.Index:000} → {selected[i + 1].Row.Index:000}: Überblendung", null));
            await Encode(["-y", "-v", "error", "-filter_complex_threads", "1", "-i", prepared[i], "-i", prepared[i + 1], "-filter_complex", filter], path, k);
            // One clip serves both items: its first half replaces the end of item i and its second
            // half the start of item i+1.
            ends[i] = starts[i + 1] = new(path, half);
            PostWork.End(progress);
        }
        // Splicing starts only after every transition clip exists, because building them reads the
        // original prepared clips that this loop replaces.
        var indices = starts.Keys.Concat(ends.Keys).Distinct().OrderBy(i => i).ToArray();
        PostWork.Phase(progress, "Schnitt-Überblendungen einsetzen", indices.Length, "Segmente");
        foreach (var index in indices)
        {
            token.ThrowIfCancellationRequested();
            PostWork.Start(progress, 1);
            starts.TryGetValue(index, out var entering);
            ends.TryGetValue(index, out var leaving);
            var args = new List<string> { "-y", "-v", "error", "-filter_complex_threads", "1", "-i", prepared[index] };
            var filters = new List<string>();
            var labels = new List<string>();
            // Input numbers follow the order of the -i arguments, so the leaving clip is input 1
            // or 2 depending on whether an entering clip was added.
            var input = 1;
            if (entering is not null)
            {
                args.AddRange(["-i", entering.Video]);
                Slice(input++, entering.Half, 2 * entering.Half);
            }
            // For example, 100 frames with entering half 9 and leaving half 6 give 9 + 85 + 6 =
            // 100 frames, so the length is unchanged and the Encode check holds.
            Slice(0, entering?.Half ?? 0, frameCounts[index] - (leaving?.Half ?? 0));
            if (leaving is not null)
            {
                args.AddRange(["-i", leaving.Video]);
                Slice(input, 0, leaving.Half);
            }
            // concat joins the slices in the order they were added, and setpts renumbers the
            // frames at a constant fps.
            filters.Add(string.Concat(labels) + $"concat=n={labels.Count}:v=1:a=0,setpts=N/({fps}*TB)[v]");
            args.AddRange(["-filter_complex", string.Join(';', filters)]);
            var path = Path.Combine(work, $"transition_clip_{index:0000}.mp4");
            await Encode(args, path, frameCounts[index]);
            prepared[index] = path;
            PostWork.End(progress);

            // Adds a trim of frames from first up to, but not including, last of the given input
            // under the next pN label.
            void Slice(int source, int first, int last)
            {
                var label = $"p{labels.Count}";
                filters.Add($"[{source}:v]trim=start_frame={first}:end_frame={last},setpts=PTS-STARTPTS[{label}]");
                labels.Add("[" + label + "]");
            }
        }

        // Appends output options to the given list, forcing exactly frames frames at fps. It then
        // re-reads the file with ShapeAsync and throws if the frame count, the rate (beyond 0.001)
        // or the duration (beyond 0.0015 s) differ.
        async Task Encode(List<string> arguments, string output, int frames)
        {
            arguments.AddRange(["-map", "[v]", "-an", "-frames:v", frames.ToString(), "-r", fps.ToString(), "-c:v", "libx264", "-preset", "medium", "-crf", "17", "-pix_fmt", "yuv420p", "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv", output]);
            await MediaService.RunAsync(ffmpeg, arguments, token);
            var shape = await inspector.ShapeAsync(output, token);
            if (shape.Frames != frames || Math.Abs(shape.Fps - fps) > 0.001 || Math.Abs(shape.Duration - (double)frames / fps) > 0.0015)
                throw new InvalidDataException("Schnitt-Überblendung: Bildanzahl oder Bildrate verändert. Export abgebrochen.");
        }
    }

    /// <summary>
    /// Holds the transition clip's path and the half-window length in frames for each side of the
    /// cut.
    /// </summary>
    private sealed record Patch(string Video, int Half);
}
