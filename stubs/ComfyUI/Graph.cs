/*
 * Part of the ComfyUI stand-in (see Program.cs): runs one API-format graph plainly, with no model.
 * It first checks every node against the node table: an unknown type, a missing required input
 * or a link to a missing node fails the run. Then it works out each output node from its
 * ancestors. Every node passes on what its inputs carry (picture frames, a video or audio file,
 * size, frame count, fps, seconds, text), its main input leading, and sets what its own inputs
 * name (width, height, length, fps, seconds, text); the nodes that load media, batch, scale or
 * interpolate pictures, or write text, change that. Output nodes write their files with ffmpeg.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed record Value
{
    public List<string>? Frames { get; init; }
    public string? Video { get; init; }
    public string? Audio { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Count { get; init; }
    public double Fps { get; init; }
    public double Seconds { get; init; }
    public string? Text { get; init; }
    public JsonNode? Scalar { get; init; }

    /// <summary>Takes from another value what this one lacks; width and height go together.</summary>
    public Value Fill(Value o)
    {
        bool sized = Width > 0 && Height > 0;
        return this with { Frames = Frames ?? o.Frames, Video = Video ?? o.Video, Audio = Audio ?? o.Audio, Width = sized ? Width : o.Width, Height = sized ? Height : o.Height,
            Count = Count > 0 ? Count : o.Count, Fps = Fps > 0 ? Fps : o.Fps, Seconds = Seconds > 0 ? Seconds : o.Seconds, Text = Text ?? o.Text };
    }
}

sealed class Graph(string root, JsonObject graph, Func<string, JsonObject, Task> notify, CancellationToken token)
{
    static readonly string[] Main = ["latent_image", "latent", "samples", "av_latent", "video_latent", "images", "image", "pixels", "video", "frames", "source"];
    readonly Dictionary<string, Value> done = new();
    readonly Dictionary<string, JsonObject> results = new();
    readonly string work = Path.Combine(root, "temp", "run_" + Guid.NewGuid().ToString("N"));

    public async Task<JsonObject> RunAsync()
    {
        foreach (var (id, node) in graph)
        {
            string type = node?["class_type"]?.ToString() ?? "";
            if (Nodes.Info[type] is not JsonObject spec) throw new InvalidDataException($"Node type not found: {type} (node {id})");
            var inputs = node!["inputs"] as JsonObject ?? [];
            foreach (var input in spec["input"]!["required"]!.AsObject())
                if (!inputs.ContainsKey(input.Key)) throw new InvalidDataException($"Required input is missing: {input.Key} (node {id}, {type})");
            foreach (var input in inputs)
                if (Link(input.Value) is { } parent && !graph.ContainsKey(parent)) throw new InvalidDataException($"Input {input.Key} of node {id} links to missing node {parent}");
        }
        string[] roots = graph.Where(n => Nodes.Info[n.Value!["class_type"]!.ToString()]!["output_node"]!.GetValue<bool>()).Select(n => n.Key).ToArray();
        if (roots.Length == 0) throw new InvalidDataException("Prompt has no outputs");
        Directory.CreateDirectory(work);
        var outputs = new JsonObject();
        foreach (var id in roots)
        {
            await Eval(id);
            outputs[id] = results[id];
            await notify("executed", new JsonObject { ["node"] = id, ["output"] = results[id].DeepClone() });
        }
        return outputs;
    }

    static string? Link(JsonNode? value) => value is JsonArray { Count: 2 } a && a[0] is JsonValue v && v.GetValueKind() == JsonValueKind.String && a[1]?.GetValueKind() == JsonValueKind.Number ? v.ToString() : null;

    async Task<Value> Eval(string id)
    {
        if (done.TryGetValue(id, out var known)) return known;
        token.ThrowIfCancellationRequested();
        string type = graph[id]!["class_type"]!.ToString();
        var inputs = graph[id]!["inputs"] as JsonObject ?? [];
        var linked = new Dictionary<string, Value>();
        foreach (var input in inputs) if (Link(input.Value) is { } parent) linked[input.Key] = await Eval(parent);
        await notify("executing", new JsonObject { ["node"] = id, ["display_node"] = id });

        double Number(string key) => inputs[key] is JsonValue n && n.TryGetValue(out double d) ? d
            : linked.TryGetValue(key, out var p) && p.Scalar is JsonValue s && s.TryGetValue(out double e) ? e : 0;
        string? Text(string key) => inputs[key] is JsonValue n && n.TryGetValue(out string? t) ? t
            : linked.TryGetValue(key, out var p) && p.Scalar is JsonValue s && s.TryGetValue(out string? u) ? u : null;

        var v = Main.Where(linked.ContainsKey).Select(k => linked[k]).FirstOrDefault() ?? new Value();
        foreach (var other in linked.Values) v = v.Fill(other);
        // Sound comes from the inputs that carry audio by name, not from the picture path.
        foreach (var (key, value) in linked) if (key.Contains("audio") && value.Audio is not null) v = v with { Audio = value.Audio };
        if (Number("width") > 0 && Number("height") > 0) v = v with { Width = (int)Number("width"), Height = (int)Number("height") };
        if (Number("length") > 0) v = v with { Count = (int)Number("length") };
        foreach (var key in new[] { "fps", "frame_rate" }) if (Number(key) > 0) v = v with { Fps = Number(key) };
        if (Number("seconds") > 0) v = v with { Seconds = Number("seconds") };
        foreach (var key in new[] { "text", "tags", "prompt" }) if (Text(key) is { Length: > 0 } text) v = v with { Text = text };

        switch (type)
        {
            case "PrimitiveInt" or "PrimitiveFloat" or "PrimitiveBoolean" or "PrimitiveStringMultiline":
                v = new Value { Scalar = inputs["value"]?.DeepClone() };
                break;
            case "SolidMask":
                // This stub gives an empty value with no mask and no size, whereas ComfyUI's
                // SolidMask returns a mask of the given value, width and height.
                v = new Value();
                break;
            case "LoadImage":
            {
                string file = Input(Text("image"));
                var p = await Probe(file);
                // Only the path and size are kept; ComfyUI's LoadImage also outputs a mask taken
                // from the alpha channel.
                v = new Value { Frames = [file], Width = p.Width, Height = p.Height };
                break;
            }
            case "EmptyImage":
            {
                string file = Scratch(".png");
                // Only one frame is drawn and batch_size is ignored, unlike ComfyUI's EmptyImage,
                // which returns batch_size images of the colour.
                await Run("ffmpeg", "-f", "lavfi", "-i", $"color=c=0x{(int)Number("color"):X6}:s={v.Width}x{v.Height}", "-frames:v", "1", file);
                v = v with { Frames = [file] };
                break;
            }
            case "LoadVideo":
            {
                string file = Input(Text("file"));
                var p = await Probe(file);
                v = new Value { Video = file, Width = p.Width, Height = p.Height, Count = p.Frames, Fps = p.Fps, Audio = p.Audio ? file : null };
                break;
            }
            case "LoadAudio":
            {
                string file = Input(Text("audio"));
                v = new Value { Audio = file, Seconds = (await Probe(file)).Seconds };
                break;
            }
            case "ImageBatch":
                v = v with { Frames = [.. linked["image1"].Frames ?? [], .. linked["image2"].Frames ?? []] };
                break;
            case "RepeatImageBatch":
                // Only the first frame is repeated; ComfyUI's RepeatImageBatch repeats the whole
                // batch amount times.
                v = v with { Frames = v.Frames is { Count: > 0 } one ? Enumerable.Repeat(one[0], (int)Number("amount")).ToList() : null };
                break;
            case "ImageFromBatch":
                // Skip and Take give an empty list for an index past the end; ComfyUI's
                // ImageFromBatch clamps the index to the last image and the length to the images
                // that remain.
                v = v with { Frames = v.Frames?.Skip((int)Number("batch_index")).Take((int)Number("length")).ToList() };
                break;
            case "ImageScale" or "SeedVR2VideoUpscaler":
            {
                // A width of 0 keeps the aspect ratio, rounded to an even width.
                int height = (int)Number(type == "ImageScale" ? "height" : "resolution"), width = type == "ImageScale" ? (int)Number("width") : 0;
                if (width == 0 && v.Height > 0) width = (int)Math.Round(v.Width * (double)height / v.Height / 2) * 2;
                v = v with { Width = width, Height = height };
                break;
            }
            case "LTXVLatentUpsampler":
                // Only the size numbers are doubled; the real node runs an upsampler model on the
                // latent.
                v = v with { Width = v.Width * 2, Height = v.Height * 2 };
                break;
            case "RIFE VFI" or "FrameInterpolate":
                // Frames are blended by ffmpeg's framerate filter rather than predicted by a RIFE
                // network as in the real node.
                v = v with { Frames = await Interpolate(v.Frames ?? throw new InvalidDataException($"Node {id} got no images"), (int)Number("multiplier")) };
                break;
            case "SamplerCustomAdvanced" or "KSampler" or "KSamplerAdvanced":
            {
                // The steps are the sampler's own, its scheduler's, or one fewer than its manual sigmas.
                var sigmas = Link(inputs["sigmas"]) is { } schedule ? graph[schedule]!["inputs"] as JsonObject : null;
                double count = Number("steps") > 0 ? Number("steps") : sigmas?["steps"] is JsonValue n && n.TryGetValue(out double d) ? d : (sigmas?["sigmas"]?.ToString().Split(',').Length ?? 2) - 1;
                int steps = Math.Max(1, (int)count);
                // Progress notices for every step are sent at once, with no work between them, and
                // the latent passes on unchanged; ComfyUI's samplers denoise it with the model
                // over these steps.
                for (int step = 1; step <= steps; step++) await notify("progress", new JsonObject { ["value"] = step, ["max"] = steps, ["node"] = id });
                // ACE-Step repaint: between repainting_start and repainting_end (fractions of the source)
                // the sampler composes anew; here the source an octave higher is mixed in there by denoise.
                if (Link(inputs["positive"]) is { } repaint && graph[repaint]!["class_type"]!.ToString() == "AceStep15RepaintConditioning" && v.Audio is { } source)
                {
                    var window = graph[repaint]!["inputs"]!;
                    double length = (await Probe(source)).Seconds, from = (double)window["repainting_start"]! * length, to = (double)window["repainting_end"]! * length, denoise = Number("denoise");
                    string file = Scratch(".wav");
                    await Run("ffmpeg", "-i", source, "-filter_complex", $"[0:a]aresample=48000,asplit=3[a][m][b];[a]atrim=0:{N(from)}[x];[b]atrim={N(to)},asetpts=PTS-STARTPTS[z];" +
                        $"[m]atrim={N(from)}:{N(to)},asetpts=PTS-STARTPTS,asplit[o][u];[u]asetrate=96000,aresample=48000,atempo=0.5[h];[o][h]amix=inputs=2:weights='{N(1 - denoise)} {N(denoise)}':normalize=0[y];[x][y][z]concat=n=3:v=0:a=1",
                        "-c:a", "pcm_s16le", file);
                    v = v with { Audio = file, Seconds = length };
                }
                break;
            }
            case "TextGenerate":
                v = new Value { Text = Answer(Text("prompt") ?? "") };
                break;
            case "PreviewAny":
                results[id] = new JsonObject { ["text"] = new JsonArray(v.Text ?? linked["source"].Scalar?.ToString() ?? "") };
                break;
            case "DravaFenMusicAnalysis":
                results[id] = new JsonObject { ["text"] = new JsonArray(new JsonObject { ["model"] = "ACE-Music/acestep-captioner",
                    ["outgoing"] = await Describe(linked["outgoing"].Audio), ["incoming"] = await Describe(linked["incoming"].Audio) }.ToJsonString()) };
                break;
            case "SaveVideo":
            {
                var entry = Target(Text("filename_prefix"), ".mp4", false);
                await WriteVideo(v, File(entry));
                results[id] = new JsonObject { ["images"] = new JsonArray(entry), ["animated"] = new JsonArray(true) };
                break;
            }
            case "SaveImage" or "PreviewImage":
            {
                var images = new JsonArray();
                foreach (var frame in v.Frames is { Count: > 0 } frames ? frames.Cast<string?>() : new string?[] { null })
                {
                    var entry = Target(Text("filename_prefix"), ".png", type == "PreviewImage");
                    string[] source = frame is null ? ["-f", "lavfi", "-i", $"color=c={Colour(v.Text)}:s={Math.Max(v.Width, 16)}x{Math.Max(v.Height, 16)}"] : ["-i", frame];
                    await Run("ffmpeg", [.. source, .. v.Width > 0 && v.Height > 0 ? ["-vf", $"scale={v.Width}:{v.Height},setsar=1"] : Array.Empty<string>(), "-frames:v", "1", File(entry)]);
                    images.Add(entry);
                }
                results[id] = new JsonObject { ["images"] = images };
                break;
            }
            case "SaveAudio":
            {
                // Without an audio input a tone follows the tags; the length is the requested one.
                var entry = Target(Text("filename_prefix"), ".wav", false);
                string[] source = v.Audio is null ? ["-f", "lavfi", "-i", $"sine=frequency={110 + Convert.ToInt32(Colour(v.Text)[2..5], 16) % 440}:sample_rate=48000"] : ["-i", v.Audio];
                await Run("ffmpeg", [.. source, "-af", $"apad,atrim=0:{N(v.Seconds > 0 ? v.Seconds : 10)}", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", File(entry)]);
                results[id] = new JsonObject { ["audio"] = new JsonArray(entry) };
                break;
            }
        }
        return done[id] = v;
    }

    /// <summary>An MP4 of the value's size, frame count and fps, from its video or first frame (or a
    /// colour from its text), with its audio padded or cut to the same length (or silence).</summary>
    async Task WriteVideo(Value v, string file)
    {
        double fps = v.Fps > 0 ? v.Fps : 24;
        int count = v.Count > 0 ? v.Count : Math.Max(1, (int)Math.Round((v.Seconds > 0 ? v.Seconds : 1) * fps));
        int width = v.Width > 0 ? v.Width : 512, height = v.Height > 0 ? v.Height : 512;
        string[] picture = v.Video is not null ? ["-stream_loop", "-1", "-i", v.Video]
            : v.Frames is { Count: > 0 } frames ? ["-loop", "1", "-i", frames[0]]
            : ["-f", "lavfi", "-i", $"color=c={Colour(v.Text)}:s={width}x{height}"];
        string[] sound = v.Audio is not null ? ["-i", v.Audio] : ["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"];
        await Run("ffmpeg", [.. picture, .. sound, "-map", "0:v:0", "-map", "1:a:0", "-vf", $"scale={width}:{height},setsar=1,fps={N(fps)},trim=end_frame={count}",
            "-af", $"apad,atrim=0:{N(count / fps)}", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", file]);
    }

    /// <summary>(n − 1)·multiplier + 1 frames: the given ones with blended frames between them.</summary>
    async Task<List<string>> Interpolate(List<string> frames, int multiplier)
    {
        string folder = Scratch("");
        Directory.CreateDirectory(folder);
        for (int i = 0; i < frames.Count; i++) System.IO.File.Copy(frames[i], Path.Combine(folder, $"{i:000000}.png"));
        await Run("ffmpeg", "-framerate", "1", "-i", Path.Combine(folder, "%06d.png"), "-vf", $"framerate=fps={multiplier}",
            "-frames:v", ((frames.Count - 1) * multiplier + 1).ToString(), "-start_number", "0", Path.Combine(folder, "out_%06d.png"));
        return Directory.GetFiles(folder, "out_*.png").Order().ToList();
    }

    /// <summary>A description of one audio clip from its measured length and levels.</summary>
    async Task<string> Describe(string? audio)
    {
        string file = audio ?? throw new InvalidDataException("Music analysis got no audio");
        string log = await Run("ffmpeg", "-i", file, "-af", "volumedetect", "-f", "null", "-");
        string Level(string name) => log.Split('\n').FirstOrDefault(l => l.Contains(name + ":"))?.Split(name + ":")[1].Trim() ?? "?";
        return $"Music clip of {N((await Probe(file)).Seconds)} s, mean level {Level("mean_volume")}, peak {Level("max_volume")}; the stand-in measured it, no model listened.";
    }

    /// <summary>The stand-in has no language model: a story request (asking for {"beats":…}) gets the
    /// Ollama stand-in's answer built from it; any other prompt the first JSON value it shows as the
    /// answer's shape, or else its first sentence.</summary>
    static string Answer(string prompt)
    {
        if (prompt.Contains("{\"beats\":")) return StoryAnswer.Build(prompt);
        byte[] bytes = Encoding.UTF8.GetBytes(prompt);
        for (int i = Array.IndexOf(bytes, (byte)'{'); i >= 0; i = Array.IndexOf(bytes, (byte)'{', i + 1))
        {
            try
            {
                var reader = new Utf8JsonReader(bytes.AsSpan(i), new JsonReaderOptions { AllowMultipleValues = true });
                JsonDocument.ParseValue(ref reader).Dispose();
                return Encoding.UTF8.GetString(bytes, i, (int)reader.BytesConsumed);
            }
            catch (JsonException) { }
        }
        return prompt.Split('.')[0].Trim();
    }

    static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    static string Colour(string? text) => "0x" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")))[..6];
    string Scratch(string extension) => Path.Combine(work, Guid.NewGuid().ToString("N") + extension);
    string File(JsonObject entry) => Path.Combine(root, entry["type"]!.ToString(), entry["subfolder"]!.ToString(), entry["filename"]!.ToString());

    string Input(string? name)
    {
        string path = Path.Combine(root, "input", name ?? "");
        return System.IO.File.Exists(path) ? path : throw new FileNotFoundException("Invalid input file: " + name);
    }

    /// <summary>The next free "prefix_00001_.ext" in output/ or temp/, the prefix's folder as subfolder.</summary>
    JsonObject Target(string? prefix, string extension, bool temporary)
    {
        string type = temporary ? "temp" : "output";
        prefix = string.IsNullOrEmpty(prefix) ? "ComfyUI" : prefix.Replace('\\', '/');
        string subfolder = Path.GetDirectoryName(prefix)?.Replace('\\', '/') ?? "", name = Path.GetFileName(prefix);
        Directory.CreateDirectory(Path.Combine(root, type, subfolder));
        int n = 1;
        while (System.IO.File.Exists(Path.Combine(root, type, subfolder, $"{name}_{n:00000}_{extension}"))) n++;
        return new JsonObject { ["filename"] = $"{name}_{n:00000}_{extension}", ["subfolder"] = subfolder, ["type"] = type };
    }

    async Task<(int Width, int Height, int Frames, double Fps, double Seconds, bool Audio)> Probe(string file)
    {
        var json = JsonNode.Parse(await Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type,width,height,nb_frames,r_frame_rate:format=duration", "-of", "json", file));
        var streams = (json?["streams"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        var video = streams.FirstOrDefault(s => s["codec_type"]?.ToString() == "video");
        double Parse(object? n) => double.TryParse(n?.ToString(), CultureInfo.InvariantCulture, out double d) ? d : 0;
        string[] rate = (video?["r_frame_rate"]?.ToString() ?? "0/1").Split('/');
        double fps = Parse(rate[0]) / Math.Max(1, Parse(rate[^1]));
        double seconds = Parse(json?["format"]?["duration"]);
        int frames = (int)Parse(video?["nb_frames"]);
        return ((int)Parse(video?["width"]), (int)Parse(video?["height"]), frames > 0 ? frames : (int)Math.Round(seconds * fps), fps, seconds,
            streams.Any(s => s["codec_type"]?.ToString() == "audio"));
    }

    /// <summary>Runs ffmpeg or ffprobe and returns what it printed; a failure ends the run.</summary>
    async Task<string> Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in tool == "ffmpeg" ? ["-nostdin", "-y", "-hide_banner", .. args] : args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {(await error).Trim()}");
        return await output + await error;
    }
}
