/*
 * Turns a segment's scene text into audio-aware prompt parts, but only when the segment's
 * scene_audio_enabled flag is set. SceneDialogue.Read finds the spoken quotes. MarkScene swaps
 * each quote for a numbered speaker tag with the dialogue language. FinalizePrompt puts that
 * marked text into the visual prompt and appends the soundscape rules from Prompt. Validate
 * rejects render plans that cannot carry scene audio.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class SceneAudio
{
    public static bool Enabled(Segment row) => JsonValues.Flag(row.Data, "scene_audio_enabled", false);
    public static string Words(Segment row) => string.Join("\n", SceneDialogue.Read(row.Scene).Select(line => "Sprecher/Handlung: " + line.Context + "\nWortlaut: " + line.Words));
    public static string Language(Segment row)
    {
        var value = JsonValues.Text(row.Data, "scene_audio_language", "Deutsch").Trim();
        return value.Length > 0 ? value : "Deutsch";
    }
    /// <summary>
    /// Unknown values are kept as written, but angle brackets, square brackets and line breaks are
    /// removed, because they would break the "[Language]" tag inside the &lt;d&gt; marker.
    /// </summary>
    public static string DialogueLanguage(Segment row) => Language(row).ToLowerInvariant() switch
    {
        "de" or "deutsch" or "german" => "German",
        "en" or "english" or "englisch" => "English",
        "fr" or "french" or "französisch" => "French",
        "es" or "spanish" or "spanisch" => "Spanish",
        "it" or "italian" or "italienisch" => "Italian",
        "pt" or "portuguese" or "portugiesisch" => "Portuguese",
        "ru" or "russian" or "russisch" => "Russian",
        "ja" or "japanese" or "japanisch" => "Japanese",
        "ko" or "korean" or "koreanisch" => "Korean",
        "zh" or "chinese" or "chinesisch" => "Chinese",
        "ar" or "arabic" or "arabisch" => "Arabic",
        _ => Regex.Replace(Language(row), "[<>\\[\\]\\r\\n]", "").Trim(),
    };
    public static string FinalizePrompt(string visualPrompt, Segment row, IEnumerable<string>? roleNames = null, bool referenceMode = false)
    {
        // When audio is off, the visual prompt comes back untouched, with no intro and no
        // soundscape.
        if (!Enabled(row)) return visualPrompt;
        var marked = MarkScene(row, roleNames);
        var offset = visualPrompt.IndexOf(row.Scene, StringComparison.Ordinal);
        // Only the first ordinal occurrence of the scene text is replaced. If the scene is empty
        // or not found, the prompt still gets the intro and soundscape, but no dialogue tags.
        if (row.Scene.Length > 0 && offset >= 0) visualPrompt = visualPrompt.Remove(offset, row.Scene.Length).Insert(offset, marked);
        var intro = referenceMode ? "detailed_description" : "integrated_multimodal_description";
        return intro + ": [Shot 1] " + visualPrompt.Trim() + "\n\n" + Prompt(row);
    }
    public static string MarkScene(Segment row, IEnumerable<string>? roleNames = null)
    {
        var lines = SceneDialogue.Read(row.Scene);
        // Longer names are tried first, so a name such as "Anna Maria" wins over "Anna" when both
        // fit the start of a phrase.
        var names = (roleNames ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).OrderByDescending(n => n.Length).ToArray();
        var speakers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var output = new System.Text.StringBuilder(); var cursor = 0;
        foreach (var line in lines)
        {
            var speaker = Speaker(line.Context, names);
            // Speakers are numbered by first appearance, ignoring case: if Anna speaks, then Ben,
            // then Anna again, the tags are S1, S2, S1.
            if (!speakers.TryGetValue(speaker, out var number)) speakers[speaker] = number = speakers.Count + 1;
            // This relies on Read returning quotes left to right without overlap. The text between
            // quotes is copied, and each quote, marks included, becomes "(S1) <d>[German]
            // words</d>".
            output.Append(row.Scene, cursor, line.QuoteStart - cursor);
            output.Append($"(S{number}) <d>[{DialogueLanguage(row)}] ");
            output.Append(line.Words);
            output.Append("</d>");
            cursor = line.QuoteStart + line.QuoteLength;
        }
        output.Append(row.Scene, cursor, row.Scene.Length - cursor);
        return output.ToString();
    }
    private static string Speaker(string context, IReadOnlyList<string> names)
    {
        // The context is split at sentence marks and at the words und, aber, während, and, but.
        // The pieces are then tried from the end, nearest the quote. For "Anna lächelt und sagt",
        // the piece "sagt" gives nothing, and "Anna lächelt" yields Anna.
        foreach (var raw in Regex.Split(context, @"[.!?;\r\n]+|\b(?:und|aber|während|and|but)\b", RegexOptions.IgnoreCase).Reverse())
        {
            var value = Regex.Replace(raw.Trim(), @"^(?:(?:dann|danach|daraufhin|anschließend)\s+)?(?:(?:sagt|fragt|antwortet|spricht|flüstert|ruft|says|asks|replies)\s+)?", "", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"^(?:der|die|das|ein|eine|the|a|an)\s+", "", RegexOptions.IgnoreCase);
            foreach (var known in names)
            {
                var core = Regex.Replace(known, @"^(?:der|die|das|the)\s+", "", RegexOptions.IgnoreCase);
                // A leading article is removed from the known name, and the name must not run on
                // into further letters or digits. The name is returned without the article.
                if (Regex.IsMatch(value, "^" + Regex.Escape(core) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase)) return core;
            }
            var match = Regex.Match(value, @"^(?<name>[\p{Lu}][\p{L}\p{M}'’-]*)(?:\s|:|$)");
            // The first capitalised word counts as the speaker unless it is one of the listed
            // pronouns or verbs. This check is case-sensitive.
            if (match.Success && !Regex.IsMatch(match.Groups["name"].Value, "^(?:Er|Sie|Es|Dann|Danach|Geht|Kommt|Läuft)$")) return match.Groups["name"].Value;
        }
        // If no piece yields a name, the whole context stands as the speaker key.
        return context.Trim();
    }
    public static string Prompt(Segment row)
    {
        if (!Enabled(row)) return "";
        var model = JsonValues.Text(row.Data, "scene_audio_prompt", "").Trim();
        // An empty value, or the German default sentence, is replaced by the English default text.
        if (model.Length == 0 || model == "Passend zur sichtbaren Handlung und Umgebung.") model = "Physical sounds of the visible actions and environment.";
        // The dialogue rule depends on whether Read finds any spoken quotes in the scene.
        return "overall_soundscape: " + model + " Non-verbal human sounds occur only where explicitly described in the scene. No music or singing. " + (SceneDialogue.Read(row.Scene).Count == 0 ? "No spoken words or narration." : "Only the marked character dialogue is audible; no narration or additional speech.") + "\n\nnon_diegetic_music: None.";
    }
    public static void Validate(Segment row, RenderPlan plan)
    {
        if (!Enabled(row)) return;
        if (plan.LipSync) throw new InvalidDataException("Szenenton und generierter Dialog benötigen einen Lauf ohne separate LipSync-Vocalführung. LipSync ausschalten oder Szenenton deaktivieren; vorhandene Vocalspuren bleiben erhalten.");
        // Scene audio is only allowed without LipSync and on the two named renderers. Otherwise an
        // InvalidDataException with a German message is thrown.
        if (plan.Renderer is not ("Fast H3" or "Ref2VA")) throw new InvalidDataException("Szenenton ist derzeit für Fast H3 und Ref2VA angebunden. Einen dieser Renderer wählen oder Szenenton deaktivieren.");
    }
}
