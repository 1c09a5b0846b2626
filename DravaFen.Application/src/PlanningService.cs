/*
 * Turns a song's length, labelled sections and loudness envelope into timed segment objects at 24
 * frames per second, then fills each segment's scene description. Descriptions come either from a
 * fixed sentence rotation or from a text generator that is asked about four segments at a time.
 * The generator path passes the earlier scenes back as context and checks every answer against the
 * requested segment indexes. It rewrites a checkpoint file after each batch, so finished batches
 * survive a later failure. A small static helper forwards post-production phase and step reports
 * only when the progress receiver supports them.
 */
using System.Text.Json.Nodes;

using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Musikbasierte Planung, serverseitiges Drehbuch und lokale Fallback-Logik.</summary>
public sealed record SongSection(double Start, double End, string Label, string Kind, string Lyrics);

public sealed class PlanningService
{
    private readonly IWorkflowBuilder workflows;
    /// <summary>
    /// Receives the server address read from the project data (defaulting to a local port) and
    /// returns a client, which AuthorAsync disposes if it implements IDisposable.
    /// </summary>
    private readonly Func<string, IComfyClient> factory;

    public PlanningService(IWorkflowBuilder workflows, Func<string, IComfyClient> factory)
    {
        this.workflows = workflows; this.factory = factory;
    }

    /// <summary>
    /// Reads the envelope as ten samples per second, indexing it by cursor times ten and clamping
    /// to its ends; an empty envelope counts as silence.
    /// </summary>
    public IReadOnlyList<JsonObject> Timeline(double seconds, double maximum,
        IReadOnlyList<SongSection> sections, float[] envelope)
    {
        if (seconds <= 0 || !double.IsFinite(seconds) || maximum < 0.5)
            throw new InvalidDataException("Gültige Songdauer und maximale Segmentlänge ab 0,5s erforderlich.");
        // Rounds up to whole frames, and the tiny subtraction keeps exact durations exact: 10 s
        // gives 240 frames, not 241 from floating error.
        var result = new List<JsonObject>(); int total = (int)Math.Ceiling(seconds * 24 - .00000001);
        // A maximum of 5 s gives 120 frames; the floor of 1 keeps every step moving forward.
        int cursorFrames = 0; int maxFrames = Math.Max(1, (int)Math.Floor(maximum * 24));
        while (cursorFrames < total)
        {
            double cursor = cursorFrames / 24d;
            // Probing 0.02 s ahead lets a frame-rounded cursor sitting just before a section start
            // already match the new section; if no section matches, the defaults below apply.
            var section = sections.FirstOrDefault(s => s.Start <= cursor + .02 && s.End > cursor + .02);
            // Frame where the current section ends, or the song end when no section matched,
            // capped at the total.
            int nextSection = Math.Min(total, (int)Math.Round((section?.End ?? seconds) * 24));
            float amplitude = envelope.Length == 0 ? 0 : envelope[Math.Clamp((int)(cursor * 10), 0, envelope.Length - 1)];
            // Chorus and final parts get shorter cuts (0.6), a bridge 0.85, other loud passages
            // above 0.2 get 0.75. With 120 max frames, a chorus step is 72 frames, or 3 s.
            double factor = section?.Kind is "chorus" or "final" ? 0.6 : section?.Kind == "bridge" ? 0.85 : amplitude > 0.2 ? 0.75 : 1;
            int frames = Math.Min(Math.Max(1, (int)Math.Floor(maxFrames * factor)), total - cursorFrames);
            // Cuts the step at the section boundary only when that boundary lies ahead, so
            // segments never straddle two song parts.
            if (nextSection > cursorFrames) frames = Math.Min(frames, nextSection - cursorFrames);
            double end = (cursorFrames + frames) / 24d;
            // Each segment starts with an empty scene_prompt, status pending and fixed render
            // defaults that later steps overwrite.
            result.Add(new JsonObject {
                ["index"] = result.Count + 1, ["start"] = cursor, ["duration"] = end - cursor,
                ["song_part"] = section?.Label ?? "Song", ["music_kind"] = section?.Kind ?? "verse", ["lyrics"] = section?.Lyrics ?? "", ["scene_prompt"] = "",
                ["cast"] = new JsonArray(1), ["voice_targets"] = new JsonArray(1), ["renderer"] = "Fast H3", ["lipsync"] = true,
                ["scene_sound"] = true, ["scene_sound_embed_video"] = false, ["scene_sound_save_wav"] = true, ["auto_all_roles"] = true,
                ["silent_mouth_extras"] = false, ["chain_next"] = false, ["status"] = "pending", ["raw"] = "",
                ["start_image"] = "", ["end_image"] = ""
            });
            cursorFrames += frames;
        }
        return result;
    }

