/*
 * Rewrites singer prompts: it decides when a performer is staged without a microphone, strips
 * microphone words from the avoid list and replaces performer words with a name.
 */
using System.Text.RegularExpressions;

namespace DravaFen.Application;

internal static class H3PerformancePrompt
{
    /// <summary>
    /// Matches whole words only, so "Mikrofonständer" matches but "Mikrowelle" does not.
    /// </summary>
    private const string Microphone = "\\b(?:mikrofon\\p{L}*|microphone\\p{L}*|mic|mikro|headset)\\b";
    private const string Performer = "sänger(?:in)?|singer";
    private const RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string OldInstruction = "Gesangsperformance ohne Requisiten: Kein Mikrofon und kein Mikrofonständer hinzufügen, solange beides im Szenentext nicht ausdrücklich verlangt ist. Mund bei Singer-Lipsync gut sichtbar halten.";

    public static bool UseNeutralStaging(string scene, string avoid, bool lipSync) =>
        (lipSync || !LocationMemory.ExplicitlyNoPeople(scene)) && (SpatialBlocking.IsSingingWithoutMicrophone(scene) || (lipSync && Regex.IsMatch(avoid, Microphone, MatchOptions) && !Regex.IsMatch(scene, Microphone, MatchOptions)));

    /// <summary>
    /// Drops every comma-separated term that contains a microphone word; for example, "blur,
    /// Mikrofon, headset stand" becomes "blur".
    /// </summary>
    public static string RemoveMicrophoneAvoidTerms(string avoid) =>
        string.Join(", ", avoid.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !Regex.IsMatch(term, Microphone, MatchOptions)));

    public static string Apply(string prompt, bool genericLead, bool lipSync, bool artVideo = false)
    {
        prompt = prompt.Replace(OldInstruction, "Die Stimme bleibt unverstärkt. Der Bereich vor Gesicht und Oberkörper bleibt frei.", StringComparison.Ordinal);
        if (genericLead)
        {
            // Uses the first of the two names that is not already a whole word in the prompt,
            // otherwise a neutral label.
            var proper = !Regex.IsMatch(prompt, @"\bAlex\b", MatchOptions) ? "Alex" : !Regex.IsMatch(prompt, @"\bRobin\b", MatchOptions) ? "Robin" : "Figur A";
            // Article phrases are replaced before the bare word, so the article goes with it; for
            // example, "der Sängerin Mund" becomes the name followed by "Mund".
            prompt = Regex.Replace(prompt, $@"\b(?:des|der)\s+(?:{Performer})s?\b(?=\s+(?:Mund|Gesicht|Hand|Kopf)\b)", proper, MatchOptions);
            prompt = Regex.Replace(prompt, $@"\b(?:der|den|dem|die|des)\s+(?:{Performer})s?\b", proper, MatchOptions);
            prompt = Regex.Replace(prompt, $@"\b(?:{Performer})\b", proper, MatchOptions);
        }
        // Art videos keep the prompt first and only append a line under lip sync. Other prompts
        // get the staging sentences prepended.
        if (artVideo)
            return prompt + (lipSync ? "\nDie Stimme bleibt unverstärkt. Bildausschnitt und Blickachse folgen der Regie." : string.Empty);
        return (lipSync ? "Intime unverstärkte Stimme. " : string.Empty) + "Gesicht und Oberkörper sind frei sichtbar. Die Figur berührt ausschließlich Gegenstände, die in der Handlung ausdrücklich genannt sind. " + prompt;
    }
}
