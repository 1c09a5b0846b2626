/*
 * Turns one segment video into a post-produced MP4 and returns its path. The source is first
 * checked and its frame count, frame rate and timestamps are probed. Its frames are then unpacked
 * to PNG. Optionally, each frame gets SeedVR2 detail restoration from a node-graph server in small
 * overlapping chunks, or reuses a cached detail video, and is blended back toward the original.
 * Optionally, RIFE then interpolates frame pairs in batches up to 60 fps. The numbered output
 * frames are encoded with the original audio and verified. A sidecar JSON is written and a version
 * may be recorded. The local Produce and WriteOutput share the run's upload cache, attempt id and
 * output counter, and the finally block removes an unfinished result and all temporary PNGs.
 */
using DravaFen.Application;
using DravaFen.Domain;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

/// <summary>
/// Lossless ingest, SeedVR2 restoration and RIFE interpolation for one accepted segment.
/// </summary>
public sealed class PostProductionService
{
    private readonly string ffmpeg;
    private readonly string ffprobe;
    /// <summary>
    /// When null, a ComfyClient is built from the project's "comfy" URL, which defaults to a local
    /// server.
    /// </summary>
    private readonly Func<string, IComfyClient>? clientFactory;

    public PostProductionService(string ffmpeg, string ffprobe, Func<string, IComfyClient>? clientFactory = null)
    {
        this.ffmpeg = ffmpeg; this.ffprobe = ffprobe;
        this.clientFactory = clientFactory;
    }

