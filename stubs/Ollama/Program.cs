/*
 * Stand-in for a local Ollama text server, used because no text model can run here. It is NOT a
 * language model: it serves the three calls DravaFen makes (GET /, GET api/tags, POST api/generate)
 * and builds its answer from the story prompt of StoryFirstAuthor. It reads the requested block
 * count ("Gib genau N Blöcke"), the lyrics, the music sections with their times, the song length,
 * the plot and the released roles, and returns {"beats":[...]} with one block per request: places
 * and situations from the plot sentences, literal chronological lyric anchors (or 'instrumental'
 * in instrumental sections) and the roles named in the plot. Unknown models get 404, malformed
 * requests 400, with {"error": ...} bodies as the real API sends them.
 * Models: --models name1,name2 (or the environment variable "models"), default qwen2.5:7b-instruct.
 * Start: dotnet run --project stubs/Ollama --urls http://127.0.0.1:11434
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var models = (app.Configuration["models"] ?? "qwen2.5:7b-instruct").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var started = DateTime.UtcNow;

app.MapGet("/", () => "Ollama is running");
app.MapGet("/api/tags", () => Results.Json(new JsonObject
{
    ["models"] = new JsonArray(models.Select(name => (JsonNode)new JsonObject
    {
        ["name"] = name,
        ["model"] = name,
        ["modified_at"] = started.ToString("O"),
        ["size"] = 0,
        ["digest"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name))),
    }).ToArray())
}));
app.MapPost("/api/generate", async (HttpContext context) =>
{
    JsonObject? body;
    try { body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject; }
    catch (JsonException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
    if (body is null) return Results.Json(new { error = "request body must be a JSON object" }, statusCode: 400);
    var requested = body["model"] is JsonValue m && m.TryGetValue<string>(out var s) ? s : "";
    if (requested.Length == 0) return Results.Json(new { error = "model is required" }, statusCode: 400);
    var model = models.FirstOrDefault(x => x == requested || x == requested + ":latest");
    if (model is null) return Results.Json(new { error = $"model '{requested}' not found" }, statusCode: 404);
    var prompt = body["prompt"] is JsonValue p && p.TryGetValue<string>(out var t) ? t : "";
    var created = DateTime.UtcNow.ToString("O");
    // An empty prompt only loads the model, as the real server does.
    if (prompt.Length == 0) return Results.Json(new { model, created_at = created, response = "", done = true, done_reason = "load" });
    var text = Story.Answer(prompt);
    // Without "stream": false the real server streams newline-delimited JSON chunks.
    if (body["stream"] is JsonValue st && st.TryGetValue<bool>(out var stream) && !stream)
        return Results.Json(new { model, created_at = created, response = text, done = true, done_reason = "stop" });
    var lines = JsonSerializer.Serialize(new { model, created_at = created, response = text, done = false }) + "\n"
        + JsonSerializer.Serialize(new { model, created_at = created, response = "", done = true, done_reason = "stop" }) + "\n";
    return Results.Text(lines, "application/x-ndjson");
});
app.Run();

static class Story
{
    const string Headers = "SCHNITTEMPO|GLOBALE HANDLUNG|LIEDTEXT|LIEDTEXT MIT ZEITMARKEN|MUSIKDAUER|MUSIKABSCHNITTE|FREIGEGEBENE ROLLEN|STIL|AVOID|PROJEKTBEZOGENES AVOID";

    /// <summary>Text after "NAME: " up to the next known prompt header, without cut markers.</summary>
    static string Field(string prompt, string name)
    {
        var match = Regex.Match(prompt, $@"(?:^|\n){name}: (.*?)(?=\n(?:{Headers}): |\z)", RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Value.Replace(" [gekürzt]", "").Trim() : "";
    }

    static double Number(string text) => double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

    static string Words(string text, int count) => string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(count));

    public static string Answer(string prompt)
    {
        var sections = Regex.Matches(Field(prompt, "MUSIKABSCHNITTE"), @"([\d.,]+)-([\d.,]+) s: (.*?) \((\w+)\)")
            .Select(m => (Start: Number(m.Groups[1].Value), End: Number(m.Groups[2].Value), Label: m.Groups[3].Value, Kind: m.Groups[4].Value)).ToArray();
        var count = Regex.Match(prompt, @"Gib genau (\d+) (?:Handlungs)?[Bb]löcke") is { Success: true } c ? int.Parse(c.Groups[1].Value) : Math.Max(1, sections.Length);
        var durationMatch = Regex.Match(Field(prompt, "MUSIKDAUER"), @"[\d.,]+");
        var duration = durationMatch.Success ? Number(durationMatch.Value) : sections.Select(x => x.End).DefaultIfEmpty(count).Max();
        // Plain lyrics first; otherwise the sung text of the timed lines "a–b s · Label: text".
        var lyrics = Field(prompt, "LIEDTEXT");
        if (lyrics.Length == 0) lyrics = string.Join("\n", Regex.Matches(Field(prompt, "LIEDTEXT MIT ZEITMARKEN"), @"· [^:\n]*: (.*)").Select(m => m.Groups[1].Value));
        var lines = lyrics.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(l => l.Any(char.IsLetterOrDigit)).ToArray();
        var tokens = Regex.Matches(lyrics, @"\S+").Select(m => m.Value).Where(w => w.Any(char.IsLetterOrDigit)).ToArray();
        var sentences = Regex.Split(Field(prompt, "GLOBALE HANDLUNG"), @"(?<=[.!?])\s+|\n+").Select(x => x.Trim()).Where(x => x.Length > 3).ToArray();
        var roles = Field(prompt, "FREIGEGEBENE ROLLEN").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each block covers an equal share of the song; the section at its middle decides its kind.
        var kinds = Enumerable.Range(0, count).Select(i =>
        {
            var middle = (i + 0.5) * duration / count;
            var index = Array.FindIndex(sections, x => x.Start <= middle && middle < x.End);
            return index < 0 ? (Label: "Musik", Kind: "verse") : (sections[index].Label, sections[index].Kind);
        }).ToArray();
        var sung = kinds.Select(k => tokens.Length > 0 && k.Kind is not ("instrumental" or "intro" or "outro")).ToArray();
        var sungCount = sung.Count(x => x);
        // Anchors start at lyric lines when there are enough of them for the sung blocks, else at words.
        var units = lines.Length >= sungCount ? lines : tokens;
        var beats = new JsonArray();
        var place = "Schauplatz der Handlung";
        var sungIndex = 0;
        for (var i = 0; i < count; i++)
        {
            var setup = sentences.Length > 0 ? sentences[i * sentences.Length / count] : $"{kinds[i].Label}: Die Hauptfigur steht am Ausgangspunkt dieses Abschnitts.";
            var consequence = sentences.Length > 0 ? sentences[Math.Min(sentences.Length - 1, i * sentences.Length / count + 1)] : "Die Lage hat sich sichtbar verändert.";
            var found = Regex.Match(setup, @"\b(?:im|am|ins|in d(?:en|ie|as|er)|in eine[mnr]?|auf d(?:en|ie|as|em|er)|an d(?:en|ie|as|er)|vor d(?:en|ie|as|em|er)|zu[mr]) (\p{Lu}\p{L}+)");
            if (found.Success) place = found.Groups[1].Value;
            var who = roles.FirstOrDefault(r => setup.Contains(r, StringComparison.OrdinalIgnoreCase)) ?? roles.FirstOrDefault();
            // Sung blocks take consecutive slices of the lyrics, so anchors stay literal and in order;
            // with fewer words than sung blocks, blocks left without a word become instrumental.
            var focus = "instrumental";
            if (sung[i])
            {
                var from = sungIndex * units.Length / sungCount;
                var to = ++sungIndex * units.Length / sungCount;
                if (to > from) focus = Words(string.Join(" ", units[from..to]), 5);
            }
            var actor = who ?? "Die Hauptfigur";
            var action = focus == "instrumental"
                ? $"{actor} bewegt sich ohne Gesang durch den Schauplatz {place} und sucht mit den Händen nach dem nächsten Hinweis."
                : kinds[i].Kind is "chorus" or "final"
                    ? $"{actor} dreht sich zur Kamera, singt „{focus}“ und hebt dabei entschlossen die Arme."
                    : $"{actor} geht weiter durch den Schauplatz {place} und zeigt „{focus}“ mit einer deutlichen Geste.";
            beats.Add(new JsonObject
            {
                ["place"] = place,
                ["setup"] = Words(setup, 25),
                ["action"] = Words(action, 25),
                ["consequence"] = Words(consequence, 25),
                ["lyric_focus"] = focus,
                ["roles"] = new JsonArray(who is null ? [] : [JsonValue.Create(who)]),
            });
        }
        return new JsonObject { ["beats"] = beats }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
