/*
 * Declares the ports through which the application reaches media processing and render-graph
 * assembly. IMediaService handles audio slicing and mixing, frame extraction, image fitting,
 * normalization, analysis and joining. IWorkflowBuilder returns node graphs as JsonObject and
 * changes or checks graphs it is given. Several members have default bodies: a few give a simple
 * fallback, and the rest throw NotSupportedException until an implementation overrides them.
 */
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.IO;
using System.Security.Cryptography;

namespace DravaFen.Application;

/// <summary>
/// Immutable record of filename, subfolder and type; value equality compares all three.
/// </summary>
public sealed record ComfyFile(string Filename, string Subfolder, string Type);

public interface IMediaService
{
    Task<double> DurationAsync(string source, CancellationToken token);
    Task SliceAudioAsync(string source, double start, double duration, double offset, string output, double padTo, CancellationToken token);
    Task MixAudioAsync(IReadOnlyList<string> sources, double duration, string output, CancellationToken token);
    Task FrameAsync(string source, string output, bool last, CancellationToken token);
    Task FitReferenceAsync(string source, int width, int height, string output, CancellationToken token);
    Task FitImageAsync(string source, int width, int height, string output, CancellationToken token);
    /// <summary>
    /// The fallback composes nothing: it copies the first image byte for byte to the output and
    /// ignores the rest, so with three images the output equals images[0]. An empty list throws
    /// InvalidDataException before any file is opened or created.
    /// </summary>
    public async Task ComposeRoleReferenceAsync(IReadOnlyList<string> images, string output, CancellationToken token)
    {
        if (images.Count == 0) throw new InvalidDataException("Für eine Rollenreferenz fehlt das Bild.");
        await using var source = File.OpenRead(images[0]);
        await using var destination = File.Create(output);
        await source.CopyToAsync(destination, token);
    }
    /// <summary>
    /// Throws for every input unless overridden, so the default never applies a palette.
    /// </summary>
    public Task<byte[]> ApplyPaletteToImageAsync(string source, ArtPalette palette, CancellationToken token)
    {
        _ = (source, palette, token);
        throw new NotSupportedException("Die Medienausgabe unterstützt keine feste Bildpalette.");
    }
    Task NormalizeAsync(string source, string audio, int width, int height, double duration, string output, CancellationToken token);
    /// <summary>
    /// This overload accepts an output frame rate but drops it and forwards to the abstract
    /// NormalizeAsync, so by default outputFps 24 and 30 produce the same call.
    /// </summary>
    public Task NormalizeAsync(string source, string audio, int width, int height, double duration, string output, CancellationToken token, int outputFps)
    {
        _ = outputFps;
        return NormalizeAsync(source, audio, width, height, duration, output, token);
    }
    /// <summary>
    /// The H3 retiming, vocal retiming and palette defaults all throw NotSupportedException
    /// whatever their arguments are.
    /// </summary>
    public Task NormalizeH3EndAsync(string source, string audio, int width, int height, double duration, string output, CancellationToken token, int outputFps, int h3Frames)
    {
        _ = (source, audio, width, height, duration, output, token, outputFps, h3Frames);
        throw new NotSupportedException("Die Medienausgabe unterstützt keine H3-Zeitanpassung.");
    }
    public Task RetimingVocalAsync(string source, string output, double tempo, double duration, CancellationToken token)
    {
        _ = (source, output, tempo, duration, token);
        throw new NotSupportedException("Die Medienausgabe unterstützt keine Vocal-Zeitanpassung.");
    }
    public Task NormalizeWithPaletteAsync(string source, string audio, int width, int height, double duration, string output, CancellationToken token, int outputFps, ArtPalette palette, string paletteFile, int h3Frames = 0)
    {
        _ = (source, audio, width, height, duration, output, token, outputFps, palette, paletteFile, h3Frames);
        throw new NotSupportedException("Die Medienausgabe unterstützt keine feste Farbpalette.");
    }
    Task<float[]> AnalyzeAsync(string source, CancellationToken token);
    Task<bool> HasFadeAsync(string source, double duration, CancellationToken token);
    Task JoinAsync(IReadOnlyList<string> videos, string masterSong, string output, CancellationToken token);
}
/// <summary>
/// Pair of model names chosen by ResolveCrossView and passed back into AddCrossView, where it is
/// optional, or AddAnimatedCrossView, where it is required.
/// </summary>
public sealed record CrossViewModels(string MoGe, string LoRa);

/// <summary>
/// The builder methods return new graphs from a render plan. The Add methods take an existing graph
/// and change it in place.
/// </summary>
public interface IWorkflowBuilder
{
    JsonObject Ltx25(RenderPlan plan, string image, string audio, string prompt, string negative);
    JsonObject Ltx(RenderPlan plan, string image, string audio, string prompt, string negative, string endImage, double endStrength = 1.0);
    JsonObject Reference(RenderPlan plan, IReadOnlyList<string> images, IReadOnlyList<string> voices, string outputAudio, string prompt, string fidelity, bool turbo, bool silent, string? startImage = null, string? endImage = null, string? modelAudio = null);
    JsonObject Fast(RenderPlan plan, string start, string end, string silence, string outputAudio, string prompt);
    JsonObject FastWithReferences(RenderPlan plan, string start, string end, string? voice, string outputAudio, string prompt, IReadOnlyList<string> images, IReadOnlyList<string>? separateVoices = null);
    JsonObject Author(string request, int maxTokens, long seed);
    CrossViewModels ResolveCrossView(JsonObject objectInfo, string preferredLoRa = "", string preferredMoGe = "");
    void AddCrossView(JsonObject graph, RenderPlan plan, string image, JsonObject objectInfo, CrossViewModels? models = null);
    void AddAnimatedCrossView(JsonObject graph, RenderPlan plan, string startImage, string video, JsonObject objectInfo, CrossViewModels models);
    string ResolveRoleReference(JsonObject objectInfo);
    void AddRoleReference(JsonObject graph, RenderPlan plan, string image, string lora, double strength);
    void VerifyAudio(JsonObject graph, IReadOnlyList<string> expected);
    /// <summary>
    /// The template hashes default to an empty string, and the matching ZImage and FluxScene
    /// defaults throw. SupportsFluxScene returns false, which agrees with FluxScene throwing.
    /// </summary>
    public string ZImageTemplateHash => "";
    public JsonObject ZImage(RenderPlan plan, string prompt, string prefix, string? composition = null) => throw new NotSupportedException();
    public string FluxSceneTemplateHash => "";
    public bool SupportsFluxScene(JsonObject objectInfo) => false;
    public JsonObject FluxScene(RenderPlan plan, string? image, string prompt, string prefix, bool useProjectDimensions = false, IReadOnlyList<string>? styleImages = null) => throw new NotSupportedException();
    /// <summary>
    /// Throws NotSupportedException for any input unless an implementation overrides it.
    /// </summary>
    public JsonObject MaskedPerformance(RenderPlan plan, string video, string mask, string audio, string prompt, string negative) => throw new NotSupportedException("Maskiertes Gesangsrendering ist nicht angebunden.");
    public void EnableSceneAudio(JsonObject graph, long seed) => throw new NotSupportedException("Szenenton ist nicht angebunden.");
}
