/*
 * Lip-syncs one segment to a chosen vocal stem. ProcessAsync checks its settings, resolves the
 * stem through Voice and measures the input video. It then checks the face anchors with
 * ValidateAnchors, cuts the vocal section to the video's duration and stops on near-silence. It
 * sends a JSON request to the helper through FaceSwitchService.Invoke and puts the input's audio
 * back onto the result with FFmpeg. The render is recorded as a segment version only when its
 * size, frame count, frame rate and duration match the input.
 */
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class LipSyncService
{
    /// <summary>
    /// Upper bound on face anchors per run, used both in the count check and in its error text.
    /// </summary>
    public const int MaxAnchors = 3;
    /// <summary>
    /// Tool paths from the constructor, passed unchanged to each FaceSwitchService and MediaService
    /// created per run; the class holds no other state.
    /// </summary>
    string ffmpeg, ffprobe, helper;
    public LipSyncService(string ffmpeg, string ffprobe, string helper) { this.ffmpeg = ffmpeg; this.ffprobe = ffprobe; this.helper = helper; }

    /// <summary>
    /// Sorts the anchors by frame so the earliest becomes the primary anchor. Throws on a count
    /// outside 1..MaxAnchors, on duplicate frames, or on any inspection that no longer matches the
    /// current video.
    /// </summary>
    public static IReadOnlyList<LipSyncAnchor> ValidateAnchors(IReadOnlyList<LipSyncAnchor> anchors,
        VideoShape shape, string videoHash)
    {
        if (anchors.Count < 1 || anchors.Count > MaxAnchors)
            throw new InvalidDataException($"Bitte einen bis {MaxAnchors} Gesichtsrahmen markieren.");
        var ordered = anchors.OrderBy(anchor => anchor.Inspection.Frame).ToArray();
        // Duplicates are found by comparing counts, so frames 40, 10, 40 give two distinct values
        // for three anchors and are rejected.
        if (ordered.Select(anchor => anchor.Inspection.Frame).Distinct().Count() != ordered.Length)
            throw new InvalidDataException("Pro Videobild ist nur ein LipSync-Rahmen möglich.");
        foreach (var item in ordered)
        {
            var i = item.Inspection; var f = item.Face;
            // An inspection is stale if its hash or size differs, its frame lies outside
            // 0..Frames-1, or the chosen face is no longer among its faces; NaN or infinite
            // coordinates and non-positive sizes are refused as well.
            if (i.VideoHash != videoHash || i.Frame < 0 || i.Frame >= shape.Frames ||
                i.Width != shape.Width || i.Height != shape.Height || !i.Faces.Contains(f) ||
                !new[] { f.X, f.Y, f.Width, f.Height }.All(double.IsFinite) || f.Width <= 0 || f.Height <= 0)
                throw new InvalidDataException("Das Video oder eine Gesichtsauswahl wurde verändert. Erneut untersuchen.");
        }
        return ordered;
    }

    /// <summary>
    /// Matches case-insensitive substrings in the look mode plus its edit prompt, so any text
    /// merely containing a keyword such as "anime" sets the illustrated flag.
    /// </summary>
    public static bool IsIllustrated(ProjectDocument project)
    {
        string look = project.Data.Text("look_mode", "Aus Style / Handlung");
        string prompt = look + " " + VisualStyle.EditPrompt(project, look);
        return new[] { "comic", "cartoon", "anime", "bleistift", "zeichentrick", "handgezeichnet", "handgemalt",
            "illustration", "pencil drawing" }.Any(word => prompt.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps target 1, 2 or 3 to the assets vocal, vocal2 or vocal_choir and returns the file with
    /// the offset stored under the name plus _offset; track 2 is refused while it is flagged as
    /// piano.
    /// </summary>
    public static (string Path, double Offset) Voice(ProjectDocument p, int target)
    {
        if (target == 2 && p.Data.Flag("piano_from_vocal2"))
            throw new InvalidDataException("Spur 2 ist als Klavier aktiviert. Für den Sänger Figur 1 auswählen.");
        string name = target switch { 1 => "vocal", 2 => "vocal2", 3 => "vocal_choir",
            _ => throw new InvalidDataException("Vocal 1, Vocal 2 oder Chor wählen.") };
        string path = p.Asset(name);
        if (!File.Exists(path)) throw new FileNotFoundException("Die ausgewählte isolierte Vocalspur fehlt: " + name, path);
        double offset = p.Data.Number(name + "_offset");
        if (!double.IsFinite(offset)) throw new InvalidDataException("Ungültiger Vocal-Versatz.");
        return (path, offset);
    }

    /// <summary>
    /// Single-anchor overload that wraps one inspection and face into a one-item anchor list.
    /// </summary>
    public Task<string> ProcessAsync(ProjectDocument p, Segment row, string video, int target,
        FaceInspection inspection, FaceChoice face, double distance, string model, string backend,
        string provider, string work, IProgress<string>? progress, CancellationToken token)
        => ProcessAsync(p, row, video, target, new[] { new LipSyncAnchor(inspection, face) },
            distance, model, backend, provider, work, progress, token);

    public async Task<string> ProcessAsync(ProjectDocument p, Segment row, string video, int target,
        IReadOnlyList<LipSyncAnchor> anchors, double distance, string model, string backend,
        string provider, string work, IProgress<string>? progress, CancellationToken token)
    {
        if (model != "wav2lip_gan_96" && model != "edtalk_256")
            throw new InvalidDataException("Unbekanntes LipSync-Modell.");
        // NaN fails neither comparison, so IsFinite is what rejects it; accepted tolerances run
        // from .05 to .6 inclusive.
        if (distance is < .05 or > .6 || !double.IsFinite(distance))
            throw new InvalidDataException("Ungültige Ähnlichkeitstoleranz.");
        if (!double.IsFinite(row.Start) || row.Start < 0)
            throw new InvalidDataException("Ungültiger Segmentbeginn.");
        // Besides the project-wide piano flag checked in Voice, track 2 is also refused when
        // InstrumentSync reserves it for this segment.
        if (target == 2 && InstrumentSync.PianoReserved(p, row))
            throw new InvalidDataException("Vocal Figur 2 ist für FingerSync reserviert. Für Gesang Figur 1 wählen.");
        var (source, offset) = Voice(p, target);
        FaceSwitchService bridge = new(ffmpeg, ffprobe, helper);
        // The input is measured once; the result serves both for anchor validation and as the
        // reference the output must match.
        var shape = await bridge.ShapeAsync(video, token);
        var ordered = ValidateAnchors(anchors, shape, VideoRoleReferences.Hash(video));
        FaceInspection inspection = ordered[0].Inspection;
        FaceChoice face = ordered[0].Face;
        // A random attempt id keeps work and render names unique across retries, e.g. segment 7
        // renders to seg_007_lipsync_ followed by the id.
        string attempt = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(work);
        string vocal = Path.Combine(work, attempt + "_vocal.wav"), raw = Path.Combine(work, attempt + "_lipsync.mp4"),
              final = Path.Combine(p.Directory, "renders_raw", $"seg_{row.Index:000}_lipsync_{attempt}.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // Any failure, cancellation included, deletes the final render before rethrowing, and the
        // helper's raw output is always removed afterwards.
        try
        {
            progress?.Report($"Vocal {target}: Abschnitt ab {row.Start:0.00} s mit Versatz {offset:0.00} s vorbereiten …");
            // The vocal is cut starting at the segment start with the track offset applied and
            // limited to the video's duration, so voice and frames cover the same span.
            await new MediaService(ffmpeg, ffprobe).SliceAudioAsync(source, row.Start, shape.Duration, offset, vocal, shape.Duration, token);
            var signal = WavSignal.Read(vocal) ?? throw new InvalidDataException("Vocalabschnitt konnte nicht als PCM-WAV geprüft werden.");
            // A peak below .0001 counts as silence and stops the run before the helper is called.
            if (signal.Peak < .0001)
                throw new InvalidDataException("Der gewählte Vocalabschnitt ist still oder nahezu still. Vocaldatei, Segmentbeginn und Versatz prüfen; Original bleibt erhalten.");
            progress?.Report($"Vocalabschnitt geprüft: {signal.Duration:0.00} s, RMS {signal.Rms:0.000000}. LipSync starten …");
            // Top-level frame, face and box come from the earliest anchor; boxes are sent as
            // corner pairs, so X 100, Y 50, width 80, height 90 becomes [100, 50, 180, 140].
            var request = new JsonObject
            {
                ["video"] = Path.GetFullPath(video), ["voice"] = vocal,
                ["frame"] = inspection.Frame, ["face"] = face.Index,
                ["box"] = new JsonArray(face.X, face.Y, face.X + face.Width, face.Y + face.Height),
                ["distance"] = distance, ["model"] = model, ["illustrated"] = IsIllustrated(p),
                ["provider"] = provider, ["output"] = raw, ["temp"] = Path.Combine(work, attempt + "_temp")
            };
            var lipRegion = ordered[0].Region;
            if (lipRegion != null)
                request["lip_region"] = new JsonArray(lipRegion.X, lipRegion.Y,
                    lipRegion.X + lipRegion.Width, lipRegion.Y + lipRegion.Height);
            // The anchor list is only sent for two or more anchors; each entry uses the same
            // corner format and null lip_region when none was marked.
            if (ordered.Count > 1)
            {
                request["anchors"] = new JsonArray(ordered.Select(anchor => (JsonNode)new JsonObject
                {
                    ["frame"] = anchor.Inspection.Frame, ["face"] = anchor.Face.Index,
                    ["box"] = new JsonArray(anchor.Face.X, anchor.Face.Y,
                        anchor.Face.X + anchor.Face.Width, anchor.Face.Y + anchor.Face.Height),
                    ["lip_region"] = anchor.Region is null ? null :
                        new JsonArray(anchor.Region.X, anchor.Region.Y,
                            anchor.Region.X + anchor.Region.Width, anchor.Region.Y + anchor.Region.Height)
                }).ToArray());
                progress?.Report($"LipSync mit {ordered.Count} zeitlich getrennten Gesichtsrahmen …");
            }
            await bridge.Invoke("lipsync", backend, request, work, progress, token);
            progress?.Report("Ursprüngliche Segment-Tonspur übernehmen und vollständige Bildfolge prüfen …");
            // Copies the helper's video stream without re-encoding and muxes the input's audio
            // back; the ? makes audio optional, so a silent input gives a silent output.
            await MediaService.RunAsync(ffmpeg, new[] { "-y", "-v", "error", "-i", raw, "-i", video, "-map", "0:v:0", "-map", "1:a?", "-c", "copy",
                "-movflags", "+faststart", final }, token);
            var result = await bridge.ShapeAsync(final, token);
            // Size and frame count must match exactly, fps within .001, and duration within one
            // frame, e.g. 0.04 s at 25 fps.
            if (result.Width != shape.Width || result.Height != shape.Height || result.Frames != shape.Frames ||
                Math.Abs(result.Fps - shape.Fps) > .001 || Math.Abs(result.Duration - shape.Duration) > 1.0 / shape.Fps)
                throw new InvalidDataException("LipSync hat Bildgröße, Bildrate oder Länge verändert. Ergebnis wird nicht übernommen.");
            // Recording comes after every check, so a rejected render never becomes a version.
            SegmentVersions.RecordDerivative(p, row, video, final, target, "lipsync");
            return final;
        }
        catch { if (File.Exists(final)) File.Delete(final); throw; }
        finally { if (File.Exists(raw)) File.Delete(raw); }
    }
}
