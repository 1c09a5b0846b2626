/*
 * Asks a text server on the local machine for a JSON story draft and returns its text together
 * with the model used. It returns null when no server answers or no usable model is installed. It
 * checks that the configured address is plain HTTP on a loopback host, lists the installed models
 * with a short probe, picks one, then posts a single non-streaming generate request. Bad
 * configuration and empty output throw instead.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class LocalStoryModel
{
    public sealed record Answer(string Text, string Model);

    public static async Task<Answer?> TryGenerateAsync(ProjectDocument project, string request,
        IProgress<RenderProgress>? progress, CancellationToken cancellationToken)
    {
        var baseUri = JsonValues.Text(project.Data, "author_ollama_url", "http://127.0.0.1:11434")
            .TrimEnd('/');
        // A non-http scheme or a host outside the listed loopback names throws rather than
        // returning null, so a bad address is reported.
        if (!Uri.TryCreate(baseUri, UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttp
            || endpoint.Host is not ("127.0.0.1" or "localhost" or "::1"))
            throw new InvalidOperationException("Der lokale Text-KI-Server muss auf localhost laufen. Es werden keine externen KI-Dienste verwendet.");
        // The trailing slash makes relative paths such as api/tags append to the base path instead
        // of replacing its last segment.
        using var http = new HttpClient { BaseAddress = new Uri(baseUri + "/"), Timeout = TimeSpan.FromMinutes(20) };
        JsonObject? tags;
        try
        {
            using var detection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Caps the model listing at three seconds so that a missing server fails fast.
            detection.CancelAfter(TimeSpan.FromSeconds(3));
            tags = await http.GetFromJsonAsync<JsonObject>("api/tags", detection.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
        var models = (tags?["models"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(x => JsonValues.Text(x, "name"))
            .Where(x => x.Length > 0)
            .ToArray();
        // Names containing embed are removed before the empty check, so a server listing only such
        // models yields null.
        models = models.Where(name => !name.Contains("embed", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (models.Length == 0) return null;
        var preferred = JsonValues.Text(project.Data, "author_ollama_model", "").Trim();
        // A configured name must match case-insensitively or the call throws. Otherwise the order
        // is qwen with 7b, qwen with 3b, any instruct model, then the first listed. Example: with
        // llama3 and qwen2.5:3b-instruct installed, the second is chosen.
        var model = preferred.Length > 0
            ? models.FirstOrDefault(x => x.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Das konfigurierte lokale Textmodell '{preferred}' ist nicht installiert.")
            : (models.FirstOrDefault(x => x.Contains("qwen", StringComparison.OrdinalIgnoreCase) && x.Contains("7b", StringComparison.OrdinalIgnoreCase))
            ?? models.FirstOrDefault(x => x.Contains("qwen", StringComparison.OrdinalIgnoreCase) && x.Contains("3b", StringComparison.OrdinalIgnoreCase))
            ?? models.FirstOrDefault(x => x.Contains("instruct", StringComparison.OrdinalIgnoreCase))
            ?? models[0]);
        progress?.Report(new RenderProgress("Drehbuch", $"Lokale Text-KI: {model} · erst Handlungsbogen, danach Szenen.", null));
        var body = new JsonObject
        {
            ["model"] = model,
            ["prompt"] = request,
            ["stream"] = false,
            ["format"] = "json",
            ["keep_alive"] = "5m",
            ["options"] = new JsonObject { ["temperature"] = 0.55, ["num_predict"] = 2500, ["num_ctx"] = 16384 }
        };
        // Only the caller's token applies here, so generation can run until the 20-minute client
        // timeout.
        using var answer = await http.PostAsJsonAsync("api/generate", body, cancellationToken);
        answer.EnsureSuccessStatusCode();
        var reply = await answer.Content.ReadFromJsonAsync<JsonObject>(cancellationToken);
        // A null reply or a blank response field throws instead of returning null.
        var text = reply is null ? "" : JsonValues.Text(reply, "response", "").Trim();
        return text.Length == 0
            ? throw new InvalidDataException("Der lokale Textgenerator hat keinen Handlungsbogen zurückgegeben.")
            : new(text, model);
    }
}
