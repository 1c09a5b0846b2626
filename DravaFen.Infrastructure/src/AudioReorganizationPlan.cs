/*
 * The result of AudioReorganization.AnalyzeAsync: the new production list in song order and what
 * changed. Added counts gap fillers, Trimmed the segments to render again because they became
 * shorter, Moved the shifted starts and Review the clips whose audio position stayed unclear.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed record AudioReorganizationItem(JsonObject Data, Segment? Original, string Video, double VideoDuration, bool Ready, bool Verified, string Source);

public sealed record AudioReorganizationPlan(string Song, string SongHash, double Duration, int Fps, IReadOnlyList<AudioReorganizationItem> Items,
    IReadOnlyList<string> Notes, int Added, int Trimmed, int Moved, int Review)
{
    public string Summary => $"{Items.Count} Segmente für {Duration:0.00} s Musik: {Added} neu, {Trimmed} gekürzt, {Moved} verschoben, {Review} unklar.\n\n" + string.Join("\n", Notes);
}

/// <summary>
/// Finds where a short mono signal (2000 samples per second) best fits inside a reference, by
/// normalised cross-correlation computed blockwise with an FFT. Score is the correlation, 1 for an
/// exact copy; a silent or too long sample gives null.
/// </summary>
public sealed class AudioPositionMatcher
{
    const double Rate = 2000;
    readonly float[] reference; readonly int block; readonly double[] sum, squares;

    public AudioPositionMatcher(float[] reference, int block, CancellationToken token)
    {
        this.reference = reference; this.block = Math.Max(1024, block);
        sum = new double[reference.Length + 1]; squares = new double[reference.Length + 1];
        for (int i = 0; i < reference.Length; i++)
        {
            if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            sum[i + 1] = sum[i] + reference[i]; squares[i + 1] = squares[i] + (double)reference[i] * reference[i];
        }
    }

    public (double Start, double Score)? Find(float[] sample, CancellationToken token)
    {
        int m = sample.Length, lags = reference.Length - m + 1;
        if (m == 0 || lags <= 0) return null;
        double mean = sample.Average(x => (double)x), norm = Math.Sqrt(sample.Sum(x => (x - mean) * (x - mean)));
        if (norm < 1e-9) return null;
        int size = 1; while (size < m + block) size <<= 1;
        var query = new System.Numerics.Complex[size];
        for (int i = 0; i < m; i++) query[i] = sample[m - 1 - i] - mean;
        Fft(query, false);
        int best = -1; double bestScore = double.NegativeInfinity;
        var window = new System.Numerics.Complex[size];
        for (int start = 0; start < lags; start += block)
        {
            token.ThrowIfCancellationRequested();
            Array.Clear(window);
            int count = Math.Min(size, reference.Length - start);
            for (int i = 0; i < count; i++) window[i] = reference[start + i];
            Fft(window, false);
            for (int i = 0; i < size; i++) window[i] *= query[i];
            Fft(window, true);
            for (int lag = start; lag < Math.Min(lags, start + block); lag++)
            {
                double s = sum[lag + m] - sum[lag], energy = squares[lag + m] - squares[lag] - s * s / m;
                if (energy < 1e-9) continue;
                double score = window[lag - start + m - 1].Real / size / (norm * Math.Sqrt(energy));
                if (score > bestScore) { bestScore = score; best = lag; }
            }
        }
        return best < 0 ? null : (best / Rate, Math.Clamp(bestScore, -1, 1));
    }

    static void Fft(System.Numerics.Complex[] data, bool inverse)
    {
        int n = data.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (data[i], data[j]) = (data[j], data[i]);
        }
        for (int length = 2; length <= n; length <<= 1)
        {
            var step = System.Numerics.Complex.FromPolarCoordinates(1, (inverse ? 2 : -2) * Math.PI / length);
            for (int i = 0; i < n; i += length)
            {
                var w = System.Numerics.Complex.One;
                for (int k = 0; k < length / 2; k++, w *= step)
                {
                    var u = data[i + k]; var v = data[i + k + length / 2] * w;
                    data[i + k] = u + v; data[i + k + length / 2] = u - v;
                }
            }
        }
    }
}
