/*
 * Stand-in code shared by the Ollama and ComfyUI stand-ins (compiled into both); not a language
 * model: it builds the answer to StoryFirstAuthor's story prompt from the prompt itself, for the
 * Ollama generate call and for ComfyUI's TextGenerate node. It reads the requested block
 * count ("Gib genau N Blöcke"), the lyrics, the music sections with their times, the song length,
 * the plot and the released roles, and returns {"beats":[...]} with one block per request.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class StoryAnswer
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

    public static string Build(string prompt)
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
