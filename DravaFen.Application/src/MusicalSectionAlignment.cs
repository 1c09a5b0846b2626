/*
 * Places lyric sections on the song timeline from a vocal envelope. The envelope is resampled onto
 * a 0.1 s grid and thresholded into sung and unsung frames, and the sung runs give the first vocal
 * time, the last vocal time and every silence of at least 6 s. Lyric-free instrumental sections
 * claim the gaps nearest their relative position, and other long gaps become inserted breaks.
 * Remaining boundaries are spread by word weight across sung time, then snapped to nearby gaps or
 * quiet frames. When the data is too thin, or the boundaries overrun the song, the plain
 * LyricSections estimate is returned unchanged.
 */
using System.Text.RegularExpressions;

namespace DravaFen.Application;

/// <summary>
/// Uses the measured vocal envelope of a song to place its lyric sections in time and adds the lyric-free
/// intro, instrumental breaks and outro around them.
/// </summary>
public static class MusicalSectionAlignment
{
    /// <summary>
    /// FirstVocal is 0 when no voice was found; gap times are in seconds.
    /// </summary>
    public sealed record Analysis(IReadOnlyList<SongSection> Sections, double FirstVocal, IReadOnlyList<(double Start, double End)> VocalGaps);

    /// <summary>Returns a section plan from the lyrics and the vocal envelope, together with the detected vocal gaps.</summary>
    public static Analysis Estimate(string lyrics, double songDuration, float[] songEnvelope, float[] vocalEnvelope, double vocalOffset = 0)
    {
        if (songDuration <= 0) throw new ArgumentOutOfRangeException(nameof(songDuration));
        var parts = LyricSections.Estimate(lyrics, songDuration);
        // Fewer than 20 envelope values, or lyrics that produced only a single "Song" section,
        // leave nothing to align.
        if (vocalEnvelope.Length < 20 || parts.Count == 1 && parts[0].Label == "Song") return new(parts, 0, []);

        const double step = 0.1;
        int framesCount = Math.Max(1, (int)Math.Ceiling(songDuration / step));
        var vocal = new double[framesCount];
        for (int i = 0; i < framesCount; i++)
        {
            // Each envelope value is read as one 0.1 s step, sampled at the output frame's
            // midpoint shifted by vocalOffset; with offset 0.25, frame 5 (midpoint 0.55 s) reads
            // index 3, and frames outside the envelope stay 0.
            int source = (int)Math.Floor(((i + .5) * step - vocalOffset) / step);
            if (source >= 0 && source < vocalEnvelope.Length) vocal[i] = Math.Max(0, vocalEnvelope[source]);
        }
        var positive = vocal.Where(x => x > .0003).OrderBy(x => x).ToArray();
        // The threshold is 17% of the 75th percentile of audible frames, clamped to 0.003–0.025;
        // upperQuartile 0.1 gives 0.017, while upperQuartile 0.5 gives 0.085 and is clamped to 0.025.
        double upperQuartile = positive.Length == 0 ? 0 : positive[(int)((positive.Length - 1) * .75)];
        double threshold = Math.Max(.003, Math.Min(.025, upperQuartile * .17));
        var voice = new bool[framesCount];
        for (int i = 0; i < framesCount; i++)
        {
            // Uses a 7-frame (0.7 s) moving average, shortened at the edges of the song.
            int start = Math.Max(0, i - 3), end = Math.Min(framesCount - 1, i + 3);
            double sum = 0;
            for (int j = start; j <= end; j++) sum += vocal[j];
            voice[i] = sum / (end - start + 1) >= threshold;
        }
        // Silences of up to 16 frames (1.6 s) between sung frames count as sung.
        CloseShortGaps(voice, 16);
        var vocalRuns = Runs(voice);
        if (vocalRuns.Count == 0) return new(parts, 0, []);
        // Run ends are exclusive, so lastVocal is the time just after the last sung frame.
        double firstVocal = vocalRuns[0].Start * step, lastVocal = vocalRuns[^1].End * step;
        var vocalGaps = new List<(double Start, double End)>();
        for (int i = 1; i < vocalRuns.Count; i++)
        {
            double s = vocalRuns[i - 1].End * step, e = vocalRuns[i].Start * step;
            if (e - s >= 6) vocalGaps.Add((s, e));
        }

        var items = parts.ToList();
        var lyricless = Enumerable.Range(0, items.Count).Where(i => items[i].Kind == "instrumental" && string.IsNullOrWhiteSpace(items[i].Lyrics)).ToArray();
        var allocatedGaps = new Dictionary<int, (double Start, double End)>();
        foreach (int ordinal in lyricless)
        {
            // Uses the section's midpoint as a fraction of the list, e.g. item 2 of 8 gives
            // 0.3125, and picks the unused gap of at least 8 s whose centre lies closest to that
            // fraction of the song; a default (0,0) result fails the next test.
            double relative = (ordinal + .5) / Math.Max(1, items.Count);
            var gap = vocalGaps.Where(g => g.End - g.Start >= 8 && !allocatedGaps.Values.Contains(g))
                .OrderBy(g => Math.Abs((g.Start + g.End) / 2 / songDuration - relative)).FirstOrDefault();
            if (gap.End > gap.Start) allocatedGaps[ordinal] = gap;
        }
        var prefix = new double[framesCount + 1];
        // prefix[k] holds the sung seconds in the first k frames, which maps clock times to sung
        // time.
        for (int i = 0; i < framesCount; i++) prefix[i + 1] = prefix[i] + (voice[i] ? step : 0);
        double total = prefix[^1];
        if (total < 5) return new(parts, firstVocal, vocalGaps);
        // An instrumental section that owns a gap weighs 0, and every other section weighs its
        // word count, with a minimum of 2; an unallocated instrumental section is then fixed at 5.
        var weights = items.Select((item, i) => allocatedGaps.ContainsKey(i) ? 0
            : Math.Max(2, System.Text.RegularExpressions.Regex.Matches(item.Lyrics ?? "", @"[\p{L}\p{N}']+").Count)).ToArray();
        for (int i = 0; i < weights.Length; i++) if (items[i].Kind == "instrumental" && !allocatedGaps.ContainsKey(i)) weights[i] = 5;
        double weightSum = weights.Sum();
        if (weightSum < 1) return new(parts, firstVocal, vocalGaps);
        // Key k is the start boundary of item k, and key Count is the end of the last item; an
        // allocated item pins its own start to the gap start and the next start to the gap end.
        var anchors = new SortedDictionary<int, double> { [0] = firstVocal, [items.Count] = lastVocal };
        foreach (var allocation in allocatedGaps)
        {
            int index = allocation.Key;
            var gap = allocation.Value;
            anchors[index] = gap.Start; anchors[index + 1] = gap.End;
        }
        var marginals = new Dictionary<int, (double Start, double End)>();
        foreach (var gap in vocalGaps.OrderByDescending(g => g.End - g.Start))
        {
            // Longer gaps are handled first, so they claim boundaries first; a gap whose start
            // lies within 0.5 s of an allocated gap is skipped.
            if (gap.End - gap.Start < 8 || allocatedGaps.Values.Any(a => Math.Abs(a.Start - gap.Start) < .5)) continue;
            // The gap is located as a fraction of sung time, then matched to the free boundary
            // whose cumulative weight fraction is nearest.
            double gapPosition = prefix[Math.Clamp((int)(gap.Start / step), 0, framesCount)] / total;
            double cumulative = 0;
            var candidates = new List<(int Index, double Distance)>();
            for (int i = 1; i < items.Count; i++)
            {
                cumulative += weights[i - 1];
                if (!anchors.ContainsKey(i) && !marginals.ContainsKey(i)) candidates.Add((i, Math.Abs(cumulative / weightSum - gapPosition)));
            }
            if (candidates.Count == 0) continue;
            int marginalIndex = candidates.OrderBy(v => v.Distance).First().Index;
            // The boundary is pinned to the gap end; the section before it is later cut at the gap
            // start so a break fills the gap.
            anchors[marginalIndex] = gap.End; marginals[marginalIndex] = gap;
        }
        var approximate = new double[items.Count + 1];
        foreach (var anchor in anchors) approximate[anchor.Key] = anchor.Value;
        var pinned = anchors.ToArray();
        for (int pair = 0; pair < pinned.Length - 1; pair++)
        {
            var a = pinned[pair]; var b = pinned[pair + 1];
            if (b.Key > a.Key + 1)
            {
                // Sections between two anchors are spread over the sung time between them, in proportion to their word weights.
                double allocatedWeight = weights.Skip(a.Key).Take(b.Key - a.Key).Sum();
                // Converts the anchor times to sung seconds, so boundaries advance only through
                // frames that contain voice.
                double start = prefix[Math.Clamp((int)(a.Value / step), 0, framesCount)];
                double end = prefix[Math.Clamp((int)(b.Value / step), 0, framesCount)];
                double seen = 0;
                for (int r = a.Key + 1; r < b.Key; r++)
                {
                    seen += weights[r - 1];
                    // Without weight or sung time between the anchors, boundaries fall back to
                    // even spacing in clock time.
                    if (allocatedWeight <= 0 || end <= start) approximate[r] = a.Value + (b.Value - a.Value) * (r - a.Key) / (b.Key - a.Key);
                    else
                    {
                        // With weights 10 and 30 and sung seconds 20 to 60, the inner boundary
                        // lands at 30 sung seconds; the binary search maps this to the first frame
                        // whose prefix reaches that value.
                        double position = start + (end - start) * seen / allocatedWeight;
                        int index = Array.BinarySearch(prefix, position); if (index < 0) index = ~index;
                        approximate[r] = Math.Clamp(index * step, a.Value, b.Value);
                    }
                }
            }
        }
        for (int i = 1; i < approximate.Length - 1; i++)
        {
            if (anchors.ContainsKey(i)) continue;
            double approx = approximate[i];
            // A boundary within 3 s of a detected gap moves to the gap's middle.
            var nearbyGap = vocalGaps.FirstOrDefault(g => approx >= g.Start - 3 && approx <= g.End + 3);
            if (nearbyGap.End > nearbyGap.Start) { approximate[i] = (nearbyGap.Start + nearbyGap.End) * .5; continue; }
            int first = Math.Max(0, (int)Math.Floor((approx - 2.5) / step));
            int last = Math.Min(framesCount - 1, (int)Math.Ceiling((approx + 2.5) / step));
            double best = double.MaxValue;
            for (int j = first; j <= last; j++)
            {
                // Prefer a quiet vocal frame close to the estimated boundary.
                double score = vocal[j] / Math.Max(.005, upperQuartile) + .24 * Math.Abs(j * step - approx);
                if (score < best) { best = score; approximate[i] = j * step; }
            }
        }
        // Forces boundaries to increase by at least 0.1 s; if this pushes the last boundary past
        // the song, the lyric estimate is returned instead.
        for (int i = 1; i < approximate.Length; i++) approximate[i] = Math.Max(approximate[i], approximate[i - 1] + step);
        if (approximate[^1] > songDuration) return new(parts, firstVocal, vocalGaps);

        var sections = new List<SongSection>();
        // An intro is added only when singing starts at 3 s or later and the first lyric section
        // is not already an intro.
        if (firstVocal >= 3 && items[0].Kind != "intro") sections.Add(new(0, firstVocal, "Intro (instrumental)", "intro", ""));
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Where a break follows item i, the item ends at the gap start, but never before its
            // own start, and the break covers the gap.
            double end = marginals.TryGetValue(i + 1, out var marginal) ? Math.Max(approximate[i], marginal.Start) : approximate[i + 1];
            // An existing intro is stretched back to the song start.
            sections.Add(new(i == 0 && item.Kind == "intro" ? 0 : approximate[i], end, item.Label, item.Kind, item.Lyrics));
            if (marginals.TryGetValue(i + 1, out var marked)) sections.Add(new(marked.Start, marked.End, "Instrumental Break", "instrumental", ""));
        }
        // More than 2 s of tail after the last vocal either stretches an existing outro to the
        // song end or adds one starting at lastVocal.
        if (lastVocal + 2 < songDuration)
        {
            var final = sections[^1];
            if (final.Kind == "outro") sections[^1] = final with { End = songDuration };
            else sections.Add(new(lastVocal, songDuration, "Instrumental-Ausklang", "outro", ""));
        }
        return new(sections, firstVocal, vocalGaps);
    }
    /// <summary>
    /// Fills only silences that lie between two true frames; leading and trailing silence is left
    /// untouched.
    /// </summary>
    private static void CloseShortGaps(bool[] voice, int maxGap)
    {
        int previous = -1;
        for (int i = 0; i < voice.Length; i++)
        {
            if (!voice[i]) continue;
            if (previous >= 0 && i - previous - 1 <= maxGap) for (int j = previous + 1; j < i; j++) voice[j] = true;
            previous = i;
        }
    }
    /// <summary>
    /// Returns half-open [Start, End) frame ranges of true runs; the loop runs one index past the
    /// end so that a run reaching the last frame is closed.
    /// </summary>
    private static List<(int Start, int End)> Runs(bool[] value)
    {
        var runs = new List<(int, int)>();
        int start = -1;
        for (int i = 0; i <= value.Length; i++)
        {
            bool active = i < value.Length && value[i];
            if (active && start < 0) start = i;
            if (!active && start >= 0) { runs.Add((start, i)); start = -1; }
        }
        return runs;
    }
}
