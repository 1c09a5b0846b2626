/*
 * Scans a RIFF file for its data chunk and reads 16-bit stereo samples in 10 ms frames, recording
 * RMS energy and the RMS of sample-to-sample change. Energy rising above the recent floor, or a
 * jump in change, marks an attack, at most one per 100 ms, kept only inside the shot window that
 * follows lead. The attack times, measured from shot start and divided by tempo, are written into
 * a prompt sentence.
 */
using System.Globalization;
using System.Text;

namespace DravaFen.Application;

// Detects keyboard attacks in the prepared PCM audio and describes them as timed key presses for the video model.
internal static class PianoTiming
{
    public static string Describe(string path, double lead, double duration, double tempo, CancellationToken token)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file, Encoding.ASCII);
        // Skips the 12-byte RIFF header; each chunk then has a 4-byte id and a 4-byte size.
        file.Position = 12;
        while (file.Position + 8 <= file.Length)
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            uint size = reader.ReadUInt32();
            if (id == "data") return DescribeSamples(reader, size, lead, duration, tempo, token);
            // Chunks of odd size carry one pad byte.
            file.Position += (long)size + (size & 1);
        }
        throw new InvalidDataException("Der vorbereitete Klavierabschnitt enthält keine PCM-Daten.");
    }

    private static string DescribeSamples(BinaryReader reader, uint bytes, double lead, double duration, double tempo, CancellationToken token)
    {
        static double Mean(List<double> values, int start, int end)
        {
            start = Math.Max(0, start);
            if (end <= start) return 0;
            double sum = 0;
            for (int i = start; i < end; i++) sum += values[i];
            return sum / (end - start);
        }

        // 480 samples per frame at 100 frames per second implies 48 kHz, and each sample pair
        // takes 4 bytes (two 16-bit channels).
        const int hop = 480, frameRate = 100, refractoryFrames = 10;
        var energy = new List<double>();
        var activity = new List<double>();
        double left = 0, right = 0;
        // Stops at whichever ends first, the data or lead plus duration; lead 0.5 and duration 4
        // give 450 frames.
        long frames = Math.Min(bytes / (hop * 4L), (long)Math.Ceiling((lead + duration) * frameRate));
        for (long frame = 0; frame < frames; frame++)
        {
            token.ThrowIfCancellationRequested();
            double power = 0, delta = 0;
            for (int i = 0; i < hop; i++)
            {
                double l = reader.ReadInt16() / 32768.0, r = reader.ReadInt16() / 32768.0;
                power += l * l + r * r;
                // left and right carry over between frames, so the change measure spans frame
                // edges; it rises with sharp transients more than with sustained tones.
                delta += (l - left) * (l - left) + (r - right) * (r - right);
                left = l;
                right = r;
            }
            energy.Add(Math.Sqrt(power / (hop * 2)));
            activity.Add(Math.Sqrt(delta / (hop * 2)));
        }
        var moments = new List<int>();
        int previous = -refractoryFrames;
        for (int i = 0; i < energy.Count; i++)
        {
            // Averages this frame with the two before it; anything at or below 1.5e-3 counts as
            // silence.
            double current = Mean(energy, i - 2, i + 1);
            if (current <= 1.5e-3) continue;
            if (i >= 2 && energy[i] <= energy[i - 2]) continue; // Ignore notes as they decay unless a subsequent strike rises.
            // The floor covers frames i-9 to i-3, so the current three frames are compared with
            // the seven before them.
            double floor = Mean(energy, i - 9, i - 2), activeFloor = Mean(activity, i - 2, i + 1);
            bool note = current > 1.5 * floor || activeFloor > 1.9 * Mean(activity, i - 9, i - 2);
            // Attacks must be at least 10 frames (0.1 s) apart; previous starts at -10 so frame 0
            // can qualify, and it advances even for attacks outside the window.
            if (!note || i - previous < refractoryFrames) continue;
            previous = i;
            double sec = i / (double)frameRate - lead;
            // Allows 5 ms before shot start to cover rounding.
            if (sec >= -.005 && sec < duration) moments.Add(i);
        }
        // At frame 150 with lead 0.5 and tempo 2, the listed time is (1.5 - 0.5) / 2 = 0.50,
        // formatted with the invariant culture.
        var attacks = moments.Select(i => (Math.Max(0, i / (double)frameRate - lead) / tempo)
            .ToString("0.00", CultureInfo.InvariantCulture));
        return "When the keyboard is visible, the same performer plays the piano. " + (moments.Count == 0
            ? "Keep the hands poised or sustain the existing chord throughout this shot."
            : "Keep wrists and fingers poised until the first listed attack. Make exactly one downward key press per listed time, in seconds from shot start: "
                + string.Join(", ", attacks) + ". Between and after these attacks hold or gently release the keys. Vocal syllables move the mouth only.");
    }
}
