/*
 * Prepares a reference-to-video graph so that it renders one lossless still image, and then reads
 * that image back from the server's result. ReferenceQuality acts only when a
 * MiniMaxH3ReferenceToVideo node is present: it refuses turbo LoRAs and raises every
 * BasicScheduler step count to at least 20. Apply adds an ImageFromBatch and SaveImage pair that
 * is fed by the single CreateVideo's image link. It then deletes every node that the save node
 * does not depend on. Result looks up the saved PNG under the same OutputNode key. Every method
 * changes or reads the graph in place.
 */
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Application;

public static class SceneImageWorkflow
{
    /// <summary>
    /// Apply uses this as the save node's graph key, and Result looks for the same key under
    /// "outputs".
    /// </summary>
    public const string OutputNode = "CS_SCENE_PNG";

    public static void ReferenceQuality(JsonObject graph)
    {
        if (!graph.Any(node => JsonValues.Text(node.Value, "class_type") == "MiniMaxH3ReferenceToVideo")) return;
        if (graph.Any(node => JsonValues.Text(node.Value, "class_type") == "LoraLoaderModelOnly" &&
            JsonValues.Text(node.Value?["inputs"], "lora_name").Contains("turbo", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Die Referenzvorlage enthält weiterhin eine Turbo-LoRA. Für Szenenbilder die vollständige Ref2VA-API-Vorlage mit normalem Zweig verwenden.");
        KeyValuePair<string, JsonNode>[] schedulers = [.. graph.Where(node => JsonValues.Text(node.Value, "class_type") == "BasicScheduler")];
        if (schedulers.Length == 0) throw new InvalidDataException("Die Referenzvorlage besitzt keinen zuordenbaren BasicScheduler für die Bildvorbereitung.");
        foreach (KeyValuePair<string, JsonNode> scheduler in schedulers)
        {
            var inputs = scheduler.Value!["inputs"]!.AsObject();
            JsonNode? stepsNode = inputs["steps"];
            // The steps value may be a literal or a link of the form [nodeId, outputIndex] to a
            // PrimitiveInt node; in the link case the primitive's value is read instead. A link to
            // any other node type leaves an array here, so the check below throws.
            if (stepsNode is JsonArray { Count: 2 } reference && reference[0] is JsonValue { } nodeValue && nodeValue.TryGetValue(out string? nodeId) &&
                JsonValues.Text(graph[nodeId], "class_type") == "PrimitiveInt") stepsNode = graph[nodeId]?["inputs"]?["value"];
            if (stepsNode is not JsonValue { } stepsValue || !stepsValue.TryGetValue(out int steps) || steps < 1)
                throw new InvalidDataException("Die Schrittzahl der Referenzvorlage lässt sich nicht eindeutig auflösen.");
            // For example, 8 steps becomes 20 and 30 stays 30. A linked steps input is replaced by
            // a plain number, and the PrimitiveInt node itself is left untouched.
            inputs["steps"] = Math.Max(20, steps);
        }
    }

    public static void Apply(JsonObject graph, string prefix, JsonObject objectInfo)
    {
        if (!objectInfo.ContainsKey("ImageFromBatch") || !objectInfo.ContainsKey("SaveImage"))
            throw new InvalidDataException("Comfy benötigt die Standardknoten ImageFromBatch und SaveImage für verlustfreie Szenenbilder.");
        var creates = graph.Where(pair => JsonValues.Text(pair.Value, "class_type") == "CreateVideo").ToArray();
        // Requires exactly one CreateVideo node whose images input is a [string, int] link to a
        // node that exists in the graph.
        if (creates.Length != 1 || creates[0].Value?["inputs"]?["images"] is not JsonArray { Count: 2 } images || images[0] is not JsonValue { } owner ||
            !owner.TryGetValue(out string? sourceId) || !graph.ContainsKey(sourceId) || images[1] is not JsonValue { } index || !index.TryGetValue(out int _))
            throw new InvalidDataException("Die Bildausgabe des Szenenbild-Workflows lässt sich nicht eindeutig zuordnen.");
        // Throws when run a second time on the same graph rather than adding duplicate output
        // nodes.
        if (graph.ContainsKey(OutputNode) || graph.ContainsKey("CS_SCENE_FIRST")) throw new InvalidDataException("Szenenbild-Workflow enthält bereits eine PNG-Ausgabe.");
        // batch_index 0 with length 1 takes the first frame. The link is deep-cloned because a
        // JsonNode can belong to only one parent.
        graph["CS_SCENE_FIRST"] = new JsonObject { ["class_type"] = "ImageFromBatch", ["inputs"] = new JsonObject {
            ["image"] = images.DeepClone(), ["batch_index"] = 0, ["length"] = 1 } };
        graph[OutputNode] = new JsonObject { ["class_type"] = "SaveImage", ["inputs"] = new JsonObject {
            ["images"] = new JsonArray("CS_SCENE_FIRST", 0), ["filename_prefix"] = prefix } };
        var keep = new HashSet<string>();
        // Walks upstream depth-first along [existing node id, int] inputs. A false result from
        // keep.Add stops both cycles and repeat visits.
        void Keep(string id)
        {
            if (!keep.Add(id)) return;
            foreach (var input in graph[id]!["inputs"]!.AsObject())
                if (input.Value is JsonArray { Count: 2 } edge && edge[0] is JsonValue { } nodeValue && nodeValue.TryGetValue(out string? nodeId) &&
                    edge[1] is JsonValue { } outputValue && outputValue.TryGetValue(out int _) && graph.ContainsKey(nodeId)) Keep(nodeId);
        }
        Keep(OutputNode);
        // Removes every node not reached from the save node, including CreateVideo and its
        // downstream nodes. The keys are copied first so that the object is not changed while it
        // is being enumerated.
        foreach (string id in graph.Select(pair => pair.Key).Where(id => !keep.Contains(id)).ToArray()) graph.Remove(id);
    }

    public static ComfyFile Result(JsonObject result)
    {
        var images = result["outputs"]?[OutputNode]?["images"] as JsonArray;
        // Accepts only a result with exactly one image entry whose filename ends in .png.
        if (images?.Count != 1 || images[0] is not JsonObject image || !JsonValues.Text(image, "filename").EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Comfy hat kein eindeutiges PNG-Szenenbild ausgegeben.");
        return new ComfyFile(JsonValues.Text(image, "filename"), JsonValues.Text(image, "subfolder"), JsonValues.Text(image, "type", "output"));
    }
}
