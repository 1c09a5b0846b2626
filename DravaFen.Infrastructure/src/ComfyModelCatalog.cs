/*
 * Reads the model names that a server's object_info lists for one node input, then picks the
 * configured name from them. When it cannot, the error lists what the server reports.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

public static class ComfyModelCatalog
{
    public const string CrossViewLoRa = "LTX2.3-22B_IC-LoRA-CrossView-Warp_v2_6000.safetensors";
    public const string MoGe = "moge_2_vitl_normal_fp16.safetensors";

    public static IReadOnlyList<string> Choices(JsonObject info, string node, string field)
    {
        // The required inputs are searched before the optional ones. Besides the schema in the
        // comment below, the older form takes the list directly as the first element, as in
        // [["a","b"], {...}].
        var inputDefinition = info[node] as JsonObject
                              ?? throw new InvalidDataException("Der laufende Comfy-Server meldet den Knoten nicht: " + node);
        var raw = inputDefinition["input"]?["required"]?[field]
                  ?? inputDefinition["input"]?["optional"]?[field];
        JsonArray? choices = null;
        if (raw is JsonArray typed && typed.Count > 0)
        {
            choices = typed[0] as JsonArray;
            // ComfyUI v3 Schema: [ "COMBO", { "options": [...] } ].
            if (choices is null && typed[0] is JsonValue token && token.TryGetValue<string>(out var typeName)
                && typeName == "COMBO" && typed.Count > 1 && typed[1] is JsonObject schema)
                choices = schema["options"] as JsonArray;
        }
        if (choices is null)
        {
            var shown = raw?.ToJsonString() ?? "(kein Eingang)";
            throw new InvalidDataException($"Die Modellliste {node}.{field} ist nicht lesbar. Das beweist keine fehlende Datei. Gemeldetes Format: {shown[..Math.Min(400, shown.Length)]}");
        }
        // Every entry must be a string. Duplicates are then removed by ordinal comparison, keeping
        // the first occurrence in order.
        if (choices.Any(node => node is not JsonValue value || !value.TryGetValue<string>(out _)))
            throw new InvalidDataException($"Die Modellliste {node}.{field} enthält ungültige Einträge.");
        return choices
            .Select(node => node!.GetValue<string>())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public static string Resolve(IReadOnlyList<string> choices, string expected, string preferred, string category)
    {
        // A non-blank preferred name overrides expected, and an exact ordinal match wins at once.
        var wanted = string.IsNullOrWhiteSpace(preferred) ? expected : preferred;
        if (choices.Contains(wanted, StringComparer.Ordinal)) return wanted;
        static string norm(string value) => value.Replace('\\', '/').TrimStart('.', '/');
        // After that, separators are normalised and leading dots and slashes are trimmed, so for
        // wanted "x.st", the entry "./x.st" matches regardless of case.
        var exact = choices.Where(c => norm(c).Equals(norm(wanted), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exact.Length == 1) return exact[0];
        // Only without a preferred name is the last path segment compared, so "sub\x.st" is found
        // for expected "x.st". Two such hits count as a duplicate.
        if (exact.Length == 0 && string.IsNullOrWhiteSpace(preferred))
            exact = choices.Where(c => norm(c).Split('/')[^1].Equals(expected, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exact.Length == 1) return exact[0];
        // The message lists at most sixteen entries: the ambiguous matches if there are any,
        // otherwise everything the server reported.
        var candidates = exact.Length > 0 ? exact : choices.ToArray();
        var names = string.Join("\n", candidates.Take(16).Select(c => "• " + c));
        if (names.Length == 0) names = "(keine Einträge)";
        throw new InvalidDataException(exact.Length > 1
            ? $"CrossView-Modell ist mehrfach vorhanden: {wanted}\nPassende {category}-Einträge:\n{names}\nUnter Quellen → CrossView-Modelle den gewünschten vollständigen Eintrag auswählen."
            : $"Der laufende Comfy-Server meldet das gewählte CrossView-Modell nicht: {wanted}\nGemeldete {category}-Einträge:\n{names}\nUnter Quellen → CrossView-Modelle die Liste lesen und den passenden Eintrag wählen. Auch die Comfy-Adresse und den Modellpfad dieser Instanz prüfen.");
    }
}
