using System.Text;
using DravaFen.Infrastructure;
using static DravaFen.Tests.VulkanToolTests;

namespace DravaFen.Tests;

/// <summary>The post-production jobs as PostProductionWindow and ExternalVideoPostProductionWindow call them, on 64×36, 24 fps, 1 s clips.</summary>
public class PostProductionTests
{
    [Fact]
    public async Task RealEsrganUpscaleOfASegmentReachesTheTargetHeightAndRecordsTheVersion()
    {
        using var files = new TestFiles();
        var project = files.Project();
        var row = project.Segments[0];
        var clip = await files.Clip("clip.mp4", 1);
        // A 64x36 clip scaled to height 720 keeps its 16:9 ratio, giving 1280x720, and keeps its
        // 24 frames.
        var output = await new RealEsrganUpscale("ffmpeg", "ffprobe").ProcessAsync(project, row, clip, Esrgan, "realesrgan-x4plus", 720, null, default);
        var shape = await Shape(output);
        Assert.Equal((1280, 720, 24), (shape.Width, shape.Height, shape.Frames));
        // The version metadata names the source file as derived_from.
        Assert.Equal("clip.mp4", SegmentVersions.MetadataFor(project, row, output)["derived_from"]?.ToString());
    }

    [Fact]
    public async Task SeedVr2DetailsComeBackFromComfyAtTheTargetSize()
    {
        using var comfy = await ComfyStandIn.StartAsync();
        using var files = new TestFiles();
        var project = files.Project(change: d => d["comfy"] = comfy.Url);
        var service = new PostProductionService("ffmpeg", "ffprobe");
        var clip = await files.Clip("clip.mp4", .25);
        // A 0.25 s clip at 24 fps gives 6 frames.
        var output = await service.ProcessAsync(project, project.Segments[0], clip, 720, true, false, null, default, .35, false, false, true, 3);
        var shape = await Shape(output);
        Assert.Equal((1280, 720, 6, 24.0), (shape.Width, shape.Height, shape.Frames, shape.Fps));
        // A second run reuses the recorded detail result of the current pipeline.
        var again = await service.ProcessAsync(project, project.Segments[0], clip, 720, true, false, null, default, .35, false, true, false, 3);
        Assert.Equal(output, System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(again + ".post.json"))!["reused_ai_source"]?.ToString());
    }

    [Fact]
    public async Task RifeThroughComfyTurns24Into60FramesPerSecond()
    {
        using var comfy = await ComfyStandIn.StartAsync();
        using var files = new TestFiles();
        var project = files.Project(change: d => d["comfy"] = comfy.Url);
        var output = await new PostProductionService("ffmpeg", "ffprobe").ProcessAsync(project, project.Segments[0], await files.Clip("clip.mp4", .25), 720, false, true, null, default, .35, false, false, false, 3);
        var shape = await Shape(output);
        // 0.25 s at 60 fps is 15 frames; the duration must stay within 0.02 s of 0.25.
        Assert.Equal((1280, 720, 15, 60.0), (shape.Width, shape.Height, shape.Frames, shape.Fps));
        Assert.Equal(.25, shape.Duration, 0.02);
    }

    [Fact]
    public async Task ExportJoinsThePartsWithTheSongAndABlackTransitionAtTheCut()
    {
        using var files = new TestFiles();
        // Two 1 s segments, the second starting at 1.0 s, with Schwarzblende as the cut
        // transition.
        var project = files.Project(2, d => { d["segments"]![1]!["start"] = 1.0; foreach (var s in d["segments"]!.AsArray()) s!["duration"] = 1.0; d["post_cut_transition"] = "Schwarzblende"; });
        // volume=4 raises the song well above the clips' own tone.
        project.Data["song"] = await files.Ffmpeg("song.wav", "-f", "lavfi", "-i", "sine=frequency=330:duration=2", "-af", "volume=4");
        var inputs = new List<PostProductionInput>();
        foreach (var row in project.Segments) inputs.Add(new(row, await files.Clip($"seg{row.Index}.mp4", 1)));
        var output = files.Path("film.mp4");
        // The full-film master: source height and frame rate, no join correction, 120 ms.
        await new PostProductionExport("ffmpeg", "ffprobe", null).ExportAsync(project, inputs, output, 36, 24, null, default, false, 120);
        var shape = await Shape(output);
        Assert.Equal((64, 36, 48), (shape.Width, shape.Height, shape.Frames));
        var streams = Encoding.UTF8.GetString(await MediaService.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name:format=duration", "-of", "csv=p=0", output], default));
        // ffprobe lists the codec names of both streams, then the container duration.
        Assert.Equal(["h264", "aac", "2.000000"], streams.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The sound is the song, four times louder than the clips' own tone.
        var pcm = await MediaService.RunAsync("ffmpeg", ["-v", "error", "-i", output, "-map", "0:a", "-ac", "1", "-f", "s16le", "-"], default);
        // Mono signed 16-bit little-endian samples; a peak above 8000 shows the loud song is in
        // the mix.
        Assert.True(Enumerable.Range(0, pcm.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, 2 * i))) > 8000);
        // Mean brightness of a frame, as one grey pixel: the cut frame lies in the middle of the fade through black.
        async Task<int> Luma(int frame) => (await MediaService.RunAsync("ffmpeg", ["-v", "error", "-i", output, "-vf", $"select=eq(n\\,{frame}),scale=1:1", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "-"], default))[0];
        // Frame 24 is the first frame after the cut and must be less than half as bright as frame
        // 0.
        Assert.True(await Luma(24) * 2 < await Luma(0));
    }
}