    /// <summary>
    /// The preview mode processes only the first few seconds, writes into a separate previews
    /// folder and never records a segment version.
    /// </summary>
    public async Task<string> ProcessAsync(ProjectDocument project, Segment row, string video,
        int height, bool details, bool sixty, IProgress<RenderProgress>? progress, CancellationToken token,
        double detailStrength = 0.35, bool preview = false, bool reuseAi = true, bool recordVersion = true,
        int previewSeconds = 3)
    {
        PostProductionQuality.ValidateStrength(detailStrength);
        // A strength of zero switches detail restoration off entirely, so no graph server work is
        // done for it.
        details = details && detailStrength > 0;
        if (details && PostProductionQuality.WasGenerativelyProcessed(video))
            throw new InvalidDataException("Diese Quelle enthält bereits KI-Details. Bitte die ursprüngliche gute Segmentversion wählen; keine erneute KI-Verstärkung eines Postproduktions-Ergebnisses.");
        if (height != 720 && height != 1080) throw new InvalidDataException("Zuerst 720p oder 1080p wählen.");
        PostWork.Phase(progress, "Prüfen und Laden", 1, "Schritte"); PostWork.Start(progress, 1);
        FaceSwitchService inspect = new(ffmpeg, ffprobe, "");
        var shape = await inspect.ShapeAsync(video, token);
        var fullShape = shape;
        if (preview)
        {
            // previewSeconds is clamped to 3–10, so at 25 fps and 3 s the preview keeps 75 frames,
            // capped at the source's frame count and never below 1.
            int count = Math.Min(shape.Frames, Math.Max(1, (int)Math.Round(shape.Fps * Math.Clamp(previewSeconds, 3, 10))));
            shape = shape with { Frames = count, Duration = count / shape.Fps };
        }
        if (shape.Width < shape.Height) throw new InvalidDataException("Dieser erste Postproduktionsmodus unterstützt Querformatvideos.");
        // Duration must match frames divided by fps within 0.03 s, for example 100 frames at 25
        // fps need a duration between 3.97 and 4.03 s.
        if (Math.Abs(shape.Duration - shape.Frames / shape.Fps) > 0.03) throw new InvalidDataException("Unregelmäßige Bildzeitfolge. Zunächst eine konstante Bildrate bereitstellen.");
        // Without the 60 fps option the factor is 1, which later skips interpolation entirely.
        int factor, stride; if (!sixty) { factor = 1; stride = 1; } else (factor, stride) = PostProductionTiming.Interpolation(shape.Fps);
        double outputFps = sixty ? 60 : shape.Fps;
        int target = PostProductionTiming.OutputCount(shape.Frames, shape.Fps, outputFps);
        // Keeps the source aspect ratio and rounds to an even width, for example 1920×1080 at 720
        // gives 1920/1080·720/2 = 640, times 2 = 1280.
        int width = (int)Math.Round(shape.Width / (double)shape.Height * height / 2) * 2;
        // The attempt id names the work folder, the output file and every remote upload, so
        // separate runs never share files.
        string attempt = Guid.NewGuid().ToString("N"), work = Path.Combine(project.WorkDirectory("postproduction"), attempt);
        Directory.CreateDirectory(work);
        string final = Path.Combine(preview ? project.WorkDirectory("postproduction_previews") : Path.Combine(project.Directory, "renders_raw"), $"seg_{row.Index:000}_post_{attempt}.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // Per-frame timestamps are read as JSON, and a missing frames array or an unparsable time
        // aborts the run.
        var ctsNode = JsonNode.Parse(await MediaService.RunAsync(ffprobe, new[]{ "-v","error","-select_streams","v:0",
            "-show_entries","frame=best_effort_timestamp_time","-of","json", video }, token));
        var ctsValues = ctsNode?["frames"] as JsonArray;
        var cts = ctsValues?.Select(n => double.Parse(n.Text("best_effort_timestamp_time", ""), CultureInfo.InvariantCulture)).ToArray() ?? throw new InvalidDataException("Bildzeitstempel fehlen.");
        // A preview only validates the timestamps of the frames it actually uses.
        PostProductionTiming.ValidateTimes(preview ? cts.Take(shape.Frames).ToArray() : cts, shape.Frames, shape.Fps);
        // The hash is taken before any work so that the later comparison catches a source changed
        // during processing.
        string sourceHash = VideoRoleReferences.Hash(video);
        bool success = false;
        // Speed profile 0–2 (default 1) decides chunk and context sizes below.
        int seedVrSpeed = Math.Clamp((int)project.Data.Number("post_seedvr_speed", 1), 0, 2);
        // Maps a local frame path to its remote upload name, so overlapping context frames are
        // uploaded only once per run.
        var uploadedFrames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The client is created only after all local checks pass, so a rejected source never
        // touches the server.
        var client = (clientFactory ?? (url => new ComfyClient(url)))(project.Data.Text("comfy","http://127.0.0.1:8188"));
        using var lifetime = client as IDisposable;
        try
        {
            progress?.Report(new("Postproduktion", "Comfy-Knoten und Modelle prüfen …"));
            // The cache lookup uses the full source shape even in preview, so a detail video from
            // a full run can be reused.
            string? cached = details && reuseAi ? await PostProductionQuality.FindDetailCacheAsync(project, row, video, sourceHash, fullShape, inspect, height, token) : null;
            bool buildDetails = details && cached is null;
            // Node info is fetched only when some graph will actually be built; otherwise an empty
            // object stands in.
            var info = buildDetails || factor > 1 ? await client.ObjectInfoAsync(token) : new JsonObject();
            // Preflight uses harmless loader names; the real run binds internal upload names.
            JsonObject? checkedGraph = buildDetails || factor > 1 ? PostProductionGraph.Build(info, ["check.png","check.png"], height, buildDetails, factor > 1, factor, seedVrSpeed) : null;
            if (buildDetails) progress?.Report(new("Details", checkedGraph?["PREPROCESS"] is not null ? "Native SeedVR2-Anbindung · 3B-Modell, gekachelte VAE, kleine Bildgruppen." : "SeedVR2-Erweiterung · CPU-Auslagerung und gekachelte VAE."));
            PostWork.End(progress);
            string imageWork = Path.Combine(work, "original"), restored = Path.Combine(work, "restored");
            string output = Path.Combine(work, "output"); foreach (var folder in new[] { imageWork, restored, output }) Directory.CreateDirectory(folder);
            progress?.Report(new("Postproduktion", "Original-Bildfolge verlustfrei entpacken …"));
            PostWork.Phase(progress, "Bilder entpacken", shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
            // -vsync 0 writes every decoded frame without dropping or duplicating, and numbering
            // from 0 makes the file index equal the array index.
            await MediaService.RunAsync(ffmpeg, new[] { "-y","-v","error","-i",video,"-an","-vsync","0",
                "-frames:v",shape.Frames.ToString(),"-start_number","0",Path.Combine(imageWork,"%08d.png") }, token);
            // Lexical ordering equals numeric order because the names are zero-padded to eight
            // digits.
            string[] originals = Directory.GetFiles(imageWork, "*.png").Order().ToArray();
            if (originals.Length != shape.Frames) throw new InvalidDataException("Entpackte Bildanzahl stimmt nicht mit dem Quellvideo überein.");
            PostWork.End(progress);
            string[] enhanced = new string[shape.Frames];
            bool useNative = checkedGraph?["PREPROCESS"] is not null;
            // Speed 2 uses 5 new frames with 2 context frames; otherwise the native graph uses 3
            // with 1 and the extension graph 4 with 2.
            int detailChunk = seedVrSpeed == 2 ? 5 : useNative ? 3 : 4;
            int detailContext = seedVrSpeed == 2 ? 2 : useNative ? 1 : 2;
            if (details) progress?.Report(new("SeedVR2", $"Profil: {(seedVrSpeed == 0 ? "Sicher" : seedVrSpeed == 1 ? "Ausgewogen" : "Schnell")} · {detailChunk} neue Bilder pro KI-Auftrag. Beim ersten Lauf Modellladezeit beachten."));
            if (cached is not null)
            {
                progress?.Report(new("Details", "Vorhandene KI-Bilder zum selben Original wiederverwenden und korrigieren …"));
                PostWork.Phase(progress, "Vorhandene KI-Details laden", shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
                // The cached video is resampled to the source frame rate and scaled to the target
                // size so its frames line up one-to-one with the originals.
                await MediaService.RunAsync(ffmpeg, new[] { "-y","-v","error","-i",cached,"-an","-vf",
                    $"fps={shape.Fps.ToString("0.########",CultureInfo.InvariantCulture)},scale={width}:{height}:flags=lanczos",
                    "-frames:v",shape.Frames.ToString(),"-start_number","0",Path.Combine(restored,"%08d.png") }, token);
                enhanced = Directory.GetFiles(restored, "*.png").Order().ToArray();
                if (enhanced.Length != shape.Frames) throw new InvalidDataException("Vorhandene KI-Version liefert nicht alle benötigten Bilder.");
                PostWork.End(progress);
            }
            if (details && cached is null) PostWork.Phase(progress, "SeedVR2-Details", shape.Frames, "Bilder");
            // The loop runs only without a cache; when details are off it just passes the
            // originals through.
            for (int start = 0; cached is null && start < shape.Frames; start += detailChunk)
            {
                int end = Math.Min(start + detailChunk, shape.Frames);
                progress?.Report(new("Details", $"Bilder {start + 1}–{end}/{shape.Frames}", .6 * start / shape.Frames));
                if (!details) { for (int i = start; i < end; i++) enhanced[i] = originals[i]; continue; }
                // The overlap repeats only remote-session context; the final
                // filename binding below selects exactly the requested chunk.
                int first = Math.Max(0, start - detailContext), last = Math.Min(shape.Frames, end + detailContext);
                // Pads by repeating the last frame until the count is 4n+1, for example chunk 3
                // with context 1 at start 0 takes frames 0–3 and pads to 5, while start 3 takes
                // frames 2–6, already 5.
                var uploaded = originals[first..last].ToList(); while ((uploaded.Count - 1) % 4 != 0) uploaded.Add(uploaded[^1]);
                PostWork.Start(progress, end - start);
                var produced = await Produce(images:uploaded, enhance:true, vfi:false, name:$"detail_{start}");
                // produced starts at frame first, so at start 3 with first 2 the kept frames 3–5
                // are produced[1..3] and the context frames are discarded.
                for (int i = start; i < end; i++) { enhanced[i] = Path.Combine(restored, i.ToString("00000000") + ".png"); File.Copy(produced[i - first], enhanced[i]); }
                foreach (var f in produced) File.Delete(f);
                PostWork.End(progress);
            }
            if (details)
            {
                progress?.Report(new("Details", "Farbe und Helligkeit am Original verankern; KI-Detailreste begrenzen …"));
                PostWork.Phase(progress, "Details am Original verankern", shape.Frames, "Bilder"); PostWork.Start(progress, shape.Frames);
                // The anchored frames replace the restored list, so interpolation and output
                // always use the blended images.
                enhanced = await PostProductionQuality.AnchorDetailsAsync(ffmpeg, imageWork, restored,
                    Path.Combine(work, "anchored"), width, height, shape.Frames, detailStrength, token);
                PostWork.End(progress);
            }
            // Counts output frames so far; WriteOutput uses it as the next file number.
            int written = 0;
            if (factor <= 1)
            {
                foreach (var image in enhanced) WriteOutput(image);
            }
            else
            {
                PostWork.Phase(progress, "RIFE-Zwischenbilder", shape.Frames - 1, "Bildpaare");
                // Batches hold 12 frame pairs at 720p and 6 at 1080p; 100 frames give 99 pairs,
                // which is 17 batches at 1080p.
                const int maximumPairs = 12; int pairStep = height <= 720 ? maximumPairs : 6;
                int batchCount = ((shape.Frames - 1) + pairStep - 1) / pairStep;
                progress?.Report(new("RIFE", $"{shape.Frames - 1} Bildpaare in {batchCount} GPU-Aufträgen · {height}p"));
                for (int first = 0; first < shape.Frames - 1; first += pairStep)
                {
                    int last = Math.Min(first + pairStep, shape.Frames - 1);
                    int batchIndex = first / pairStep + 1;
                    progress?.Report(new("Zwischenbilder", $"RIFE-Auftrag {batchIndex}/{batchCount} · Bildpaare {first + 1}–{last}/{shape.Frames - 1}", .6 + .3 * first / shape.Frames));
                    PostWork.Start(progress, last - first);
                    // Each batch includes both end frames, so a batch's last frame is the next
                    // batch's first, and LocalIndices decides which produced frames are written.
                    var produced = await Produce(enhanced[first..(last + 1)], false, true, $"rife_{first}");
                    foreach (int original in PostProductionTiming.LocalIndices(first, last, factor, stride)) WriteOutput(produced[original]);
                    foreach (var file in produced) File.Delete(file);
                    PostWork.End(progress);
                }
                while (written < target) WriteOutput(enhanced[^1]);
            }
            // The written count must match the schedule from OutputCount exactly, otherwise
            // nothing is encoded.
            if (written != target) throw new InvalidDataException("Bildzeitplan stimmt nicht. Ergebnis wird nicht übernommen.");
            progress?.Report(new("Export", $"{width}×{height}, {outputFps:0.###} Bilder/s; Originalton übernehmen …", .95));
            PostWork.Phase(progress, "Segment speichern", target, "Ausgabebilder"); PostWork.Start(progress, target);
            // "1:a?" makes the audio optional, so silent sources still encode; audio is copied
            // when a version is recorded and re-encoded to AAC otherwise, and -t caps the length
            // at target / outputFps.
            await MediaService.RunAsync(ffmpeg, new[] { "-y","-v","error","-framerate",Fps(outputFps),"-start_number","0",
                "-i",Path.Combine(output,"%08d.png"),"-i",video,"-map","0:v:0","-map","1:a?",
                "-vf",$"scale={width}:{height}:flags=lanczos:out_color_matrix=bt709:out_range=tv,setsar=1",
                "-frames:v",target.ToString(),"-c:v","libx264","-preset","medium","-crf","17",
                "-pix_fmt","yuv420p","-c:a",recordVersion ? "copy" : "aac","-t",Fps(target / outputFps),
                "-colorspace","bt709","-color_primaries","bt709","-color_trc","bt709","-color_range","tv",
                "-movflags","+faststart",final }, token);
            // Publish only after frame count and duration have been inspected.
            var exported = await inspect.ShapeAsync(final, token);
            // The frame count and size must match exactly and the rate within 0.001, and the
            // duration may differ from the source by at most one output frame plus 5 ms, about
            // 0.022 s at 60 fps.
            if (exported.Frames != target || Math.Abs(exported.Fps - outputFps) > .001 || exported.Width != width ||
                exported.Height != height || Math.Abs(exported.Duration - shape.Duration) > 1 / outputFps + .005)
                throw new InvalidDataException("Export verändert Bildfolge oder Dauer. Ergebnis wird nicht übernommen.");
            if (sourceHash != VideoRoleReferences.Hash(video))
                throw new InvalidDataException("Quellvideo wurde während der Bearbeitung verändert.");
            // The sidecar records the settings, the source hash and any reused cache path next to
            // the finished MP4.
            await File.WriteAllTextAsync(final+".post.json", new JsonObject{["pipeline_version"]=PostProductionQuality.PipelineVersion,["source_full_path"]=Path.GetFullPath(video),["sixty_requested"]=sixty,
                ["detail_strength"]=detailStrength,["preview"]=preview,["reused_ai_source"]=cached,
                ["source"]=Path.GetFileName(video),["source_sha256"]=sourceHash,["source_fps"]=shape.Fps,["output_fps"]=outputFps,
                ["frames"]=target,["height"]=height,["seedvr2"]=details,["rife"]=factor>1}.ToJsonString(), token);
            // Previews never become versions; full runs record one when requested or when the row
            // carries the audio flag.
            if (!preview && (recordVersion || row.Data.Flag("csharp_audio_reorg_checked")))
                SegmentVersions.RecordDerivative(project, row, video, final, 0, "postproduction");
            PostWork.End(progress);
            success = true; return final;

            // Uploads the images, reusing earlier uploads, builds and runs the graph with a
            // 30-minute limit, and keeps the graph and history JSON in the work folder. It then
            // checks the result count and downloads the frames in order. With interpolation, 7
            // images at factor 2 must give (7−1)·2+1 = 13 frames.
            async Task<string[]> Produce(IReadOnlyList<string> images, bool enhance, bool vfi, string name)
            {
                var uploaded = new List<string>(images.Count);
                foreach (var image in images)
                {
                    if (!uploadedFrames.TryGetValue(image, out var remote))
                    {
                        remote = await client.UploadAsync(image, $"post_{attempt}_{Guid.NewGuid():N}.png", token);
                        uploadedFrames[image] = remote;
                    }
                    uploaded.Add(remote);
                }
                var graph = PostProductionGraph.Build(info, uploaded, height, enhance, vfi, factor, seedVrSpeed);
                await File.WriteAllTextAsync(Path.Combine(work, name + ".json"), graph.ToJsonString(), token);
                var history = await client.ExecuteAsync(graph, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(30), progress, token);
                await File.WriteAllTextAsync(Path.Combine(work, name + "_history.json"), history.ToJsonString(), token);
                var files = ComfyClient.Files(history["outputs"]?["POST_RESULT"]).ToArray();
                int expected = vfi ? (images.Count - 1) * factor + 1 : images.Count;
                if (files.Length != expected) throw new InvalidDataException($"Comfy lieferte {files.Length} statt {expected} Bildern. Ergebnis wird nicht übernommen.");
                var downloaded = new List<string>();
                for (int i = 0; i < files.Length; i++)
                {
                    string local = Path.Combine(work, name + "_" + i.ToString("0000") + ".png");
                    await client.DownloadAsync(files[i], local, token); downloaded.Add(local);
                }
                return downloaded.ToArray();
            }

            // The post-increment gives each copied image the next sequential eight-digit name.
            void WriteOutput(string image)
                => File.Copy(image, Path.Combine(output, written++.ToString("00000000") + ".png"));
        }
        finally
        {
            // A candidate must never look finished when encoding fails.
            if (!success && File.Exists(final)) File.Delete(final);
            // The sidecar is removed too, so a failed run leaves no trace of a finished result.
            if (!success && File.Exists(final + ".post.json")) File.Delete(final + ".post.json");
            // Only PNGs are deleted, from every subfolder, so the graph and history JSON files and
            // the folders stay, and a locked file is skipped so cleanup never hides the original
            // error.
            var rawFiles = Directory.EnumerateFiles(work,"*.png",SearchOption.AllDirectories).ToArray();
            PostWork.Phase(progress, "Temporäre Bilder bereinigen", rawFiles.Length, "Dateien");
            PostWork.Start(progress, rawFiles.Length);
            foreach (var image in rawFiles)
                try { File.Delete(image); }
                catch (IOException) { }
            PostWork.End(progress);
        }
    }

    /// <summary>
    /// Uses invariant culture and up to eight decimals so FFmpeg always receives a dot decimal
    /// separator.
    /// </summary>
    internal static string Fps(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
}
