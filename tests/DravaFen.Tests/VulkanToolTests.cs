/*
 * Runs the RIFE interpolation, the RIFE plus Real-ESRGAN pipeline and the frame-locked upscale on
 * a generated 1-second, 30 fps, 64×36 clip, using the tools from stubs/Tools. Shape reads each
 * result's frames, rate, size and duration through FaceSwitchService.ShapeAsync. The last test
 * swaps in a shell script that writes one frame, then checks that the run is rejected and leaves
 * nothing in the project's folders.
 */
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

/// <summary>The RIFE and Real-ESRGAN jobs, run with the stand-ins from stubs/Tools on a 64×36, 30 fps, 1 s clip.</summary>
public class VulkanToolTests
{
    static readonly string Tools = Path.Combine(ComfyStandIn.Repository, "stubs", "Tools");
    static readonly string Rife = Path.Combine(Tools, "RIFE", "rife-ncnn-vulkan.exe");
    internal static readonly string Esrgan = Path.Combine(Tools, "Real-ESRGAN", "realesrgan-ncnn-vulkan.exe");

    static async Task<string> Clip(TestFiles files)
    {
        var clip = files.Path("clip.mp4");
        // The test source at 30 fps, cut with -t 1, yields 30 frames.
        await MediaService.RunAsync("ffmpeg", ["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x36:rate=30", "-t", "1", "-c:v", "libx264", "-pix_fmt", "yuv420p", clip], default);
        return clip;
    }

    internal static Task<VideoShape> Shape(string video) => new FaceSwitchService("ffmpeg", "ffprobe", "").ShapeAsync(video, default);

    [Fact]
    public async Task RifeInterpolationDoublesTheFrameRateAndKeepsTheDuration()
    {
        using var files = new TestFiles();
        var output = await new RifeVulkanInterpolation("ffmpeg", "ffprobe").ProcessExternalAsync(files.Project(), await Clip(files), Rife, null, default);
        var shape = await Shape(output);
        // Doubling 30 frames gives 60 at 60 fps, with the size unchanged and the duration still
        // about one second.
        Assert.Equal((60, 60.0, 64, 36), (shape.Frames, shape.Fps, shape.Width, shape.Height));
        Assert.Equal(1.0, shape.Duration, 0.05);
    }

    [Fact]
    public async Task RealEsrganPipelineReachesTheTargetHeight()
    {
        using var files = new TestFiles();
        var output = await new RifeRealEsrganVulkanPipeline("ffmpeg", "ffprobe").ProcessExternalAsync(files.Project(), await Clip(files), Rife, Esrgan, "realesr-animevideov3", 720, null, default);
        var shape = await Shape(output);
        // Scaling 64×36 to height 720 keeps 16:9, giving 1280×720. There are 60 frames because the
        // RIFE step also runs.
        Assert.Equal((1280, 720, 60), (shape.Width, shape.Height, shape.Frames));
    }

    [Fact]
    public async Task FrameLockedUpscaleKeepsTheFrameCount()
    {
        using var files = new TestFiles();
        var project = files.Project();
        var output = await new FrameLockedUpscale("ffmpeg", "ffprobe").ProcessAsync(project, project.Segments[0], await Clip(files), 720, false, null, default);
        var shape = await Shape(output);
        // The upscale changes only the size: the clip's 30 frames stay 30.
        Assert.Equal((1280, 720, 30), (shape.Width, shape.Height, shape.Frames));
        // A .framelock.json file is written beside the output.
        Assert.True(File.Exists(output + ".framelock.json"));
    }

    [Fact]
    public async Task ToolWritingTooFewFramesIsRejectedWithoutOutput()
    {
        using var files = new TestFiles();
        Directory.CreateDirectory(files.Path("fake", "rife-v4.6"));
        // A broken interpolator: it copies only the first input frame and exits with 0.
        var fake = files.Write("fake/rife-ncnn-vulkan.exe", "#!/bin/sh\nwhile [ $# -gt 0 ]; do case $1 in -i) i=$2;; -o) o=$2;; esac; shift; done\ncp \"$i/00000000.png\" \"$o/\"\n"u8.ToArray());
        // Outside Windows, the script needs the user execute bit to run as a program.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var project = files.Project();
        var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await new RifeVulkanInterpolation("ffmpeg", "ffprobe").ProcessExternalAsync(project, await Clip(files), fake, null, default));
        // The message reports 1 frame against the 60 expected from doubling 30.
        Assert.Contains("erzeugte 1 statt 60 Bildern", error.Message);
        // Neither renders_raw nor the postproduction work directory keeps any file from the failed
        // run.
        Assert.Empty(Directory.GetFiles(Path.Combine(project.Directory, "renders_raw")));
        Assert.Empty(Directory.GetFileSystemEntries(project.WorkDirectory("postproduction")));
    }
}
