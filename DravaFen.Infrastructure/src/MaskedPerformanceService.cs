/*
 * Puts a lip-synced vocal pass onto an existing piano performance video. The piano clip is first
 * fixed to a 24 fps frame grid, and an external helper then crops the singer's face to a 512-pixel
 * square. A Comfy workflow animates that crop against the sliced vocal, and the helper composes
 * the mouth area back into the full frame. CheckAsync runs no render: it builds a graph from the
 * same derived plan that ProcessAsync uses and checks node types and model files. ProcessAsync
 * calls the helper twice, "performance-mask" then "performance-compose", and both calls share one
 * JSON request object; every intermediate video must match the expected size, frame count and 24
 * fps before work goes on.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class MaskedPerformanceService(string ffmpeg, string ffprobe, string helper)
    : IPerformanceSyncService
{
    /// <summary>
    /// Side length of the square face crop. It is sent to the helper as crop_size and becomes the
    /// width and height of the derived plan, so the crop video and the generated candidate are both
    /// checked against it.
    /// </summary>
    const int FaceSize = 512;

    /// <summary>
    /// Each call makes a new FaceSwitchService from the same three tool paths.
    /// </summary>
    FaceSwitchService Bridge() => new(ffmpeg, ffprobe, helper);
    static string Backend(ProjectDocument p) => p.Data.Text("csharp_faceswitch_backend", FaceSwitchService.DefaultBackend);

    /// <summary>
    /// Rounds the frame count at 24 fps up to the form 8k+1, with a minimum of 9. For 2.0 s:
    /// 48-1=47, 47/8=5.875, ceil 6, 6*8+1=49. Very short or zero durations give 9.
    /// </summary>
    static int FrameCount(double duration) =>
        Math.Max(9, ((int)Math.Ceiling((duration * 24 - 1) / 8)) * 8 + 1);

    /// <summary>
    /// Derives the plan for the vocal generation. Its duration is set to exactly (frames-1)/24, so
    /// 2.1 s gives 57 frames and 56/24≈2.333 s. The size is square, the attempt gets a "_vocal"
    /// suffix, and all camera motion flags are off.
    /// </summary>
    static RenderPlan SecondPlan(RenderPlan p) => p with
    {
        Renderer = "LTX 2.3 IA2V",
        Duration = (FrameCount(p.Duration) - 1) / 24d,
        Width = FaceSize, Height = FaceSize, Attempt = p.Attempt + "_vocal",
        Camera = p.Camera with { Enabled = false, Geometric = false, AnimatedSource = false }
    };

    public async Task CheckAsync(
        ProjectDocument project, RenderPlan plan, IComfyClient client,
        IWorkflowBuilder workflows, CancellationToken token)
    {
        // Both the helper script and the backend's Python runtime must exist before any Comfy
        // query is made.
        if (!File.Exists(helper) || !File.Exists(FaceSwitchService.Python(Backend(project))))
            throw new InvalidOperationException(
                "FingerSync + LipSync braucht die bereits vorhandene Face-Switch-Laufzeit "
                + "für die Gesichtsmaske. Zuerst über LipSync nachträglich einrichten.");
        var info = await client.ObjectInfoAsync(token);
        var second = SecondPlan(plan);
        // Placeholder file names and prompt are used because this graph is only inspected for node
        // types and model inputs, never executed.
        var graph = workflows.MaskedPerformance(
            second, "source.mp4", "mask.mp4", "voice.wav", "Test", "");
        // Each class type is checked once against the node types that Comfy reports.
        var missing = graph.Select(n => n.Value.Text("class_type"))
            .Distinct().Where(t => !info.ContainsKey(t)).ToArray();
        if (missing.Length > 0)
            throw new InvalidDataException(
                "Maskierter Gesang: Comfy-Knoten fehlen: " + string.Join(", ", missing));
        foreach (var n in graph)
        {
            var type = n.Value.Text("class_type");
            // Maps each loader node type to the input that holds its model file name; any other
            // node maps to "" and is skipped.
            var input = type switch {
                "CheckpointLoaderSimple" or "LTXVAudioVAELoader" => "ckpt_name",
                "LoraLoaderModelOnly" => "lora_name",
                "LTXAVTextEncoderLoader" => "text_encoder",
                _ => ""
            };
            if (input.Length > 0)
            {
                // Empty names pass. Other names must appear in the catalog choices, compared
                // case-sensitively.
                var name = n.Value is null ? null : n.Value["inputs"].Text(input);
                if (!string.IsNullOrEmpty(name) &&
                    !ComfyModelCatalog.Choices(info, type, input).Contains(name, StringComparer.Ordinal))
                    throw new InvalidDataException(
                        "Maskierter Gesang: LTX-Modell fehlt: " + name);
            }
        }
    }

    /// <summary>
    /// Returns the path of the composed video, or the normalized piano clip when the vocal slice is
    /// silent.
    /// </summary>
    public async Task<string> ProcessAsync(
        ProjectDocument project, RenderPlan plan, string pianoVideo, string previewAudio,
        int h3Frames, IComfyClient client, IWorkflowBuilder workflows,
        IProgress<RenderProgress>? progress, CancellationToken token)
    {
        var second = SecondPlan(plan);
        // Uses the same rounding as SecondPlan, so every clip produced here is expected to have
        // this many frames.
        var frames = FrameCount(plan.Duration);
        var work = Path.Combine(project.WorkDirectory("work"), "performance_" + plan.Attempt);
        Directory.CreateDirectory(work);
        var timed = Path.Combine(work, "piano_timed.mp4");
        var source = Path.Combine(work, "piano_source.mp4");
        var cropFolder = Path.Combine(work, "face_crops");
        var cropManifest = Path.Combine(work, "face_transforms.json");
        var cropVideo = Path.Combine(work, "face_source.mp4");
        var combinedFolder = Path.Combine(work, "combined_frames");
        // The full-frame size is rounded up to a multiple of 64, e.g. 1080 becomes 1088 (16.875
        // rounds up to 17).
        var width = (int)Math.Ceiling(plan.Width / 64d) * 64;
        var height = (int)Math.Ceiling(plan.Height / 64d) * 64;
        var maskFolder = Path.Combine(work, "masks");
        Directory.CreateDirectory(maskFolder);
        var vocal = Path.Combine(work, "vocal.wav");
        var candidate = Path.Combine(work, "vocal_candidate.mp4");
        var output = Path.Combine(work, "combined.mkv");
        MediaService media = new(ffmpeg, ffprobe);
        var bridge = Bridge();
        var shape = await bridge.ShapeAsync(pianoVideo, token);
        // Up to 0.12 s of shortfall is tolerated; a shorter clip is rejected instead of being
        // padded with made-up motion.
        if (shape.Duration < plan.Duration - 0.12)
            throw new InvalidDataException("Klaviervideo zu kurz; keine Bewegungen werden erfunden.");
        progress?.Report(new(
            "Gesang · Zeitachse", "Klavierbilder auf die endgültige 24-fps-Zeitachse bringen."));
        // A positive h3Frames selects the H3-end variant and passes the count on; otherwise plain
        // normalization to the same size and 24 fps is used.
        if (h3Frames > 0) await media.NormalizeH3EndAsync(
            pianoVideo, previewAudio, width, height, plan.Duration, timed, token, 24, h3Frames);
        else await media.NormalizeAsync(
            pianoVideo, previewAudio, width, height, plan.Duration, timed, token, 24);
        // Re-encodes losslessly to exactly `frames` frames. tpad clones the last frame for up to
        // one second, because FrameCount can round past the clip's end and trim would otherwise
        // run short; setpts restarts timestamps at zero.
        await MediaService.RunAsync(ffmpeg, [
            "-y", "-v", "error", "-i", timed,
            "-vf", "fps=24," +
                $"tpad=stop_mode=clone:stop_duration=1,trim=end_frame={frames}," +
                "setpts=PTS-STARTPTS",
            "-frames:v", frames.ToString(CultureInfo.InvariantCulture),
            "-an", "-c:v", "libx264", "-qp", "0", "-pix_fmt", "yuv420p", source],
            token: token);
        await CheckShape(source, "", width, height);
        // Single throws unless the plan has exactly one voice.
        var voice = plan.Voices.Single();
        // The slice is frames/24 seconds long, so the audio matches the rounded video length.
        await media.SliceAudioAsync(
            voice.Source, plan.Start, plan.Duration, voice.Offset, vocal,
            frames / 24d, token);
        var vocalSignal = WavSignal.Read(vocal) ?? throw new InvalidDataException(
            "Vocalabschnitt konnte nicht als PCM-WAV gelesen werden.");
        // A peak below 0.0001 counts as silence: no face tracking or generation is done.
        if (vocalSignal.Peak < .0001)
        {
            progress?.Report(new("Gesang", "Vocalabschnitt ist still. Klavierdurchgang bleibt unverändert."));
            return source;
        }
        // One request object serves both helper actions; the compose step later gets the candidate
        // and the output folder added to it.
        var request = new JsonObject
        {
            ["video"] = source,
            ["mask_folder"] = maskFolder,
            ["frames"] = frames,
            ["provider"] = project.Data.Text("csharp_faceswitch_provider", "cpu"),
            ["distance"] = 0.6,
            ["crop_folder"] = cropFolder,
            ["crop_manifest"] = cropManifest,
            ["crop_size"] = FaceSize
        };
        await bridge.Invoke("performance-mask", Backend(project), request, work,
            new Progress<string>(message => progress?.Report(
                new("Gesicht verfolgen", message))), token);
        // Builds the crop PNGs, numbered from 000000, into a lossless H.264 clip of exactly
        // `frames` frames.
        await MediaService.RunAsync(ffmpeg, [
            "-y", "-v", "error", "-framerate", "24", "-start_number", "0",
            "-i", Path.Combine(cropFolder, "%06d.png"),
            "-frames:v", frames.ToString(CultureInfo.InvariantCulture),
            "-an", "-c:v", "libx264", "-qp", "0", "-pix_fmt", "yuv420p", cropVideo],
            token: token);
        await CheckShape(cropVideo, "", FaceSize, FaceSize);
        // Uploads under names prefixed with the attempt; the names Comfy returns are the ones
        // placed in the graph.
        var audioName = await client.UploadAsync(
            vocal, "MVF_" + plan.Attempt + "_performance_" + Path.GetFileName(vocal), token);
        var prompt = VisualStyle.Compose(project, false) + "\n" +
            VisualStyle.AnchorMediumRule(project, false) +
            "Close-up of the existing singer. Clearly open and close the lips and jaw in " +
            "time with every audible sung syllable. Visible changing vowel mouth shapes and " +
            "consonants, natural expressive singing. Keep identity, original artistic " +
            "texture, head position and all timing unchanged. The complete drawn or " +
            "photographic lower face remains visible, including natural mouth contours, " +
            "lips, and chin. Do not cover the face. During vocal pauses relax the mouth. " +
            "Maintain the head framing and upper face.";
        var cropVideoName =
            await client.UploadAsync(cropVideo, "MVF_" + plan.Attempt +
            "_performance_" + Path.GetFileName(cropVideo), token);
        // The executed graph gets the uploaded crop video and audio, no mask name, plus a positive
        // and a negative prompt.
        var graph = workflows.MaskedPerformance(
            second, cropVideoName,
            "", audioName,
            prompt, "identity drift, extra faces, distorted teeth, mouth outside the face, " +
            "changed pose, changed camera, white patch, blank face, featureless oval, " +
            "face covering, censorship, missing mouth");
        var jobs = project.WorkDirectory("jobs");
        // The graph is saved before execution, named by the segment index padded to three digits.
        await File.WriteAllTextAsync(
            Path.Combine(jobs, $"seg_{plan.Index:000}_{plan.Attempt}_masked_vocal.json"),
            graph.ToJsonString(), token);
        // The timeout comes from project data, 60 minutes by default, and each run gets a fresh
        // GUID as its id.
        var outputJson = await client.ExecuteAsync(graph, Guid.NewGuid().ToString(),
            TimeSpan.FromMinutes(project.Data.Number("render_timeout_minutes", 60)),
            progress, token);
        // Exactly one save-video node is required; its id selects that node's entry in the
        // outputs.
        var saveNode = graph.Single(n => WorkflowBuilder.Kind(n.Value) == "savevideo").Key;
        var result = FindVideo(outputJson["outputs"]?[saveNode])
            ?? throw new InvalidDataException("Comfy hat keinen Gesangsclip am Videoausgang geliefert.");
        await client.DownloadAsync(result, candidate, token);
        await CheckShape(candidate, "", FaceSize, FaceSize);
        // Reuses the mask request so the compose step sees the same video, crop folder and crop
        // manifest.
        request["candidate"] = candidate;
        request["combined_folder"] = combinedFolder;
        progress?.Report(new("Gesang · Montage",
            "Kopf-Ausschnitt bildgenau zurücksetzen und nur den Mundbereich übernehmen."));
        await bridge.Invoke("performance-compose", Backend(project), request, work,
            new Progress<string>(message => progress?.Report(
                new("Mund prüfen", message))), token);
        // The composed frames go into FFV1 with planar RGB (gbrp), keeping the result lossless.
        await MediaService.RunAsync(ffmpeg, [
            "-y", "-v", "error", "-framerate", "24", "-start_number", "0",
            "-i", Path.Combine(combinedFolder, "%06d.png"),
            "-frames:v", frames.ToString(CultureInfo.InvariantCulture),
            "-an", "-c:v", "ffv1", "-pix_fmt", "gbrp", output],
            token: token);
        await CheckShape(output, "", width, height);
        return output;

        // Local check that captures `frames` and the token. It requires exact width, height and
        // frame count, and an fps within 0.001 of 24.
        async Task CheckShape(string file, string label, int expectedWidth, int expectedHeight)
        {
            var actual = await bridge.ShapeAsync(file, token);
            if (actual.Width != expectedWidth || actual.Height != expectedHeight ||
                actual.Frames != frames || Math.Abs(actual.Fps - 24) > .001)
                throw new InvalidDataException(
                    $"{label} hat ein anderes Bildraster ({actual.Width}x{actual.Height}, " +
                    $"{actual.Frames} Bilder, {actual.Fps:0.###} fps). " +
                    "Klavieroriginal bleibt erhalten.");
        }
    }

    /// <summary>
    /// Depth-first search for the first object whose filename has a video extension and whose type
    /// is not "input"; a missing type counts as "output". An object is tested before its children,
    /// and array elements are searched in order.
    /// </summary>
    static ComfyFile? FindVideo(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var name = obj.Text("filename");
            if (obj.Text("type", "output") != "input" && new[]
                {
                    ".mp4", ".webm", ".mov", ".mkv"
                }.Contains(Path.GetExtension(name).ToLowerInvariant()))
                return new(name, obj.Text("subfolder"), obj.Text("type", "output"));
            foreach (var child in obj)
                if (FindVideo(child.Value) is { } result) return result;
        }
        else if (node is JsonArray arr)
            foreach (var child in arr)
                if (FindVideo(child) is { } result) return result;
        return null;
    }
}
