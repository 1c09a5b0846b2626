/*
 * Turns an accepted segment video into a continuity record. AnalyzeAsync grabs six evenly spaced
 * frames and tiles them with up to two role portraits into a 3×3 contact sheet. It sends the sheet
 * through a ComfyUI workflow and hands the returned text to ParseCapture. ParseCore cuts the JSON
 * object out of the reply, falls back to RecoverFields when partial parsing is allowed, and turns
 * every continuity field into validated plain text. Merge fills only the blank stored fields and
 * records the video hash, which NeedsCapture checks so that the same video is not captured twice.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>Uses a ComfyUI vision model to build a continuity contract from chronological video frames.</summary>
public sealed class SequenceAnalysisService
{
    // NOTE: visual-only continuity analysis for fiction. Do not attempt to identify real people or copy protected character/actor identity.
    public const string Request = "Analysiere nur sichtbare Merkmale, ohne Personen zu identifizieren. Niemals Namen realer Menschen, Schauspieler, Filmfiguren oder Ähnlichkeitsvergleiche nennen. Antworte als JSON mit actor1 und actor2 als Arrays von Kleidungsobjekten, sowie extras, setting, lighting, props als Strings. Jedes Kleidungsobjekt hat exakt category, color, shape, material, details (Strings). category muss eines dieser Wörter sein: Kopfbedeckung, Oberteil, Jacke, Rüstung, Umhang, Hose, Rock, Schuhe, Handschuhe, Gürtel, Accessoire. Beschreibe KEINE Gesichter, Namen, Identitäten oder Körperformen. color: präzise Grundfarben und Position der Farbfelder, keine bloßen Lichtreflexe; shape: Schnitt, Länge, Silhouette, Kragen, Schulterform, Ärmel, Säume; material: nur eindeutig sichtbares Material, sonst leer; details: Nähte, Verschlüsse, Muster, Abzeichen und deren Position. Unbekannte Attribute leer lassen, nicht erfinden. Nutze höchstens 8 Kleidungsobjekte pro Figur. Unklare oder abwesende Figur: leeres Array. Die ersten sechs Kacheln sind chronologische Videobilder, gleiche Menschen nicht mehrfach zählen. Nur diese ersten sechs Kacheln bestimmen Kostüm, Kulisse und zusätzliche Personen. Die dritte Zeile ist KEIN Videobild: links Rollenportrait Figur 1, Mitte Rollenportrait Figur 2, rechts leer. Porträts ausschließlich zur eindeutigen Rollen-Zuordnung verwenden, niemals als weitere Personen oder Kostümvorlage zählen. Schwarze Kacheln sind leere Platzhalter. Bei fehlendem Porträt oder unsicherer Zuordnung das entsprechende actor-Feld leer lassen. Architektur, Licht und Gegenstände trotzdem aus den Videobildern erfassen. extras nur eindeutig weitere sichtbare Menschen, bei keinen weiteren Menschen: Keine weiteren Personen sichtbar. Keine Personen aus Spiegelungen, Plakaten oder Rollenporträts hinzuerfinden. setting enthält ausschließlich Architektur/Landschaft, lighting sichtbares Licht/Wetter, props unbelebte Gegenstände; keine Personennamen und keine Handlungen darin. Deutsche Ausgabe. Keine Markdownformatierung. Ausschließlich ein JSON-Objekt, keine Aufzählungsstriche außerhalb von Textwerten, keine Kommentare. Alle Feldnamen und Textwerte in doppelten Anführungszeichen; unbekannte Textfelder als leere Strings. Format: {\"actor1\":[],\"actor2\":[],\"extras\":\"\",\"setting\":\"\",\"lighting\":\"\",\"props\":\"\"}.";
    /// <summary>
    /// Supplies the video duration and single-frame extraction used for the six chronological
    /// tiles.
    /// </summary>
    private readonly MediaService media;
    private readonly WorkflowBuilder workflows;
    /// <summary>
    /// Path of the ffmpeg executable, run directly to build the black placeholder tile and the
    /// contact sheet.
    /// </summary>
    private readonly string ffmpeg;
    public SequenceAnalysisService(MediaService media, WorkflowBuilder workflows, string ffmpeg) { this.media = media; this.workflows = workflows; this.ffmpeg = ffmpeg; }

    /// <summary>
    /// Strict variant: any malformed JSON or invalid field throws, so callers get either a fully
    /// validated record or an exception.
    /// </summary>
    public static JsonObject Parse(string text) => ParseCore(text, false);

    // Manual review capture keeps an actor field empty instead of failing the
    // whole analysis when that single actor remains unidentifiable.
    public static JsonObject ParseCapture(string text) => ParseCore(text, true);

    /// <summary>
    /// The schema checked here mirrors the one demanded by Request: four string fields plus actor1
    /// and actor2 as arrays of clothing objects. Every output value is a string, so stored records
    /// never hold the raw arrays.
    /// </summary>
    private static JsonObject ParseCore(string text, bool partial)
    {
        // Model replies may wrap the object in prose, so the outermost braces are located. The
        // first '{' and the last '}' are used, which also spans any nested objects.
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        if (start < 0 || end <= start) throw new System.IO.InvalidDataException("Bildanalyse liefert kein gültiges Detail-JSON. Bestehende Details bleiben erhalten.");
        // Whitespace is normalized before parsing so that exotic space characters between tokens
        // do not make an otherwise valid reply fail.
        string json = NormalizeJsonWhitespace(text[start..(end + 1)]);
        var warnings = new JsonArray();
        JsonObject data;
        // A valid JSON value that is not an object, such as an array, is rejected even in partial
        // mode, because only JsonException triggers recovery.
        try { data = JsonNode.Parse(json) as JsonObject ?? throw new System.IO.InvalidDataException("Ungültige Bildanalyse."); }
        catch (JsonException) when (partial) { data = RecoverFields(json); warnings.Add("Die KI-Antwort enthielt einen Formatfehler. Nur eindeutig lesbare und anschließend geprüfte Felder wurden übernommen."); }
        // Built from scratch, so unexpected keys in the reply never reach the stored record.
        var result = new JsonObject();
        foreach (var field in SequenceContinuity.Fields)
        {
            try
            {
                // Every non-actor field must be a JSON string. A missing key, a number or an array
                // all fail the type test and raise the same error.
                if (field.Key is not ("actor1" or "actor2"))
                {
                    // The 2000-character cap and the identity-claim check apply to the raw value
                    // before trimming.
                    if (data[field.Key] is not JsonValue scalar || !scalar.TryGetValue(out string? value) || value.Length > 2000 || SequenceContinuity.HasIdentityClaim(value)) throw new System.IO.InvalidDataException("Bildanalyse enthält ein ungültiges Feld oder eine Identitätsvermutung: " + field.Key);
                    result[field.Key] = value.Trim();
                    continue;
                }
                // A model that consistently cannot identify an actor should use
                // the requested empty scalar instead of a cryptic rejection.
                if (data[field.Key] is JsonValue blank && blank.TryGetValue(out string? blankText) && blankText.Length == 0)
                {
                    // An empty string is accepted in place of an array, so an actor the model
                    // leaves unassigned yields an empty field rather than an error.
                    result[field.Key] = "";
                }
                else
                {
                    // More than eight items, or a prose string instead of an array, rejects the
                    // whole actor field and not just the surplus items.
                    if (data[field.Key] is not JsonArray items || items.Count > 8) throw new System.IO.InvalidDataException("Die Kostümanalyse muss Kleidungsstücke statt einer Personenbeschreibung liefern.");
                    var outfitParts = new System.Collections.Generic.List<string>();
                    foreach (var node in items)
                    {
                        // Any non-object entry, including null, invalidates the entire actor
                        // field.
                        if (node is not JsonObject item) throw new System.IO.InvalidDataException("Ein Kleidungsstück hat kein gültiges Objektformat.");
                        // The category must match one of the eleven German words exactly. Case or
                        // spelling variants fall through to the exception on the next line.
                        string category = JsonValues.Text(item, "category");
                        if (!new[] { "Kopfbedeckung", "Oberteil", "Jacke", "Rüstung", "Umhang", "Hose", "Rock", "Schuhe", "Handschuhe", "Gürtel", "Accessoire" }.Contains(category)) throw new System.IO.InvalidDataException("Unbekannte Kleidungskategorie.");
                        var attributes = new System.Collections.Generic.List<string>();
                        // All four attribute keys must be present as strings, even if empty. A
                        // missing or non-string key fails the item and with it the whole actor
                        // field.
                        foreach (var id in new[] { "color", "shape", "material", "details" })
                        {
                            if (item?[id] is not JsonValue availableValue || !availableValue.TryGetValue(out string? value) || value.Length > 400 || SequenceContinuity.HasIdentityClaim(value)) throw new System.IO.InvalidDataException("Ungültiges Kostümattribut oder Identitätsvermutung. Bisherige Details bleiben erhalten.");
                            // Blank attributes are skipped, but non-blank ones are kept untrimmed.
                            // For example, color "rot", shape "", material "Leder" and details ""
                            // become "Farbe: rot; Material: Leder".
                            if (value.Trim().Length > 0) attributes.Add((id == "color" ? "Farbe: " : id == "shape" ? "Form: " : id == "material" ? "Material: " : "Details: ") + value);
                        }
                        // An item whose four attributes are all blank is dropped, so a bare
                        // category never appears without a description.
                        if (attributes.Count > 0) outfitParts.Add(category + " (" + string.Join("; ", attributes) + ")");
                    }
                    // Items are joined with ". ", giving for example "Jacke (Farbe: rot). Hose
                    // (Form: lang)". An empty array produces an empty string.
                    result[field.Key] = string.Join(". ", outfitParts);
                }
            }
            catch (System.IO.InvalidDataException exception) when (partial) { result[field.Key] = ""; warnings.Add(field.Label + ": " + exception.Message + " Feld ausgelassen; bitte bei Bedarf ergänzen."); }
        }
        // Interactive re-analysis leaves unreadable fields empty instead of
        // aborting when only actor or secondary-scene details are unclear.
        if (partial && warnings.Count > 0) result["analysis_warnings"] = warnings;
        // Applies in both modes. Even a tolerant capture fails when every field ended up empty, so
        // a useless reply never overwrites anything.
        if (SequenceContinuity.Fields.All(f => JsonValues.Text(result, f.Key).Length == 0)) throw new System.IO.InvalidDataException("Die Analyse hat keine sicheren Details erkannt.");
        return result;
    }

    // Promptclouds can overrun the generator token budget mid-string. Recover
    // only complete, explicitly named fields and never accept partial values.
    private static JsonObject RecoverFields(string json)
    {
        // Only the known continuity keys are collected. Other keys at the top level are ignored.
        HashSet<string> names = SequenceContinuity.Fields.Select(f => f.Key).ToHashSet();
        var candidates = new Dictionary<string, List<int>>();
        // depth counts open objects and arrays counts open arrays. Together they mark a key at
        // depth 1 with no open array as a top-level property of the outer object.
        int depth = 0, arrays = 0;
        for (int i = 0; i < json.Length; i++)
        {
            // Braces and brackets are counted only outside strings, because the inner loop below
            // consumes every string body, including its escapes.
            if (json[i] == '{') { depth++; continue; }
            if (json[i] == '}') { depth--; continue; }
            if (json[i] == '[') { arrays++; continue; }
            if (json[i] == ']') { arrays--; continue; }
            if (json[i] != '"') continue;
            // start keeps the opening quote so that the whole literal can be deserialized later,
            // escapes included.
            int start = i++;
            bool escaped = false;
            for (; i < json.Length; i++)
            {
                // A backslash escapes exactly the next character, so \" does not end the string
                // and \\ does not escape the following quote.
                if (escaped) { escaped = false; continue; }
                if (json[i] == '\\') escaped = true;
                else if (json[i] == '"') break;
            }
            // An unterminated string means the text was cut off. Scanning stops, and only keys
            // already found are considered.
            if (i == json.Length) break;
            if (depth == 1 && arrays == 0)
            {
                int j = i + 1;
                while (j < json.Length && char.IsWhiteSpace(json[j])) j++;
                // A string not followed by a colon is a value rather than a key and is skipped.
                if (j >= json.Length || json[j] != ':') continue;
                string? name;
                // The key literal is decoded as JSON so that escaped spellings still match the
                // expected names. A malformed literal is ignored.
                try { name = JsonSerializer.Deserialize<string>(json[start..(i + 1)]); } catch (JsonException) { continue; }
                if (name != null && names.Contains(name))
                {
                    if (!candidates.TryGetValue(name, out var positions)) candidates[name] = positions = new List<int>();
                    // Stores the offset just past the colon, where the key's value begins.
                    positions.Add(j + 1);
                }
            }
        }
        var recovered = new JsonObject();
        // A key seen more than once is ambiguous and is dropped entirely rather than guessing
        // which occurrence to trust.
        foreach (var entry in candidates.Where(p => p.Value.Count == 1))
        {
            try
            {
                // Parsing starts at the value and runs to the end of the text. The reader consumes
                // one complete value, so text after it does not matter, but a value cut off
                // mid-way throws and is skipped.
                var bytes = System.Text.Encoding.UTF8.GetBytes(json[entry.Value[0]..]);
                var reader = new Utf8JsonReader(bytes);
                recovered[entry.Key] = JsonNode.Parse(ref reader);
            }
            catch (JsonException) { }
        }
        // May be empty or partial. ParseCore then treats absent keys as invalid fields and reports
        // a warning for each.
        return recovered;
    }

    // Some vision nodes emit unusual whitespace outside their JSON strings.
    // JsonNode deliberately preserves keys, so rewrite only outer layout whitespace.
    private static string NormalizeJsonWhitespace(string json)
    {
        // The output has the same length as the input because each character maps to exactly one
        // character.
        var result = new System.Text.StringBuilder(json.Length);
        bool inString = false, escaped = false;
        foreach (var item in json)
        {
            // Inside a string literal every character is copied unchanged, so whitespace within
            // values and keys is never altered.
            if (inString)
            {
                result.Append(item);
                if (escaped) escaped = false;
                else if (item == '\\') escaped = true;
                else if (item == '"') inString = false;
                continue;
            }
            if (item == '"') inString = true;
            // Ordinary JSON whitespace is kept as is. Other Unicode whitespace and the byte-order
            // mark U+FEFF outside strings become a plain space, which the JSON parser accepts.
            bool layout = !inString && (char.IsWhiteSpace(item) || item == '\uFEFF') && item is not (' ' or '\t' or '\n' or '\r');
            result.Append(layout ? ' ' : item);
        }
        return result.ToString();
    }

    /// <summary>
    /// Detected values fill only fields that are blank or whitespace in the stored record. Text
    /// already in the record always wins over a new analysis.
    /// </summary>
    public static JsonObject Merge(JsonObject existing, JsonObject detected, string hash, int segment)
    {
        // The existing object is cloned so the caller's record is not changed, and detected nodes
        // are copied as text so no node gets two parents.
        var result = (JsonObject)existing.DeepClone();
        foreach (var field in SequenceContinuity.Fields) if (string.IsNullOrWhiteSpace(JsonValues.Text(result, field.Key))) result[field.Key] = JsonValues.Text(detected, field.Key);
        // Written back explicitly, so the merged record always carries a boolean enabled value
        // taken from the existing record.
        result["enabled"] = JsonValues.Flag(existing, "enabled");
        var sources = result["analysis_sources"] as JsonArray ?? new JsonArray();
        if (result["analysis_sources"] == null) result["analysis_sources"] = sources;
        // The same hash is recorded only once. Analysing an unchanged video again leaves the
        // source list as it is, and the timestamp is in round-trip ISO 8601 format.
        if (!sources.OfType<JsonObject>().Any(s => JsonValues.Text(s, "sha256") == hash)) sources.Add(new JsonObject { ["sha256"] = hash, ["segment"] = segment, ["captured_utc"] = DateTime.UtcNow.ToString("O") });
        result["analysis_format"] = 2;
        return result;
    }

    /// <summary>
    /// True only when auto capture is on, continuity is enabled, this video hash is not yet listed
    /// as a source, and at least one field is still blank. Once every field is filled or the hash
    /// is listed, no further capture runs.
    /// </summary>
    public static bool NeedsCapture(JsonObject existing, string hash) => JsonValues.Flag(existing, "auto_capture") && SequenceContinuity.IsEnabled(existing) && (existing["analysis_sources"] is not JsonArray sources || sources.OfType<JsonObject>().All(source => JsonValues.Text(source, "sha256") != hash)) && SequenceContinuity.Fields.Any(f => string.IsNullOrWhiteSpace(JsonValues.Text(existing, f.Key)));

    public async Task<JsonObject> AnalyzeAsync(ProjectDocument project, int index, IProgress<RenderProgress>? progress, CancellationToken token, bool replace = false, string? selectedVideo = null)
    {
        var segment = project.Segments[index];
        // A selectedVideo lets any chosen file be analysed. Without one, the segment must already
        // be accepted as raw_ok.
        if (selectedVideo == null && segment.Status != "raw_ok") throw new InvalidOperationException("Zuerst das gewünschte Video mit ✓ übernehmen oder als raw_ok markieren.");
        string video = ResolveSource(project, index, selectedVideo);
        if (!File.Exists(video)) throw new FileNotFoundException("Akzeptiertes Segmentvideo fehlt.", video);
        // The hash is taken before any work starts and compared again after the model answers, to
        // detect a file replaced in between.
        string hash = VideoRoleReferences.Hash(video);
        using var comfy = new ComfyClient(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"), null, true);
        var info = await comfy.ObjectInfoAsync(token);
        // The workflow feeds an image into TextGenerate, so a server whose node lacks an image
        // input, whether optional or required, is rejected before any frames are extracted.
        if (info["TextGenerate"]?["input"]?["optional"]?["image"] == null && info["TextGenerate"]?["input"]?["required"]?["image"] == null) throw new InvalidOperationException("Automatische Sequenzdetails benötigen Comfys TextGenerate mit Bildeingang. Comfy aktualisieren; gespeicherte Details und Videos bleiben erhalten.");
        // Each run gets its own GUID folder, so concurrent or repeated analyses never overwrite
        // each other's frames, sheet or logs.
        string work = Path.Combine(project.WorkDirectory("continuity"), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        double duration = await media.DurationAsync(video, token); if (!double.IsFinite(duration) || duration <= 0) throw new InvalidDataException("Ungültige Videolänge.");
        var frames = new System.Collections.Generic.List<string>();
        for (int i = 0; i < 6; i++)
        {
            progress?.Report(new RenderProgress("Sequenzanalyse", $"Videobild {i + 1}/6 vorbereiten …"));
            string frame = Path.Combine(work, $"frame_{i}.png");
            // Frames are taken at the midpoints of six equal slices. For a 12 s video that gives
            // 1, 3, 5, 7, 9 and 11 s. The cap of duration minus 0.05 s, floored at 0, keeps each
            // seek inside very short clips.
            await media.ImageAtAsync(video, Math.Min(duration * (i + .5) / 6, Math.Max(0, duration - .05)), frame, token);
            frames.Add(frame);
        }
        string blank = Path.Combine(work, "blank.png");
        // A black 512×288 image fills tiles that have no portrait and the unused last tile.
        await MediaService.RunAsync(ffmpeg, [.. "-y -v error -f lavfi -i color=black:s=512x288 -frames:v 1".Split(' '), blank], token);
        // The analyzer also sees stored role portraits on an explicitly
        // separate row below the six chronological video frames. This keeps
        // appearance continuity visual instead of adding long identity prose.
        var portraitSources = new string?[2];
        // Portraits come from the automatic scene-role plans when that mode is on, otherwise from
        // the hero and hero2 assets.
        if (AutomaticSceneRoles.Enabled(project, segment))
        {
            try
            {
                var plans = AutomaticSceneRoles.Resolve(project, segment);
                // At most two plans are used, and each plan's primary path becomes the portrait
                // for the matching role slot.
                for (int planIndex = 0; planIndex < Math.Min(plans.Count, portraitSources.Length); planIndex++) portraitSources[planIndex] = project.Resolve(JsonValues.Text(plans[planIndex], "primary"));
            }
            catch (Exception error) when (error is InvalidDataException or System.IO.IOException or UnauthorizedAccessException)
            {
                // A failure to resolve roles only drops the portraits, and the six video frames
                // are still analysed.
                progress?.Report(new RenderProgress("Analysehinweis", "Rollenporträts ausgelassen. " + error.Message + " Die Videoanalyse läuft weiter."));
            }
        }
        else for (int actor = 1; actor <= portraitSources.Length; actor++)
        {
            string id = actor == 1 ? "hero" : "hero2";
            // A role without its asset file is skipped, so its slot later falls back to the blank
            // tile.
            if (!File.Exists(project.Asset(id))) continue;
            try { portraitSources[actor - 1] = RenderCoordinator.IdentityPortrait(project, actor); }
            catch (Exception error) when (error is InvalidDataException or System.IO.IOException or UnauthorizedAccessException)
            {
                progress?.Report(new RenderProgress("Analysehinweis", $"Porträt für Figur {actor} ausgelassen. {error.Message} Die Videoanalyse läuft weiter."));
            }
        }
        // Missing files are replaced by the blank image, so the sheet always has exactly nine
        // inputs in the fixed order the prompt describes.
        foreach (var source in portraitSources) frames.Add(source != null && File.Exists(source) ? source : blank);
        frames.Add(blank);
        // Limits the filter graph to one thread for each run.
        var ffmpegArgs = new System.Collections.Generic.List<string> { "-y", "-v", "error", "-filter_complex_threads", "1" };
        foreach (var frame in frames) ffmpegArgs.AddRange(["-i", frame]);
        // Each input is fitted inside 512×288 while keeping its aspect ratio, then centred on
        // padding, so portraits of any shape fill a uniform tile.
        string layout = string.Join(";", Enumerable.Range(0,9).Select(i=>$"[{i}:v]scale=512:288:force_original_aspect_ratio=decrease,pad=512:288:(ow-iw)/2:(oh-ih)/2,setsar=1,format=rgb24[t{i}]"));
        // The nine tiles form a 1536×864 grid. Rows 1 and 2 hold the video frames in time order,
        // and row 3 holds portrait 1, portrait 2 and the blank tile.
        layout += ";" + string.Concat(Enumerable.Range(0,9).Select(i=>$"[t{i}]")) + "xstack=inputs=9:layout=0_0|512_0|1024_0|0_288|512_288|1024_288|0_576|512_576|1024_576[out]";
        string sheet = Path.Combine(work, "contact_sheet.png");
        ffmpegArgs.AddRange(["-filter_complex", layout, "-map", "[out]", "-frames:v", "1", sheet]);
        await MediaService.RunAsync(ffmpeg, ffmpegArgs, token);
        progress?.Report(new RenderProgress("Sequenzanalyse", "Comfy liest Kostüme, Personen und Umgebung …"));
        // The upload gets a unique remote name, so runs do not overwrite each other's images on
        // the server.
        string remote = await comfy.UploadAsync(sheet, $"continuity_{Guid.NewGuid():N}.png", token);
        var graph = workflows.ContinuityAnalysis(remote);
        await File.WriteAllTextAsync(Path.Combine(work, "workflow.json"), graph.ToJsonString(), token);
        // Execution is bounded at eight minutes in addition to the caller's cancellation token.
        var history = await comfy.ExecuteAsync(graph, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(8), progress, token);
        await File.WriteAllTextAsync(Path.Combine(work, "history.json"), history.ToJsonString(), token);
        // Takes the first string in the CS_AUTHOR_RESULT node outputs that mentions the setting
        // key, skipping other text the node may emit.
        string text = Strings(history["outputs"]?["CS_AUTHOR_RESULT"]).FirstOrDefault(s => s.Contains("\"setting\"")) ?? throw new System.IO.InvalidDataException("Bildanalyse hat keine Sequenzdetails ausgegeben.");
        // The raw reply, the workflow and the history are written to the work folder before
        // parsing, so a rejected answer can still be inspected.
        await File.WriteAllTextAsync(Path.Combine(work, "analysis_response.txt"), text, token);
        // Uses the tolerant parser, so individual bad fields become empty with warnings instead of
        // failing the whole run.
        var detected = ParseCapture(text);
        if (detected["analysis_warnings"] is JsonArray warnings) foreach (var warning in warnings) progress?.Report(new RenderProgress("Analysehinweis", warning?.GetValue<string>() ?? ""));
        // Do not save continuity details derived from a video that changed
        // while analysis was running; the contact sheet may belong to a later
        // version while its timestamp/hash would now identify the selected one.
        if (hash != VideoRoleReferences.Hash(video)) throw new InvalidOperationException("Das Quellvideo wurde während der Analyse geändert.");
        // The stored record is read only after the model has answered, so edits made during the
        // run are the ones merged into.
        var baseline = SequenceContinuity.Read(project, index);
        // A regeneration intentionally starts from a blank contract. Clearing
        // the stored hashes also lets the same visual evidence produce a new
        // reviewed draft instead of being skipped as already analyzed.
        if (replace) foreach (var field in SequenceContinuity.Fields) baseline[field.Key] = "";
        // segment.Index is recorded alongside the hash in the source entry.
        var merged = Merge(baseline, detected, hash, segment.Index);
        // Surface model uncertainty in the reviewed form. JSON comments are not
        // used because they would become literal project/video prompt text.
        if (detected["analysis_warnings"] is JsonArray detectedWarnings) merged["analysis_warnings"] = detectedWarnings.DeepClone();
        // The merged record is only saved as a file in the work folder and returned, and the
        // caller decides whether to store it.
        await File.WriteAllTextAsync(Path.Combine(work, "analysis_details.json"), merged.ToJsonString(), token);
        return merged;
    }

    // Automatic capture waits for the render-action lock. Resolve the video at
    // execution time so the selection made immediately before queuing applies.
    public static string ResolveSource(ProjectDocument project, int index, string? selectedVideo = null)
    {
        // Repeats the acceptance rule from AnalyzeAsync because this method is also called on its
        // own.
        var segment = project.Segments[index];
        if (selectedVideo == null && segment.Status != "raw_ok") throw new InvalidOperationException("Automatische Erfassung benötigt ein akzeptiertes Video.");
        // An explicit selection overrides the segment's stored video path, and both are resolved
        // relative to the project.
        string video = project.Resolve(selectedVideo ?? segment.Video);
        if (!File.Exists(video)) throw new FileNotFoundException("Kein vorhandenes Quellvideo ausgewählt. Bitte zuerst eine Videoversion des Segments auswählen.", video);
        return video;
    }

    /// <summary>
    /// Walks the node depth-first and yields every string value it finds, in property and array
    /// order. Non-string scalars are skipped.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node) { if (node is JsonValue v && v.TryGetValue(out string? s)) yield return s; if (node is JsonObject o) foreach (var child in o) foreach (var text in Strings(child.Value)) yield return text; if (node is JsonArray a) foreach (var child in a) foreach (var text in Strings(child)) yield return text; }
}
