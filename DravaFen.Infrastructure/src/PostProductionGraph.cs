/*
 * Builds a ComfyUI prompt graph as a JsonObject keyed by node id, shaped by the node-info object
 * the caller passes in, which maps node type names to their input specs. Build loads every frame
 * and folds them into one image batch, then may add a restore-and-upscale stage and an
 * interpolation stage, and ends in a preview node. Each stage links to the node id held in `last`
 * and then moves `last` to its own output, so stages chain in the order they are added. Defaults
 * fills in every input a node type declares, and Choice picks a model or option name from a spec's
 * option list.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public static class PostProductionGraph
{
    /// <summary>
    /// Fills only inputs the spec declares, so override keys it doesn't know are dropped; each
    /// input takes the override first, then the spec's default, then its first option. It throws
    /// when the type is missing or a required input has none of these, and leaves such optional
    /// inputs out. Example: a required spec [["a","b"]] with no override becomes "a".
    /// </summary>
    public static JsonObject Defaults(JsonObject info, string type, JsonObject overrides)
    {
        var inputs = (info[type]?["input"] as JsonObject) ?? throw new InvalidDataException($"Comfy-Knoten fehlt: {type}");
        var values = new JsonObject();
        foreach (var bag in new[] { "required", "optional" })
            foreach (var input in (inputs[bag] as JsonObject ?? [])) {
                var spec = input.Value as JsonArray;
                // Values are deep-cloned because a JsonNode can belong to only one parent.
                if (overrides[input.Key] is { } given) values[input.Key] = given.DeepClone();
                else if (spec is { Count: > 1 } && spec[1]?["default"] is { } value)
                    values[input.Key] = value.DeepClone();
                else if ((spec?[0] as JsonArray ?? (spec is { Count: > 1 } ? spec[1]?["options"] as JsonArray : null)) is { Count: > 0 } options)
                    values[input.Key] = options[0]?.DeepClone();
                else if (bag != "optional") throw new InvalidDataException($"Nicht unterstützter Pflichtparameter {type}.{input.Key}. Bitte Comfy-Knoten prüfen.");
            }
        return new JsonObject { ["class_type"] = type, ["inputs"] = values };
    }

    /// <summary>
    /// Link nodes are cloned and other values serialized, so 0 becomes a JSON number and false a
    /// boolean.
    /// </summary>
    private static JsonObject Values(params (string name, object value)[] values)
    {
        var inputs = new JsonObject();
        foreach (var (name, value) in values) inputs[name] = value is JsonNode node ? node.DeepClone() : System.Text.Json.JsonSerializer.SerializeToNode(value);
        return inputs;
    }

    /// <summary>
    /// Looks in required inputs, then optional ones, keeps options that pass the filter and returns
    /// the lowest score; OrderBy is stable, so ties keep the server's order. It throws when nothing
    /// matches. Example: scoring int8 as 0 and others as 1 turns [x_3b_fp16, x_3b_int8] into
    /// x_3b_int8.
    /// </summary>
    private static string Choice(JsonObject info, string type, string key, Func<string, bool> filter, Func<string, int>? score = null)
    {
        var input = info[type]?["input"];
        var spec = (input?["required"]?[key] ?? input?["optional"]?[key]) as JsonArray;
        var choices = ((spec?[0] as JsonArray) ?? (spec is { Count: > 1 } ? spec[1]?["options"] as JsonArray : null))?
            .Select(n => n?.GetValue<string>() ?? "").Where(filter);
        return choices?.OrderBy(score ?? (_ => 0)).FirstOrDefault()
            ?? throw new InvalidDataException($"Kein passendes Modell/Parameter für {type}.{key}. Knoten und Modelle installieren.");
    }

    /// <summary>
    /// seedVrSpeed is read only on the SeedVR2VideoUpscaler path; multiplier is the total
    /// interpolation factor.
    /// </summary>
    public static JsonObject Build(JsonObject info, IReadOnlyList<string> frames, int height, bool details, bool interpolate, int multiplier, int seedVrSpeed = 0)
    {
        if (frames.Count == 0) throw new ArgumentException("Keine Bilder.");
        var g = new JsonObject();
        // Always the id of the node whose output 0 carries the current images.
        var last = "";
        for (var index = 0; index < frames.Count; index++)
        {
            // Frames are folded pairwise: FRAME_0 and FRAME_1 go into BATCH_1, then BATCH_1 and
            // FRAME_2 into BATCH_2. A single frame leaves last as FRAME_0.
            var id = $"FRAME_{index}"; g[id] = WorkflowBuilder.Node("LoadImage", ("image", frames[index])); if (index == 0) last = id; else
            { var joined = $"BATCH_{index}"; g[joined] = WorkflowBuilder.Node("ImageBatch", ("image1", WorkflowBuilder.Link(last, 0)), ("image2", WorkflowBuilder.Link(id, 0))); last = joined; }
        }
        bool HasInput(string type, string key) =>
            info[type]?["input"]?["required"]?[key] is not null || info[type]?["input"]?["optional"]?[key] is not null;
        // When these loader and upscaler nodes exist, the branch below is skipped even if the
        // conditioning nodes are also present.
        var native = HasInput("SeedVR2LoadDiTModel", "blocks_to_swap") && HasInput("SeedVR2LoadVAEModel", "encode_tiled")
            && HasInput("SeedVR2LoadVAEModel", "decode_tiled") && info["SeedVR2VideoUpscaler"] is not null;
        // This route does the restoration with stock UNET, VAE, KSampler and tiled VAE nodes
        // around the SeedVR2 preprocess, conditioning and post-processing nodes.
        if (details && !native && info["SeedVR2Conditioning"] is not null && info["SeedVR2Preprocess"] is not null && info["SeedVR2PostProcessing"] is not null)
        {
            var modelName = Choice(info, "UNETLoader", "unet_name", s => s.Contains("seedvr2", StringComparison.OrdinalIgnoreCase) && s.Contains("3b", StringComparison.OrdinalIgnoreCase), s => s.Contains("int8", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            var vaeName = Choice(info, "VAELoader", "vae_name", s => s.Contains("seedvr2", StringComparison.OrdinalIgnoreCase) && s.Contains("vae", StringComparison.OrdinalIgnoreCase));
            g["DIT"] = Defaults(info, "UNETLoader", Values(("unet_name", modelName), ("weight_dtype", "default")));
            g["VAE"] = Defaults(info, "VAELoader", Values(("vae_name", vaeName)));
            // RESIZE feeds both preprocessing and, as original_resized_images, the post-processing
            // step.
            g["RESIZE"] = Defaults(info, "ImageScale", Values(("image", WorkflowBuilder.Link(last, 0)), ("upscale_method","lanczos"), ("width",0), ("height",height), ("crop","disabled")));
            g["PREPROCESS"] = Defaults(info, "SeedVR2Preprocess", Values(("resized_images", WorkflowBuilder.Link("RESIZE", 0))));
            g["ENCODE"] = Defaults(info, "VAEEncodeTiled", Values(("pixels", WorkflowBuilder.Link("PREPROCESS",0)), ("vae", WorkflowBuilder.Link("VAE",0)), ("tile_size",512), ("overlap",128), ("temporal_size",8), ("temporal_overlap",4)));
            g["CONDITIONING"] = Defaults(info, "SeedVR2Conditioning", Values(("model", WorkflowBuilder.Link("DIT",0)), ("vae_conditioning", WorkflowBuilder.Link("ENCODE",0))));
            // Uses a single step at cfg 1 on the encoded latent. CONDITIONING gives the positive
            // input from output 0 and the negative from output 1.
            g["RESTORE"] = Defaults(info, "KSampler", Values(("model", WorkflowBuilder.Link("DIT",0)), ("seed", 42), ("steps", 1), ("cfg", 1.0), ("sampler_name","euler"), ("scheduler","simple"), ("positive", WorkflowBuilder.Link("CONDITIONING",0)), ("negative", WorkflowBuilder.Link("CONDITIONING",1)), ("latent_image", WorkflowBuilder.Link("ENCODE",0)), ("denoise",1.0)));
            g["DECODE"] = Defaults(info, "VAEDecodeTiled", Values(("samples", WorkflowBuilder.Link("RESTORE",0)), ("vae", WorkflowBuilder.Link("VAE",0)), ("tile_size",512), ("overlap",128), ("temporal_size",8), ("temporal_overlap",4)));
            g["UPSCALE"] = Defaults(info, "SeedVR2PostProcessing", Values(("images", WorkflowBuilder.Link("DECODE",0)), ("original_resized_images", WorkflowBuilder.Link("RESIZE",0)), ("color_correction_method","none")));
            last = "UPSCALE";
        }
        else if (details)
        {
            // Details reaching here means native is true or the conditioning nodes are missing;
            // this names the exact missing loader input before any node is built.
            foreach (var required in new[] { ("SeedVR2LoadDiTModel", "blocks_to_swap"), ("SeedVR2LoadVAEModel", "encode_tiled"), ("SeedVR2LoadVAEModel", "decode_tiled") })
                if (info[required.Item1]?["input"]?["required"]?[required.Item2] is null && info[required.Item1]?["input"]?["optional"]?[required.Item2] is null)
                    throw new InvalidDataException($"Aktuelle SeedVR2-Knoten mit CPU-Auslagerung und VAE-Tiling installieren; Parameter fehlt: {required.Item2}");
            seedVrSpeed = Math.Clamp(seedVrSpeed, 0, 2);
            // At speed 2, names containing fp8 rank first and Q8_0 second; speeds 0 and 1 swap
            // that order; all other names rank 2.
            int blockPriority(string s) => seedVrSpeed == 2
                ? s.Contains("fp8", StringComparison.OrdinalIgnoreCase) ? 0 : s.Contains("Q8_0", StringComparison.OrdinalIgnoreCase) ? 1 : 2
                : s.Contains("Q8_0", StringComparison.OrdinalIgnoreCase) ? 0 : s.Contains("fp8", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            var ditModel = Choice(info, "SeedVR2LoadDiTModel", "model", s => s.Contains("3b", StringComparison.OrdinalIgnoreCase), blockPriority);
            var vaeModel = Choice(info, "SeedVR2LoadVAEModel", "model", s => s.Contains("vae", StringComparison.OrdinalIgnoreCase));
            // Only cuda devices are accepted, so a server listing none makes this throw.
            var device = Choice(info, "SeedVR2LoadDiTModel", "device", s => s.StartsWith("cuda"));
            // Speeds 0, 1 and 2 swap 32, 24 and 16 blocks to the CPU. IO components are swapped
            // below speed 2, and models are cached from speed 1 up.
            g["DIT"] = Defaults(info, "SeedVR2LoadDiTModel", Values(("model", ditModel), ("device", device), ("blocks_to_swap", seedVrSpeed == 2 ? 16 : seedVrSpeed == 1 ? 24 : 32), ("swap_io_components", seedVrSpeed != 2), ("offload_device", "cpu"), ("cache_model", seedVrSpeed > 0), ("attention_mode", "sdpa")));
            g["VAE"] = Defaults(info, "SeedVR2LoadVAEModel", Values(("model", vaeModel), ("device", device), ("encode_tiled", true), ("encode_tile_size", 512), ("encode_tile_overlap", 128), ("decode_tiled", true), ("decode_tile_size", 512), ("decode_tile_overlap", 128), ("offload_device", "cpu"), ("cache_model", seedVrSpeed > 0)));
            // resolution is the target height; frames go through in batches of 5 with 2 frames of
            // temporal overlap.
            g["UPSCALE"] = Defaults(info, "SeedVR2VideoUpscaler", Values(("image", WorkflowBuilder.Link(last,0)), ("dit", WorkflowBuilder.Link("DIT",0)), ("vae", WorkflowBuilder.Link("VAE",0)), ("seed",42), ("resolution",height), ("max_resolution",0), ("batch_size",5), ("uniform_batch_size",false), ("temporal_overlap",2), ("prepend_frames",0), ("color_correction","none"), ("input_noise_scale",0.0), ("latent_noise_scale",0.0), ("offload_device", "cpu"), ("enable_debug",true)));
            last = "UPSCALE";
        }
        // The native FrameInterpolate nodes are used only when the RIFE VFI node is absent.
        if (interpolate && info["RIFE VFI"] is null && info["FrameInterpolate"] is not null)
        {
            // An empty options list means the loader exists but finds no model file, so this gives
            // a specific error before Choice would give a general one.
            if (info["FrameInterpolationModelLoader"]?["input"]?["required"]?["model_name"]?[1]?["options"] is JsonArray { Count: 0 })
                throw new InvalidDataException("RIFE-Modell fehlt: rife_v4.26.safetensors unter Comfy/models/frame_interpolation ablegen und Comfy neu starten. Die nativen Zwischenbild-Knoten sind vorhanden.");
            var modelName = Choice(info, "FrameInterpolationModelLoader", "model_name", s => s.Contains("rife", StringComparison.OrdinalIgnoreCase), s => s.Contains("4.26", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            g["INTERPOLATION_MODEL"] = Defaults(info, "FrameInterpolationModelLoader", Values(("model_name", modelName)));
            // The most one FrameInterpolate pass allows, read from the multiplier spec, or 16 when
            // that spec is absent.
            var nativeMax = (int)(info["FrameInterpolate"]?["input"]?["required"]?["multiplier"]?[1] is { } limit ? JsonValues.Number(limit, "max", 16) : 16);
            int remaining = multiplier;
            int pass = 0;
            // Larger multipliers are split into chained passes, each using the smallest factor
            // from 2 to nativeMax that divides what is left. Example: 24 with a max of 16 adds a
            // ×2 pass, then RIFE runs ×12. A prime such as 17 has no such factor and throws.
            while (remaining > nativeMax)
            {
                // The range covers 2 through nativeMax; Math.Max stops a negative count, and an
                // empty range gives 0.
                var step = Enumerable.Range(2, Math.Max(0, nativeMax - 1)).FirstOrDefault(n => remaining % n == 0);
                if (step == 0) throw new InvalidDataException("Dieses Anschlussfenster überschreitet die native RIFE-Grenze. Bitte 80 oder 120 ms wählen.");
                var id = $"RIFE_PRE_{pass++}";
                g[id] = Defaults(info, "FrameInterpolate", Values(("interp_model", WorkflowBuilder.Link("INTERPOLATION_MODEL",0)), ("images", WorkflowBuilder.Link(last,0)), ("multiplier", step)));
                last = id; remaining /= step;
            }
            // The last pass uses the remainder, which never exceeds nativeMax; when multiplier
            // fits, this is the only pass.
            g["RIFE"] = Defaults(info, "FrameInterpolate", Values(("interp_model", WorkflowBuilder.Link("INTERPOLATION_MODEL",0)), ("images", WorkflowBuilder.Link(last,0)), ("multiplier", remaining)));
        }
        else if (interpolate)
        {
            // Any checkpoint is allowed; rife49.pth is preferred, then rife47.pth.
            var ckpt = Choice(info, "RIFE VFI", "ckpt_name", _ => true, s => s == "rife49.pth" ? 0 : s == "rife47.pth" ? 1 : 2);
            g["RIFE"] = Defaults(info, "RIFE VFI", Values(("frames", WorkflowBuilder.Link(last,0)), ("ckpt_name", ckpt), ("multiplier", multiplier), ("clear_cache_after_n_frames",1), ("fast_mode",true), ("ensemble",false), ("scale_factor",1.0), ("batch_size",1), ("dtype","float32"), ("torch_compile",false)));
        }
        // Both interpolation branches name their final node RIFE.
        if (interpolate) last = "RIFE";
        // The preview node always takes output 0 of the last stage.
        g["POST_RESULT"] = WorkflowBuilder.Node("PreviewImage", ("images", WorkflowBuilder.Link(last, 0)));
        return g;
    }
}
