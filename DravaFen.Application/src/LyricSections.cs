/*
 * Splits song lyrics into timed sections. Section headings such as "Chorus" or "[Verse 2]" mark
 * where each section's text begins. Each section is classed as chorus, bridge, intro, outro,
 * instrumental or verse, and gets a share of the duration in proportion to its word count. When a
 * loudness envelope is long enough, each inner boundary then moves to the quietest nearby point
 * within a window limited by the shorter neighboring section.
 */
using System.Text.RegularExpressions;

namespace DravaFen.Application;

/// <summary>Estimate singing-only sections from ordinary lyric headings and weight elapsed playback time by real lyric length.</summary>
public static class LyricSections
{
    public static IReadOnlyList<SongSection> Estimate(string lyrics, double duration, float[]? envelope = null)
    {
        // Line endings are unified first so the multiline "$" in the heading pattern and the text
        // slices between headings behave the same for every input.
        lyrics = (lyrics ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var headers = Regex.Matches(lyrics,
            @"(?im)^[ \t]*\[?(?<label>Final[ -]?Chorus|Pre[ -]?Chorus|Post[ -]?Chorus|Guitar[ -]?Solo|Instrumental(?:[ -]?Break)?|Interlude|Breakdown|Chorus|Refrain|Bridge|Intro|Outro|Verse[ \t]*\d*|Strophe[ \t]*\d*|Hook|Solo)(?:[ \t]*\d*)?\]?:?[ \t]*$");
        // Lyrics without any recognized heading become one verse section covering the whole
        // duration.
        if (headers.Count == 0) return new[] { new SongSection(0, duration, "Song", "verse", lyrics) };

        var raw = headers.Select((match, i) =>
        {
            var label = match.Groups["label"].Value;
            // A section's text runs from the end of its heading to the start of the next heading,
            // or to the end of the lyrics.
            var start = match.Index + match.Length;
            var end = i + 1 < headers.Count ? headers[i + 1].Index : lyrics.Length;
            var text = lyrics[start..end].Trim();
            var normalized = label.ToLowerInvariant();
            // The checks run in order, so "Pre-Chorus" and "Final Chorus" count as chorus and
            // "Guitar Solo" as instrumental.
            var kind = normalized.Contains("chorus") || normalized.Contains("refrain") || normalized.Contains("hook") ? "chorus"
                     : normalized.Contains("bridge") || normalized.Contains("breakdown") ? "bridge"
                     : normalized.Contains("intro") ? "intro"
                     : normalized.Contains("outro") ? "outro"
                     : normalized.Contains("instrumental") || normalized.Contains("interlude") || normalized.Contains("solo") ? "instrumental" : "verse";
            // At least 8 words count per section, so headings with little or no text still get
            // time.
            return (Label: label, Kind: kind, Text: text, Weight: Math.Max(8, Regex.Matches(text, @"\w+").Count));
        }).ToArray();
        var totalWeight = raw.Sum(i => i.Weight);
        var boundaries = new double[raw.Length + 1];
        boundaries[0] = 0; boundaries[^1] = duration;
        var cumulative = 0;
        // Boundaries are cumulative weight shares; weights 8, 24 and 8 over 200 s give 0, 40, 160
        // and 200.
        for (var i = 1; i < raw.Length; i++) { cumulative += raw[i - 1].Weight; boundaries[i] = duration * cumulative / totalWeight; }
        if (envelope is { Length: > 30 } && duration > 30)
        {
            // Lyrics give stable order; loudness anchors section starts while never running past neighboring sections.
            var step = duration / envelope.Length;
            for (var i = 1; i < raw.Length; i++)
            {
                var anchor = boundaries[i];
                var neighboringSpan = Math.Min(boundaries[i] - boundaries[i - 1], boundaries[i + 1] - boundaries[i]);
                // The search window is at most 8 s and at most 28% of the shorter neighboring
                // section; in the example above the boundary at 40 s gets min(8, 11.2) = 8 s, and
                // windows below 1.5 s are skipped.
                var limit = Math.Min(8, neighboringSpan * .28);
                if (limit < 1.5) continue;
                var lo = Math.Max(1, (int)Math.Ceiling((anchor - limit) / step));
                // Indexes stay within 1 and Length-2, so a boundary never snaps to the first or
                // last envelope sample.
                var hi = Math.Min(envelope.Length - 2, (int)Math.Floor((anchor + limit) / step));
                if (hi <= lo) continue;
                var best = lo;
                var bestScore = double.PositiveInfinity;
                var span = Math.Max(1, (int)Math.Round(.25 / step));
                for (var n = lo; n <= hi; n++)
                {
                    double sum = 0; var count = 0;
                    for (var j = Math.Max(0, n - span); j <= Math.Min(envelope.Length - 1, n + span); j++) { sum += Math.Max(0f, envelope[j]); count++; }
                    // The score is the mean loudness over about ±0.25 s, with negative samples
                    // counted as 0, plus a distance penalty of up to 0.025 at the window edge, so
                    // quiet points win and near ties go to the anchor or, with equal scores, to
                    // the earliest index.
                    var score = sum / count + .025 * Math.Abs(n * step - anchor) / limit;
                    if (score < bestScore) { bestScore = score; best = n; }
                }
                // Boundaries change in place, so the next boundary measures its left neighbor span
                // from this snapped value.
                boundaries[i] = best * step;
            }
        }
        var sections = new List<SongSection>();
        for (var i = 0; i < raw.Length; i++)
            sections.Add(new SongSection(boundaries[i], boundaries[i + 1], raw[i].Label, raw[i].Kind, raw[i].Text));
        return sections;
    }
}
