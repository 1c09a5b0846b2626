/*
 * Builds one 48 kHz stereo 24-bit WAV from each clip's scene audio, in the order and at the
 * durations of the assembled video. Source decides per clip whether to use its recorded audio or
 * silence, and it checks the audio and video hashes against the clip's metadata. Validate runs
 * these checks up front, so bad input fails before any FFmpeg work starts. ExportAsync renders one
 * fitted part per clip, concatenates the parts, pads or trims them to the output video's measured
 * length, and can mix the result into that video's audio track.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>One final exported video clip and its real played-video duration.</summary>
public sealed record SceneAudioExportClip(Segment Row, string Video, double Duration);

/// <summary>Builds one exact-length WAV from the same scene-audio choice as the assembled video.</summary>
public sealed class SceneAudioExport {
    private string ffmpeg, ffprobe;

    public SceneAudioExport(string ffmpeg, string ffprobe) {
        this.ffmpeg = ffmpeg;
        this.ffprobe = ffprobe;
    }

    /// <summary>
    /// Uses invariant culture and at most nine decimals without trailing zeros, so the FFmpeg
    /// filter arguments never contain a comma as the decimal separator.
    /// </summary>
    private static string N(double v) => v.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when the clip opts out of export or its gain is zero, in which case it becomes
    /// silence. It throws when audio is expected but missing, altered, or recorded for a different
    /// video file.
    /// </summary>
    public static string? Source(ProjectDocument project, SceneAudioExportClip clip) {
        if (!JsonValues.Flag(clip.Row.Data, "scene_audio_export", true) || JsonValues.Number(clip.Row.Data, "scene_audio_gain", 1) == 0) return null;
        var m = SegmentVersions.MetadataFor(project, clip.Row, clip.Video);
        var path = project.Resolve(JsonValues.Text(m, "scene_audio_path"));
        if (path.Length == 0) {
            if (Application.SceneAudio.Enabled(clip.Row)) throw new System.IO.InvalidDataException($"Segment {clip.Row.Index}: Für die ausgewählte Videoversion gibt es noch keinen Szenenton. Neu rendern oder 'Szenenton exportieren' ausschalten.");
            return null;
        }
        if (!File.Exists(path)) throw new FileNotFoundException($"Szenenton von Segment {clip.Row.Index} fehlt.", path);
        if (!string.Equals(JsonValues.Text(m, "scene_audio_sha256"), Application.VideoRoleReferences.Hash(path), StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException($"Szenenton von Segment {clip.Row.Index} wurde verändert. Bitte neu rendern.");
        if (!File.Exists(clip.Video) || !string.Equals(JsonValues.Text(m, "scene_audio_video_sha256"), Application.VideoRoleReferences.Hash(clip.Video), StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException($"Szenenton gehört zu einer anderen Videoversion von Segment {clip.Row.Index}.");
        return path;
    }

    /// <summary>
    /// Fails on a non-finite or non-positive duration or a gain outside 0 to 2. It then runs Source
    /// only for its exceptions.
    /// </summary>
    public static void Validate(ProjectDocument project, IReadOnlyList<SceneAudioExportClip> clips) {
        foreach (var c in clips) {
            if (!double.IsFinite(c.Duration) || c.Duration <= 0) throw new System.IO.InvalidDataException("Ungültige Exportdauer für Szenenton.");
            var gain = JsonValues.Number(c.Row.Data, "scene_audio_gain", 1);
            if (gain < 0 || gain > 2) throw new System.IO.InvalidDataException("Szenenton-Lautstärke muss zwischen 0 und 200 Prozent liegen.");
            _ = Source(project, c);
        }
    }

    public async Task<string?> ExportAsync(ProjectDocument project, IReadOnlyList<SceneAudioExportClip> clips, string outputVideo, CancellationToken token, string? waveOutput = null) {
        Validate(project, clips);
        // Returns null without writing anything when no clip has scene audio enabled or recorded.
        if (!clips.Any(c => Application.SceneAudio.Enabled(c.Row) || JsonValues.Text(SegmentVersions.MetadataFor(project, c.Row, c.Video), "scene_audio_path").Length > 0)) return null;
        var output = Path.GetFullPath(outputVideo);
        var wave = waveOutput is null ? Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + "_Szenenton.wav") : Path.GetFullPath(waveOutput);
        if (clips.Any(c => string.Equals(project.Resolve(JsonValues.Text(SegmentVersions.MetadataFor(project, c.Row, c.Video), "scene_audio_path")), wave, StringComparison.OrdinalIgnoreCase))
            || string.Equals(project.Asset("song"), wave, StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("Die Ausgabe-WAV darf keine Originaltonspur überschreiben.");

        var work = Path.Combine(project.WorkDirectory("work"), "scene_audio_export_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The temporary mixed video sits in the output's own directory, so the final File.Move
        // replaces the output on the same volume.
        var mixedVideo = Path.Combine(Path.GetDirectoryName(output)!, ".mvf_scene_audio_" + Guid.NewGuid().ToString("N") + ".mp4");
        try {
            var files = new List<string>();
            double seconds = 0; long assignedSamples = 0;
            for (var i = 0; i < clips.Count; i++) {
                var clip = clips[i]; var source = Source(project, clip); seconds += clip.Duration;
                // Each boundary is rounded from the running total, not from each clip alone, so
                // rounding errors never add up. For two clips of 0.50001 s, the boundaries are
                // 24000 and 48001, so the parts get 24000 and 24001 samples.
                var nextSample = checked((long)Math.Round(seconds * 48000, MidpointRounding.AwayFromZero));
                var samples = nextSample - assignedSamples; assignedSamples = nextSample;
                var p = Path.Combine(work, $"part_{i:0000}.wav");
                var args = new List<string> { "-y", "-v", "error" };
                // A clip with no usable source is generated silence. The apad and atrim steps
                // below give it the exact sample count.
                if (source is null) args.AddRange(new[] { "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo" });
                else args.AddRange(new[] { "-i", source });
                // Stretches or squeezes the source to the clip's played length. For example, 5.5 s
                // of audio on a 5 s clip gives atempo=1.1.
                var tempo = source is null ? "" : "atempo=" + N((await new MediaService(ffmpeg, ffprobe).DurationAsync(source, token)) / clip.Duration) + ",";
                // Fits the tempo, resets timestamps, pads with silence, cuts at the exact sample
                // count, and only then applies the gain.
                args.AddRange(new[] { "-vn", "-af", tempo + $"aresample=48000,asetpts=PTS-STARTPTS,apad,atrim=end_sample={samples},volume={N(JsonValues.Number(clip.Row.Data, "scene_audio_gain", 1))}", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le", p });
                await MediaService.RunAsync(ffmpeg, args, token);
                files.Add(p);
            }
            var list = Path.Combine(work, "concat.txt");
            await File.WriteAllLinesAsync(list, files.Select(p => "file '" + Path.GetFileName(p) + "'"), token);
            // Prefers the measured duration of an existing output video over the summed clip
            // durations, so the WAV matches what was actually written.
            double targetDuration = File.Exists(output) ? await new MediaService(ffmpeg, ffprobe).DurationAsync(output, token) : seconds;
            var targetSamples = checked((long)Math.Round(targetDuration * 48000, MidpointRounding.AwayFromZero));
            var built = Path.Combine(work, "Szenenton.wav");
            // The list names only bare file names, which the concat demuxer resolves against the
            // list's own directory. A final pad and trim absorbs any difference from the target
            // length.
            await MediaService.RunAsync(ffmpeg, new[] { "-y", "-v", "error", "-f", "concat", "-safe", "0", "-i", list, "-map", "0:a:0", "-af", $"apad,atrim=end_sample={targetSamples}", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le", built }, token);
            if (JsonValues.Flag(project.Data, "scene_audio_mix_export", false)) {
                var probe = await MediaService.RunAsync(ffprobe, new[] { "-v", "error", "-select_streams", "a", "-show_entries", "stream=index", "-of", "csv=p=0", output }, token);
                var mix = new List<string> { "-y", "-v", "error", "-i", output, "-i", built, "-map", "0:v:0" };
                // When the video already has audio, duration=first keeps its length and
                // normalize=0 keeps both levels, while the limiter holds the summed peaks below
                // 0.98. Otherwise the WAV becomes the only audio track.
                if (probe.Length != 0) mix.AddRange(new[] { "-filter_complex", "[0:a:0][1:a:0]amix=inputs=2:duration=first:normalize=0,alimiter=limit=0.98:level=0:latency=1[a]", "-map", "[a]" });
                else mix.AddRange(new[] { "-map", "1:a:0" });
                mix.AddRange(new[] { "-c:v", "copy", "-c:a", "aac", "-b:a", "320k", "-t", N(targetDuration), "-movflags", "+faststart", mixedVideo });
                await MediaService.RunAsync(ffmpeg, mix, token);
            }
            var tmp = wave + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The copy goes to a temporary name first, and the existing WAV is replaced only if
            // the copy completed and the job was not cancelled.
            try { File.Copy(built, tmp); token.ThrowIfCancellationRequested(); File.Move(tmp, wave, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
            // The original video is overwritten only after the WAV is in place.
            if (File.Exists(mixedVideo)) File.Move(mixedVideo, output, true);
            return wave;
        } finally { if (File.Exists(mixedVideo)) File.Delete(mixedVideo); if (Directory.Exists(work)) Directory.Delete(work, true); }
    }
}
