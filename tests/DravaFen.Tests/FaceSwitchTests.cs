/*
 * Drives FaceSwitchService and LipSyncService through the Python helper. Prepare makes a test clip
 * and a figure image with ffmpeg, sets up the helper backend, and builds a one-segment project
 * pointing at them. Each test then inspects faces, picks one by a drawn region, and checks that
 * the output keeps the input's shape and sound. Two tests need no media and check only the
 * messages for a missing vocal and for a frame holding no face or several faces.
 */
using System.Text;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

/// <summary>Face switch, lip sync and scene image correction against the helper stand-in in stubs/FaceSwitch.</summary>
public sealed class FaceSwitchTests : IDisposable
{
    /// <summary>
    /// The helper script inside the repository folder that ComfyStandIn locates.
    /// </summary>
    internal static readonly string Helper = Path.Combine(ComfyStandIn.Repository, "stubs", "FaceSwitch", "mivideo_faceswitch.py");

    readonly TestFiles files = new();
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets fresh scratch files, its own
    /// service and its own backend folder; Dispose removes the files.
    /// </summary>
    readonly FaceSwitchService service = new("ffmpeg", "ffprobe", Helper);
    string Backend => files.Path("backend");
    public void Dispose() => files.Dispose();

    static Task Ffmpeg(params string[] args) => MediaService.RunAsync("ffmpeg", ["-y", "-v", "error", .. args], default);

    /// <summary>A 64x64, 1 s, 25 fps test clip with a sine tone, the figure's picture and a set-up backend.</summary>
    async Task<(ProjectDocument Project, Segment Row, string Video)> Prepare(Action<JsonObject>? change = null)
    {
        var video = files.Path("clip.mp4");
        await Ffmpeg("-f", "lavfi", "-i", "testsrc=s=64x64:r=25:d=1", "-f", "lavfi", "-i", "sine=d=1", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", video);
        await Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=48x48", "-frames:v", "1", files.Path("hero.png"));
        // The backend is set up in the scratch folder first; the project then names it under
        // csharp_faceswitch_backend and refers to hero.png by a relative name.
        await service.SetupAsync(Backend, "", "cpu", files.Path("setup.log"), null, default);
        var project = files.Project(1, data => { data["hero"] = "hero.png"; data["csharp_faceswitch_backend"] = Backend; change?.Invoke(data); });
        var row = project.Segments[0];
        row.Data["raw"] = video;
        return (project, row, video);
    }

    async Task<VideoShape> Shape(string video) => await service.ShapeAsync(video, default);
    static async Task<bool> HasAudio(string video) =>
        Encoding.UTF8.GetString(await MediaService.RunAsync("ffprobe", ["-v", "error", "-select_streams", "a", "-show_entries", "stream=codec_type", "-of", "csv=p=0", video], default)).Contains("audio");

    [Fact]
    public async Task FaceSwitchOfAVideoKeepsSizeFramesAndSound()
    {
        var (project, row, video) = await Prepare();
        // InspectAsync writes preview.png into the work folder; SelectFace then needs exactly one
        // detected face inside the drawn 10,5,44,44 region.
        var inspection = await service.InspectAsync(video, 5, Backend, "cpu", files.Path("work"), null, default);
        Assert.True(File.Exists(files.Path("work", "preview.png")));
        var face = FaceSwitchService.SelectFace(inspection, new FaceRegion(10, 5, 44, 44));
        var result = await service.ProcessAsync(project, row, video, 1, false, inspection, face, .35, Backend, "cpu", files.Path("work"), null, default);
        // Shape compares the probed VideoShape of input and output, so the processed clip must
        // match the original exactly.
        Assert.Equal(await Shape(video), await Shape(result));
        Assert.True(await HasAudio(result));
    }

    [Fact]
    public async Task LipSyncOnlyPutsTheVocalOnTheMarkedFaceAndKeepsTheClip()
    {
        // The vocal runs 4 s against a 1 s clip, yet the lip-synced result must keep the clip's
        // shape and keep audio.
        await Ffmpeg("-f", "lavfi", "-i", "sine=f=330:d=4", files.Path("vocal.wav"));
        var (project, row, video) = await Prepare(data => data["vocal"] = "vocal.wav");
        var region = new FaceRegion(8, 4, 48, 48);
        var inspection = await service.InspectAsync(video, 0, Backend, "cpu", files.Path("work"), null, default, region);
        // The anchor ties together the inspection, the face chosen inside the region, and the
        // region itself.
        var anchor = new LipSyncAnchor(inspection, FaceSwitchService.SelectFace(inspection, region), region);
        var result = await new LipSyncService("ffmpeg", "ffprobe", Helper).ProcessAsync(project, row, video, 1, [anchor], .35, "wav2lip_gan_96", Backend, "cpu", files.Path("work"), null, default);
        Assert.Equal(await Shape(video), await Shape(result));
        Assert.True(await HasAudio(result));
    }

    [Fact]
    public async Task LipSyncWithoutTheChosenVocalFailsWithItsMessage()
    {
        var project = files.Project();
        // Neither the clip nor the vocal exists here, and the error reports the vocal, naming its
        // key.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => new LipSyncService("ffmpeg", "ffprobe", Helper).ProcessAsync(project, project.Segments[0],
            files.Path("clip.mp4"), 1, new FaceInspection("", 0, 64, 64, []), new FaceChoice(0, 19, 13, 26, 26), .35, "edtalk_256", Backend, "cpu", files.Path("work"), null, default));
        Assert.Equal("Die ausgewählte isolierte Vocalspur fehlt: vocal", error.Message);
    }

    [Fact]
    public void TheDrawnFrameMustHoldExactlyOneFace()
    {
        var inspection = new FaceInspection("", 0, 64, 64, [new FaceChoice(0, 19, 13, 26, 26), new FaceChoice(1, 40, 13, 20, 20)]);
        // Region 0,48 16×16 contains neither face, so it throws the no-face message; region 10,5
        // 54×40 fully contains both faces, so it throws the several-faces message.
        Assert.StartsWith("Im markierten Bereich wurde kein Gesicht erkannt.", Assert.Throws<InvalidDataException>(() => FaceSwitchService.SelectFace(inspection, new FaceRegion(0, 48, 16, 16))).Message);
        Assert.StartsWith("Mehrere Gesichter liegen im Rahmen.", Assert.Throws<InvalidDataException>(() => FaceSwitchService.SelectFace(inspection, new FaceRegion(10, 5, 54, 40))).Message);
    }

    [Fact]
    public async Task SceneImageFaceCorrectionKeepsTheImageSize()
    {
        var (project, row, _) = await Prepare();
        var image = files.Path("scene.png");
        await Ffmpeg("-f", "lavfi", "-i", "testsrc=s=80x60", "-frames:v", "1", image);
        var inspection = await service.InspectImageAsync(image, Backend, "cpu", files.Path("work"), null, default);
        // The 80×60 image yields one detected face, which is processed. The result must stay
        // 80×60, and a sidecar .faceswitch.json records actor 1.
        var result = await service.ProcessImageAsync(project, row, image, 1, inspection, Assert.Single(inspection.Faces), Backend, "cpu", files.Path("work"), null, default);
        var size = await Shape(result);
        Assert.Equal((80, 60), (size.Width, size.Height));
        Assert.Contains("\"actor\":1", File.ReadAllText(result + ".faceswitch.json"));
    }
}
