/*
 * Renders segments and scene images. RenderAsync plans one segment, builds its prompt and the
 * node graph of its renderer, sends the graph with the uploaded start image and audio slices to
 * Comfy, runs the masked singing pass when FingerSync and LipSync meet, normalizes the clip to the
 * project's size and frame rate and publishes it through the output store. The segment then holds
 * raw, thumb, status and the render metadata that SegmentVersions copies, and a following
 * continuation gets the last frame as its start image. A continuation starts from the last frame
 * of the previous segment's video. LTX 2.3 adds the CrossView orbit (over a still-camera motion
 * source when the camera asks for an animated source) or the separate role anchor; H3 renders get
 * the singer staging and the avoid list in their prompt, and generated scene sound is kept as a
 * WAV tied to the published video. Approved keyframes of a drawn camera path become the start and
 * end images and, for H3, intermediate guides. Versions are listed by the caller after the render.
 * SceneImageAsync renders one still for a segment with its scene-image renderer (FLUX.2, Z-Image
 * Turbo, Ref2VA or Ref2VA restyled by FLUX.2) and records it as the pending scene image.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed partial class RenderCoordinator : IRenderService
{
    readonly RenderPlanner planner; readonly PromptComposer prompts; readonly IWorkflowBuilder workflows; readonly IMediaService media;
    readonly IProjectRepository repository; readonly Func<string, IComfyClient> clients; readonly IOutputStore store; readonly IPerformanceSyncService performance;

    public RenderCoordinator(RenderPlanner planner, PromptComposer prompts, IWorkflowBuilder workflows, IMediaService media, IProjectRepository repository,
        Func<string, IComfyClient> clients, IOutputStore store, IPerformanceSyncService performance)
    {
        this.planner = planner; this.prompts = prompts; this.workflows = workflows; this.media = media;
        this.repository = repository; this.clients = clients; this.store = store; this.performance = performance;
    }

    public async Task RenderAsync(ProjectDocument project, int index, bool fresh, IProgress<RenderProgress> progress, CancellationToken token)
    {
        var row = project.Segments[index];
        long started = Stopwatch.GetTimestamp();
        try
        {
            // A pending scene image becomes the start image here; UsePrepared also checks the location.
            if (!SceneImagePreview.UsePrepared(project, index)) LocationMemory.PrepareForRender(project, row);
            CachePath(row);
            var plan = planner.Build(project, index, fresh);
            SceneAudio.Validate(row, plan);
            bool dual = InstrumentSync.RequiresDual(project, row, plan);
            if (dual) InstrumentSync.ValidateDual(project, row, plan);
            var keyframes = ApprovedKeyframes(row);
            row.Status = "rendering"; row.Data.Remove("last_error");
            await repository.SaveAsync(project, token);
            var client = clients(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"));
            using var lifetime = client as IDisposable;
            if (dual) await performance.CheckAsync(project, plan, client, workflows, token);
            var work = Path.Combine(project.WorkDirectory("work"), plan.Attempt);
            Directory.CreateDirectory(work);
            bool h3 = plan.Renderer is "Fast H3" or "Ref2VA";
            int h3Frames = h3 ? H3Frames(plan.Duration) : 0;
            double padTo = h3 ? h3Frames / 24d : plan.Duration;
            async Task<string> Upload(string path) => path.Length == 0 ? "" : await client.UploadAsync(path, plan.Attempt + "_" + Path.GetFileName(path), token);

            // Continuation: the last frame of the previous segment's video opens this one.
            string start = project.Resolve(row.StartImage);
            if (plan.Continuation)
            {
                var previous = project.Resolve(project.Segments[index - 1].Video);
                if (!File.Exists(previous)) throw new FileNotFoundException("Fortsetzung: Das vorherige Segment hat noch kein Video.", previous);
                start = Path.Combine(work, "start.png");
                await media.FrameAsync(previous, start, true, token);
            }
            if (!File.Exists(start)) start = "";
            string end = project.Resolve(row.EndImage) is var e && File.Exists(e) ? e : "";
            // Approved keyframes of the drawn path: slot 0 and slot 3 become the native start and end images.
            if (keyframes.Approved.FirstOrDefault(k => k.Slot == 0) is { } opening) start = project.Resolve(opening.Image);
            if (keyframes.Approved.FirstOrDefault(k => k.Slot == 3) is { } closing) end = project.Resolve(closing.Image);

            progress.Report(new("Vorbereitung", $"Segment {row.Index}: Audio zuschneiden …"));
            string song = project.Asset("song"), songSlice = Path.Combine(work, "song.wav"), silence = Path.Combine(work, "silence.wav");
            await media.SliceAudioAsync(File.Exists(song) ? song : "", plan.Start, plan.Duration, 0, songSlice, padTo, token);
            await media.SliceAudioAsync("", 0, plan.Duration, 0, silence, padTo, token);
            var voices = new List<string>();
            foreach (var voice in plan.Voices)
            {
                var slice = Path.Combine(work, $"voice_{voice.Target}.wav");
                await media.SliceAudioAsync(voice.Source, plan.Start, plan.Duration, voice.Offset, slice, padTo, token);
                voices.Add(slice);
            }
            // Role references: the scene's automatic roles or the approved portraits of the cast.
            bool automatic = AutomaticSceneRoles.Enabled(project, row);
            var references = new List<string>();
            // Roles of different heights get a height chart as one more reference image.
            var scale = automatic ? RoleScaleReference.Create(AutomaticSceneRoles.Resolve(project, row)) : null;
            if (plan.Renderer == "Ref2VA" || h3 && H3VideoRoleBinding.UseReferenceWorkflow(project, plan.Renderer))
                references.AddRange(automatic
                    ? H3ReferenceSelection.Select(project, AutomaticSceneRoles.Resolve(project, row), row.Scene, (start.Length > 0 ? 1 : 0) + (end.Length > 0 ? 1 : 0) + (scale is null ? 0 : 1)).Select(b => b.Image.Path)
                    : plan.Cast.Select(actor => IdentityPortrait(project, actor)).Where(File.Exists));
            // The picked scene template goes in beside the manually cast role portraits, after them.
            if (!automatic && references.Count > 0 && SceneReferencePolicy.SplitLayout(row, plan)) references.Add(project.Resolve(row.SceneReference));
            if (references.Count == 0) scale = null;
            else if (scale is { } chart) { string png = Path.Combine(work, "role_scale.png"); await File.WriteAllBytesAsync(png, chart.BitmapBytes, token); references.Add(png); }
            // Separate role anchor: one manually cast figure's portrait guides LTX 2.3 (project setting and segment flag).
            string anchor = !automatic && plan.Renderer == "LTX 2.3 IA2V" && JsonValues.Flag(project.Data, "csharp_identity_reference")
                && JsonValues.Flag(row.Data, "identity_reference", true) && plan.Cast.Count == 1 ? IdentityPortrait(project, plan.Cast[0]) : "";

            string? director = null;
            if (h3 && JsonValues.Flag(row.Data["camera_director"], "enabled") && DrawnCameraPath.Read(row.Data["camera_director"]?["drawn_path"] ?? new JsonObject()) is { HasRoute: true } path)
                director = H3CameraGuides.ContinuousDirection(path, plan.Width, plan.Height);
            string prompt = prompts.Build(project, row, plan, continuation: plan.Continuation, videoReferences: references.Count > 0 || anchor.Length > 0, directorOverride: director);
            if (scale is { } heights) prompt += "\nGrößentafel (letztes Referenzbild): " + heights.Mapping + ".";
            // FingerSync: the piano track (Vocal Figur 2) times the visible key presses.
            if (InstrumentSync.Enabled(project, row) && project.Asset("vocal2") is var piano && File.Exists(piano))
            {
                string pianoSlice = Path.Combine(work, "piano.wav");
                await media.SliceAudioAsync(piano, plan.Start, plan.Duration, JsonValues.Number(project.Data, "vocal2_offset"), pianoSlice, padTo, token);
                prompt += "\n" + PianoTiming.Describe(pianoSlice, 0, plan.Duration, 1, token);
            }
            // H3 has no negative input: the singer staging and the avoid list go into its prompt.
            string avoid = prompts.VideoAvoid(project, plan);
            if (h3 && H3PerformancePrompt.UseNeutralStaging(row.Scene, avoid, plan.LipSync))
            {
                prompt = H3PerformancePrompt.Apply(prompt, automatic && AutomaticSceneRoles.Names(project, row).Count == 0, plan.LipSync, VisualStyle.IsArtMode(project));
                avoid = H3PerformancePrompt.RemoveMicrophoneAvoidTerms(avoid);
            }
            if (h3) prompt = PromptComposer.WithVideoAvoid(prompt, avoid, row.Scene);
            prompt = SceneAudio.FinalizePrompt(prompt, row, AutomaticSceneRoles.Names(project, row), references.Count > 0);
            string negative = prompts.Negative(project, plan, avoid);

            progress.Report(new("Comfy", $"Segment {row.Index}: Dateien übertragen …"));
            string startName = await Upload(start), endName = await Upload(end), songName = await Upload(songSlice), silenceName = await Upload(silence);
            var voiceNames = new List<string>(); foreach (var v in voices) voiceNames.Add(await Upload(v));
            var referenceNames = new List<string>(); foreach (var r in references) referenceNames.Add(await Upload(r));
            string guide = plan.LipSync && voiceNames.Count > 0 ? voiceNames[0] : silenceName;
            var graph = plan.Renderer switch
            {
                "LTX 2.5" => workflows.Ltx25(plan, startName, plan.LipSync ? guide : songName, prompt, negative),
                "LTX 2.3 IA2V" => workflows.Ltx(plan, Optional(startName)!, plan.LipSync ? guide : songName, prompt, negative, Optional(endName)!),
                "Ref2VA" => workflows.Reference(plan, referenceNames, plan.LipSync ? voiceNames : [], songName, prompt,
                    JsonValues.Text(row.Data, "ref_image_size", "match"), false, !plan.LipSync, Optional(startName), Optional(endName), guide),
                "Fast H3" when referenceNames.Count > 0 || voiceNames.Count > 1 =>
                    workflows.FastWithReferences(plan, startName, endName, guide, songName, prompt, referenceNames, voiceNames.Count > 1 ? voiceNames : null),
                "Fast H3" => workflows.Fast(plan, startName, endName, guide, songName, prompt),
                _ => throw new InvalidDataException($"Unbekannter Renderer: {plan.Renderer}")
            };
            if (!automatic && referenceNames.Count > 0) SceneReferencePolicy.ApplyLayout(graph, row, plan);
            if (director != null) H3CameraGuides.VerifyContinuousGraph(graph, startName.Length > 0 && endName.Length > 0 && graph.Any(n => JsonValues.Text(n.Value, "class_type") == "MiniMaxH3ImageToVideo"));
            // Approved intermediate keyframes join an H3 graph as guides at their pose frames, after the
            // check above, which rejects graphs that already carry guides.
            if (h3) foreach (var k in keyframes.Approved.Where(k => k.Slot is 1 or 2))
                H3CameraGuides.Add(graph, await Upload(project.Resolve(k.Image)), keyframes.Poses[k.Slot].Frame(h3Frames), k.Slot == 1 ? "MID" : "STABILIZE");
            if (plan.Camera.CrossView)
            {
                // CrossView (LTX 2.3): the geometric orbit guides the samplers, with the project's chosen LoRA and MoGe models.
                var info = await client.ObjectInfoAsync(token);
                var models = new CrossViewModels(JsonValues.Text(project.Data, "csharp_crossview_moge"), JsonValues.Text(project.Data, "csharp_crossview_lora"));
                if (!plan.Camera.AnimatedSource) workflows.AddCrossView(graph, plan, startName, info, models);
                else
                {
                    // Animated source: the scene first renders with a still camera, then the orbit moves over that footage.
                    progress.Report(new("Comfy", $"Segment {row.Index}: Bewegungsquelle rendert …"));
                    var source = workflows.Ltx(plan, Optional(startName)!, plan.LipSync ? guide : songName, prompts.MotionSource(project, row, plan, plan.Continuation), negative, Optional(endName)!);
                    var sourceFile = Videos((await client.ExecuteAsync(source, Guid.NewGuid().ToString(), Timeout(project), progress, token))["outputs"]).FirstOrDefault()
                        ?? throw new InvalidDataException("Comfy hat keine Bewegungsquelle ausgegeben.");
                    string sourceVideo = Path.Combine(work, "source" + Path.GetExtension(sourceFile.Filename));
                    await client.DownloadAsync(sourceFile, sourceVideo, token);
                    workflows.AddAnimatedCrossView(graph, plan, startName, await Upload(sourceVideo), info, workflows.ResolveCrossView(info, models.LoRa, models.MoGe));
                }
            }
            if (anchor.Length > 0)
                workflows.AddRoleReference(graph, plan, await Upload(anchor), workflows.ResolveRoleReference(await client.ObjectInfoAsync(token)), JsonValues.Number(project.Data, "csharp_identity_strength", 1));
            if (SceneAudio.Enabled(row)) workflows.EnableSceneAudio(graph, plan.Seed);
            if (plan.LipSync) workflows.VerifyAudio(graph, [guide]);

            progress.Report(new("Comfy", $"Segment {row.Index}: {plan.Renderer} rendert …"));
            var result = await client.ExecuteAsync(graph, plan.Attempt, Timeout(project), progress, token);
            var file = Videos(result["outputs"]).FirstOrDefault() ?? throw new InvalidDataException("Comfy hat kein Video ausgegeben.");
            string video = Path.Combine(work, "comfy" + Path.GetExtension(file.Filename));
            await client.DownloadAsync(file, video, token);
            // FingerSync + LipSync: the piano pass gets its masked singing pass.
            if (dual) video = await performance.ProcessAsync(project, plan, video, songSlice, h3Frames, client, workflows, progress, token);

            progress.Report(new("Ausgabe", $"Segment {row.Index}: Video angleichen …"));
            int fps = JsonValues.Number(project.Data, "output_fps", 24) == 60 ? 60 : 24;
            int width = (int)JsonValues.Number(project.Data, "width", 1280), height = (int)JsonValues.Number(project.Data, "height", 720);
            string normalized = Path.Combine(work, "normalized.mp4");
            if (ArtPalette.Read(project) is { } palette)
                await media.NormalizeWithPaletteAsync(video, songSlice, width, height, plan.Duration, normalized, token, fps, palette, Path.Combine(work, "palette.png"), h3Frames);
            else if (h3Frames > 0) await media.NormalizeH3EndAsync(video, songSlice, width, height, plan.Duration, normalized, token, fps, h3Frames);
            else await media.NormalizeAsync(video, songSlice, width, height, plan.Duration, normalized, token, fps);
            string last = Path.Combine(project.WorkDirectory("images"), $"seg_{row.Index:000}_{plan.Attempt}_last.png");
            await media.FrameAsync(normalized, last, true, token);
            var raw = await store.PublishAsync(project, row.Index, normalized, plan.Attempt, token) ?? throw new IOException("Das Segmentvideo wurde nicht veröffentlicht.");

            row.Data["raw"] = raw; row.Data["thumb"] = last; row.Data["continuity_frame"] = last; row.Data.Remove("lip");
            row.Data["seed"] = plan.Seed; row.Data["effective_renderer"] = plan.Renderer;
            row.Data["csharp_render_roles"] = new JsonArray([.. plan.Cast.Select(actor => (JsonNode)actor)]);
            row.Data["csharp_render_roles_mode"] = automatic ? "automatic" : "manual";
            row.Data["csharp_render_role_names"] = new JsonArray([.. (automatic ? AutomaticSceneRoles.Names(project, row) : []).Select(name => (JsonNode)name)]);
            row.Data["csharp_render_seconds"] = Math.Round(Stopwatch.GetElapsedTime(started).TotalSeconds, 1);
            row.Data["csharp_output_fps"] = fps;
            foreach (var key in new[] { "scene_audio_path", "scene_audio_sha256", "scene_audio_video_sha256", "scene_sound_wav_result", RenderAudioAnchor.Key }) row.Data.Remove(key);
            if (File.Exists(song)) row.Data[RenderAudioAnchor.Key] = RenderAudioAnchor.Create(plan.Start, plan.Duration, Hash(song));
            if (SceneAudio.Enabled(row) && row.SceneSound)
            {
                // The generated scene sound is kept as a WAV, tied by both hashes to the published video.
                string wav = Path.Combine(project.WorkDirectory("history"), $"seg_{row.Index:000}_{plan.Attempt}_scene_audio.wav");
                await media.SliceAudioAsync(video, 0, plan.Duration, 0, wav, plan.Duration, token);
                row.Data["scene_audio_path"] = wav; row.Data["scene_audio_sha256"] = Hash(wav); row.Data["scene_audio_video_sha256"] = Hash(project.Resolve(raw));
                if (JsonValues.Flag(row.Data, "scene_sound_save_wav", true)) row.Data["scene_sound_wav_result"] = wav;
            }
            SegmentReviewState.MarkRendered(row, raw);
            row.Status = "raw_ok";
            if (row.ContinueNext && index + 1 < project.Segments.Count)
            {
                var next = project.Segments[index + 1];
                next.Data["start_image"] = last; next.Data["auto_start_image"] = true;
                foreach (var key in new[] { "csharp_pinned_path", "csharp_pinned_sha256", "csharp_pinned_signature" }) next.Data.Remove(key);
            }
            await repository.SaveAsync(project, token);
            progress.Report(new("Fertig", $"Segment {row.Index} gerendert.", 1));
        }
        catch (Exception ex)
        {
            row.Status = ex is OperationCanceledException ? "cancelled" : "error";
            if (ex is not OperationCanceledException) row.Data["last_error"] = ex.Message;
            await repository.SaveAsync(project, CancellationToken.None);
            throw;
        }
    }

    public async Task<string> SceneImageAsync(ProjectDocument project, int index, bool fresh, IProgress<RenderProgress> progress, CancellationToken token)
    {
        var row = project.Segments[index];
        LocationMemory.PrepareForRender(project, row);
        CachePath(row);
        var plan = planner.Build(project, index, fresh, true);
        var client = clients(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"));
        using var lifetime = client as IDisposable;
        string prefix = $"DravaFen_CSharp/seg_{row.Index:000}_{plan.Attempt}_scene";
        string image = Path.Combine(project.WorkDirectory("images"), $"seg_{row.Index:000}_{plan.Attempt}_scene.png");
        // The renderer as SegmentEditor stores it: the Z-Image flag first, then Ref2VA (restyled by
        // FLUX.2 or not), else FLUX.2. Without the FLUX.2 template or its models the replacement is reported.
        bool zImage = JsonValues.Flag(row.Data, "z_image_scene"), ref2va = !zImage && row.PreferRef2VASceneImage, wantsFlux = !zImage && (!ref2va || row.RestyleRef2VASceneImage);
        bool flux = wantsFlux && workflows.FluxSceneTemplateHash.Length > 0 && workflows.SupportsFluxScene(await client.ObjectInfoAsync(token));
        if (wantsFlux && !flux) progress.Report(new("Szenenbild", $"Segment {row.Index}: FLUX.2-Vorlage oder ComfyUI-Modelle fehlen, {(ref2va ? "Ref2VA" : "Z-Image Turbo")} ersetzt FLUX.2."));
        string prompt = prompts.Build(project, row, plan, still: true, startImage: true);
        async Task<string> Upload(string path) => await client.UploadAsync(path, plan.Attempt + "_" + Path.GetFileName(path), token);
        // The project's style images are the last FLUX.2 references, each with its style rule.
        var styles = new List<string>(); foreach (var style in flux ? StyleReferences.RequireFiles(project) : []) styles.Add(await Upload(style));
        string Styled(string text, int first) => string.Join("\n", [text, .. styles.Select((_, i) => StyleReferences.FluxPictureRule(first + i))]);
        JsonObject graph;
        if (ref2va)
        {
            // Ref2VA still: the role portraits go in as references and only the first frame is saved.
            var silence = Path.Combine(project.WorkDirectory("work"), plan.Attempt + "_silence.wav");
            await media.SliceAudioAsync("", 0, plan.Duration, 0, silence, plan.Duration, token);
            var images = new List<string>();
            foreach (var actor in plan.Cast) images.Add(await client.UploadAsync(IdentityPortrait(project, actor), $"{plan.Attempt}_role{actor}.png", token));
            if (row.SceneReference.Length > 0) images.Add(await Upload(project.Resolve(row.SceneReference)));
            string audio = await client.UploadAsync(silence, plan.Attempt + "_silence.wav", token);
            graph = workflows.Reference(plan, images, [], audio, prompt, "max", false, true, modelAudio: audio);
            SceneImageWorkflow.ReferenceQuality(graph);
            SceneReferencePolicy.Verify(graph, SceneReferencePolicy.IdentityOnly(row, plan, true));
            SceneImageWorkflow.Apply(graph, prefix, await client.ObjectInfoAsync(token));
            if (flux)
            {
                // Ref2VA + FLUX.2: the Ref2VA still sets the scene, a FLUX.2 edit of it brings in the chosen style.
                progress.Report(new("Szenenbild", $"Segment {row.Index}: Ref2VA-Szenenaufbau wird erzeugt …"));
                await client.DownloadAsync(SceneImageWorkflow.Result(await client.ExecuteAsync(graph, Guid.NewGuid().ToString(), Timeout(project), progress, token)), image, token);
                graph = workflows.FluxScene(plan, await Upload(image), Styled(prompt + "\nReferenzbild 1 gibt Szenenaufbau, Figuren und Bildausschnitt vor.", 2), prefix, true, styles);
            }
        }
        else if (flux)
        {
            // FLUX.2 text-to-image: the scene's role images, the picked scene template, then the style images, as references.
            var roles = new List<string>();
            foreach (var role in AutomaticSceneRoles.Enabled(project, row)
                ? H3ReferenceSelection.Select(project, AutomaticSceneRoles.Resolve(project, row), row.Scene, styles.Count + (row.SceneReference.Length > 0 ? 1 : 0)).Select(b => b.Image.Path)
                : plan.Cast.Select(actor => IdentityPortrait(project, actor)).Where(File.Exists)) roles.Add(await Upload(role));
            if (row.SceneReference.Length > 0) roles.Add(await Upload(project.Resolve(row.SceneReference)));
            graph = workflows.FluxScene(plan, null, Styled(prompt, roles.Count + 1), prefix, styleImages: [.. roles, .. styles]);
        }
        else graph = workflows.ZImage(plan, PromptComposer.ZImageScene(project, row, plan, index), prefix);
        progress.Report(new("Szenenbild", $"Segment {row.Index}: Szenenbild wird erzeugt …"));
        var file = SceneImageWorkflow.Result(await client.ExecuteAsync(graph, plan.Attempt, Timeout(project), progress, token));
        await client.DownloadAsync(file, image, token);
        if (ArtPalette.Read(project) is { } palette) await File.WriteAllBytesAsync(image, await media.ApplyPaletteToImageAsync(image, palette, token), token);
        SceneImagePreview.Record(project, row, image, SceneSignature(project, index));
        progress.Report(new("Szenenbild", $"Segment {row.Index}: Szenenbild bereit.", 1));
        return image;
    }

    /// <summary>Keeps the drawn camera route as the render record that SceneSignature compares.</summary>
    static void CachePath(Segment row)
    {
        var director = row.Data["camera_director"];
        if (JsonValues.Flag(director, "enabled") && director?["drawn_path"] is { } drawn && DrawnCameraPath.Read(drawn) is { HasRoute: true } path)
            row.Data["drawn_camera_path"] = path.RenderCacheJson();
        else row.Data.Remove("drawn_camera_path");
    }

    static TimeSpan Timeout(ProjectDocument project) => TimeSpan.FromMinutes(JsonValues.Number(project.Data, "render_timeout_minutes", 60));

    static string? Optional(string name) => name.Length > 0 ? name : null;

    /// <summary>H3 renders 17·k+5 frames at 24 fps, at least the segment length.</summary>
    static int H3Frames(double seconds) { int frames = Math.Max(5, (int)Math.Ceiling(seconds * 24)); while (frames % 17 != 5) frames++; return frames; }

    /// <summary>Every output file with a video extension, in the order Comfy lists them.</summary>
    static IEnumerable<ComfyFile> Videos(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            var name = JsonValues.Text(o, "filename");
            if (Path.GetExtension(name).ToLowerInvariant() is ".mp4" or ".mkv" or ".webm" or ".mov")
                yield return new(name, JsonValues.Text(o, "subfolder"), JsonValues.Text(o, "type", "output"));
            foreach (var child in o) foreach (var file in Videos(child.Value)) yield return file;
        }
        else if (node is JsonArray a) foreach (var child in a) foreach (var file in Videos(child)) yield return file;
    }
}
