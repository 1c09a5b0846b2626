/*
 * Splits a byte buffer into 64x36 grayscale frames and reduces each frame to its mean brightness,
 * two sorted-pixel levels and a black-border coverage fraction. It then decides whether the clip
 * ends in a fade, either from a run of high border coverage or from the last frame dropping
 * against a median of the early frames. The records beneath carry per-endpoint music measurements
 * and a bridge request with defaults, and no code here reads them.
 */
using System.Buffers;
using System.Text.Json;
using DravaFen.Domain;
using System.Threading.Channels;
using System.IO.Compression;

namespace DravaFen.Infrastructure;

/// <summary>
/// Examines a sequence of 64x36 grayscale frames and reports whether it ends in
/// a fade: black borders covering the frame for three consecutive frames, or
/// brightness, bright-level and detail dropping at the last frame compared
/// with the early frames.
/// </summary>
public static class FadeDetector
{
    public static bool Detect(byte[] bytes)
    {
        // Each frame is 2304 bytes (64 by 36), so a trailing partial frame is ignored, and fewer
        // than five whole frames never count as a fade.
        var frameCount = bytes.Length / 2304;
        if (frameCount < 5) return false;

        var levels = new List<(double luma, double spread, double detail)>();
        var coverage = new List<double>();
        for (var i = 0; i < frameCount; i++)
        {
            var frame = bytes.AsSpan(i * 2304, 2304).ToArray();
            var ordered = frame.Order().ToArray();
            // Sorted indices 1728 and 2073 are the 75th and roughly 90th percentile pixel values
            // of the frame's 2304 pixels.
            levels.Add((frame.Average(b => (double)b), ordered[1728], ordered[2073]));
            var left = BlackEdge(false, false, frame);
            var right = BlackEdge(false, true, frame);
            var top = BlackEdge(true, false, frame);
            var bottom = BlackEdge(true, true, frame);
            // A side pair only counts when both edges have at least two black lines, so a bar on
            // one side alone scores zero; for example, 4 left and 4 right columns give 8/64 =
            // 0.125.
            coverage.Add(Math.Max(
                Math.Min(left, right) >= 2 ? (left + right) / 64.0 : 0,
                Math.Min(top, bottom) >= 2 ? (top + bottom) / 36.0 : 0));
        }

        // The baseline is the middle coverage of the first max(2, n/5) frames; with 10 frames it
        // takes two and picks the larger.
        var baseline = coverage.Take(Math.Max(2, frameCount / 5)).Order()
            .ElementAt(Math.Max(2, frameCount / 5) / 2);
        // Three consecutive frames must reach 0.1 and beat the baseline by 0.075, while the latest
        // frame's mean stays above 15, so a nearly all-black frame does not fire this path.
        for (var i = 2; i < frameCount; i++)
            if (coverage.Skip(i - 2).Take(3).All(n => n >= Math.Max(.1,
                baseline + .075)) && levels[i].luma > 15)
                return true;

        var peak = levels.Take(Math.Max(2, frameCount / 3))
            .OrderBy(static a => a.luma)
            .ElementAt(Math.Max(2, frameCount / 3) / 2);
        var target = levels[^1];
        var strongFade = peak.luma - target.luma >= 6
            && target.luma <= 0.75 * peak.luma
            && target.spread <= 0.8 * peak.spread
            && target.detail <= 0.82 * peak.detail;
        // Denominators are clamped to 1, so a dark early peak cannot divide by zero or inflate the
        // ratios.
        var ratio = new[]
        {
            target.luma / Math.Max(1, peak.luma),
            target.spread / Math.Max(1, peak.spread),
            target.detail / Math.Max(1, peak.detail)
        };
        var weakFade = peak.luma >= 20 && peak.luma - target.luma >= 4
            && ratio.Max() < .91 && ratio.Max() - ratio.Min() < .15;
        var falling = Enumerable.Range(1, frameCount - 1).Count(i =>
            levels[i - 1].luma - levels[i].luma > .5);
        var nonRising = Enumerable.Range(1, frameCount - 1)
            .Count(i => levels[i].luma <= levels[i - 1].luma + 1);
        // Monotone means at least three drops of more than 0.5 and at least 80% of steps rising by
        // no more than 1.
        var monotone = falling >= 3
            && nonRising >= .8 * (frameCount - 1);
        // Either fade must also end near black after a bright peak, or follow a mostly falling
        // trend.
        return (strongFade || weakFade) && (target.luma < 2 && peak.luma > 20
            || monotone);
    }

    private static int BlackEdge(bool vertical, bool reverse, byte[] frame)
    {
        // Vertical scans rows (36 lines of 64 pixels), otherwise columns (64 lines of 36), and
        // reverse starts from the bottom or right edge.
        var length = vertical ? 36 : 64;
        var depth = vertical ? 64 : 36;
        var result = 0;
        for (var index = 0; index < length; index++)
        {
            var position = reverse ? length - 1 - index : index;
            var black = 0;
            for (var offset = 0; offset < depth; offset++)
            {
                var pixel = vertical ? position * 64 + offset
                    : offset * 64 + position;
                if (frame[pixel] <= 8) black++;
            }
            // A line is black when at least 97% of its pixels are 8 or below, meaning 35 of 36 or
            // 63 of 64, and counting stops at the first line that is not.
            if (black < depth * 0.97) break;
            result++;
        }
        return result;
    }
}
/// <summary>
/// Objective musical profile of one endpoint.
/// </summary>
public sealed record MusicEndpoint(double Duration, int? Bpm, string Key, double PeakDb)
{
    public double JoinTime { get; init; }
    public double ContextTime { get; init; }
    public double RemovedSilence { get; init; }
    public double FadeSeconds { get; init; }
    public string MusicDescription { get; init; } = "";
    public double? BeatAnchor { get; init; }
    public double? PreciseBpm { get; init; }
}
public sealed record MusicBridgeRequest(string First, string Second, int Seconds,
    string Style, bool HighQuality)
{
    public int TolerancePercent { get; init; } = 25;
    public bool ExperimentalAiComposition { get; init; } = true;
}
public sealed record MusicBridgeAnalysis(
    MusicEndpoint First,
    MusicEndpoint Second);
