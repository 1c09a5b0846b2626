/*
 * Uploads inputs to a Comfy server, submits a node graph, follows the job until it finishes and
 * downloads the output files, all over one HttpClient. ExecuteAsync posts the graph and then polls
 * the job's history once a second. Alongside it, an optional WebSocket reader turns live executing
 * and progress messages into progress reports. The two share the prompt id returned by the server
 * and a flag that stops polling from reporting elapsed time once node progress arrives. When the
 * deadline expires or the caller cancels, the job is deleted from the queue and interrupted if it
 * is running. Files walks a finished history entry for file references that DownloadAsync then
 * fetches.
 */
using System.IO.Compression;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Net.WebSockets;
using DravaFen.Application;
using DravaFen.Domain;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

public sealed class ComfyClient : IComfyClient, IDisposable
{
    private readonly HttpClient http;
    private readonly bool enableSocket;

    public ComfyClient(string url, HttpMessageHandler? handler = null, bool enableSocket = true)
    {
        // Only absolute http or https addresses pass, because the socket address later maps the
        // scheme to ws or wss.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Ungültige Comfy-Adresse.");
        http = handler is null ? new() : new(handler);
        this.enableSocket = enableSocket;
        http.BaseAddress = new Uri(url.TrimEnd('/') + "/");
        // This limit applies to each single request, while the limit for a whole job comes from
        // the timeout passed to ExecuteAsync.
        http.Timeout = TimeSpan.FromMinutes(15);
    }

    public async Task<JsonObject> ObjectInfoAsync(CancellationToken token)
        => await GetAsync("object_info", token);

    private async Task<JsonObject> GetAsync(string path, CancellationToken token)
    {
        using var response = await http.GetAsync(path, token);
        response.EnsureSuccessStatusCode();
        // A reply that parses to an array, a literal or null is rejected here.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(token)) as JsonObject
               ?? throw new InvalidDataException("Ungültige Comfy-Antwort.");
    }

