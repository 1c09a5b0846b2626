/*
 * Decides from a segment row and its render plan how cast reference images are handled, and checks
 * or patches the single MiniMaxH3ReferenceToVideo node to match. The three predicates share the
 * same base conditions: the plan is not a continuation and the cast is non-empty. They differ in
 * whether a scene reference exists and whether all or any cast members have Costume false.
 * ApplyLayout puts a DravaFenIdentityPortrait node between each such actor's image link and the
 * encoder input.
 */
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Application;

public static class SceneReferencePolicy
{
    /// <summary>
    /// For example, with two actors of whom one has Costume true, this is false while
    /// NeedsPortraits is true. ignoreLayout allows a non-empty scene reference.
    /// </summary>
    public static bool IdentityOnly(Segment row, RenderPlan plan, bool ignoreLayout = false) =>
        !plan.Continuation && (ignoreLayout || row.SceneReference.Length == 0) && plan.Cast.Count > 0 &&
        plan.Cast.All(actor => !row.Costume(actor));

    /// <summary>
    /// Only checks that there is exactly one H3 node with an inputs object; the graph is not
    /// changed.
    /// </summary>
    public static void Verify(JsonObject graph, bool identityOnly)
    {
        if (!identityOnly) return;
        var candidates = graph.Where(n => n.Value?["class_type"]?.GetValue<string>() == "MiniMaxH3ReferenceToVideo").ToArray();
        if (candidates.Length != 1 || candidates[0].Value?["inputs"] is not JsonObject)
            throw new InvalidDataException("Die Identitätsreferenz für das neue Szenenbild kann diesem Workflow nicht eindeutig zugewiesen werden.");
    }

    public static bool NeedsPortraits(Segment row, RenderPlan plan) => !plan.Continuation &&
        plan.Cast.Count > 0 && plan.Cast.Any(actor => !row.Costume(actor));

    /// <summary>
    /// Equal to NeedsPortraits with the added condition that a scene reference exists.
    /// </summary>
    public static bool SplitLayout(Segment row, RenderPlan plan) => !plan.Continuation &&
        row.SceneReference.Length > 0 && plan.Cast.Count > 0 && plan.Cast.Any(actor => !row.Costume(actor));

    public static void ApplyLayout(JsonObject graph, Segment row, RenderPlan plan)
    {
        if (!NeedsPortraits(row, plan)) return;
        var candidates = graph.Where(n => n.Value?["class_type"]?.GetValue<string>() == "MiniMaxH3ReferenceToVideo").ToArray();
        if (candidates.Length != 1 || candidates[0].Value?["inputs"] is not JsonObject inputs || !inputs.ContainsKey("vae"))
            throw new InvalidDataException("Szenenvorlage und Rollenreferenzen benötigen einen eindeutigen H3-Referenzencoder mit Bild-VAE.");
        // The cast position selects the input, so actor 1 rewires ref_images.ref_image_1 to
        // ["CS_ROLE_HEAD_1", 0]. Actors with Costume true keep their link but still use up their
        // index.
        for (int index = 0; index < plan.Cast.Count; index++)
        {
            if (row.Costume(plan.Cast[index])) continue;
            string field = $"ref_images.ref_image_{index}";
            if (inputs[field] is not JsonArray source) throw new InvalidDataException("Die Bildverbindung der Rollenreferenz fehlt.");
            string headId = $"CS_ROLE_HEAD_{index}";
            // When this throws, inputs at lower indices have already been rewired.
            if (graph.ContainsKey(headId)) throw new InvalidDataException("Kopfreferenz wurde bereits aufbereitet.");
            graph[headId] = new JsonObject { ["class_type"] = "DravaFenIdentityPortrait", ["inputs"] = new JsonObject { ["image"] = source.DeepClone() } };
            inputs[field] = new JsonArray(headId, 0);
        }
    }
}
