/*
 * Works out which sampling passes a generation graph runs, and in what order, so that per-pass
 * progress can be reported as one fraction for the whole job. The constructor walks the graph from
 * every node that is not a save or preview node. It records sampler nodes after all of their
 * upstream nodes. Fraction then places a sampler's own step count inside that ordered list.
 */
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

/// <summary>Maps native sampler progress to the ordered passes inside one generated video job.</summary>
public sealed class SamplerProgress {
    private readonly List<string> order = new();

    public SamplerProgress(JsonObject graph) {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in graph.Where(static n => WorkflowBuilder.Kind(n.Value) is not "savevideo" and not "previewany"))
            Add(node.Key);

        // Visits inputs before appending, so a sampler fed by another sampler always lands after
        // it, and the visited set keeps shared parents from being listed twice.
        void Add(string id) {
            if (!visited.Add(id)) return;
            foreach (var input in WorkflowBuilder.Inputs(graph, id)) {
                var parent = WorkflowBuilder.Parent(graph, input.Value);
                if (parent is not null) Add(parent);
            }
            var kind = WorkflowBuilder.Kind(graph[id]);
            if (kind is "samplercustomadvanced" or "ksampler" or "ksampleradvanced") order.Add(id);
        }
    }

    public double? Fraction(string node, double value, double maximum) {
        // An empty node name counts as the first pass only when the graph has one sampler. For two
        // passes with the second at 5 of 10 steps, the result is (1 + 0.5) / 2 = 0.75. An unknown
        // node or a maximum of zero or less gives null.
        var pass = string.IsNullOrEmpty(node) && order.Count == 1 ? 0 : order.IndexOf(node);
        return pass >= 0 && maximum > 0 ? (pass + Math.Clamp(value / maximum, 0, 1)) / order.Count : null;
    }
}
