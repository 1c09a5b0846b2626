/*
 * Turns ComfyUI API-format JSON templates into graphs ready to queue. Each public builder loads a
 * template from disk, finds nodes by their lowercased class_type, rewrites their inputs and adds
 * new nodes whose ids start with CS_. Nodes connect through [id, output] link arrays. Inserting a
 * stage therefore means creating a node that takes over the old link, then pointing every consumer
 * at the new id. Prepare always runs last: it resolves switch nodes, keeps only the ancestors of
 * exactly one output node, and derives a noise seed for each node from the plan seed. The Add… and
 * EnableSceneAudio methods instead change a graph the caller already built, and end with their own
 * Prepare call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
namespace DravaFen.Infrastructure;
/// <summary>
/// IngredientsLoRa is the bare file name ResolveRoleReference searches the server's LoRA list for.
/// The overrides map a template file name to a replacement path; TemplatePath falls back to
/// templateDirectory when no override is set or the override is blank.
/// </summary>
public sealed class WorkflowBuilder : IWorkflowBuilder { public const string IngredientsLoRa = "ltx-2.3-22b-ic-lora-ingredients-0.9.safetensors"; private string templateDirectory; private IReadOnlyDictionary<string, string>? overrides;
    /// <summary>
    /// File name of the image-edit template used by FluxScene, SupportsFluxScene and
    /// FluxSceneTemplateHash.
    /// </summary>
    private const string FluxSceneTemplate = "image_flux2_klein_image_edit_4b_distilled.json";
    /// <summary>
    /// File name of the text-to-image template used by ZImage and ZImageTemplateHash.
    /// </summary>
    private const string ZTemplate = "image_z_image_turbo.json";
    /// <summary>
    /// Builds the static CrossView orbit first, then swaps its still-image source for the frames of
    /// a video, so the orbit sequence node works on moving footage. It relies on AddCrossView
    /// having created CS_CV_SCALE and CS_CV_SEQUENCE, which it only does when the plan's camera has
    /// CrossView enabled. Changing the sequence class_type keeps the node id, so the LoRA guides
    /// wired to CS_CV_SEQUENCE outputs stay connected. The final Prepare prunes CS_CV_IMAGE, which
    /// no longer feeds anything.
    /// </summary>
    public void AddAnimatedCrossView(JsonObject graph, RenderPlan plan, string startImage, string video, JsonObject info, CrossViewModels models)
    { foreach (string kind in new[] { "LoadVideo", "GetVideoComponents", "DravaFenOrbitVideoSequence" }) { if (!info.ContainsKey(kind)) throw new InvalidDataException("Für die bewegte Kamerafahrt fehlt der Comfy-Knoten: " + kind + ". Den aktualisierten DravaFen_OrbitTest-Helfer einspielen und Comfy neu starten."); }
        AddCrossView(graph, plan, startImage, info, models); graph["CS_CV_VIDEO"] = Node("LoadVideo", ("file", video)); graph["CS_CV_VIDEO_FRAMES"] = Node("GetVideoComponents", ("video", Link("CS_CV_VIDEO"))); Set(Inputs(graph, "CS_CV_SCALE"), "image", Link("CS_CV_VIDEO_FRAMES")); graph["CS_CV_SEQUENCE"]["class_type"] = "DravaFenOrbitVideoSequence"; Prepare(graph, plan.Seed); }
    /// <summary>
    /// Refuses to resolve models unless every node type the CrossView chain inserts is registered
    /// on the running server, so a missing extension fails here rather than at queue time. Each
    /// model is resolved through ComfyModelCatalog from the server's choice list, a default file
    /// name, the caller's preferred name and a category label.
    /// </summary>
    public CrossViewModels ResolveCrossView(JsonObject info, string preferredLoRa = "", string preferredMoGe = "")
    { foreach (string name in new[] { "LoadMoGeModel", "MoGeInference", "DravaFenOrbitSequence", "CrossViewWarp", "LTXICLoRALoaderModelOnly", "LTXAddVideoICLoRAGuide" }) if (!info.ContainsKey(name)) throw new InvalidDataException("CrossView-Knoten fehlt im laufenden Comfy: " + name); return new(
        ComfyModelCatalog.Resolve(ComfyModelCatalog.Choices(info, "LoadMoGeModel", "model_name"), "moge_2_vitl_normal_fp16.safetensors", preferredMoGe, "geometry_estimation"), ComfyModelCatalog.Resolve(ComfyModelCatalog.Choices(info, "LTXICLoRALoaderModelOnly", "lora_name"), "LTX2.3-22B_IC-LoRA-CrossView-Warp_v2_6000.safetensors", preferredLoRa, "LoRA")
    );
    }
    /// <summary>
    /// Inserts an orbit-camera guide into every SamplerCustomAdvanced of an LTX audio-video graph.
    /// Frames are rounded up to a multiple of 8 plus one, and the small epsilon stops an exact
    /// multiple from rounding up a step: 5 s gives 120/8 = 15, so 121 frames; 5.1 s gives 15.3, so
    /// 129. Models passed in are treated as preferences and resolved again against the server.
    /// </summary>
    public void AddCrossView(JsonObject g, RenderPlan p, string image, JsonObject info, CrossViewModels? models = null)
{ var c = p.Camera; if (!c.CrossView) return; if (!c.WithinBounds) throw new InvalidDataException("CrossView-Grenzen überschritten."); models = models is null ? ResolveCrossView(info) : ResolveCrossView(info, models.LoRa, models.MoGe); string moge = models.MoGe; string lora = models.LoRa; int frames = (int)(Math.Ceiling(p.Duration * 24 / 8 - 1e-7) * 8 + 1);
    // The reference image is scaled to half the project size, rounded up to multiples of 32. For
    // example, 1920×1080 becomes ceil(30)·32 = 960 by ceil(16.875)·32 = 544. The MoGe geometry is
    // computed from that scaled image.
    g["CS_CV_IMAGE"] = Node("LoadImage", ("image", image)); g["CS_CV_SCALE"] = Node("ImageScale", ("image", Link("CS_CV_IMAGE")), ("upscale_method", "lanczos"), ("width", (int)Math.Ceiling(p.Width / 64d) * 32), ("height", (int)Math.Ceiling(p.Height / 64d) * 32), ("crop", "center")); g["CS_CV_MOGE"] = Node("LoadMoGeModel", ("model_name", moge)); g["CS_CV_DEPTH"] = Node("MoGeInference", ("moge_model", Link("CS_CV_MOGE")), ("image", Link("CS_CV_SCALE")), ("resolution_level", 4), ("fov_x_degrees", 0.0), ("batch_size", 1), ("force_projection", true), ("apply_mask", true), ("refine_steps", 0));
    // Orbit parameters are clamped before they reach the node: azimuth to −45…45, elevation to
    // −20…30, distance ratio to 0.75…1.25. Start and end offsets are shifted by 0.5, so an offset
    // of (0, 0) maps to the image centre (u, v = 0.5, 0.5). motion_frames is the unrounded frame
    // count with a minimum of 1, e.g. 120 for 5 s.
    g["CS_CV_SEQUENCE"] = Node("DravaFenOrbitSequence", ("image", Link("CS_CV_SCALE")), ("moge_geometry", Link("CS_CV_DEPTH")), ("frames", frames), ("azimuth", Math.Clamp(c.Orbit, -45, 45)), ("elevation", Math.Clamp(c.Elevation, -20, 30)), ("distance_ratio", Math.Clamp(c.Ratio, .75, 1.25)), ("start_u", .5 + c.Start.X), ("start_v", .5 + c.Start.Y), ("end_u", .5 + c.End.X), ("end_v", .5 + c.End.Y), ("motion_frames", Math.Max(1, (int)Math.Ceiling(p.Duration * 24 - 1e-7)))); int n = 0;
    // Samplers are collected before the loop because the loop adds nodes to g, and enumerating a
    // JsonObject while changing it is not allowed.
    string[] samplers = g.Where(n => Kind(n.Value) == "samplercustomadvanced").Select(n => n.Key).ToArray();
    for (int k = 0; k < samplers.Length; k++) { string sampler = samplers[k];
        // Each sampler must take its latent from LTXVConcatAVLatent and its guider from CFGGuider,
        // otherwise the graph is rejected. The guider's model is wrapped in the IC-LoRA loader at
        // strength 1.2. Two guides are then chained: WARP reads sequence output 0 and SOURCE reads
        // output 1. Each guide takes the previous positive, negative and latent and exposes them
        // as its outputs 0, 1 and 2. The guider and the concat node then read from the last guide.
        // The VAE comes from the node that produced the original video latent.
        n++; string latent = Parent(g, Inputs(g, sampler)["latent_image"])!, guider = Parent(g, Inputs(g, sampler)["guider"])!; if (Kind(g[latent]) != "ltxvconcatavlatent" || Kind(g[guider]) != "cfgguider") throw new InvalidDataException("CrossView: nicht unterstützte Samplerstruktur."); JsonObject rs = Inputs(g, guider); JsonNode? video = Inputs(g, latent)["video_latent"]?.DeepClone(); string parent = Parent(g, video)!; JsonNode vae = Inputs(g, parent)["vae"]!; string lo = "CS_CV_LORA_" + n; g[lo] = Node("LTXICLoRALoaderModelOnly", ("model", rs["model"]!), ("lora_name", lora), ("strength_model", 1.2)); Set(rs, "model", Link(lo)); JsonNode? posN = rs["positive"]?.DeepClone(), negN = rs["negative"]?.DeepClone(); foreach ((string name, int output) in new[] { ("WARP", 0), ("SOURCE", 1) }) { string id = $"CS_CV_{name}_{n}"; g[id] = Node("LTXAddVideoICLoRAGuide", ("positive", posN), ("negative", negN), ("vae", vae), ("latent", video), ("image", Link("CS_CV_SEQUENCE", output)), ("frame_idx", 0), ("strength", 1.0), ("latent_downscale_factor", 1.0), ("crop", "disabled"), ("use_tiled_encode", true), ("tile_size", 256), ("tile_overlap", 64)); posN = Link(id); negN = Link(id, 1); video = Link(id, 2); } Set(rs, "positive", posN); Set(rs, "negative", negN); Set(Inputs(g, latent), "video_latent", video);
        // Every sampler must feed an LTXVSeparateAVLatent, or First throws. An existing
        // LTXVCropGuides already on that separate node is overwritten in place, so its id and its
        // consumers are kept; otherwise a new CS_CV_CROP_n is made. Every other node that read
        // separate output 0 is then rerouted to crop output 2, so downstream decoding sees the
        // latent with the guide frames removed.
        string separate = g.First(n => Kind(n.Value) == "ltxvseparateavlatent" && JsonNode.DeepEquals(Inputs(g, n.Key)["av_latent"], Link(sampler))).Key; string crop = g.FirstOrDefault(n => Kind(n.Value) == "ltxvcropguides" && JsonNode.DeepEquals(Inputs(g, n.Key)["latent"], Link(separate))).Key ?? "CS_CV_CROP_" + n; g[crop] = Node("LTXVCropGuides", ("positive", posN), ("negative", negN), ("latent", Link(separate))); foreach (var user in g.Where(n => n.Key != crop).ToArray()) foreach (var input in Inputs(g, user.Key).ToArray()) if (JsonNode.DeepEquals(input.Value, Link(separate))) Set(Inputs(g, user.Key), input.Key, Link(crop, 2)); }
    Prepare(g, p.Seed); }
    /// <summary>
    /// Returns the LoRA name the server lists for the ingredients file, in the exact form the
    /// loader node expects, including any subfolder prefix.
    /// </summary>
    public string ResolveRoleReference(JsonObject info)
    {
        foreach (string name in new[] { "LTXICLoRALoaderModelOnly", "LTXAddVideoICLoRAGuide", "RepeatImageBatch", "LTXVCropGuides" })
            if (!info.ContainsKey(name)) throw new InvalidDataException("Für den separaten Rollenanker fehlt der Comfy-Knoten: " + name);
        // Backslashes are normalised to slashes so the last path segment is the bare file name,
        // whatever separator the server lists.
        string[] choices = ComfyModelCatalog.Choices(info, "LTXICLoRALoaderModelOnly", "lora_name")
            .Where(c => c.Replace('\\', '/').Split('/').Last().Equals(IngredientsLoRa, StringComparison.OrdinalIgnoreCase)).ToArray();
        // An entry without a folder prefix takes priority over any copies in subfolders.
        string? exact = choices.FirstOrDefault(c => c.Equals(IngredientsLoRa, StringComparison.OrdinalIgnoreCase));
        // Without a top-level entry, exactly one subfolder match is accepted. For example,
        // ["a/ltx…", "b/ltx…"] throws because the choice is ambiguous, while ["a/ltx…"] returns
        // "a/ltx…". An empty list also throws.
        if (exact is null) { if (choices.Length != 1) throw new InvalidDataException("Separater Rollenanker: Ingredients-LoRA fehlt oder ist mehrfach vorhanden. Benötigt: ltx-2.3-22b-ic-lora-ingredients-0.9.safetensors unter models/loras. TalkVid-ID-LoRA und CrossView-LoRA sind kein Ersatz."); exact = choices[0]; }
        return exact;
    }
    /// <summary>
    /// Adds a single-portrait identity guide to each of the two LTX sampler stages. The LoRA name
    /// normally comes from ResolveRoleReference.
    /// </summary>
    public void AddRoleReference(JsonObject g, RenderPlan p, string image, string lora, double strength)
    {
        // Only the LTX 2.3 IA2V renderer with exactly one cast member and no CrossView is
        // accepted, since CrossView inserts its own IC-LoRA guides on the same samplers.
        if (p.Renderer != "LTX 2.3 IA2V" || p.Cast.Count != 1 || p.Camera.CrossView) throw new InvalidDataException("Separater Ingredients-Rollenanker ist hier für LTX 2.3 mit einer Figur ohne CrossView vorgesehen.");
        // Strength must be finite and in (0, 1]. NaN, infinities, 0 and values above 1 all throw.
        if (!double.IsFinite(strength) || strength <= 0 || strength > 1) throw new InvalidDataException("Rollenanker-Stärke muss größer 0 und höchstens 1 sein.");
        // Same frame count as the video latent, e.g. 121 for 5 s, so the repeated portrait batch
        // covers every frame.
        int frames = (int)(Math.Ceiling(p.Duration * 24 / 8 - 1e-7) * 8 + 1);
        g["CS_ROLE_IMAGE"] = Node("LoadImage", ("image", image));
        // The single portrait is repeated once per frame so it can serve as a video-length guide.
        g["CS_ROLE_SEQUENCE"] = Node("RepeatImageBatch", ("image", Link("CS_ROLE_IMAGE")), ("amount", frames));
        int n = 0; string[] samplers = g.Where(node => Kind(node.Value) == "samplercustomadvanced").Select(node => node.Key).ToArray();
        for (int k = 0; k < samplers.Length; k++) { string sampler = samplers[k];
            // Same structural rule as CrossView: the latent must come from LTXVConcatAVLatent and
            // the guider must be a CFGGuider.
            n++; string latent = Parent(g, Inputs(g, sampler)["latent_image"])!, guider = Parent(g, Inputs(g, sampler)["guider"])!;
            if (Kind(g[latent]) != "ltxvconcatavlatent" || Kind(g[guider]) != "cfgguider") throw new InvalidDataException("Rollenanker: nicht unterstützte Samplerstruktur.");
            JsonObject rs = Inputs(g, guider); JsonNode? video = Inputs(g, latent)["video_latent"]?.DeepClone(); string parent = Parent(g, video)!; JsonNode vae = Inputs(g, parent)["vae"]!;
            // The user-chosen strength applies to the LoRA weight. The guide strength below stays
            // fixed at 1.0.
            string lo = "CS_ROLE_LORA_" + n; g[lo] = Node("LTXICLoRALoaderModelOnly", ("model", rs["model"]!), ("lora_name", lora), ("strength_model", strength)); Set(rs, "model", Link(lo));
            // One guide is spliced between the guider's conditioning and the concat node's video
            // latent; its outputs 0, 1 and 2 replace positive, negative and video_latent.
            string id = "CS_ROLE_GUIDE_" + n; g[id] = Node("LTXAddVideoICLoRAGuide", ("positive", rs["positive"]!), ("negative", rs["negative"]!), ("vae", vae), ("latent", video), ("image", Link("CS_ROLE_SEQUENCE")), ("frame_idx", 0), ("strength", 1.0), ("latent_downscale_factor", 1.0), ("crop", "disabled"), ("use_tiled_encode", true), ("tile_size", 256), ("tile_overlap", 64)); Set(rs, "positive", Link(id)); Set(rs, "negative", Link(id, 1)); Set(Inputs(g, latent), "video_latent", Link(id, 2));
            string separate = g.First(item => Kind(item.Value) == "ltxvseparateavlatent" && JsonNode.DeepEquals(Inputs(g, item.Key)["av_latent"], Link(sampler))).Key;
            // As in CrossView, a crop node already attached to this separate node is reused under
            // its own id; otherwise CS_ROLE_CROP_n is created.
            string crop = g.FirstOrDefault(item => Kind(item.Value) == "ltxvcropguides" && JsonNode.DeepEquals(Inputs(g, item.Key)["latent"], Link(separate))).Key ?? "CS_ROLE_CROP_" + n;
            // Consumers of the uncropped separate output are rerouted to the cropped latent at
            // output 2. The crop node itself is excluded so it keeps reading the uncropped latent.
            g[crop] = Node("LTXVCropGuides", ("positive", Link(id)), ("negative", Link(id, 1)), ("latent", Link(separate))); foreach (var user in g.Where(item => item.Key != crop).ToArray()) foreach (var input in Inputs(g, user.Key).ToArray()) if (JsonNode.DeepEquals(input.Value, Link(separate))) Set(Inputs(g, user.Key), input.Key, Link(crop, 2)); }
        // The two-sampler check runs after every sampler has been modified, so when it throws, the
        // caller's graph has already been changed.
        if (n != 2) throw new InvalidDataException("Rollenanker erwartet den zweistufigen LTX-Audio-Video-Workflow."); Prepare(g, p.Seed);
    }
    /// <summary>
    /// Only stores paths; templates are read from disk on every build call.
    /// </summary>
    public WorkflowBuilder(string templateDirectory, IReadOnlyDictionary<string, string>? overrides = null) { this.templateDirectory = templateDirectory; this.overrides = overrides; }
    /// <summary>
    /// class_type is lowercased, so every kind comparison in this class uses lowercase literals.
    /// </summary>
    public static string Kind(JsonNode? n) => JsonValues.Text(n, "class_type", "").ToLowerInvariant();
    /// <summary>
    /// ComfyUI API link form: the source node id and its output index, e.g. ["12", 1].
    /// </summary>
    public static JsonArray Link(string id, int output = 0) => new(id, output);
    /// <summary>
    /// Builds a node with class_type and an inputs object; each value goes through Set, so tuples
    /// may mix JsonNodes and plain values.
    /// </summary>
    public static JsonObject Node(string kind, params (string, object?)[] values)
    { var inputs = new JsonObject(); foreach ((string key, object? value) in values) Set(inputs, key, value); return new JsonObject { ["class_type"] = kind, ["inputs"] = inputs }; }
    /// <summary>
    /// JsonNodes are deep-cloned because a System.Text.Json node can have only one parent. This
    /// also lets one link or value be reused in several places. Other values are serialized into
    /// JSON nodes.
    /// </summary>
    public static void Set(JsonObject target, string key, object? value) => target[key] = value is JsonNode node ? node.DeepClone() : JsonSerializer.SerializeToNode(value);
    public static JsonObject Inputs(JsonObject g, string id) => JsonValues.Object(g[id], "inputs");
    /// <summary>
    /// Returns the first node of that kind in graph order and throws if none exists. Templates with
    /// several nodes of a kind resolve to whichever comes first.
    /// </summary>
    public static string Find(JsonObject g, string kind) => g.FirstOrDefault(p => Kind(p.Value) == kind.ToLowerInvariant()).Key ?? throw new InvalidDataException("Workflow-Knoten fehlt: " + kind);
    /// <summary>
    /// Returns the source id only for a two-element array whose first element is a string naming an
    /// existing node. Literal values, dangling ids and null all give null.
    /// </summary>
    public static string? Parent(JsonObject g, JsonNode? value) => value is JsonArray a && a.Count == 2 && a[0] is JsonValue v && v.TryGetValue(out string? id) && g.ContainsKey(id) ? id : null;
    private string TemplatePath(string name) => overrides is not null && overrides.TryGetValue(name, out string? path) && !string.IsNullOrWhiteSpace(path) ? path : Path.Combine(templateDirectory, name);
    /// <summary>
    /// Each call parses the file afresh, so every build gets its own independent graph.
    /// </summary>
    private JsonObject Load(string name) { string path = TemplatePath(name); if (!File.Exists(path)) throw new FileNotFoundException("API-Vorlage fehlt. Unter Quellen → Tools / API neu zuweisen.", path); return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("API-Workflow ist kein JSON-Objekt."); }
    /// <summary>
    /// An empty string signals a missing template instead of throwing.
    /// </summary>
    public string FluxSceneTemplateHash { get { string path = TemplatePath(FluxSceneTemplate); return File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : ""; } }
    /// <summary>
    /// Checks whether the server can run the scene template. The graph is prepared with seed 0 so
    /// only the nodes actually used count. Every remaining class_type must be registered, and the
    /// model file set in UNETLoader, CLIPLoader and VAELoader must appear in that loader's choice
    /// list (ordinal comparison). A missing loader or choice list raised as InvalidDataException
    /// means false.
    /// </summary>
    public bool SupportsFluxScene(JsonObject objectInfo) { JsonObject graph = Prepare(Load(FluxSceneTemplate), 0, "saveimage"); if (graph.Any(node => !objectInfo.ContainsKey(JsonValues.Text(node.Value, "class_type", "")))) return false; try { return new[] { ("UNETLoader", "unet_name"), ("CLIPLoader", "clip_name"), ("VAELoader", "vae_name") }.All(model => ComfyModelCatalog.Choices(objectInfo, model.Item1, model.Item2).Contains(JsonValues.Text(Inputs(graph, Find(graph, model.Item1)), model.Item2, ""), StringComparer.Ordinal)); } catch (InvalidDataException) { return false; } }
    /// <summary>
    /// Without a start image, the ReferenceLatent on each guider side is bypassed by wiring its
    /// conditioning input straight into the guider, which turns the edit into text-to-image. Style
    /// images count toward a limit of nine references together with the start image. Each is scaled
    /// to one megapixel, VAE-encoded and chained as an extra ReferenceLatent on both sides. Sizes
    /// are rounded up to multiples of 16, e.g. 1080 → 1088.
    /// </summary>
    public JsonObject FluxScene(RenderPlan plan, string? image, string prompt, string prefix, bool useProjectDimensions = false, IReadOnlyList<string>? styleImages = null) { JsonObject g = Prepare(Load(FluxSceneTemplate), plan.Seed, "saveimage"); string cond = Find(g, "CLIPTextEncode"), save = Find(g, "SaveImage"); Inputs(g, cond)["text"] = prompt; Inputs(g, save)["filename_prefix"] = prefix; JsonNode result; if (image is null) { JsonObject guider = Inputs(g, Find(g, "CFGGuider")); foreach (string side in new[] { "positive", "negative" }) { string parent = Parent(g, guider[side]) ?? throw new InvalidDataException("FLUX.2-Test: Die Referenzkonditionierung lässt sich nicht eindeutig auflösen."); if (Kind(g[parent]) != "referencelatent") throw new InvalidDataException("FLUX.2-Test: Die Referenzkonditionierung lässt sich nicht eindeutig auflösen."); Set(guider, side, Inputs(g, parent)["conditioning"]); } } else Inputs(g, Find(g, "LoadImage"))["image"] = image; if (styleImages is { Count: > 0 }) { if (styleImages.Count + (image is null ? 0 : 1) > 9) throw new InvalidDataException("Zu viele FLUX.2-Bildreferenzen."); string vae = Find(g, "VAELoader"); JsonObject guider = Inputs(g, Find(g, "CFGGuider")); for (int i = 0; i < styleImages.Count; i++) { string prefix2 = $"CS_STYLE_{i}"; g[prefix2] = Node("LoadImage", ("image", styleImages[i])); g[prefix2 + "_SCALE"] = Node("ImageScaleToTotalPixels", ("image", Link(prefix2)), ("upscale_method", "lanczos"), ("megapixels", 1.0), ("resolution_steps", 1)); g[prefix2 + "_LATENT"] = Node("VAEEncode", ("pixels", Link(prefix2 + "_SCALE")), ("vae", Link(vae))); foreach (string side in new[] { "positive", "negative" }) { string id = prefix2 + "_" + side; g[id] = Node("ReferenceLatent", ("conditioning", guider[side]!), ("latent", Link(prefix2 + "_LATENT"))); Set(guider, side, Link(id)); } } } if (useProjectDimensions || image is null) { int width = (int)Math.Ceiling(plan.Width / 16d) * 16, height = (int)Math.Ceiling(plan.Height / 16d) * 16; foreach (string name in new[] { "EmptyFlux2LatentImage", "Flux2Scheduler" }) { JsonObject input = Inputs(g, Find(g, name)); input["width"] = width; input["height"] = height; } }
        // A second Prepare prunes nodes orphaned by the rewiring, such as the unused LoadImage.
        // With no image and an empty prefix, the output becomes a PreviewImage. The output node
        // always ends up under the fixed key CS_SCENE_PNG.
        g = Prepare(g, plan.Seed, "saveimage"); if (image is null && string.IsNullOrEmpty(prefix)) { g[save]["class_type"] = "PreviewImage"; Inputs(g, save).Remove("filename_prefix"); } result = g[save]!; g.Remove(save); g.Add("CS_SCENE_PNG", result); return g; }
    /// <summary>
    /// Example: Index 7, Attempt 2, purpose "ltx23" gives "DravaFen_CSharp/seg_007_2_ltx23".
    /// </summary>
    private static string Prefix(RenderPlan p, string purpose) => $"DravaFen_CSharp/seg_{p.Index:000}_{p.Attempt}_{purpose}";
    /// <summary>
    /// Returns the smallest count of at least max(5, ceil(seconds·24)) with count % 17 == 5. For 5
    /// s, 120 % 17 = 1, so the loop stops at 124. At most 16 steps are needed.
    /// </summary>
    private static int H3Frames(double seconds) { int frames = Math.Max(5, (int)Math.Ceiling(seconds * 24)); for (; frames % 17 != 5; frames++) { } return frames; }
    /// <summary>
    /// Changes g in place and returns it. rootType selects the single output node whose ancestors
    /// survive.
    /// </summary>
    public static JsonObject Prepare(JsonObject g, long seed, string rootType = "savevideo")
    {
        foreach (var node in g.ToArray()) foreach (var input in JsonValues.Object(node.Value, "inputs").ToArray()) Set(Inputs(g, node.Key), input.Key, ResolveSwitch(input.Value));
        // Resolve ComfyUI workflow switches before deleting inactive subgraphs.
        // Returning a deep clone of only the selected input replaces the switch
        // everywhere, including the API format's [link, slot] reference shape.
        JsonNode ResolveSwitch(JsonNode? value, HashSet<string>? seen = null)
        {
            // Non-links and links to anything other than a switch node pass through unchanged.
            string? id = Parent(g, value);
            if (id is null || Kind(g[id]) != "comfyswitchnode") return value!;
            // The seen set is shared down one resolution chain, so a switch that leads back to
            // itself throws instead of recursing forever.
            seen ??= new(); if (!seen.Add(id)) throw new InvalidDataException("Zyklischer Workflow-Switch.");
            JsonObject inputs = Inputs(g, id); JsonNode? selector = inputs["switch"]; string? parent = Parent(g, selector);
            // A selector may be a literal bool or a link to a PrimitiveBoolean, whose value is
            // read one level deep.
            if (parent is not null && Kind(g[parent]) == "primitiveboolean") selector = Inputs(g, parent)["value"];
            if (selector is not JsonValue json || !json.TryGetValue(out bool selected)) throw new InvalidDataException("Nicht auflösbarer Workflow-Switch.");
            return ResolveSwitch(inputs[selected ? "on_true" : "on_false"], seen);
        }
        // The workflow must have exactly one output of the requested kind; zero or several throw.
        // The switch nodes resolved above are now unreferenced and fall away with the other
        // non-ancestors.
        string[] roots = g.Where(p => Kind(p.Value) == rootType).Select(p => p.Key).ToArray(); if (roots.Length != 1) throw new InvalidDataException($"Erwartet wird genau ein {rootType}-Ausgang, gefunden: {roots.Length}."); HashSet<string> keep = Ancestors(g, roots);
        foreach (string id in g.Select(p => p.Key).Where(k => !keep.Contains(k)).ToArray()) g.Remove(id);
        // Each RandomNoise node gets its own deterministic seed: the first 8 hex digits of the
        // SHA-256 of its node id, added to the plan seed and reduced modulo the constant. The same
        // plan seed therefore always yields the same per-node seeds, while two noise nodes never
        // share one unless their ids hash alike.
        foreach (var node in g.Where(p => Kind(p.Value) == "randomnoise")) { uint hash = Convert.ToUInt32(Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(node.Key))).Substring(0, 8), 16); Inputs(g, node.Key)["noise_seed"] = (seed + hash) % 9_007_199_254_740_991; }
        return g;
    }
    /// <summary>
    /// Depth-first walk over link inputs. seen collects every reachable node, roots included.
    /// active holds the current path, so a link back into it is reported as a cycle. Nodes already
    /// visited are skipped, so shared subgraphs are walked only once.
    /// </summary>
    public static HashSet<string> Ancestors(JsonObject g, IEnumerable<string> roots)
    { var seen = new HashSet<string>(); var active = new HashSet<string>(); void Visit(string id)
        { if (active.Contains(id)) throw new InvalidDataException("Zyklischer Rendergraph."); if (!seen.Add(id)) return; active.Add(id); foreach (var input in Inputs(g, id)) { string? parent = Parent(g, input.Value); if (parent is not null) Visit(parent); } active.Remove(id); }
        foreach (string id in roots) Visit(id); return seen; }
    /// <summary>
    /// Builds the LTX 2.3 image-and-audio-to-video graph. Without a start image, the LoadImage node
    /// is replaced under the same id by a black EmptyImage, so its links stay valid, and the
    /// in-place image guide is bypassed. The encoded vocal is given a 1×1 zero noise mask and fed
    /// to every concat node, so the sampler leaves the fixed track in place. Text encoders feeding
    /// an LTXVConditioning negative get the negative text, and all others link to the "prompt"
    /// primitive. Prompt enhancement is switched off, and cast plans get full image strength with
    /// no compression.
    /// </summary>
    public JsonObject Ltx(RenderPlan p, string? image, string audio, string prompt, string negative, string? endImage, double endStrength = 1)
{ JsonObject g = Load("LTX 2.3_IA2V.json"); string load = Find(g, "loadimage"), aEnc = Find(g, "LTXVAudioVAEEncode"); if (image is not null) Inputs(g, load)["image"] = image; else g[load] = Node("EmptyImage", ("width", (int)Math.Ceiling(p.Width / 64d) * 64), ("height", (int)Math.Ceiling(p.Height / 64d) * 64), ("batch_size", 1), ("color", 0)); Inputs(g, Find(g, "loadaudio"))["audio"] = audio; g["CS_AUDIO_ZERO"] = Node("SolidMask", ("value", 0.0), ("width", 1), ("height", 1)); g["CS_FIXED_AUDIO"] = Node("SetLatentNoiseMask", ("samples", Link(aEnc)), ("mask", Link("CS_AUDIO_ZERO"))); foreach (var n in g.Where(n => Kind(n.Value) == "ltxvconcatavlatent").ToArray()) Set(Inputs(g, n.Key), "audio_latent", Link("CS_FIXED_AUDIO")); var separate = new HashSet<string>(); foreach (var n in g.Where(n => Kind(n.Value) == "ltxvconditioning")) { string? parent = Parent(g, Inputs(g, n.Key)["negative"]); if (parent is not null) separate.Add(parent); } string enhance = g.First(n => Kind(n.Value) == "primitivestringmultiline" && n.Value?["_meta"]?["title"]?.ToString().Equals("prompt", StringComparison.OrdinalIgnoreCase) == true).Key; foreach (var node in g) { JsonObject input = Inputs(g, node.Key); string kind = Kind(node.Value); string? title = node.Value is null ? null : JsonValues.Text(node.Value["_meta"], "title", "").ToLowerInvariant(); if (kind == "primitiveint" && title == "width") input["value"] = (int)(Math.Ceiling(p.Width / 64d) * 64); if (kind == "primitiveint" && title == "height") input["value"] = (int)(Math.Ceiling(p.Height / 64d) * 64); if (kind == "primitivefloat" && title?.Contains("duration") == true) input["value"] = Math.Ceiling(p.Duration * 24 / 8 - .0000001) * 8 / 24; if (kind == "primitiveint" && title?.Contains("frame rate") == true) input["value"] = 24; if (kind == "primitiveboolean" && title?.Contains("enable prompt enhance") == true) input["value"] = false; if (kind == "ltxvimgtovideoinplace") { input["bypass"] = image is null; if (p.Cast.Count > 0) input["strength"] = 1.0; } if (kind == "ltxvpreprocess" && p.Cast.Count > 0) input["img_compression"] = 0; if (kind == "emptyltxvlatentvideo") input["length"] = (int)(Math.Ceiling(p.Duration * 24 / 8 - .0000001) * 8 + 1); if (kind == "cliptextencode") Set(input, "text", separate.Contains(node.Key) ? negative : Link(enhance)); if (kind == "savevideo") input["filename_prefix"] = Prefix(p, "ltx23"); } Inputs(g, enhance)["value"] = prompt; if (!string.IsNullOrWhiteSpace(endImage)) AddEndImage(g, p, endImage, endStrength); return Prepare(g, p.Seed); }
    /// <summary>
    /// Builds the H3 reference-to-video graph, limited to nine images. The turbo flag is written to
    /// every PrimitiveBoolean in the template. The template's own ref_* inputs are cleared before
    /// this call's images and voices are attached as ref_images.ref_image_N and
    /// ref_audios.ref_audio_N. Every BasicScheduler is given the guider's model. A non-empty
    /// outputAudio replaces the soundtrack the CreateVideo node receives.
    /// </summary>
    public JsonObject Reference(RenderPlan p, IReadOnlyList<string> images, IReadOnlyList<string> voices, string? outputAudio, string prompt, string fidelity, bool turbo, bool silent, string? startImage = null, string? endImage = null, string? modelAudio = null)
    { if (images.Count > 9) throw new InvalidDataException($"MiniMax H3 erlaubt höchstens {9} Bildreferenzen " + $"(ref_image_0 bis ref_image_8), erhalten: {images.Count}. " + $"Bildauswahl vor dem Comfy-Aufruf verkleinern."); JsonObject g = Load("Ref2VA API.json"); string op = Find(g, "minimaxh3referencetovideo"); JsonObject i = Inputs(g, op); foreach (var node in g.Where(n => Kind(n.Value) == "primitiveboolean")) Inputs(g, node.Key)["value"] = turbo; i["prompt"] = prompt; i["width"] = (int)Math.Ceiling(p.Width / 32d) * 32; i["height"] = (int)Math.Ceiling(p.Height / 32d) * 32; i["length"] = H3Frames(p.Duration); i["ref_image_size"] = fidelity == "max" ? "max" : "match"; foreach (string key in i.Select(x => x.Key).Where(k => k.StartsWith("ref_images.") || k.StartsWith("ref_audios.") || k.StartsWith("ref_videos.") || k.StartsWith("ref_video_audios.")).ToArray()) i.Remove(key); for (int x = 0; x < images.Count; x++) { string id = "CS_REF_" + x; g[id] = Node("LoadImage", ("image", images[x])); Set(i, "ref_images.ref_image_" + x, Link(id)); } for (int x = 0; x < voices.Count; x++) { string id = "CS_VOICE_" + x; g[id] = Node("LoadAudio", ("audio", voices[x])); Set(i, "ref_audios.ref_audio_" + x, Link(id)); } string guider = Find(g, "basicguider"); foreach (var node in g.Where(n => Kind(n.Value) == "basicscheduler")) Set(Inputs(g, node.Key), "model", Inputs(g, guider)["model"]); if (!string.IsNullOrEmpty(outputAudio)) { g["CS_OUTPUT_AUDIO"] = Node("LoadAudio", ("audio", outputAudio)); Set(Inputs(g, Find(g, "createvideo")), "audio", Link("CS_OUTPUT_AUDIO")); }
        // With one voice and silent set, that voice is applied as an audio guide on the operator's
        // conditioning and latent.
        if (silent && voices.Count == 1) { g["CS_SILENT_GUIDE"] = Node("MiniMaxH3AddGuide", ("positive", Link(op)), ("latent", Link(op, 1)), ("audio_vae", i["audio_vae"]!), ("audio", Link("CS_VOICE_0")), ("frame_idx", 0)); Set(Inputs(g, guider), "conditioning", Link("CS_SILENT_GUIDE")); }
        // The start guide sits at frame 0 and the end guide at frame −1. Each takes the guider's
        // current conditioning, so the chain runs operator → silent guide → start → end → guider.
        foreach ((string role, string? image, int frame) in new[] { ("START", startImage, 0), ("END", endImage, -1) }) if (!string.IsNullOrWhiteSpace(image)) { g["CS_" + role] = Node("LoadImage", ("image", image)); g["CS_" + role + "_GUIDE"] = Node("MiniMaxH3AddGuide", ("positive", Inputs(g, guider)["conditioning"]!), ("latent", Link(op, 1)), ("vae", i["vae"]!), ("image", Link("CS_" + role)), ("frame_idx", frame)); Set(Inputs(g, guider), "conditioning", Link("CS_" + role + "_GUIDE")); }
        // The frozen audio source falls back from modelAudio to outputAudio to the first voice.
        // With none of these, indexing voices[0] throws.
        Inputs(g, Find(g, "savevideo"))["filename_prefix"] = Prefix(p, "ref2va"); FreezeH3Audio(g, op, modelAudio ?? (string.IsNullOrEmpty(outputAudio) ? voices[0] : outputAudio), i["audio_vae"]!); return Prepare(g, p.Seed); }
    public JsonObject Fast(RenderPlan p, string start, string end, string silence, string outputAudio, string prompt)
        => BuildFast(p, start, end, silence, outputAudio, prompt);
    /// <summary>
    /// Image-to-video H3 graph. The model is conditioned on and frozen to the silence track, while
    /// the finished video is muxed with outputAudio.
    /// </summary>
    private JsonObject BuildFast(RenderPlan p, string start, string end, string silence, string outputAudio, string prompt)
    { JsonObject g = Load("Fast_H3_API.json"); string op = Find(g, "minimaxh3imagetovideo"); JsonObject i = Inputs(g, op); i["prompt"] = prompt; i["width"] = (int)Math.Ceiling(p.Width / 32d) * 32; i["height"] = (int)Math.Ceiling(p.Height / 32d) * 32; i["length"] = H3Frames(p.Duration);
        // A blank start or end image removes first_frame or last_frame instead of leaving the
        // template's default.
        foreach ((string role, string image, string target) in new[] { ("START", start, "first_frame"), ("END", end, "last_frame") }) { if (!string.IsNullOrWhiteSpace(image)) { g["CS_" + role] = Node("LoadImage", ("image", image)); Set(i, target, Link("CS_" + role)); } else i.Remove(target); }
        // The audio VAE is identified as the VAELoader whose vae_name contains "audio",
        // case-insensitively; First throws if there is none.
        g["CS_SILENCE"] = Node("LoadAudio", ("audio", silence)); string vae = g.First(n => Kind(n.Value) == "vaeloader" && JsonValues.Text(Inputs(g, n.Key), "vae_name", "").Contains("audio", StringComparison.OrdinalIgnoreCase)).Key;
        g["CS_SILENT_GUIDE"] = Node("MiniMaxH3AddGuide", ("positive", Link(op)), ("latent", Link(op, 1)), ("audio_vae", Link(vae)), ("audio", Link("CS_SILENCE")), ("frame_idx", 0)); Set(Inputs(g, Find(g, "basicguider")), "conditioning", Link("CS_SILENT_GUIDE"));
        g["CS_OUTPUT_AUDIO"] = Node("LoadAudio", ("audio", outputAudio)); Set(Inputs(g, Find(g, "createvideo")), "audio", Link("CS_OUTPUT_AUDIO"));
        Inputs(g, Find(g, "savevideo"))["filename_prefix"] = Prefix(p, "fast"); FreezeH3Audio(g, op, silence, Link(vae)); return Prepare(g, p.Seed); }
    /// <summary>
    /// Needs at least one image or at least two separate voices, and at most nine images. It reuses
    /// BuildFast with voice as the silence track, then converts the operator to reference-to-video
    /// under the same id, so every Link(op, …) already in the graph stays valid.
    /// </summary>
    public JsonObject FastWithReferences(RenderPlan p, string start, string end, string voice, string outputAudio, string prompt, IReadOnlyList<string> images, IReadOnlyList<string>? separateVoices = null)
    { if (images.Count > 9 || images.Count == 0 && (separateVoices is null || separateVoices.Count <= 1)) throw new InvalidDataException("Fast H3 benötigt Bildreferenzen oder mehrere getrennte Vocalspuren."); JsonObject g = BuildFast(p, start, end, voice, outputAudio, prompt); string op = Find(g, "MiniMaxH3ImageToVideo"); JsonObject i = Inputs(g, op); i.Remove("first_frame"); i.Remove("last_frame"); g[op]["class_type"] = "MiniMaxH3ReferenceToVideo"; i["ref_image_size"] = "match"; for (int x = 0; x < images.Count; x++) { string id = "CS_ROLE_" + x; g[id] = Node("LoadImage", ("image", images[x])); Set(i, "ref_images.ref_image_" + x, Link(id)); }
        // With several voices, each one becomes its own reference audio. The silent guide is
        // dropped and the guider is wired straight to the operator again, before the start and end
        // guides are chained back on.
        string guider = Find(g, "BasicGuider"); if (separateVoices is not null && separateVoices.Count > 1) { Set(Inputs(g, guider), "conditioning", Link(op)); g.Remove("CS_SILENT_GUIDE"); for (int x = 0; x < separateVoices.Count; x++) { string id = "CS_VOICE_" + x; g[id] = Node("LoadAudio", ("audio", separateVoices[x])); Set(i, "ref_audios.ref_audio_" + x, Link(id)); } }
        // The start and end frames removed from the operator return as guides at frames 0 and −1,
        // reading the CS_START and CS_END loaders BuildFast already created.
        foreach ((string role, string image, int frame) in new[] { ("START", start, 0), ("END", end, -1) }) if (!string.IsNullOrWhiteSpace(image)) { string id = "CS_" + role + "_GUIDE"; g[id] = Node("MiniMaxH3AddGuide", ("positive", Inputs(g, guider)["conditioning"]!), ("latent", Link(op, 1)), ("vae", i["vae"]!), ("image", Link("CS_" + role)), ("frame_idx", frame)); Set(Inputs(g, guider), "conditioning", Link(id)); }
        // Verification runs after Prepare, so it checks the pruned graph that will actually be
        // queued.
        Inputs(g, Find(g, "SaveVideo"))["filename_prefix"] = Prefix(p, "fast_roles"); g = Prepare(g, p.Seed); H3VideoRoleBinding.Verify(g, images); return g; }
    /// <summary>
    /// Replaces the operator's video latent, wherever a sampler reads it directly, with a combined
    /// latent whose audio part is the encoded track under a zero noise mask. Only samplers whose
    /// latent_image is exactly [source, 1] are rewired.
    /// </summary>
    private static void FreezeH3Audio(JsonObject g, string source, string audio, JsonNode audioVae)
    {
        g["CS_FROZEN_AUDIO_INPUT"] = Node("LoadAudio", ("audio", audio));
        g["CS_AUDIO_ENCODE"] = Node("VAEEncodeAudio", ("audio", Link("CS_FROZEN_AUDIO_INPUT")), ("vae", audioVae));
        g["CS_AUDIO_ZERO"] = Node("SolidMask", ("value", 0.0), ("width", 1), ("height", 1));
        g["CS_FIXED_AUDIO"] = Node("SetLatentNoiseMask", ("samples", Link("CS_AUDIO_ENCODE")), ("mask", Link("CS_AUDIO_ZERO")));
        // The operator's output 1 becomes the video half, so the sampler denoises video while the
        // audio stays as encoded.
        g["CS_LOCKED_AV"] = Node("LTXVConcatAVLatent", ("video_latent", Link(source, 1)), ("audio_latent", Link("CS_FIXED_AUDIO")));
        foreach (var node in g.Where(item => Kind(item.Value) is "samplercustomadvanced" or "ksampler" or "ksampleradvanced").ToArray()) if (JsonNode.DeepEquals(Inputs(g, node.Key)["latent_image"], Link(source, 1))) Set(Inputs(g, node.Key), "latent_image", Link("CS_LOCKED_AV"));
    }
    /// <summary>
    /// Reuses the LTX template only for its text-encoder loader. The template's PreviewAny nodes
    /// are deleted so the new one is the single root, and Prepare then discards the rest of the
    /// video graph. The seed is reduced modulo the constant before it reaches the TextGenerate
    /// node.
    /// </summary>
    public JsonObject Author(string request, int maxTokens, long seed)
    { JsonObject g = Load("LTX 2.3_IA2V.json"); string dual = Find(g, "ltxavtextencoderloader"); foreach (string removable in g.Where(n => Kind(n.Value) == "previewany").Select(n => n.Key).ToArray()) g.Remove(removable); g["CS_AUTHOR"] = Node("TextGenerate", ("clip", Link(dual)), ("prompt", request), ("max_length", maxTokens), ("sampling_mode", "on"), ("sampling_mode.temperature", 0.78), ("sampling_mode.top_k", 64), ("sampling_mode.top_p", 0.94), ("sampling_mode.min_p", 0.05), ("sampling_mode.repetition_penalty", 1.08), ("sampling_mode.seed", seed % 4294967295L), ("thinking", false), ("use_default_template", true)); g["CS_AUTHOR_RESULT"] = Node("PreviewAny", ("source", Link("CS_AUTHOR"))); return Prepare(g, seed, "previewany"); }
    /// <summary>
    /// Asks the text model for a fixed JSON description of costumes, extras, setting, lighting and
    /// props, read from a contact-sheet image. The request text lays out the image layout and the
    /// exact field names. A fresh random seed is used on each call.
    /// </summary>
    public JsonObject ContinuityAnalysis(string image) { var g = Author("Analysiere nur sichtbare Merkmale, ohne Personen zu identifizieren. Niemals Namen realer Menschen, Schauspieler, Filmfiguren oder Ähnlichkeitsvergleiche nennen. Antworte als JSON mit actor1 und actor2 als Arrays von Kleidungsobjekten, sowie extras, setting, lighting, props als Strings. Jedes Kleidungsobjekt hat exakt category, color, shape, material, details (Strings). category muss eines dieser Wörter sein: Kopfbedeckung, Oberteil, Jacke, Rüstung, Umhang, Hose, Rock, Schuhe, Handschuhe, Gürtel, Accessoire. Beschreibe KEINE Gesichter, Namen, Identitäten oder Körperformen. color: präzise Grundfarben und Position der Farbfelder, keine bloßen Lichtreflexe; shape: Schnitt, Länge, Silhouette, Kragen, Schulterform, Ärmel, Säume; material: nur eindeutig sichtbares Material, sonst leer; details: Nähte, Verschlüsse, Muster, Abzeichen und deren Position. Unbekannte Attribute leer lassen, nicht erfinden. Nutze höchstens 8 Kleidungsobjekte pro Figur. Unklare oder abwesende Figur: leeres Array. Die ersten sechs Kacheln sind chronologische Videobilder, gleiche Menschen nicht mehrfach zählen. Nur diese ersten sechs Kacheln bestimmen Kostüm, Kulisse und zusätzliche Personen. Die dritte Zeile ist KEIN Videobild: links Rollenportrait Figur 1, Mitte Rollenportrait Figur 2, rechts leer. Porträts ausschließlich zur eindeutigen Rollen-Zuordnung verwenden, niemals als weitere Personen oder Kostümvorlage zählen. Schwarze Kacheln sind leere Platzhalter. Bei fehlendem Porträt oder unsicherer Zuordnung das entsprechende actor-Feld leer lassen. Architektur, Licht und Gegenstände trotzdem aus den Videobildern erfassen. extras nur eindeutig weitere sichtbare Menschen, bei keinen weiteren Menschen: Keine weiteren Personen sichtbar. Keine Personen aus Spiegelungen, Plakaten oder Rollenporträts hinzuerfinden. setting enthält ausschließlich Architektur/Landschaft, lighting sichtbares Licht/Wetter, props unbelebte Gegenstände; keine Personennamen und keine Handlungen darin. Deutsche Ausgabe. Keine Markdownformatierung. Ausschließlich ein JSON-Objekt, keine Aufzählungsstriche außerhalb von Textwerten, keine Kommentare. Alle Feldnamen und Textwerte in doppelten Anführungszeichen; unbekannte Textfelder als leere Strings. Format: {\"actor1\":[],\"actor2\":[],\"extras\":\"\",\"setting\":\"\",\"lighting\":\"\",\"props\":\"\"}.", 1200, Random.Shared.NextInt64(1, 4294967295));
        // The image loader is added after Prepare, so pruning cannot remove it.
        g["CS_CONTINUITY_IMAGE"] = Node("LoadImage", ("image", image));
        Inputs(g, "CS_AUTHOR")["image"] = Link("CS_CONTINUITY_IMAGE");
        // The scene is analysis data, not a creative prompt: keep sampling conservative and literal.
        Inputs(g, "CS_AUTHOR")["sampling_mode.temperature"] = 0.15;
        return g; }
    /// <summary>
    /// Collects the LoadAudio file names among the ancestors of all samplers. Every expected name
    /// must appear, otherwise nothing is sent. For example, expecting ["v.wav"] when only "s.wav"
    /// feeds a sampler throws.
    /// </summary>
    public void VerifyAudio(JsonObject g, IReadOnlyList<string> expected)
    { HashSet<string> ancestors = Ancestors(g, g.Where(n => Kind(n.Value) is "samplercustomadvanced" or "ksampler" or "ksampleradvanced").Select(n => n.Key)); HashSet<string> audio = new(ancestors.Where(id => Kind(g[id]) == "loadaudio").Select(id => JsonValues.Text(Inputs(g, id), "audio", ""))); if (expected.Any(name => !audio.Contains(name))) throw new InvalidDataException("Vocalspur erreicht die KI-Sampler nicht. Der Auftrag wird nicht gesendet."); }
    /// <summary>
    /// Adds a target last-frame guide to every SamplerCustomAdvanced, using the same splice pattern
    /// as the IC-LoRA guides. Unlike those, it always creates a fresh crop node.
    /// </summary>
    private static void AddEndImage(JsonObject g, RenderPlan p, string image, double strength)
    {
        g["CS_END_IMAGE"] = Node("LoadImage", ("image", image));
        string[] samplers = g.Where(n => Kind(n.Value) == "samplercustomadvanced").Select(n => n.Key).ToArray();
        int n = 0;
        foreach (string sampler in samplers)
        {
            n++;
            JsonObject ins = Inputs(g, sampler);
            string latent = Parent(g, ins["latent_image"])!, guider = Parent(g, ins["guider"])!;
            JsonNode? video = Inputs(g, latent)["video_latent"];
            string parent = Parent(g, video)!;
            JsonNode vae = Inputs(g, parent)["vae"] ?? throw new InvalidDataException("LTX-Zielbild ohne Video-VAE.");
            JsonObject rs = Inputs(g, guider);
            string id = "CS_END_GUIDE_" + n;
            // The guide frame is the rounded segment length in blocks of 8, at least 1. For 5 s,
            // (120 − 1) / 8 = 14.875 rounds to 15, giving frame 120. Math.Round uses banker's
            // rounding, so 14.5 gives 14. Strength is clamped to 0…1.
            g[id] = Node("LTXVAddGuide", ("positive", rs["positive"]!), ("negative", rs["negative"]!), ("vae", vae), ("latent", video), ("image", Link("CS_END_IMAGE")), ("frame_idx", Math.Max(1, (int)Math.Round((p.Duration * 24 - 1) / 8) * 8)), ("strength", Math.Clamp(strength, 0, 1)));
            Set(rs, "positive", Link(id)); Set(rs, "negative", Link(id, 1));
            Set(Inputs(g, latent), "video_latent", Link(id, 2));
            string separate = g.First(n => Kind(n.Value) == "ltxvseparateavlatent" && JsonNode.DeepEquals(Inputs(g, n.Key)["av_latent"], Link(sampler))).Key;
            string crop = "CS_END_CROP_" + n;
            g[crop] = Node("LTXVCropGuides", ("positive", Link(id)), ("negative", Link(id, 1)), ("latent", Link(separate)));
            // Downstream nodes still reference the uncropped video latent;
            // route them through the cropped latent instead.
            foreach (var user in g.Where(item => item.Key != crop).ToArray()) foreach (var input in Inputs(g, user.Key).ToArray()) if (JsonNode.DeepEquals(input.Value, Link(separate))) Set(Inputs(g, user.Key), input.Key, Link(crop, 2));
        }
    }
    /// <summary>
    /// Builds the LTX 2.5 text-to-video graph, optionally anchored to a start image and a fixed
    /// audio track.
    /// </summary>
    public JsonObject Ltx25(RenderPlan plan, string image, string audio, string prompt, string negative)
    {
        JsonObject g = Load("LTX 2.5_t2v.json");
        JsonObject output = Inputs(g, Find(g, "CreateVideo")), guides = Inputs(g, Find(g, "LTXVConditioning")), decode = Inputs(g, Find(g, "VAEDecodeTiled")), audioDecode = Inputs(g, Find(g, "LTXVAudioVAEDecode")), video = Inputs(g, Find(g, "EmptyLTXVLatentVideo")), aud = Inputs(g, Find(g, "LTXVEmptyLatentAudio"));
        // The latent is half the project size, rounded up to multiples of 32. Video length, audio
        // frame count and all frame-rate fields share one value, e.g. 121 frames at 24 for 5 s, so
        // picture and sound latents line up.
        video["width"] = (int)Math.Ceiling(plan.Width / 64d) * 32; video["height"] = (int)Math.Ceiling(plan.Height / 64d) * 32; int frames = (int)Math.Ceiling(plan.Duration * 24 / 8 - .0000001) * 8 + 1; video["length"] = frames; aud["frames_number"] = frames; aud["frame_rate"] = 24; guides["frame_rate"] = 24; output["fps"] = 24;
        // Prompt and negative text go into whichever nodes feed LTXVConditioning's two sides, not
        // into a fixed template id.
        foreach (string side in new[] { "positive", "negative" }) { string parent = Parent(g, guides[side]) ?? throw new InvalidDataException("LTX 2.5: Textencoder fehlt für " + side + "."); Inputs(g, parent)["text"] = side == "positive" ? prompt : negative; }
        if (!string.IsNullOrWhiteSpace(image)) g["CS_LTX25_START"] = Node("LoadImage", ("image", image));
        // The audio is encoded with the decoder's audio VAE and zero-masked so it stays fixed. The
        // raw file also becomes the CreateVideo soundtrack.
        if (!string.IsNullOrWhiteSpace(audio)) { g["CS_LTX25_AUDIO"] = Node("LoadAudio", ("audio", audio)); g["CS_LTX25_ENCODE_AUDIO"] = Node("LTXVAudioVAEEncode", ("audio", Link("CS_LTX25_AUDIO")), ("audio_vae", audioDecode["audio_vae"]!)); g["CS_LTX25_AUDIO_ZERO"] = Node("SolidMask", ("value", 0.0), ("width", 1), ("height", 1)); g["CS_LTX25_FROZEN_AUDIO"] = Node("SetLatentNoiseMask", ("samples", Link("CS_LTX25_ENCODE_AUDIO")), ("mask", Link("CS_LTX25_AUDIO_ZERO"))); Set(output, "audio", Link("CS_LTX25_AUDIO")); }
        // Each concat node gets its own in-place image anchor. When the video latent comes from a
        // latent upsampler, the anchor uses strength 0.7 instead of 1.0, so the upscaled stage is
        // held less rigidly. The node id embeds the concat id to stay unique.
        foreach (var pair in g.Where(pair => Kind(pair.Value) == "ltxvconcatavlatent").ToArray()) { JsonObject input = Inputs(g, pair.Key); if (!string.IsNullOrWhiteSpace(image)) { string id = "CS_LTX25_ANCHOR_" + pair.Key; bool upscale = Parent(g, input["video_latent"]) is { } parent && Kind(g[parent]) == "ltxvlatentupsampler"; g[id] = Node("LTXVImgToVideoInplace", ("vae", decode["vae"]!), ("image", Link("CS_LTX25_START")), ("latent", input["video_latent"]!), ("strength", upscale ? 0.7 : 1.0), ("bypass", false)); Set(input, "video_latent", Link(id)); }
            if (!string.IsNullOrWhiteSpace(audio)) Set(input, "audio_latent", Link("CS_LTX25_FROZEN_AUDIO")); }
        Inputs(g, Find(g, "SaveVideo"))["filename_prefix"] = Prefix(plan, "ltx25"); return Prepare(g, plan.Seed); }
    /// <summary>
    /// Re-renders an existing video with the vocal track held fixed. It starts from the full Ltx
    /// graph without a start image, then rebuilds only the final sampler's inputs.
    /// </summary>
    public JsonObject MaskedPerformance(RenderPlan plan, string video, string mask, string audio, string prompt, string negative)
    {
        JsonObject g = Ltx(plan, null, audio, prompt, negative, null, 1);
        JsonObject decode = Inputs(g, Find(g, "VAEDecodeTiled"));
        // The final sampler is found by walking back from the tiled video decoder, through the
        // separate node, to the sampler, with each hop type-checked.
        string separate = Parent(g, decode["samples"]) ?? throw new InvalidDataException("LTX-Videodecoder nicht verbunden.");
        if (Kind(g[separate]) != "ltxvseparateavlatent") throw new InvalidDataException("Maskiertes LTX benötigt den vorhandenen AV-Decoder.");
        string sampler = Parent(g, Inputs(g, separate)["av_latent"]) ?? throw new InvalidDataException("LTX-Sampler nicht verbunden.");
        if (Kind(g[sampler]) != "samplercustomadvanced") throw new InvalidDataException("Maskiertes LTX benötigt den vorhandenen finalen Sampler.");
        JsonObject rootInputs = Inputs(g, sampler);
        string guiderId = Parent(g, rootInputs["guider"]) ?? throw new InvalidDataException("LTX-Guider fehlt.");
        string conditioning = Find(g, "ltxvconditioning");
        // Guider conditioning is reset straight to LTXVConditioning, bypassing any guide chain the
        // template had on this stage.
        Set(Inputs(g, guiderId), "positive", Link(conditioning));
        Set(Inputs(g, guiderId), "negative", Link(conditioning, 1));
        JsonNode vae = decode["vae"] ?? throw new InvalidDataException("LTX-Video-VAE fehlt.");
        g["CS_PERF_VIDEO"] = Node("LoadVideo", ("file", video));
        g["CS_PERF_FRAMES"] = Node("GetVideoComponents", ("video", Link("CS_PERF_VIDEO")));
        g["CS_PERF_ENCODE"] = Node("VAEEncodeTiled", ("pixels", Link("CS_PERF_FRAMES")), ("vae", vae), ("tile_size", 512), ("overlap", 64), ("temporal_size", 64), ("temporal_overlap", 8));
        // The completed AV path has a non-null frozen source-audio latent; reuse it.
        g["CS_PERF_AV"] = Node("LTXVConcatAVLatent", ("video_latent", Link("CS_PERF_ENCODE")), ("audio_latent", Link("CS_FIXED_AUDIO")));
        Set(rootInputs, "latent_image", Link("CS_PERF_AV"));
        string? perfSigmaParent = Parent(g, rootInputs["sigmas"]);
        if (perfSigmaParent is null || Kind(g[perfSigmaParent]) != "manualsigmas") throw new InvalidDataException("Nicht unterstützte LTX-Sigma-Vorlage für maskierte Gesangsanimation.");
        // The schedule starts at 0.85 instead of a full-noise value, so the encoded video is only
        // partly re-noised and its motion carries through.
        Inputs(g, perfSigmaParent)["sigmas"] = "0.85, 0.725, 0.55, 0.421875, 0.21, 0.0";
        Inputs(g, Find(g, "savevideo"))["filename_prefix"] = Prefix(plan, "masked_vocal");
        g = Prepare(g, plan.Seed);
        // Runs after Prepare so the check sees only nodes that will actually execute.
        VerifyAudio(g, new[] { audio });
        return g;
    }
    /// <summary>
    /// Reverses the vocal locking on a built H3 graph so the model generates its own scene sound.
    /// It changes the graph in place and requires exactly one H3 operator and one sampler.
    /// </summary>
    public void EnableSceneAudio(JsonObject graph, long seed)
    {
        string[] operators = graph.Where(n => Kind(n.Value) is "minimaxh3imagetovideo" or "minimaxh3referencetovideo").Select(n => n.Key).ToArray();
        string[] samplers = graph.Where(n => Kind(n.Value) == "samplercustomadvanced").Select(n => n.Key).ToArray();
        if (operators.Length != 1 || samplers.Length != 1) throw new InvalidDataException("Szenenton benötigt einen H3-Video-Workflow mit genau einem Sampler.");
        string vae = graph.FirstOrDefault(n => Kind(n.Value) == "vaeloader" && JsonValues.Text(Inputs(graph, n.Key), "vae_name", "").Contains("audio", StringComparison.OrdinalIgnoreCase)).Key ?? throw new InvalidDataException("Audio-VAE für Szenenton fehlt.");
        // Every H3 guide with an audio input is removed. Whatever consumed its output 0 is
        // reconnected to the guide's own positive input, so the conditioning chain stays unbroken.
        string id = operators[0]; foreach (var remove in graph.Where(n => Kind(n.Value) == "minimaxh3addguide" && Inputs(graph, n.Key).ContainsKey("audio")).Select(n => n.Key).ToArray())
        { JsonNode? upstream = Inputs(graph, remove)["positive"]!.DeepClone(); foreach (var consumer in graph.Where(p => p.Key != remove).ToArray()) foreach (var input in Inputs(graph, consumer.Key).ToArray()) if (JsonNode.DeepEquals(input.Value, Link(remove, 0))) Set(Inputs(graph, consumer.Key), input.Key, upstream); graph.Remove(remove); }
        string sampler = samplers[0];
        foreach (string removable in Inputs(graph, id).Select(p => p.Key).Where(k => k.StartsWith("ref_audios.") || k.StartsWith("ref_video_audios.")).ToArray()) Inputs(graph, id).Remove(removable);
        // Pointing the sampler back at the operator's latent bypasses CS_LOCKED_AV, which Prepare
        // then prunes.
        Set(Inputs(graph, sampler), "latent_image", Link(id, 1));
        // The generated audio is decoded from the sampler output and replaces the soundtrack
        // CreateVideo receives.
        graph["CS_SCENE_AUDIO_DECODE"] = Node("VAEDecodeAudio", ("samples", Link(sampler)), ("vae", Link(vae)));
        Set(Inputs(graph, Find(graph, "CreateVideo")), "audio", Link("CS_SCENE_AUDIO_DECODE"));
        // Prepare returns the same object, so this check confirms that no frozen-audio or
        // silent-guide node survived the pruning.
        var prepared = Prepare(graph, seed); if (prepared.ContainsKey("CS_FIXED_AUDIO") || prepared.ContainsKey("CS_SILENT_GUIDE")) throw new InvalidDataException("Szenenton ist weiterhin durch Stille/Vocaldaten gesperrt. Auftrag abgebrochen.");
    }
    /// <summary>
    /// File.ReadAllBytes throws when the template is missing.
    /// </summary>
    public string ZImageTemplateHash => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(TemplatePath(ZTemplate))));
    public JsonObject ZImage(RenderPlan plan, string prompt, string prefix, string? composition = null)
    {
        JsonObject graph = Load(ZTemplate);
        JsonObject sampler = Inputs(graph, Find(graph, "KSampler")),
                   latent = Inputs(graph, Find(graph, "EmptySD3LatentImage"));
        // Integer rounding up to multiples of 16, e.g. 1080 → (1080 + 15) / 16 · 16 = 1088.
        int width = (plan.Width + 15) / 16 * 16, height = (plan.Height + 15) / 16 * 16;
        latent["width"] = width;
        latent["height"] = height;
        // The seed is written to KSampler directly, since Prepare only reseeds RandomNoise nodes.
        sampler["seed"] = plan.Seed;
        Inputs(graph, Find(graph, "CLIPTextEncode"))["text"] = prompt;
        if (composition is not null)
            throw new InvalidDataException("Z-Image Turbo ist hier ein Text-zu-Bild-Workflow. Rollenbilder dürfen nicht als vollständiges Ausgangslatent verwendet werden.");
        // The sampler always starts from the empty latent at full denoise, whatever the template
        // had wired.
        Set(sampler, "latent_image", Link(Find(graph, "EmptySD3LatentImage")));
        sampler["denoise"] = 1.0;
        graph = Prepare(graph, plan.Seed, "saveimage");
        string save = Find(graph, "SaveImage");
        var output = graph[save]!.AsObject();
        graph.Remove(save);
        // The output node is stored under the fixed key CS_SCENE_PNG, as in FluxScene, so callers
        // can find the image.
        graph.Add("CS_SCENE_PNG", output);
        // An empty prefix turns the output into a preview, and the save-only filename_prefix input
        // is removed.
        if (prefix.Length == 0)
        {
            output["class_type"] = "PreviewImage";
            output["inputs"]!.AsObject().Remove("filename_prefix");
        }
        else
            output["inputs"]!["filename_prefix"] = prefix;
        return graph;
    }
}
