/*
 * Stand-in for a local Ollama text server, used because no text model can run here. It is NOT a
 * language model: it serves the three calls DravaFen makes (GET /, GET api/tags, POST api/generate)
 * and builds its answer from the story prompt of StoryFirstAuthor (StoryAnswer.cs, shared with the
 * ComfyUI stand-in). It reads the requested block count ("Gib genau N Blöcke"), the lyrics, the
 * music sections with their times, the song length, the plot and the released roles, and returns
 * {"beats":[...]} with one block per request: places and situations from the plot sentences,
 * literal chronological lyric anchors (or 'instrumental' in instrumental sections) and the roles
 * named in the plot. Unknown models get 404, malformed
 * requests 400, with {"error": ...} bodies as the real API sends them.
 * Models: --models name1,name2 (or the environment variable "models"), default qwen2.5:7b-instruct.
 * Start: dotnet run --project stubs/Ollama --urls http://127.0.0.1:11434
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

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
    var text = StoryAnswer.Build(prompt);
    // Without "stream": false the real server streams newline-delimited JSON chunks.
    if (body["stream"] is JsonValue st && st.TryGetValue<bool>(out var stream) && !stream)
        return Results.Json(new { model, created_at = created, response = text, done = true, done_reason = "stop" });
    var lines = JsonSerializer.Serialize(new { model, created_at = created, response = text, done = false }) + "\n"
        + JsonSerializer.Serialize(new { model, created_at = created, response = "", done = true, done_reason = "stop" }) + "\n";
    return Results.Text(lines, "application/x-ndjson");
});
app.Run();
