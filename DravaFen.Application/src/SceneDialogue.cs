/*
 * Finds quoted speech in a scene description. It works on five styles of quotation marks and
 * decides, for each quote, whether it is speech. A quote counts as speech if a speech verb stands
 * close before it or starts the clause right after it, or if it follows a "Name:" label. For each
 * accepted quote it returns the speaker context, the spoken words and the quote's position in the
 * scene. SceneAudio later uses these to tag speakers.
 */
using System.Text.RegularExpressions;

namespace DravaFen.Application;

public sealed record SceneDialogueLine(string Context, string Words)
{
    /// <summary>
    /// QuoteStart and QuoteLength cover the whole match, quotation marks included, so MarkScene can
    /// replace them.
    /// </summary>
    public int QuoteStart { get; init; }
    public int QuoteLength { get; init; }
}

public static class SceneDialogue
{
    private static readonly Regex Quotes = new("\"(?<words>[^\"]+)\"|„(?<words>[^“]+)“|“(?<words>[^”]+)”|«(?<words>[^»]+)»|»(?<words>[^«]+)«", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Cue = new(@"\b(?:sagt(?:e|en)?|fragt(?:e|en)?|antwortet(?:e|en)?|ruft|rief|flüstert(?:e|en)?|spricht|sprach|erwidert(?:e|en)?|murmelt(?:e|en)?|schreit|schrie|says?|asks?|replies|whispers?|shouts?)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NotSpeech = new(@"\b(?:nicht|nichts|kein\w*|niemals|stumm|not|never|silent)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a short label such as "Anna:" at the end of the context, at the start of the text or
    /// of a line.
    /// </summary>
    private static readonly Regex Label = new(@"(?:^|\n)\s*[\p{L}][\p{L}\p{N} ._\-]{0,60}:\s*$", RegexOptions.Compiled);
    private static readonly Regex Written = new(@"\b(?:Schild|Aufschrift|Inschrift|Beschriftung|Titel|Plakat|Brief|Buch|Text|Zeitung|denkt|Gedanke|sign|title|letter|thinks)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyList<SceneDialogueLine> Read(string scene)
    {
        var lines = new List<SceneDialogueLine>(); var searchStart = 0;
        foreach (Match found in Quotes.Matches(scene))
        {
            // The context looks back at most 240 characters and never past the end of the previous
            // quote, so earlier quoted text cannot act as a cue.
            var windowStart = Math.Max(searchStart, found.Index - 240);
            var context = scene[windowStart..found.Index]; var subject = "";
            var sentenceStart = Math.Max(context.LastIndexOf('.'), Math.Max(context.LastIndexOf('!'), context.LastIndexOf('?')));
            if (sentenceStart >= 0)
            {
                var earlier = context[..sentenceStart].Trim();
                var earlierStart = Math.Max(earlier.LastIndexOf('.'), Math.Max(earlier.LastIndexOf('!'), earlier.LastIndexOf('?')));
                subject = earlier[(earlierStart + 1)..].Trim();
                context = context[(sentenceStart + 1)..];
            }
            var after = scene.Substring(found.Index + found.Length, Math.Min(160, scene.Length - found.Index - found.Length));
            var words = found.Groups["words"].Value.Trim(); var writableContext = context.Trim();
            var matches = Cue.Matches(context); var last = matches.Count == 0 ? null : matches[^1];
            // A cue counts only if it starts within the last 100 characters of the context and no
            // negation follows it. It also must not come after "ohne (etwas) (zu)"; for example,
            // "ohne etwas zu sagen" does not count.
            var selected = last is not null && context.Length - last.Index <= 100 && !NotSpeech.IsMatch(context[(last.Index + last.Length)..]) && !Regex.IsMatch(context[..last.Index], @"\bohne\s+(?:etwas\s+)?(?:zu\s+)?$", RegexOptions.IgnoreCase);
            // A label-style context counts as speech unless it mentions signs, letters, titles or
            // thoughts.
            if (!selected && Label.IsMatch(context) && !Written.IsMatch(context)) selected = true;
            if (!selected && Regex.IsMatch(after, @"^\s*[,–—-]?\s*", RegexOptions.CultureInvariant))
            {
                var clause = Regex.Match(after, @"^\s*[,–—-]?\s*(?<clause>[^.!?\r\n]{1,120})");
                var speechCue = Cue.Match(clause.Groups["clause"].Value);
                // In '"Hallo", sagt Anna.' the clause "sagt Anna" has its cue at index 0 and no
                // negation, so the quote counts and the clause becomes the context.
                if (clause.Success && speechCue.Success && speechCue.Index <= 2 && !NotSpeech.IsMatch(clause.Groups["clause"].Value)) { selected = true; writableContext = clause.Groups["clause"].Value.Trim(); }
            }
            if (selected && words.Length > 0)
            {
                if (subject.Length > 0 && writableContext == context.Trim() && Regex.IsMatch(writableContext, @"^(?:er|sie|es|geht|kommt|läuft|fragt|sagt|antwortet|spricht|flüstert|ruft|beugt|schaut|und)\b", RegexOptions.IgnoreCase)) writableContext = subject + ". " + writableContext;
                lines.Add(new(writableContext, words) { QuoteStart = found.Index, QuoteLength = found.Length });
            }
            // The next search window starts after every quote, whether or not it was accepted.
            searchStart = found.Index + found.Length;
        }
        return lines;
    }
}
