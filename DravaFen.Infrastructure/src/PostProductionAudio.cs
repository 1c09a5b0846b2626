/*
 * Builds one 48 kHz stereo PCM track for the selected items, sized exactly to their frame counts.
 * With a song asset, audio is cut from a decoded master, and runs of timeline-contiguous segments
 * share a single slice. Without one, each item takes its own video's audio or silence. Several
 * slices are joined with FFmpeg's concat demuxer.
 */
using System.Text;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public static class PostProductionAudio
{
    public static async Task<string> BuildAsync(string ffmpeg, string ffprobe, ProjectDocument project,
        IReadOnlyList<PostProductionInput> items, IReadOnlyList<int> frames, int fps, string work, CancellationToken token)
    {
        // 48000 must divide by fps so each frame maps to a whole number of samples; for example,
        // 25 fps gives 1920 samples per frame.
        if (frames.Count != items.Count || 48_000 % fps != 0) throw new InvalidDataException("Unpassender Audio-Zeitplan.");
        var song = project.Asset("song");
        var master = Path.Combine(work, "master.wav");
        var parts = new List<string>();
        if (File.Exists(song)) await MediaService.RunAsync(ffmpeg,
            new[] { "-y", "-v", "error", "-i", song, "-vn", "-af", "aresample=48000,asetpts=N/SR/TB", "-ac", "2", "-c:a", "pcm_s16le", master }, token);
        for (var i = 0; i < items.Count;)
        {
            var start = i;
            long length = frames[i];
            // The run is extended only while a master exists and the next item directly follows
            // the previous one; without a master each item is its own run.
            for (++i; File.Exists(master) && i < items.Count && Adjacent(project, items[i - 1].Row, items[i].Row); ++i) length += frames[i];
            // For example, 750 frames at 25 fps give 1,440,000 samples. checked throws on overflow
            // instead of wrapping.
            var samples = checked(length * (48_000 / fps));
            var output = Path.Combine(work, $"audio_{start:0000}.wav");
            var args = new List<string> { "-y", "-v", "error" };
            if (File.Exists(master)) args.AddRange(["-i", master]);
            else
            {
                var audioProbe = await MediaService.RunAsync(ffprobe,
                    ["-v", "error", "-select_streams", "a:0",
                     "-show_entries", "stream=index", "-of", "csv=p=0",
                     items[start].Video], token);
                // Any ffprobe output means the video has an audio stream; otherwise a silent
                // source is generated.
                if (Encoding.UTF8.GetString(audioProbe).Trim().Length > 0) args.AddRange(["-i", items[start].Video]);
                else args.AddRange(["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"]);
            }
            // With a master, a row starting at 12.5 s reads from sample 600000. Negative starts
            // clamp to 0.
            var startSample = File.Exists(master) ? Math.Max(0L, (long)Math.Round(items[start].Row.Start * 48_000d)) : 0L;
            // apad followed by atrim fixes each slice at exactly samples long, padding short
            // sources with silence and bounding the endless silent source.
            args.AddRange(["-vn", "-af", $"aresample=48000,atrim=start_sample={startSample},asetpts=N/SR/TB,apad,atrim=end_sample={samples},asetpts=N/SR/TB", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", output]);
            await MediaService.RunAsync(ffmpeg, args, token);
            parts.Add(output);
        }
        if (parts.Count == 1) return parts[0];
        var list = Path.Combine(work, "audio_concat.txt");
        // Only file names are written, so the concat demuxer resolves them next to the list inside
        // work.
        await File.WriteAllLinesAsync(list, parts.Select(p => "file '" + Path.GetFileName(p) + "'"), token);
        var result = Path.Combine(work, "selected_audio.wav");
        await MediaService.RunAsync(ffmpeg, ["-y", "-v", "error", "-f", "concat", "-safe", "0", "-i", list, "-c:a", "pcm_s16le", result], token);
        return result;
    }

    /// <summary>
    /// True when right is the row after left in project order and left ends within 0.05 s of
    /// right's start.
    /// </summary>
    private static bool Adjacent(ProjectDocument project, Segment left, Segment right)
    {
        var rows = project.Segments;
        var index = rows.ToList().FindIndex(row => row.Index == left.Index);
        return index >= 0 && index + 1 < rows.Count && rows[index + 1].Index == right.Index && Math.Abs(left.Start + left.Duration - right.Start) < 0.05;
    }
}
