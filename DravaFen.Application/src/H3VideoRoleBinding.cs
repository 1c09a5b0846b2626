/*
 * Decides whether a render uses the role-reference workflow. Before submission, it proves that a
 * saved node graph feeds the expected images to the video sampler. Verify walks links backward
 * from every sampler's guider input and collects the node ids it reaches. It then requires exactly
 * one reachable MiniMaxH3ReferenceToVideo node and checks each of that node's image slots against
 * a LoadImage node.
 */
using System.IO;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class H3VideoRoleBinding
{
    /// <summary>
    /// Ref2VA always qualifies, and Fast H3 only when the project flag is set, because &amp;&amp;
    /// binds tighter than ||.
    /// </summary>
    public static bool UseReferenceWorkflow(ProjectDocument project, string renderer)
        => renderer == "Ref2VA"
            || renderer == "Fast H3"
                && JsonValues.Flag(project.Data, "csharp_h3_video_role_references");

    // A saved workflow contains node id -> [source_id, output_index] connections.
    // This is a required preflight, never a best-effort warning.
    public static void Verify(JsonObject graph, IReadOnlyList<string> images)
    {
        var visited = new HashSet<string>();
        void Visit(string id)
        {
            // Marking a node before recursing stops cycles and shared sources from being walked
            // twice.
            if (!visited.Add(id)) return;
            if (graph[id]?["inputs"] is not JsonObject inputs) return;
            foreach (var pair in inputs)
                if (pair.Value is JsonArray link && link.Count == 2
                    && link[0] is JsonValue sourceValue && sourceValue.TryGetValue<string>(out var source)
                    && graph.ContainsKey(source)) Visit(source);
        }
        foreach (var pair in graph.Where(p =>
            JsonValues.Text(p.Value, "class_type")
                is "SamplerCustomAdvanced" or "KSampler" or "KSamplerAdvanced"))
            if (pair.Value?["inputs"]?["guider"] is JsonArray guider
                && guider[0] is JsonValue key && key.TryGetValue<string>(out var guiderId)) Visit(guiderId);
        var references = visited
            .Where(id => JsonValues.Text(graph[id], "class_type") == "MiniMaxH3ReferenceToVideo")
            .Select(id => graph[id]!["inputs"]!.AsObject())
            .ToArray();
        // Finding no reachable reference node, or several, aborts the same way.
        if (references.Length != 1)
            throw new InvalidDataException(
                "Originalrollen erreichen den H3-Video-Sampler nicht. Auftrag abgebrochen.");
        var binding = references[0];
        // Slot n must link to a LoadImage node whose image input equals images[n] exactly. Slots
        // numbered at or beyond images.Count are not checked.
        for (var slot = 0; slot < images.Count; slot++)
        {
            var link = binding[$"ref_images.ref_image_{slot}"] as JsonArray;
            if (link?[0]?.GetValue<string>() is not { } loaderId
                || JsonValues.Text(graph[loaderId], "class_type") != "LoadImage"
                || JsonValues.Text(graph[loaderId]?["inputs"], "image") != images[slot])
                throw new InvalidDataException(
                    $"H3-Rollenreferenz {slot + 1} fehlt im Video-Workflow. Auftrag abgebrochen.");
        }
    }
}