    public IReadOnlyList<JsonObject> Rules(ProjectDocument project, IReadOnlyList<JsonObject> timeline)
    {
        // Splits the plot into sentences after . ! or ? followed by whitespace, and at line
        // breaks, dropping fragments of two characters or fewer.
        string[] story = [.. global::System.Text.RegularExpressions.Regex.Split(JsonValues.Text(project.Data, "story_plot"), @"(?<=[.!?])\s+|\r?\n")
            .Where(s => s.Length > 2)];
        string[] actions = ["Ort und unmittelbares Ziel der Hauptfigur sichtbar etablieren.", "Ein konkretes Hindernis und eine sichtbare Reaktion zeigen.",
            "Eine Entdeckung zeigen, die die Handlung weiterführt.", "Die Hauptfigur führt eine entscheidende körperliche Handlung aus.",
            "Die Konsequenz der vorhergehenden Handlung wird sichtbar."];
        string[] cameras = ["Halbnah auf Augenhöhe", "Ruhige Totale der Umgebung", "Detail der handelnden Hände", "Seitliche Dreiviertelansicht", "Nahe Reaktion der Hauptfigur"];
        return [.. timeline.Select((source, i) => {
            var n = (JsonObject)source.DeepClone();
            // Spreads sentences proportionally over the segments. With 4 sentences and 10
            // segments, segment i=5 takes sentence 5*4/10 = 2, the third one.
            string scene = story.Length == 0 ? "Die Handlung der globalen Vorgabe konkret fortsetzen." : story[Math.Min(story.Length - 1, i * story.Length / Math.Max(1, timeline.Count))];
            // Goal and camera lines cycle every five segments regardless of the sentence chosen.
            n["scene_prompt"] = $"HANDLUNG: {scene}\nSZENENZIEL: {actions[i % actions.Length]}\nLYRIK / STIMMUNG: {JsonValues.Text(n, "lyrics")}\nKAMERA: {cameras[i % cameras.Length]}. Eine durchgehende Einstellung.";
            return n;
        })];
    }

