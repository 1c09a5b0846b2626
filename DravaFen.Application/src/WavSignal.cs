/*
 * Scans a RIFF/WAVE file chunk by chunk and measures duration, peak and RMS level of its 16-bit
 * PCM data, with samples scaled to the range -1 to 1. It returns null for non-RIFF input, an
 * unsupported format, or a file without a data chunk.
 */
using System.Text;

namespace DravaFen.Application;

public sealed record WavSignal(double Duration, double Peak, double Rms)
{
    public static WavSignal? Read(string path)
    {
        using FileStream file = File.OpenRead(path);
        using BinaryReader reader = new(file, Encoding.ASCII);
        if (file.Length < 12 || new string(reader.ReadChars(4)) != "RIFF") return null;
        reader.ReadUInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") return null;
        int channels = 0, rate = 0, block = 0;
        int format = 0;
        while (file.Position + 8 <= file.Length)
        {
            string id = new(reader.ReadChars(4));
            uint size = reader.ReadUInt32();
            long start = file.Position;
            // The chunk size is clamped to the bytes actually left, so truncated files are still
            // measured.
            long available = Math.Min(size, file.Length - start);
            if (id == "fmt " && available >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadUInt16();
                block = reader.ReadUInt16();
            }
            if (id == "data")
            {
                // Format 1 is plain PCM and 65534 is the extensible header; the last field read
                // from fmt must be 16.
                if ((format != 1 && format != 65534) || block != 16 || channels <= 0 || rate <= 0) return null;
                double peak = 0, sum = 0;
                long count = 0;
                var bytes = new byte[65536];
                long remaining = available;
                while (remaining > 1)
                {
                    // Masking with ~1 keeps each read an even length, so no sample is split across
                    // buffers.
                    int read = file.Read(bytes, 0, (int)Math.Min(bytes.Length, remaining) & ~1);
                    if (read == 0) break;
                    for (int index = 0; index + 1 < read; index += 2)
                    {
                        double value = (short)(bytes[index] | (bytes[index + 1] << 8)) / 32768.0;
                        peak = Math.Max(peak, Math.Abs(value));
                        sum += value * value;
                        count++;
                    }
                    remaining -= read;
                }
                // Duration counts samples across all channels, for example 96000 samples at 48000
                // Hz stereo gives 1 second.
                return new WavSignal((double)count / (rate * channels), peak, count == 0 ? 0 : Math.Sqrt(sum / count));
            }
            // RIFF chunks are padded to even length, hence the extra byte after odd sizes.
            file.Position = Math.Min(file.Length, start + available + size % 2);
        }
        return null;
    }
}
