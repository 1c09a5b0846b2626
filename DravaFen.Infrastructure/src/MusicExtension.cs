/*
 * Decodes an audio file through ffmpeg into normalized peaks for a waveform display and pairs them
 * with an optional bridge layout from a JSON file beside the audio. LoadAsync decodes the audio,
 * then calls Read, which yields null when that file is missing or invalid. TrySaveAsync writes the
 * file that Read loads. MusicRequest and MusicModels only carry job settings and model file names.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DravaFen.Infrastructure;

public sealed record MusicRequest(
    string Title,
    string Style,
    string Lyrics,
    string Voice,
    string Language,
    string Key,
    int Bpm,
    int Seconds,
    int Variants,
    bool Instrumental)
{
    public bool HighQuality { get; init; }
    public string ReferencePath { get; init; } = "";
    public string ReferenceMode { get; init; } = "style";
    public double ReferenceStrength { get; init; } = .6;
}

public sealed record MusicModels(
    string Model,
    string Clip1 = "",
    string Clip2 = "",
    string Vae = "");

public sealed record MusicWaveformLayout(double BridgeStart, double BridgeDuration)
{
    public static string Sidecar(string audio) => audio + ".musicwave.json";
    public static MusicWaveformLayout? Read(string audio)
    {
        try
        {
            string path = Sidecar(audio);
            if (!File.Exists(path)) return null;
            MusicWaveformLayout? loaded = JsonSerializer.Deserialize<MusicWaveformLayout>(File.ReadAllText(path));
            // A layout is kept only with finite values, a start of zero or more and a positive
            // duration; anything else counts as no layout.
            return loaded is not null && double.IsFinite(loaded.BridgeStart) && double.IsFinite(loaded.BridgeDuration) && loaded.BridgeStart >= 0 && loaded.BridgeDuration > 0 ? loaded : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public async Task<bool> TrySaveAsync(string audio, CancellationToken token)
    {
        // Write failures give false, but cancellation is not caught and reaches the caller.
        try { await File.WriteAllTextAsync(Sidecar(audio), JsonSerializer.Serialize(this), token); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

public sealed record MusicWaveformData(float[] Peaks, double Duration, MusicWaveformLayout? Layout)
{
    public static async Task<MusicWaveformData> LoadAsync(string ffmpeg, string audio, CancellationToken token)
    {
        byte[] raw = await MediaService.RunAsync(ffmpeg, [
            "-nostdin", "-v", "error", "-i", audio, "-vn", "-ac", "2", "-ar", 8000.ToString(CultureInfo.InvariantCulture), "-f", "s16le", "-"
        ], token);
        // Output is interleaved stereo 16-bit samples, so each frame is 4 bytes and a trailing
        // partial frame is dropped.
        int frames = raw.Length / 4;
        if (frames == 0) throw new InvalidDataException("Audiodatei enthält keine Samples.");
        // One peak per 160 frames, 20 ms at 8000 Hz, rounded up: 8000 frames give 50 peaks, 8001
        // give 51.
        var peaks = new float[(frames + 159) / 160];
        for (int i = 0; i < frames; i++)
        {
            // Checks cancellation once every 65536 frames.
            if ((i & 0xffff) == 0) token.ThrowIfCancellationRequested();
            int left = Math.Abs((int)BitConverter.ToInt16(raw, i * 4));
            int right = Math.Abs((int)BitConverter.ToInt16(raw, i * 4 + 2));
            // Each bucket keeps its loudest sample from either channel, scaled by 32768.
            peaks[i / 160] = Math.Max(peaks[i / 160], Math.Max(left, right) / 32768f);
        }
        return new(peaks, frames / 8000.0, MusicWaveformLayout.Read(audio));
    }
}
