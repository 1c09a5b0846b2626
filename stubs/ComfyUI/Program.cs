/*
 * Stand-in for ComfyUI, the renderer DravaFen reaches at the project setting "comfy" (default
 * http://127.0.0.1:8188). It is not ComfyUI and holds no model: it serves the HTTP and websocket
 * calls that ComfyClient, SystemHealthCheck and the services make, lists in object_info the node
 * types and choice lists they look up, and runs each queued graph plainly, one after another,
 * with ffmpeg (Graph.cs): video nodes write an MP4, image nodes PNGs, audio nodes a WAV and text
 * nodes text, each computed from the graph it got. Files live in a fresh temporary folder.
 * Start: dotnet run --project stubs/ComfyUI --urls http://127.0.0.1:8188
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

// Serves ComfyUI's HTTP routes and websocket from one process. /prompt stores a Job in the pending
// map and writes it to an unbounded channel. A single background loop takes jobs in order, runs
// each through Graph and records the outcome in history. Send pushes messages to the socket
// registered under the job's client id. All files go under a temporary root that holds input,
// output and temp folders.
var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();
var root = Directory.CreateTempSubdirectory("comfy-standin-").FullName;
foreach (var folder in new[] { "input", "output", "temp" }) Directory.CreateDirectory(Path.Combine(root, folder));
var sockets = new ConcurrentDictionary<string, WebSocket>();
var history = new ConcurrentDictionary<string, JsonObject>();
var pending = new ConcurrentDictionary<string, Job>();
var queue = Channel.CreateUnbounded<Job>();
var sendLock = new SemaphoreSlim(1);
Job? running = null;
int number = 0;

IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
JsonArray Item(Job job) => new(job.Number, job.Id, job.Graph.DeepClone(), new JsonObject { ["client_id"] = job.Client }, new JsonArray());

async Task Send(string client, string type, JsonObject data)
{
    if (!sockets.TryGetValue(client, out var socket)) return;
    await sendLock.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["data"] = data }.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
    catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    finally { sendLock.Release(); }
}

app.MapGet("/object_info", () => Json(Nodes.Info));
app.MapGet("/system_stats", () => Json(new JsonObject
{
    ["system"] = new JsonObject { ["os"] = Environment.OSVersion.Platform.ToString(), ["comfyui_version"] = "stand-in", ["embedded_python"] = false },
    ["devices"] = new JsonArray(new JsonObject { ["name"] = "cpu", ["type"] = "cpu", ["index"] = 0, ["vram_total"] = 0, ["vram_free"] = 0 })
}));
app.MapPost("/upload/image", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["image"] is not { } file) return Results.BadRequest();
    string type = form["type"].ToString() is { Length: > 0 } t ? t : "input", subfolder = form["subfolder"].ToString();
    string folder = Path.Combine(root, type, subfolder), name = Path.GetFileName(file.FileName);
    Directory.CreateDirectory(folder);
    // Without overwrite an existing name gets a number, "name (1).png".
    for (int i = 1; form["overwrite"] != "true" && File.Exists(Path.Combine(folder, name)); i++)
        name = $"{Path.GetFileNameWithoutExtension(file.FileName)} ({i}){Path.GetExtension(file.FileName)}";
    await using (var output = File.Create(Path.Combine(folder, name))) await file.CopyToAsync(output);
    return Json(new JsonObject { ["name"] = name, ["subfolder"] = subfolder, ["type"] = type });
});
app.MapPost("/prompt", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if (body?["prompt"] is not JsonObject graph)
        return Json(new JsonObject { ["error"] = new JsonObject { ["type"] = "no_prompt", ["message"] = "No prompt provided" }, ["node_errors"] = new JsonObject() }, 400);
    // Queues any graph without checking it. ComfyUI validates the graph first and answers 400 with
    // node_errors. Here an unknown node type or a missing input only shows up later, as an
    // execution_error in history.
    var job = new Job(body["prompt_id"]?.ToString() ?? Guid.NewGuid().ToString(), body["client_id"]?.ToString() ?? "", graph, Interlocked.Increment(ref number));
    pending[job.Id] = job;
    queue.Writer.TryWrite(job);
    return Json(new JsonObject { ["prompt_id"] = job.Id, ["number"] = job.Number, ["node_errors"] = new JsonObject() });
});
app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    string client = context.Request.Query["clientId"].ToString();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[client] = socket;
    await Send(client, "status", new JsonObject { ["status"] = new JsonObject { ["exec_info"] = new JsonObject { ["queue_remaining"] = pending.Count } }, ["sid"] = client });
    try { var buffer = new byte[1024]; while ((await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close) { } }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    sockets.TryRemove(new(client, socket));
});
// Takes no max_items query as ComfyUI's history route does, so the whole history is always
// returned.
app.MapGet("/history", () => Json(new JsonObject(history.Select(e => KeyValuePair.Create(e.Key, (JsonNode?)e.Value.DeepClone())))));
app.MapGet("/history/{id}", (string id) => Json(history.TryGetValue(id, out var entry) ? new JsonObject { [id] = entry.DeepClone() } : new JsonObject()));
app.MapGet("/view", (string filename, string? subfolder, string? type) =>
{
    string path = Path.GetFullPath(Path.Combine(root, type is { Length: > 0 } ? type : "output", subfolder ?? "", filename));
    return path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});
app.MapGet("/queue", () => Json(new JsonObject
{
    ["queue_running"] = running is { } job ? new JsonArray(Item(job)) : new JsonArray(),
    ["queue_pending"] = new JsonArray(pending.Values.OrderBy(j => j.Number).Select(j => (JsonNode)Item(j)).ToArray())
}));
app.MapPost("/queue", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if (body?["clear"]?.ToString() == "true") pending.Clear();
    foreach (var id in body?["delete"] as JsonArray ?? []) pending.TryRemove(id?.ToString() ?? "", out _);
    return Results.Ok();
});
app.MapPost("/interrupt", () => { running?.Stop.Cancel(); return Results.Ok(); });

// One worker runs the queue in order; a job deleted from the queue before it starts is skipped.
_ = Task.Run(async () =>
{
    await foreach (var job in queue.Reader.ReadAllAsync())
    {
        if (!pending.TryRemove(job.Id, out _)) continue;
        running = job;
        Task Notify(string type, JsonObject data) { data["prompt_id"] = job.Id; return Send(job.Client, type, data); }
        await Notify("execution_start", new JsonObject { ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        JsonObject outputs = new(), status;
        try
        {
            outputs = await new Graph(root, job.Graph, Notify, job.Stop.Token).RunAsync();
            await Notify("execution_success", new JsonObject());
            // The messages list holds only execution_success, while ComfyUI also records
            // execution_start and cached-node messages there.
            status = new JsonObject { ["status_str"] = "success", ["completed"] = true, ["messages"] = new JsonArray(new JsonArray("execution_success", new JsonObject { ["prompt_id"] = job.Id })) };
        }
        catch (Exception e)
        {
            // A graph that fails, names an unknown node type, misses an input or is interrupted
            // ends with status error, as ComfyUI's does.
            string kind = e is OperationCanceledException ? "execution_interrupted" : "execution_error";
            var data = new JsonObject { ["exception_message"] = e.Message, ["exception_type"] = e.GetType().Name };
            await Notify(kind, data);
            status = new JsonObject { ["status_str"] = "error", ["completed"] = false, ["messages"] = new JsonArray(new JsonArray(kind, data.DeepClone())) };
        }
        history[job.Id] = new JsonObject { ["prompt"] = Item(job), ["outputs"] = outputs, ["status"] = status };
        running = null;
        await Notify("executing", new JsonObject { ["node"] = null });
    }
});
app.Run();

sealed record Job(string Id, string Client, JsonObject Graph, int Number)
{
    public CancellationTokenSource Stop { get; } = new();
}

/// <summary>
/// The node types the stand-in knows, in object_info form: the ones DravaFen's builders, services,
/// and shipped templates use. Inputs are separated by ";": a bare name is a link or a value the
/// caller always sets, "name=default" a value with its default, "name=[a|b]" a choice list in the
/// list shape and "name={a|b}" one in the ["COMBO", {options, default}] shape; a leading "?" makes
/// an input optional, and "!" after the type marks an output node.
/// </summary>
static class Nodes
{
    const string Ltx = "ltx-2.3-22b-dev.safetensors|ltx-2.5-t2v.safetensors";
    const string Loras = "ltx-2.3-22b-ic-lora-ingredients-0.9.safetensors|LTX2.3-22B_IC-LoRA-CrossView-Warp_v2_6000.safetensors";
    static readonly string[] Table =
    [
        "CheckpointLoaderSimple: ckpt_name=[ace_step_1.5_turbo_aio.safetensors|" + Ltx + "]",
        "UNETLoader: unet_name=[acestep_v1.5_xl_sft_bf16.safetensors|z_image_turbo_bf16.safetensors|flux-2-klein-4b.safetensors|minimax_h3.safetensors|seedvr2_ema_3b_fp16.safetensors]; weight_dtype=[default|fp8_e4m3fn]",
        "CLIPLoader: clip_name=[qwen_3_4b.safetensors|umt5_xxl_fp8.safetensors]; type=[lumina2|flux2|wan]; ?device=[default|cpu]",
        "DualCLIPLoader: clip_name1=[qwen_0.6b_ace15.safetensors|qwen_4b_ace15.safetensors]; clip_name2=[qwen_0.6b_ace15.safetensors|qwen_4b_ace15.safetensors]; type=[ace|flux]; ?device=[default|cpu]",
        "VAELoader: vae_name=[ace_1.5_vae.safetensors|ae.safetensors|flux2-vae.safetensors|minimax_h3_vae.safetensors|minimax_h3_audio_vae.safetensors|seedvr2_ema_vae_fp16.safetensors]",
        "LTXAVTextEncoderLoader: text_encoder=[gemma_3_12B_it.safetensors]; ckpt_name=[" + Ltx + "]",
        "LTXVAudioVAELoader: ckpt_name=[" + Ltx + "]",
        "LatentUpscaleModelLoader: model_name=[ltx-2-spatial-upscaler-x2.safetensors]",
        "LTXICLoRALoaderModelOnly: model; lora_name=[" + Loras + "]; strength_model=1.0",
        "LoraLoaderModelOnly: model; lora_name=[" + Loras + "]; strength_model=1.0",
        "LoadMoGeModel: model_name={moge_2_vitl_normal_fp16.safetensors}",
        "PrimitiveInt: value", "PrimitiveFloat: value", "PrimitiveBoolean: value", "PrimitiveStringMultiline: value",
        "CLIPTextEncode: text; clip",
        "ConditioningZeroOut: conditioning",
        "LTXVConditioning: positive; negative; frame_rate=24.0",
        "LoadImage: image",
        "EmptyImage: width; height; batch_size=1; color=0",
        "ImageScale: image; upscale_method=[nearest-exact|bilinear|lanczos]; width; height; crop=[disabled|center]",
        "ImageScaleToTotalPixels: image; upscale_method=[nearest-exact|bilinear|lanczos]; megapixels=1.0; ?resolution_steps=1",
        "ImageBatch: image1; image2",
        "RepeatImageBatch: image; amount",
        "ImageFromBatch: image; batch_index=0; length=1",
        "LoadVideo: file",
        "GetVideoComponents: video",
        "LoadAudio: audio",
        "SolidMask: value; width; height",
        "SetLatentNoiseMask: samples; mask",
        "EmptyLTXVLatentVideo: width; height; length; batch_size=1",
        "LTXVEmptyLatentAudio: frames_number; frame_rate; batch_size=1; audio_vae",
        "LTXVImgToVideoInplace: vae; image; latent; strength=1.0; bypass=false",
        "LTXVAudioVAEEncode: audio; audio_vae",
        "LTXVAudioVAEDecode: samples; audio_vae",
        "LTXVConcatAVLatent: video_latent; audio_latent",
        "LTXVSeparateAVLatent: av_latent",
        "LTXVLatentUpsampler: samples; upscale_model; vae",
        "LTXVAddGuide: positive; negative; vae; latent; image; frame_idx; strength=1.0",
        "LTXVCropGuides: positive; negative; latent",
        "LTXAddVideoICLoRAGuide: positive; negative; vae; latent; image; frame_idx; strength=1.0; latent_downscale_factor=1.0; crop=[disabled|center]; use_tiled_encode=true; tile_size=256; tile_overlap=64",
        "MoGeInference: moge_model; image; resolution_level=4; fov_x_degrees=0.0; batch_size=1; force_projection=true; apply_mask=true; refine_steps=0",
        "DravaFenOrbitSequence: image; moge_geometry; frames; azimuth; elevation; distance_ratio; start_u; start_v; end_u; end_v; motion_frames",
        "DravaFenOrbitVideoSequence: image; moge_geometry; frames; azimuth; elevation; distance_ratio; start_u; start_v; end_u; end_v; motion_frames",
        "CrossViewWarp: image; moge_geometry",
        "DravaFenIdentityPortrait: image",
        "CFGGuider: model; positive; negative; cfg=1.0",
        "BasicGuider: model; conditioning",
        "BasicScheduler: model; scheduler=[simple|normal]; steps=20; denoise=1.0",
        "Flux2Scheduler: steps; width; height",
        "RandomNoise: noise_seed",
        "KSamplerSelect: sampler_name=[euler|res_multistep]",
        "ManualSigmas: sigmas",
        "SamplerCustomAdvanced: noise; guider; sampler; sigmas; latent_image",
        "KSampler: model; seed; steps; cfg; sampler_name=[euler|res_multistep]; scheduler=[simple|normal]; positive; negative; latent_image; denoise=1.0",
        "KSamplerAdvanced: model; add_noise=[enable|disable]; noise_seed; steps; cfg; sampler_name=[euler|res_multistep]; scheduler=[simple|normal]; positive; negative; latent_image; start_at_step=0; end_at_step=10000; return_with_leftover_noise=[disable|enable]",
        "EmptySD3LatentImage: width; height; batch_size=1",
        "EmptyFlux2LatentImage: width; height; batch_size=1",
        "ReferenceLatent: conditioning; ?latent",
        "VAEEncode: pixels; vae",
        "VAEDecode: samples; vae",
        "VAEEncodeTiled: pixels; vae; tile_size=512; overlap=64; temporal_size=64; temporal_overlap=8",
        "VAEDecodeTiled: samples; vae; tile_size=512; overlap=64; temporal_size=64; temporal_overlap=8",
        "MiniMaxH3ImageToVideo: clip; prompt; width; height; length; vae; ?audio_vae; ?first_frame; ?last_frame",
        "MiniMaxH3ReferenceToVideo: clip; prompt; width; height; length; vae; ref_image_size=[match|max]; ?audio_vae",
        "MiniMaxH3AddGuide: positive; latent; frame_idx; ?vae; ?image; ?audio_vae; ?audio",
        "VAEEncodeAudio: audio; vae",
        "VAEDecodeAudio: samples; vae",
        "TextEncodeAceStepAudio1.5: clip; tags; lyrics; seed; bpm=120; duration; timesignature=[2|3|4|6]; language={en|de|fr|es|it|ja|zh}; keyscale={C major|A minor|G major|E minor|D major|B minor|F major|D minor}; generate_audio_codes=true; cfg_scale=2.0; temperature=0.85; top_p=0.9; top_k=0; min_p=0.0",
        "EmptyAceStep1.5LatentAudio: seconds; batch_size=1",
        "ModelSamplingAuraFlow: model; shift=3.0",
        "ReferenceTimbreAudio: conditioning; latent",
        "AceStep15RepaintConditioning: model; conditioning; source_latent; repainting_start; repainting_end",
        "TextGenerate: clip; prompt; max_length=256; sampling_mode=[on|off]; thinking=false; use_default_template=true; ?image",
        "SeedVR2LoadDiTModel: model=[seedvr2_ema_3b-Q8_0.gguf|seedvr2_ema_3b_fp8_e4m3fn.safetensors|seedvr2_ema_7b_fp16.safetensors]; device=[cuda:0|cpu]; blocks_to_swap=0; swap_io_components=false; offload_device=[cpu|none]; cache_model=false; attention_mode=[sdpa|flash_attn]",
        "SeedVR2LoadVAEModel: model=[ema_vae_fp16.safetensors]; device=[cuda:0|cpu]; encode_tiled=false; encode_tile_size=512; encode_tile_overlap=64; decode_tiled=false; decode_tile_size=512; decode_tile_overlap=64; offload_device=[cpu|none]; cache_model=false",
        "SeedVR2VideoUpscaler: image; dit; vae; seed=42; resolution=1080; max_resolution=0; batch_size=5; uniform_batch_size=false; temporal_overlap=0; prepend_frames=0; color_correction=[lab|wavelet|none]; input_noise_scale=0.0; latent_noise_scale=0.0; offload_device=[cpu|none]; enable_debug=false",
        "SeedVR2Preprocess: resized_images",
        "SeedVR2Conditioning: model; vae_conditioning",
        "SeedVR2PostProcessing: images; original_resized_images; color_correction_method=[lab|wavelet|none]",
        "FrameInterpolationModelLoader: model_name={rife_v4.26.safetensors}",
        "FrameInterpolate: interp_model; images; multiplier=2",
        "RIFE VFI: frames; ckpt_name=[rife47.pth|rife49.pth]; multiplier=2; clear_cache_after_n_frames=10; fast_mode=true; ensemble=true; scale_factor=1.0; ?batch_size=1; ?dtype=[float32|float16]; ?torch_compile=false",
        "CreateVideo: images; fps=24.0; ?audio",
        "SaveVideo!: video; filename_prefix=video/ComfyUI; format=[auto|mp4]; codec=[auto|h264]",
        "SaveImage!: images; filename_prefix=ComfyUI",
        "PreviewImage!: images",
        "SaveAudio!: audio; filename_prefix=audio/ComfyUI",
        "PreviewAny!: source",
        "DravaFenMusicAnalysis!: outgoing; incoming",
    ];

    public static readonly JsonObject Info = Build();

    static JsonObject Build()
    {
        var info = new JsonObject();
        foreach (var line in Table)
        {
            string type = line[..line.IndexOf(": ")], name = type.TrimEnd('!');
            // COMFY_STANDIN_WITHOUT lists node types to leave out, as a server lacking an extension.
            if ((Environment.GetEnvironmentVariable("COMFY_STANDIN_WITHOUT") ?? "").Split(',').Contains(name)) continue;
            var inputs = new JsonObject { ["required"] = new JsonObject(), ["optional"] = new JsonObject() };
            foreach (var part in line[(type.Length + 2)..].Split("; "))
            {
                string key = part.Split('=')[0], value = part.Contains('=') ? part[(key.Length + 1)..] : "";
                JsonArray spec = value switch
                {
                    "" => new JsonArray("*"),
                    ['[', .., ']'] => new JsonArray(new JsonArray(value[1..^1].Split('|').Select(o => (JsonNode)o).ToArray()), new JsonObject()),
                    ['{', .., '}'] => new JsonArray("COMBO", new JsonObject { ["options"] = new JsonArray(value[1..^1].Split('|').Select(o => (JsonNode)o).ToArray()), ["default"] = value[1..^1].Split('|')[0] }),
                    "true" or "false" => new JsonArray("BOOLEAN", new JsonObject { ["default"] = value == "true" }),
                    _ when int.TryParse(value, out int i) => new JsonArray("INT", new JsonObject { ["default"] = i }),
                    _ when double.TryParse(value, CultureInfo.InvariantCulture, out double d) => new JsonArray("FLOAT", new JsonObject { ["default"] = d }),
                    _ => new JsonArray("STRING", new JsonObject { ["default"] = value }),
                };
                inputs[key.StartsWith('?') ? "optional" : "required"]![key.TrimStart('?')] = spec;
            }
            // Entries carry no output, output_name or output_is_list fields, which ComfyUI gives
            // every node, so a caller reading output types from object_info gets null here.
            info[name] = new JsonObject { ["input"] = inputs, ["output_node"] = type.EndsWith('!'), ["name"] = name, ["display_name"] = name, ["category"] = "stand-in" };
        }
        return info;
    }
}
