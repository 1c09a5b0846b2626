/*
 * Enlarges a video with the Real-ESRGAN Vulkan tool while keeping every original frame. FFmpeg
 * unpacks the frames into a scratch folder, Real-ESRGAN enlarges them, and FFmpeg encodes them back
 * at the source frame rate and the target height with the source audio. The steps share the frame
 * count, PNG size and tool-run checks of RifeRealEsrganVulkanPipeline. The encoded file is kept only
 * when size, frame count, frame rate and duration match; for a project segment it is recorded as
 * a derivative version.
 */
using System.Globalization;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class RealEsrganUpscale(string ffmpeg, string ffprobe)
{
    public Task<string> ProcessAsync(ProjectDocument project, Segment row, string video, string executable, string model, int targetHeight, IProgress<RenderProgress>? progress, CancellationToken token)
        => ProcessCoreAsync(project, row, video, executable, model, targetHeight, progress, token);
    public Task<string> ProcessExternalAsync(ProjectDocument project, string video, string executable, string model, int targetHeight, IProgress<RenderProgress>? progress, CancellationToken token)
        => ProcessCoreAsync(project, null, video, executable, model, targetHeight, progress, token);

    private async Task<string> ProcessCoreAsync(ProjectDocument project, Segment? row, string video, string executable, string model, int targetHeight, IProgress<RenderProgress>? progress, CancellationToken token)
    {
        if (targetHeight is not (720 or 1080 or 1440 or 2160 or 4320)) throw new InvalidDataException("Real-ESRGAN: 720p, 1080p, 1440p, 4K oder 8K auswählen.");
        if (!File.Exists(video)) throw new FileNotFoundException("Quellvideo fehlt.", video);
        if (!File.Exists(executable)) throw new FileNotFoundException("Real-ESRGAN Vulkan fehlt.", executable);
        if (model is not ("realesrgan-x4plus" or "realesr-animevideov3" or "realesrgan-x4plus-anime")) throw new ArgumentException("Unbekanntes Real-ESRGAN-Modell.", nameof(model));
        var inspector = new FaceSwitchService(ffmpeg, ffprobe, "");
        var shape = await inspector.ShapeAsync(video, token);
        // Same source rules as FrameLockedUpscale: segments in landscape, at least one frame, and
        // the target never below the source height.
        if ((row != null && shape.Width < shape.Height) || shape.Frames < 1 || shape.Fps <= 0) throw new InvalidDataException("Ungültiges Quellvideo. Projektsegmente müssen Querformat besitzen.");
        if (targetHeight < shape.Height) throw new InvalidDataException("Die Zielhöhe muss mindestens der Quellhöhe entsprechen.");
        // realesr-animevideov3 has x2, x3 and x4 weights; the other models always enlarge x4 and
        // the encode scales down to the target.
        double ratio = (double)targetHeight / shape.Height;
        int scale = model == "realesr-animevideov3" ? (ratio <= 2 ? 2 : ratio <= 3 ? 3 : 4) : 4;
        string toolDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))!, models = Path.Combine(toolDirectory, "models");
        int width = row == null ? Math.Max(2, 2 * (int)Math.Round((double)shape.Width / shape.Height * targetHeight / 2.0)) : targetHeight * 16 / 9;
        string id = Guid.NewGuid().ToString("N");
        string scratch = Path.Combine(project.WorkDirectory("postproduction"), "realesrgan_" + id), frames = Path.Combine(scratch, "source"), upscaled = Path.Combine(scratch, "upscaled");
        Directory.CreateDirectory(frames); Directory.CreateDirectory(upscaled);
        string directory = Path.Combine(project.Directory, "renders_raw"); Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, row == null ? $"extern_realesrgan_{targetHeight}p_{id}.mp4" : $"seg_{row.Index:000}_realesrgan_{targetHeight}p_{id}.mp4");
        string partial = destination + ".partial.mp4";
        bool okay = false;
        try
        {
            PostWork.Phase(progress, "Real-ESRGAN · Quellbilder entpacken", shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
            await MediaService.RunAsync(ffmpeg, ["-y", "-v", "error", "-i", video, "-map", "0:v:0", "-an", "-vsync", "0", "-start_number", "0", Path.Combine(frames, "%08d.png")], token);
            RifeRealEsrganVulkanPipeline.EnsureCount(frames, shape.Frames, "Quellbilder");
            PostWork.End(progress);
            PostWork.Phase(progress, "Real-ESRGAN Vulkan · " + model, shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
            await RifeRealEsrganVulkanPipeline.RunVulkanAsync(executable, toolDirectory, ["-i", frames, "-o", upscaled, "-m", models, "-n", model, "-s", scale.ToString(CultureInfo.InvariantCulture), "-f", "png"], upscaled, shape.Frames, "Real-ESRGAN Vulkan", progress, token);
            RifeRealEsrganVulkanPipeline.EnsureCount(upscaled, shape.Frames, "hochskalierte Bilder");
            RifeRealEsrganVulkanPipeline.ValidatePngDimensions(upscaled, shape.Width * scale, shape.Height * scale);
            PostWork.End(progress);
            PostWork.Phase(progress, "Real-ESRGAN · Video kodieren", shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
            // Segments are fitted into 16:9 with centred padding as in FrameLockedUpscale; external
            // videos keep their aspect ratio. Input 1 supplies only the audio, if any.
            var args = new List<string> { "-y", "-v", "error", "-framerate", shape.Fps.ToString("0.#########", CultureInfo.InvariantCulture), "-start_number", "0", "-i", Path.Combine(upscaled, "%08d.png"), "-i", video, "-map", "0:v:0", "-map", "1:a?",
                "-vf", $"scale={width}:{targetHeight}:force_original_aspect_ratio=decrease:flags=lanczos,pad={width}:{targetHeight}:(ow-iw)/2:(oh-ih)/2,setsar=1",
                "-frames:v", shape.Frames.ToString(CultureInfo.InvariantCulture), "-c:v", targetHeight >= 4320 ? "libx265" : "libx264", "-preset", "medium", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", row == null ? "aac" : "copy", "-movflags", "+faststart" };
            if (targetHeight >= 4320) args.AddRange(["-tag:v", "hvc1"]);
            args.Add(partial);
            await MediaService.RunAsync(ffmpeg, args, token);
            var result = await inspector.ShapeAsync(partial, token);
            if (result.Width != width || result.Height != targetHeight || result.Frames != shape.Frames || Math.Abs(result.Fps - shape.Fps) > 0.001 || Math.Abs(result.Duration - shape.Duration) > 1.0 / shape.Fps + 0.02)
                throw new InvalidDataException($"Real-ESRGAN-Prüfung fehlgeschlagen: {result.Width}×{result.Height}, {result.Frames} Frames statt {width}×{targetHeight}, {shape.Frames} Frames. Quelle bleibt unverändert.");
            token.ThrowIfCancellationRequested();
            File.Move(partial, destination);
            if (row != null) SegmentVersions.RecordDerivative(project, row, video, destination, 0, "realesrgan_upscale");
            PostWork.End(progress);
            okay = true;
            return destination;
        }
        finally
        {
            try { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (File.Exists(partial)) File.Delete(partial);
            if (!okay && File.Exists(destination)) File.Delete(destination);
        }
    }
}