    public async Task<string> UploadAsync(string localPath, string uniqueName, CancellationToken token)
    {
        await using var input = File.OpenRead(localPath);
        using var form = new MultipartFormDataContent();
        form.Add(new StreamContent(input), "image", uniqueName);
        form.Add(new StringContent("input"), "type");
        // Uploading with an existing name replaces the server's copy.
        form.Add(new StringContent("true"), "overwrite");
        using var response = await http.PostAsync("upload/image", form, token);
        response.EnsureSuccessStatusCode();
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync(token));
        var sub = JsonValues.Text(result, "subfolder", "");
        // Builds the reference the server uses for the stored file, falling back to uniqueName for
        // the name, so subfolder "clips" and name "a.png" give "clips/a.png" and an empty
        // subfolder gives just the name.
        return (sub.Length > 0 ? sub + "/" : "") + JsonValues.Text(result, "name", uniqueName);
    }

    public async Task<JsonObject> ExecuteAsync(JsonObject graph, string promptId, TimeSpan timeout,
        IProgress<RenderProgress>? progress, CancellationToken token)
    {
        // The deadline fires on caller cancellation or on timeout, and the catch below tells the
        // two apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        // A fresh client id per call keeps the socket subscription separate from other runs.
        var client = Guid.NewGuid().ToString("N");
        var actualId = promptId;
        // Linked to the deadline so the reader stops on timeout, and cancelled separately in
        // finally to stop it on success.
        using var socketStop = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        int receivedNodeProgress = 0;
        var socketTask = enableSocket
            ? ReadSocketAsync(client, () => Volatile.Read(ref actualId), graph, progress, ready,
                () => Interlocked.Exchange(ref receivedNodeProgress, 1), socketStop.Token)
            : Task.CompletedTask;
        try
        {
            if (enableSocket)
            {
                // Submission waits up to two seconds for the socket to connect so early messages
                // are not missed, and a reader that has already ended does not hold it back.
                await Task.WhenAny(ready.Task, socketTask, Task.Delay(TimeSpan.FromSeconds(2), deadline.Token));
            }
            progress?.Report(new RenderProgress("Comfy", "Auftrag wird übergeben …", null));
            // The graph is cloned because a JsonNode can have only one parent, and the reader
            // still looks up node titles in the original.
            var payload = new JsonObject { ["prompt"] = graph.DeepClone(), ["client_id"] = client, ["prompt_id"] = promptId };
            using var response = await http.PostAsJsonAsync("prompt", payload, deadline.Token);
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(deadline.Token));
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Comfy lehnt den Auftrag ab: " + body?.ToJsonString());
            // The server may report a different id, and it is written atomically because the
            // socket filter reads it from another thread.
            Volatile.Write(ref actualId, JsonValues.Text(body, "prompt_id", promptId));
            var watch = Stopwatch.StartNew();
            DateTime? offline = null;
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                try
                {
                    var historyResponse = await GetAsync("history/" + Uri.EscapeDataString(actualId), deadline.Token);
                    offline = null;
                    if (historyResponse[actualId] is JsonObject entry)
                    {
                        var status = entry["status"];
                        if (JsonValues.Text(status, "status_str") == "error")
                            throw new InvalidOperationException("Comfy-Ausführung fehlgeschlagen: " + status?.ToJsonString());
                        // The job counts as finished when the status says completed or when the
                        // entry already holds non-empty outputs.
                        if (JsonValues.Flag(status, "completed") || entry["outputs"] is JsonObject { Count: > 0 })
                            return entry;
                    }
                    // The elapsed-time line only appears until the socket has delivered node
                    // progress, and it shows at most the first eight characters of the id.
                    if (Volatile.Read(ref receivedNodeProgress) == 0)
                        progress?.Report(new RenderProgress("Comfy", $"Auftrag {actualId[..Math.Min(8, actualId.Length)]} · {watch.Elapsed:mm\\:ss}", null));
                }
                catch (HttpRequestException)
                {
                    // Any successful poll clears the outage start, so only five minutes of
                    // continuous failures rethrow the HttpRequestException.
                    offline ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - offline > TimeSpan.FromMinutes(5))
                        throw;
                    progress?.Report(new RenderProgress("Verbindung", "Comfy vorübergehend nicht erreichbar; derselbe Auftrag wird weiter verfolgt.", null));
                }
                await Task.Delay(1000, deadline.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // The job is also withdrawn when the caller cancels, and if submission never got an
            // answer the id is still the requested promptId.
            await CancelOwnedAsync(actualId);
            // If the caller's token is not cancelled, only the timeout can have fired, so a
            // TimeoutException replaces the cancellation.
            if (!token.IsCancellationRequested)
                throw new TimeoutException("Comfy-Zeitlimit erreicht. Der eigene Auftrag wurde zum Abbruch gemeldet.");
            throw;
        }
        finally
        {
            socketStop.Cancel();
            // The reader swallows its own network and JSON errors, so awaiting it can only surface
            // cancellation.
            try { await socketTask; } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Reads socket messages until cancellation, close or error, keeping only those for this
    /// prompt. It reports node titles and sampling steps and calls markNodeProgress for each.
    /// </summary>
    private async Task ReadSocketAsync(string client, Func<string> promptId, JsonObject graph,
        IProgress<RenderProgress>? progress, TaskCompletionSource<bool> ready, Action markNodeProgress, CancellationToken token)
    {
        try
        {
            using var socket = new ClientWebSocket();
            var tracker = new SamplerProgress(graph);
            var currentNode = "";
            bool queueAccounted = false;
            var uri = new UriBuilder(http.BaseAddress!)
            {
                Scheme = http.BaseAddress!.Scheme == "https" ? "wss" : "ws",
                Path = "/ws",
                Query = "clientId=" + client
            }.Uri;
            await socket.ConnectAsync(uri, token);
            ready.TrySetResult(true);
            // Messages can arrive in several frames, which are collected in assembled until
            // EndOfMessage. Non-text frames are skipped.
            var buffer = new byte[65536];
            using var assembled = new MemoryStream();
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType != WebSocketMessageType.Text) continue;
                assembled.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var message = JsonNode.Parse(assembled.ToArray());
                assembled.SetLength(0);
                var data = message?["data"];
                var type = JsonValues.Text(message, "type");
                var socketId = JsonValues.Text(data, "prompt_id");
                // Messages tagged with another prompt id are dropped, and the id is read fresh
                // each time because it can change after submission.
                if (socketId.Length > 0 && socketId != promptId()) continue;
                // Untagged messages only count between an execution_start or execution_cached
                // message and an executing message with no node.
                if (socketId.Length == 0 && !queueAccounted) continue;
                if (type is "execution_start" or "execution_cached") queueAccounted = true;
                if (type == "executing")
                {
                    var node = data?["node"]?.ToString();
                    // An executing message with a null node ends the accounting window for
                    // untagged messages.
                    queueAccounted = node != null;
                    currentNode = node ?? "";
                    if (node != null)
                    {
                        markNodeProgress();
                        // The label is the node's _meta title, then its class_type, and the raw
                        // node id when the graph has no such node.
                        var title = graph[node] is { } entry
                            ? JsonValues.Text(entry["_meta"], "title", JsonValues.Text(entry, "class_type", ""))
                            : null;
                        progress?.Report(new RenderProgress("Comfy", title ?? node, null));
                    }
                }
                else if (type == "progress")
                {
                    double value = JsonValues.Number(data, "value"), max = JsonValues.Number(data, "max");
                    var node = data?["node"]?.ToString();
                    if (string.IsNullOrEmpty(node)) node = currentNode;
                    var fraction = tracker.Fraction(node, value, max);
                    // Only reports with a positive max are shown, so value 12 and max 30 read
                    // "Schritt 12/30".
                    if (max > 0) { markNodeProgress(); progress?.Report(new("Sampling", $"Schritt {value:0}/{max:0}", fraction)); }
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or JsonException) { }
    }

    private async Task CancelOwnedAsync(string id)
    {
        try
        {
            // This needs its own ten-second limit because the deadline token is usually already
            // cancelled at this point.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using (await http.PostAsJsonAsync("queue", new { delete = new[] { id } }, timeout.Token)) { }
            var queue = await GetAsync("queue", timeout.Token);
            // Interrupt is only sent when a queue_running item carries this id at index 1, meaning
            // deleting it from the queue could not stop it.
            if ((queue["queue_running"] as JsonArray)?.OfType<JsonArray>().Any(item => item.Count > 1 && item[1]?.ToString() == id) == true)
                using (await http.PostAsJsonAsync("interrupt", new { }, timeout.Token)) { }
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException) { }
    }

    public async Task DownloadAsync(ComfyFile file, string destination, CancellationToken token)
    {
        var q = $"view?filename={Uri.EscapeDataString(file.Filename)}&subfolder={Uri.EscapeDataString(file.Subfolder)}&type={Uri.EscapeDataString(file.Type)}";
        // Reading only the headers first lets the body stream straight into the file instead of
        // being buffered.
        using var response = await http.GetAsync(q, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var output = File.Create(destination);
        await response.Content.CopyToAsync(output, token);
    }

    /// <summary>
    /// Walks the tree depth-first and yields every object that has a non-empty filename, using
    /// "output" as the default type, then keeps descending into that object's children too.
    /// </summary>
    public static IEnumerable<ComfyFile> Files(JsonNode? root)
    {
        if (root is JsonObject o)
        {
            var filename = JsonValues.Text(o, "filename");
            if (filename.Length > 0)
                yield return new(filename, JsonValues.Text(o, "subfolder"), JsonValues.Text(o, "type", "output"));
            foreach (var child in o)
                foreach (var f in Files(child.Value)) yield return f;
        }
        else if (root is JsonArray array)
            foreach (var child in array)
                foreach (var f in Files(child)) yield return f;
    }

    public void Dispose() => http.Dispose();
}