    public async Task<IReadOnlyList<JsonObject>> AuthorAsync(ProjectDocument project, IReadOnlyList<JsonObject> timeline,
        IProgress<RenderProgress>? progress, CancellationToken token)
    {
        // Deep copies leave the caller's timeline untouched; the batches below write into these
        // same copies through the lazy slice.
        var result = timeline.Select(n => (JsonObject)n.DeepClone()).ToArray();
        var client = factory(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"));
        using var lifetime = client as IDisposable;
        // Fails before any batch if the server offers no TextGenerate node, leaving the rule path
        // as the alternative.
        if (!(await client.ObjectInfoAsync(token)).ContainsKey("TextGenerate"))
            throw new InvalidOperationException("TextGenerate fehlt in Comfy. Der Regel-Autor und importierte Drehbücher bleiben nutzbar.");
        // Batches of four keep each answer short; the prompt carries only the last 4500 characters
        // of earlier scenes for continuity.
        for (int offset = 0; offset < result.Length; offset += 4)
        {
            var slice = result.Skip(offset).Take(4);
            string prompt = "Schreibe ein abwechslungsreiches filmisches Musikvideo in Deutsch. Die globale Handlung und der gewählte Bildstil sind verbindlich. " +
                "Die Hauptfiguren behalten ihre Referenzidentität, Rollen/Kostüme dürfen zur Handlung passen. Setze die Liedzeilen in ihrer zeitlichen Reihenfolge um. " +
                "Refrains bilden Höhepunkte; Bridge und ruhige Passagen bekommen eigene Dramaturgie. Vermeide wiederholte Handlungen und wiederholte Kameraperspektiven. " +
                "Keine eingebauten Ein-/Ausblendungen. Antworte ausschließlich als JSON: {\"scenes\":[{\"index\":1,\"scene_prompt\":\"ORT: ...\\nHANDLUNG: ...\\nKAMERA: ...\\nSTIMMUNG: ...\"}]}. " +
                "Schreibe nur die angeforderten Segmentnummern, je Szene höchstens 90 Wörter.\n" +
                $"GLOBALE HANDLUNG: {JsonValues.Text(project.Data, "story_plot")}\n" +
                $"BILDSTIL: {VisualStyle.Compose(project, false)}\n" +
                $"BISHERIGE SZENEN: {new string(string.Join("\n", result.Take(offset).Select(n => JsonValues.Text(n, "scene_prompt"))).TakeLast(4500).ToArray())}\n" +
                $"ANGEFORDERTE SEGMENTE: {new JsonArray(slice.Select(n => new JsonObject {
                    ["index"]=n["index"]?.DeepClone(), ["start"]=n["start"]?.DeepClone(), ["duration"]=n["duration"]?.DeepClone(),
                    ["song_part"]=JsonValues.Text(n,"song_part"), ["lyrics"]=JsonValues.Text(n,"lyrics")
                }).ToArray()).ToJsonString()}";
            progress?.Report(new RenderProgress("Drehbuch", $"KI-Szenen {offset + 1}–{offset + slice.Count()}/{result.Length}"));
            var job = workflows.Author(prompt, 1200, Random.Shared.NextInt64(1, uint.MaxValue));
            var messages = await client.ExecuteAsync(job, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(8), progress, token);
            // Walks every string in the outputs and takes the longest one that mentions
            // scene_prompt.
            string? raw = Strings(messages["outputs"]!).OrderByDescending(s => s.Length).FirstOrDefault(s => s.Contains("scene_prompt"));
            if (raw is null) throw new InvalidDataException("KI-Antwort enthält keine Szenen.");
            // Keeps only the span from the first opening brace to the last closing brace, dropping
            // any text the model wraps around the JSON.
            int a = raw.IndexOf('{'), b = raw.LastIndexOf('}');
            var scenes = JsonNode.Parse(raw[a..(b + 1)])?["scenes"] as JsonArray ?? throw new InvalidDataException("Ungültiges Drehbuch-JSON.");
            if (scenes.Count != slice.Count()) throw new InvalidDataException("Die KI lieferte nicht alle angeforderten Szenen. Bisheriges Drehbuch bleibt erhalten.");
            foreach (var target in slice)
            {
                // Matches answers to segments by index. A missing, duplicated or
                // shorter-than-20-character scene aborts the whole call, and only earlier
                // checkpoints remain.
                var scene = scenes.Where(n => JsonValues.Number(n, "index", -1) == JsonValues.Number(target, "index")).ToArray();
                if (scene.Length != 1 || JsonValues.Text(scene[0], "scene_prompt").Length < 20) throw new InvalidDataException("Fehlende oder doppelte KI-Szenennummer.");
                target["scene_prompt"] = JsonValues.Text(scene[0], "scene_prompt");
            }
            // Rewrites the checkpoint with all segments after every batch, including those still
            // without a prompt.
            await File.WriteAllTextAsync(Path.Combine(project.WorkDirectory("author"), "draft_checkpoint.json"), new JsonObject {
                ["format"]="DravaFen Screenplay", ["segments"]=new JsonArray(result.Select(n=>n.DeepClone()).ToArray())
            }.ToJsonString(), token);
        }
        return result;
    }

    /// <summary>
    /// Yields string leaves depth-first through objects and arrays; numbers and booleans are
    /// skipped.
    /// </summary>
    static IEnumerable<string> Strings(JsonNode node)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out string? text)) yield return text!;
        if (node is JsonObject obj) foreach (var pair in obj) foreach (var child in Strings(pair.Value!)) yield return child;
        if (node is JsonArray array) foreach (var child in array) foreach (var nested in Strings(child!)) yield return nested;
    }
}


/// <summary>
/// Each call does nothing when the receiver is null or does not implement IPostProductionProgress,
/// so callers need no type checks.
/// </summary>
public static class PostWork
{
    public static void Phase(IProgress<RenderProgress>? p, string name, double total, string unit)
        => (p as IPostProductionProgress)?.Phase(name, total, unit);
    public static void Start(IProgress<RenderProgress>? p, double units = 1) => (p as IPostProductionProgress)?.StartStep(units);
    public static void End(IProgress<RenderProgress>? p) => (p as IPostProductionProgress)?.EndStep();
}
