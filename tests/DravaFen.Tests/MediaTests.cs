/*
 * Checks MediaService and the audio helpers against real ffmpeg and ffprobe output. The tests
 * cover probing a clip, normalising it to a size, frame rate and length, and joining segment clips
 * under the song. They also cover locating an audio slice in a reference signal and estimating
 * lyric sections from the song and vocal envelopes. Frame counts come from decoding the finished
 * file, so a claimed frame rate is checked on the video itself.
 */
using System.Globalization;
using System.Text;
using DravaFen.Application;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class MediaTests
{
    static readonly MediaService Media = new();

    /// <summary>
    /// With -count_frames, ffprobe decodes the first video stream and prints only nb_read_frames as
    /// a bare number, which is trimmed and parsed with invariant culture.
    /// </summary>
    static async Task<int> Frames(string video) => int.Parse(Encoding.UTF8.GetString(await MediaService.RunAsync("ffprobe",
        ["-v", "error", "-select_streams", "v:0", "-count_frames", "-show_entries", "stream=nb_read_frames", "-of", "default=nw=1:nk=1", video], default)).Trim(), CultureInfo.InvariantCulture);

    [Fact]
    public async Task ProbesAClipAndNormalizesItToSizeAndFrameRate()
    {
        using var files = new TestFiles();
        var clip = await files.Clip("clip.mp4", 1.5, 30);
        var audio = await files.Ffmpeg("a.wav", "-f", "lavfi", "-i", "sine=frequency=220:duration=1");
        Assert.Equal(1.5, await Media.DurationAsync(clip, default), 1);
        Assert.Equal((64, 36), await Media.ImageSizeAsync(clip, default));
        var output = files.Path("norm.mp4");
        // A 1.5 s, 30 fps clip normalised to 48x28 and 1.0 s must come out with 24 frames, so the
        // output runs at 24 fps.
        await Media.NormalizeAsync(clip, audio, 48, 28, 1.0, output, default);
        Assert.Equal((48, 28), await Media.ImageSizeAsync(output, default));
        Assert.Equal(24, await Frames(output));
        // A .temporal.json sidecar is expected beside the output.
        Assert.True(File.Exists(output + ".temporal.json"));
        // Asking for 3 s from a 1.5 s clip fails with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Media.NormalizeAsync(clip, audio, 48, 28, 3, files.Path("long.mp4"), default));
        // An extra trailing value of 30 is rejected as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Media.NormalizeAsync(clip, audio, 48, 28, 1, files.Path("x.mp4"), default, 30));
    }

    [Fact]
    public async Task JoinWritesTheFinalVideoWithTheSong()
    {
        using var files = new TestFiles();
        // Two 1 s segments, the second starting at 1.0 s, together cover the 2 s song.
        var project = files.Project(2, d => { d["segments"]![1]!["start"] = 1.0; foreach (var s in d["segments"]!.AsArray()) s!["duration"] = 1.0; });
        project.Data["song"] = await files.Ffmpeg("song.wav", "-f", "lavfi", "-i", "sine=frequency=330:duration=2");
        foreach (var row in project.Segments) row.Data["raw"] = await files.Clip($"seg{row.Index}.mp4", 1);
        // The view model's JoinCommand path: inputs per row, reorganisation checks, then JoinAsync.
        var items = project.Segments.Select(s => new PostProductionInput(s, project.Resolve(s.Video))).ToArray();
        AudioReorganization.ValidateExport(project, items);
        var output = files.Path("out", "Musikvideo.mp4");
        await Media.JoinAsync(items.Select(i => i.Video).ToArray(), project.Asset("song"), output, default);
        Assert.Equal(2, await Media.DurationAsync(output, default), 1);
        // 2 s at 24 fps gives 48 frames.
        Assert.Equal(48, await Frames(output));
        var codecs = Encoding.UTF8.GetString(await MediaService.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", output], default));
        Assert.Equal(["h264", "aac"], codecs.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The join must leave no concat_* temporary files in the output folder.
        Assert.Empty(Directory.GetFiles(files.Path("out"), "concat_*"));

        // Marking one segment with CheckedKey makes ValidateExport reject the same inputs.
        project.Segments[0].Data[AudioReorganization.CheckedKey] = true;
        Assert.Throws<InvalidDataException>(() => AudioReorganization.ValidateExport(project, items));
        // A missing song file surfaces as FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Media.JoinAsync([items[0].Video], files.Path("none.wav"), files.Path("x.mp4"), default));
    }

    [Fact]
    public void AudioPositionMatcherFindsASliceAtItsOffset()
    {
        // The fixed seed 7 makes the 20000 noise samples, each in [-1, 1), the same on every run.
        var random = new Random(7);
        var reference = Enumerable.Range(0, 20000).Select(_ => (float)(random.NextDouble() * 2 - 1)).ToArray();
        var matcher = new AudioPositionMatcher(reference, 4096, default);
        var (start, score) = matcher.Find(reference[6000..8000], default)!.Value;
        // The slice begins at sample 6000 and is expected at 3.0 s, which means 2000 samples per
        // second.
        Assert.Equal(3.0, start, 3);
        Assert.True(score > .99);
        // All-zero audio matches nothing, so the result is null.
        Assert.Null(matcher.Find(new float[2000], default));
    }

    [Fact]
    public async Task AnalysisSplitsASongIntoLyricSectionsAndFindsTheFirstVocal()
    {
        using var files = new TestFiles();
        var project = files.Project();
        project.Data["song"] = await files.Ffmpeg("song.wav", "-f", "lavfi", "-i", "sine=frequency=200:duration=24");
        // The volume expression is evaluated per frame and silences the vocal for its first 4 s.
        project.Data["vocal"] = await files.Ffmpeg("vocal.wav", "-f", "lavfi", "-i", "sine=frequency=300:duration=24", "-af", "volume='if(lt(t,4),0,1)':eval=frame");
        const string lyrics = "[Verse 1]\nIch gehe durch die Stadt\nund sehe dich dort stehen\n\n[Chorus]\nKomm mit mir\nKomm mit mir";
        // AnalyzeAsync in the view model: duration, envelopes, then the text and vocal estimates.
        var duration = await Media.DurationAsync(project.Asset("song"), default);
        var envelope = await Media.AnalyzeAsync(project.Asset("song"), default);
        var vocal = await Media.AnalyzeAsync(project.Asset("vocal"), default);
        // 240 envelope values for 24 s means ten values per second.
        Assert.Equal(240, envelope.Length);
        var text = LyricSections.Estimate(lyrics, duration, envelope);
        Assert.Equal(["verse", "chorus"], text.Select(s => s.Kind));
        Assert.Equal((0, 24), (text[0].Start, text[^1].End));
        var aligned = MusicalSectionAlignment.Estimate(lyrics, duration, envelope, vocal);
        // The first vocal should fall near 4 s, where the silenced stretch ends.
        Assert.Equal(4, aligned.FirstVocal, 0);
        Assert.Contains(aligned.Sections, s => s.Kind == "chorus" && s.Lyrics.Contains("Komm mit mir"));
        // A written intro is stretched back to the song start.
        Assert.Equal(("intro", 0.0), MusicalSectionAlignment.Estimate("[Intro]\nOh oh\n\n" + lyrics, duration, envelope, vocal).Sections.Select(s => (s.Kind, s.Start)).First());
        // Text without a section heading, passed without an envelope, yields one section labelled
        // Song.
        Assert.Equal("Song", Assert.Single(LyricSections.Estimate("nur Text ohne Überschrift", duration)).Label);
        // A song length of zero is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => MusicalSectionAlignment.Estimate(lyrics, 0, envelope, vocal));
    }
}
