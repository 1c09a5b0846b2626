using System.Text;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public sealed class ComfyStandInTests
{
    /// <summary>
    /// Collects every progress report. Report and the later reads both lock the list, since reports
    /// can come from another thread while ExecuteAsync runs.
    /// </summary>
    sealed class Reports : List<RenderProgress>, IProgress<RenderProgress>
    {
        public void Report(RenderProgress value) { lock (this) Add(value); }
    }

    /// <summary>
    /// A fixed 320×192 plan with a disabled camera plan; only the renderer name differs between
    /// tests.
    /// </summary>
    static RenderPlan Plan(string renderer) => new(1, renderer, false, [], [], 320, 192, 0, 1.0, 42, "1", new CameraPlan(false, false, false, new(), new()), false);

    [Fact]
    public async Task ComfyCheckReadsTheNodesAndTheCameraModelLists()
    {
        using var comfy = await ComfyStandIn.StartAsync();
        using var client = new ComfyClient(comfy.Url);
        var info = await client.ObjectInfoAsync(CancellationToken.None);
        // CameraModelsCommand's lists: LoRAs in the list shape, MoGe models in the COMBO shape.
        Assert.Contains(WorkflowBuilder.IngredientsLoRa, ComfyModelCatalog.Choices(info, "LTXICLoRALoaderModelOnly", "lora_name"));
        Assert.Equal([ComfyModelCatalog.MoGe], ComfyModelCatalog.Choices(info, "LoadMoGeModel", "model_name"));
        var builder = new WorkflowBuilder(ComfyStandIn.Templates);
        Assert.Equal(new CrossViewModels(ComfyModelCatalog.MoGe, ComfyModelCatalog.CrossViewLoRa), builder.ResolveCrossView(info));
        Assert.True(builder.SupportsFluxScene(info));
    }

    [Fact]
    public async Task AnLtxRenderRunsToADownloadedVideoWithProgress()
    {
        using var files = new TestFiles();
        string image = files.Path("start.png"), audio = files.Path("vocal.wav"), video = files.Path("clip.mp4");
        // ffmpeg makes a 400×300 start image and a one-second 440 Hz tone, so the graph refers to
        // real uploads; the rendered video still comes out at the plan's 320×192.
        await MediaService.RunAsync("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=s=400x300", "-frames:v", "1", image], CancellationToken.None);
        await MediaService.RunAsync("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", audio], CancellationToken.None);
        using var comfy = await ComfyStandIn.StartAsync();
        using var client = new ComfyClient(comfy.Url);
        var plan = Plan("LTX 2.3 IA2V");
        var graph = new WorkflowBuilder(ComfyStandIn.Templates).Ltx(plan,
            await client.UploadAsync(image, "seg_001_start.png", CancellationToken.None),
            await client.UploadAsync(audio, "seg_001_vocal.wav", CancellationToken.None), "Eine Frau singt im Park.", "unscharf", null);
        var progress = new Reports();

        var history = await client.ExecuteAsync(graph, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(1), progress, CancellationToken.None);

        var save = graph.Single(n => WorkflowBuilder.Kind(n.Value) == "savevideo").Key;
        var file = Assert.Single(ComfyClient.Files(history["outputs"]?[save]));
        Assert.Equal("DravaFen_CSharp", file.Subfolder);
        await client.DownloadAsync(file, video, CancellationToken.None);
        // 1 s at 24 fps in blocks of 8 plus one frame: 25 frames of 320×192, with the vocal track.
        var shape = Encoding.UTF8.GetString(await MediaService.RunAsync("ffprobe", ["-v", "error", "-count_frames", "-show_entries",
            "stream=codec_type,width,height,nb_read_frames", "-of", "csv=p=0", video], CancellationToken.None));
        Assert.StartsWith("video,320,192,25\naudio,", shape);
        // Both sampler passes report their steps as one fraction of the whole job.
        lock (progress)
        {
            Assert.Contains(progress, p => p.Stage == "Sampling" && p.Fraction is > 0 and <= .5);
            Assert.Contains(progress, p => p.Stage == "Sampling" && p.Fraction == 1);
        }
    }

    [Fact]
    public async Task AFailingPromptReachesTheCallerAsAnError()
    {
        using var comfy = await ComfyStandIn.StartAsync();
        using var client = new ComfyClient(comfy.Url);
        // The start image was never uploaded, so the server's run ends with status error.
        var graph = new WorkflowBuilder(ComfyStandIn.Templates).Ltx25(Plan("LTX 2.5"), "fehlt.png", "", "Ein Park.", "");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ExecuteAsync(graph, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(1), null, CancellationToken.None));

        // The exception text marks the Comfy run as failed and carries the name of the image that
        // was not found.
        Assert.Contains("Comfy-Ausführung fehlgeschlagen", error.Message);
        Assert.Contains("fehlt.png", error.Message);
    }
}
