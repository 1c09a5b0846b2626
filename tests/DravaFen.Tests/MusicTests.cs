/*
 * Tests the music features with ffmpeg and ffprobe at fixed paths and a ComfyStandIn server. Song
 * generation is checked for its length and waveform data, and a bridge composed between two
 * excerpts is checked for analysis, layout metadata and MP3 export. Audio reorganisation must
 * realign segment clips after a section of the song moves. A service check must name a missing
 * ComfyUI node. Run builds test audio with a quiet ffmpeg call that overwrites its output.
 */
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class MusicTests
{
    /// <summary>
    /// Absolute paths, so these tests need the tools at /usr/bin, unlike other tests that pass
    /// plain "ffmpeg".
    /// </summary>
    const string Ffmpeg = "/usr/bin/ffmpeg", Ffprobe = "/usr/bin/ffprobe";

    /// <summary>
    /// -nostdin stops ffmpeg from reading the console, -y overwrites existing files and -v error
    /// limits logging; the caller's arguments are spread after these.
    /// </summary>
    static Task Run(params string[] args) => MediaService.RunAsync(Ffmpeg, ["-nostdin", "-y", "-v", "error", .. args], CancellationToken.None);

    [Fact]
    public async Task GeneratedSongHasTheRequestedLengthAndAWaveform()
    {
        using var files = new TestFiles();
        using var comfy = await ComfyStandIn.StartAsync();
        var songs = new List<string>();
        // Finished songs arrive through the songs.Add callback; the 10 in the request matches the
        // 10 s length asserted below.
        await new MusicGenerationService(comfy.Url, Ffmpeg).GenerateAsync(new MusicRequest("Lied", "warm piano pop", "", "", "de", "A minor", 120, 10, 1, true),
            files.Path("music"), songs.Add, null, CancellationToken.None);
        string song = Assert.Single(songs);
        Assert.Equal(10, await new MediaService(Ffmpeg, Ffprobe).DurationAsync(song, CancellationToken.None), 1);
        // The music studio then shows the song's waveform.
        var wave = await MusicWaveformData.LoadAsync(Ffmpeg, song, CancellationToken.None);
        // Expected: a waveform of 500 peaks over the 10 s duration, rounded to two decimals.
        Assert.Equal((10.0, 500), (Math.Round(wave.Duration, 2), wave.Peaks.Length));
        Assert.InRange(wave.Peaks.Average(), .01, 1);
        // A plain song carries no layout, unlike a bridge.
        Assert.Null(wave.Layout);
        // A clipped track reaches full scale down to the lowest 16-bit sample.
        var clipped = await files.Ffmpeg("clipped.wav", "-f", "lavfi", "-i", "aevalsrc=-1|-1:d=1");
        Assert.Equal(1f, (await MusicWaveformData.LoadAsync(Ffmpeg, clipped, CancellationToken.None)).Peaks.Max());
    }

    [Fact]
    public async Task BridgeIsComposedBetweenTwoPointsOfASongAndExportedAsMp3()
    {
        using var files = new TestFiles();
        using var comfy = await ComfyStandIn.StartAsync();
        // An A minor chord pulsing at 120 BPM; the bridge joins its 7th second to its 9th.
        string song = files.Path("song.wav"), first = files.Path("a.wav"), second = files.Path("b.wav");
        // The 16 s stereo 48 kHz signal decays every 0.5 s; the backslash escapes the comma inside
        // the filter graph.
        await Run("-f", "lavfi", "-i", "aevalsrc=0.2*(sin(2*PI*220*t)+sin(2*PI*261.63*t)+sin(2*PI*329.63*t))*(0.4+0.6*exp(-8*mod(t\\,0.5))):s=48000:d=16", "-ac", "2", song);
        // The first excerpt is 0 to 7 s.
        await Run("-i", song, "-t", "7", first);
        // Placed before -i, -ss seeks the input, so the second excerpt runs from 9 to 16 s, also 7
        // s long.
        await Run("-ss", "9", "-i", song, second);
        var made = new List<string>(); MusicBridgeAnalysis? analysis = null;
        // The analysis of both excerpts is captured through the last callback.
        await new MusicGenerationService(comfy.Url, Ffmpeg).GenerateBridgeAsync(new MusicBridgeRequest(first, second, 2, "", false),
            files.Path("music"), Ffprobe, made.Add, null, CancellationToken.None, a => analysis = a);
        Assert.NotNull(analysis);
        Assert.Equal((120, "A minor"), (analysis.First.Bpm, analysis.First.Key));
        Assert.Contains("Music clip", analysis.Second.MusicDescription);
        // Two files are expected: made[0] is the 2 s bridge alone and made[1] is the excerpts
        // joined around it, 7 + 2 + 7 s.
        Assert.Equal(2, made.Count);
        var media = new MediaService(Ffmpeg, Ffprobe);
        Assert.Equal(2, await media.DurationAsync(made[0], CancellationToken.None), 1);
        var layout = MusicWaveformLayout.Read(made[0])!;
        // In the bridge-only file the bridge starts at 0 and lasts 2 s.
        Assert.Equal((0, 2), (layout.BridgeStart, Math.Round(layout.BridgeDuration, 2)));
        Assert.Equal(7 + 2 + 7, await media.DurationAsync(made[1], CancellationToken.None), 0);

        // Export as the music studio does it: MP3 at 320k, with the bridge marking beside it.
        string mp3 = files.Path("bridge.mp3");
        await MediaService.RunAsync(Ffmpeg, ["-nostdin", "-y", "-i", made[0], "-c:a", "libmp3lame", "-b:a", "320k", mp3], CancellationToken.None);
        // The layout is written into the MP3 and must read back equal.
        Assert.True(await layout.TrySaveAsync(mp3, CancellationToken.None));
        Assert.Equal(layout, MusicWaveformLayout.Read(mp3));
        // ffprobe reports the audio stream's bit rate, expected to contain 320000.
        Assert.Contains("320000", System.Text.Encoding.UTF8.GetString(await MediaService.RunAsync(Ffprobe, ["-v", "error", "-select_streams", "a:0", "-show_entries", "stream=bit_rate", "-of", "csv=p=0", mp3], CancellationToken.None)));
    }

    [Fact]
    public async Task ReorganisationFollowsASongWithASectionMoved()
    {
        using var files = new TestFiles();
        string old = files.Path("old.wav"), song = files.Path("song.wav"), noise = files.Path("x.wav");
        // Six seconds of pink noise (seed 1) are the old song; one second with seed 9 is new
        // material.
        await Run("-f", "lavfi", "-i", "anoisesrc=d=6:c=pink:seed=1:a=0.3", "-ar", "48000", old);
        await Run("-f", "lavfi", "-i", "anoisesrc=d=1:c=pink:seed=9:a=0.3", "-ar", "48000", noise);
        // Each segment has a rendered clip whose sound is its two seconds of the old song.
        var project = files.Project(3, d => d["song"] = song);
        foreach (var row in project.Segments)
        {
            string clip = files.Path($"seg_{row.Index:000}.mp4");
            // Each clip is 2 s of blue 64x64 video at 24 fps over the old song from (Index - 1) *
            // 2 s; -shortest ends it with the shorter stream.
            await Run("-f", "lavfi", "-i", "color=c=blue:s=64x64:r=24:d=2", "-ss", ((row.Index - 1) * 2).ToString(), "-t", "2", "-i", old,
                "-shortest", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", clip);
            row.Data["raw"] = clip; row.Data["status"] = "raw_ok"; row.Data["duration"] = 2.0; row.Start = (row.Index - 1) * 2;
        }
        // The new song loses the last half second of the first section and gets one new second between the second and third.
        await Run("-i", old, "-i", noise, "-filter_complex",
            "[0:a]atrim=0:1.5[a];[0:a]atrim=2:4,asetpts=PTS-STARTPTS[b];[0:a]atrim=4:6,asetpts=PTS-STARTPTS[c];[a][b][1:a][c]concat=n=4:v=0:a=1", song);

        var processor = new AudioReorganization(Ffmpeg, Ffprobe);
        var plan = await processor.AnalyzeAsync(project, 11, null, CancellationToken.None);
        // Expected: one section added, one trimmed, two moved and none flagged for review.
        Assert.Equal((1, 1, 2, 0), (plan.Added, plan.Trimmed, plan.Moved, plan.Review));
        // Starts 0, 1.5, 3.5 and 4.5: the first section is shortened, the second moves back 0.5 s,
        // the new second sits at 3.5 s and the third moves forward 0.5 s; -1 marks a missing
        // start.
        Assert.Equal(new[] { 0, 1.5, 3.5, 4.5 }, plan.Items.Select(i => Math.Round(JsonValues.Number(i.Data, "start", -1), 2)));
        Assert.Equal(6.5, plan.Duration, 2);

        await processor.ApplyAsync(project, plan, new ProjectRepository(), null, CancellationToken.None);
        var rows = project.Segments;
        // The plan now has four rows; the inserted row is pending because no clip exists for its
        // new audio.
        Assert.Equal(new[] { "raw_ok", "raw_ok", "pending", "raw_ok" }, rows.Select(r => r.Status));
        // 36 frames at 24 fps is 1.5 s, so the first clip was cut from 48 frames to the trimmed
        // section.
        Assert.Equal(36, (await new FaceSwitchService(Ffmpeg, Ffprobe, "").ShapeAsync(rows[0].Video, CancellationToken.None)).Frames);
        Assert.True(File.Exists(project.SavePath));
        AudioReorganization.ValidateTimeline(project);
    }

    [Fact]
    public async Task CheckNamesTheMissingMusicNode()
    {
        using var comfy = await ComfyStandIn.StartAsync("SaveAudio");
        var service = new MusicGenerationService(comfy.Url, Ffmpeg);
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAsync(CancellationToken.None));
        Assert.Equal("ACE-Step: ComfyUI-Knoten fehlt: SaveAudio. Bitte zunächst die ComfyUI-Version prüfen; bestehende Video-Workflows nicht ändern.", missing.Message);
    }
}
