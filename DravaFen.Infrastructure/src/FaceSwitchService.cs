/*
 * Swaps one chosen face in a video segment or still scene image by running an external Python
 * helper against an installed backend, then checks the output before it is accepted. The normal
 * flow is SetupAsync once, then InspectAsync or InspectImageAsync to detect faces, then SelectFace
 * to match the user's drawn frame to one face, then ProcessAsync or ProcessImageAsync. Every
 * helper call goes through Invoke and Run, which write a JSON request file, stream the helper's
 * output as progress and keep a log. The content hash taken at inspection time ties each later
 * processing call to the exact file that was inspected.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>
/// The three paths are fixed for the life of an instance: ffmpeg and ffprobe are used directly and
/// also handed to the helper through PATH, and helper is the script that every backend command
/// runs.
/// </summary>
public sealed class FaceSwitchService(string ffmpeg, string ffprobe, string helper)
{
    private readonly string ffmpeg = ffmpeg, ffprobe = ffprobe, helper = helper;
    public static FaceChoice SelectFace(FaceInspection inspection, FaceRegion region)
    {
        // The frame must have finite coordinates, be at least 8 pixels on each side and lie inside
        // the inspected frame, with a .001 allowance for rounding; for example, on a 1920-wide
        // frame X 1800 with width 120.0005 still passes.
        if (!new[] { region.X, region.Y, region.Width, region.Height }.All(double.IsFinite) ||
            region.X < 0 || region.Y < 0 || region.Width < 8 || region.Height < 8 ||
            region.X + region.Width > inspection.Width + .001 || region.Y + region.Height > inspection.Height + .001)
            throw new InvalidDataException("Einen gültigen Rahmen um den Kopf oder die Zielperson ziehen.");
        // A face counts as a hit when its centre lies inside the frame, edges included; a face at
        // X 100 with width 50 has its centre at 125.
        var hits = inspection.Faces.Where(face =>
            face.X + face.Width / 2 >= region.X && face.X + face.Width / 2 <= region.X + region.Width &&
            face.Y + face.Height / 2 >= region.Y && face.Y + face.Height / 2 <= region.Y + region.Height).ToArray();
        // Exactly one hit is required, so an empty frame and a frame holding several faces are
        // both rejected rather than guessed.
        if (hits.Length == 0)
            throw new InvalidDataException("Im markierten Bereich wurde kein Gesicht erkannt. Einen Zeitpunkt mit gut sichtbarem Gesicht wählen und den Kopf umrahmen.");
        if (hits.Length > 1)
            throw new InvalidDataException("Mehrere Gesichter liegen im Rahmen. Den Rahmen enger um den Kopf der gewünschten Person ziehen.");
        return hits[0];
    }
    public static string DefaultBackend => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravaFen.CSharp", "FaceSwitch", "3.9.1");
    /// <summary>
    /// Follows the virtual environment layout inside the backend, which uses Scripts\python.exe on
    /// Windows and bin/python elsewhere.
    /// </summary>
    public static string Python(string backend) => Path.Combine(backend, "runtime", OperatingSystem.IsWindows() ? "Scripts" : "bin", OperatingSystem.IsWindows() ? "python.exe" : "python");
    /// <summary>
    /// Only the exact lower-case strings "cuda" and "cpu" get through; every request built in this
    /// class passes its provider through this check.
    /// </summary>
    private static string Provider(string provider) => provider is "cuda" or "cpu" ? provider : throw new InvalidDataException("CPU oder CUDA auswählen.");

    /// <summary>
    /// Returns the reference image paths for actor 1 or 2, with the collection's primary image
    /// first; with all false only that first path is returned.
    /// </summary>
    public static IReadOnlyList<string> Sources(ProjectDocument p, int actor, bool all)
    {
        if (actor is not 1 and not 2) throw new InvalidDataException("Figur 1 oder 2 wählen.");
        var collection = VideoRoleReferences.Collection(p, actor);
        var approved = VideoRoleReferences.Approved(collection);
        // Approved collection references take precedence, and they are validated only on this
        // path; with no approved entries the code falls back to the actor's single original asset.
        if (collection is not null && approved.Count > 0)
        {
            VideoRoleReferences.Validate(p, actor, collection);
            // Descending order on a bool puts the entry whose id equals primary_id first, and the
            // stable sort keeps the remaining approved images in their existing order.
            var paths = approved.OrderByDescending(s => JsonValues.Text(s, "id", "") == JsonValues.Text(collection, "primary_id", ""))
                .Select(s => p.Resolve(JsonValues.Text(s, "image", "")));
            return (all ? paths : paths.Take(1)).ToArray();
        }
        var element = p.Asset(actor == 1 ? "hero" : "hero2");
        if (!File.Exists(element)) throw new FileNotFoundException($"Originalbild für Figur {actor} fehlt.", element);
        return [element];
    }
    public async Task<VideoShape> ShapeAsync(string video, CancellationToken token)
    {
        // Passing -count_frames makes ffprobe decode the whole stream so nb_read_frames is an
        // exact count, which makes the call slow on long clips.
        var stream = JsonNode.Parse(await MediaService.RunAsync(ffprobe, ["-v", "error", "-count_frames", "-select_streams", "v:0",
            "-show_entries", "stream=width,height,nb_read_frames,avg_frame_rate,duration", "-of", "json", video], token), default, default)!["streams"]![0]!;
        var rate = JsonValues.Text(stream, "avg_frame_rate", "").Split('/');
        var culture = CultureInfo.InvariantCulture;
        // avg_frame_rate arrives as a fraction, so 30000/1001 gives about 29.97; 0/0 gives NaN,
        // and the IsFinite check below then rejects it.
        var fps = double.Parse(rate[0], culture) / double.Parse(rate[1], culture);
        var frames = int.Parse(JsonValues.Text(stream, "nb_read_frames", ""), culture);
        if (!double.IsFinite(fps) || fps <= 0 || frames <= 0 || JsonValues.Number(stream, "width", 0) <= 0 || JsonValues.Number(stream, "height", 0) <= 0)
            throw new InvalidDataException("Das Video hat keine gültige Bildfolge.");
        // The stream duration is used when ffprobe reports a finite number; otherwise it is
        // derived from frames divided by fps, for example 300 frames at 30 fps gives 10 seconds.
        var duration = stream["duration"] is JsonValue value && value.TryGetValue<string>(out var text) &&
            double.TryParse(text, NumberStyles.Float, culture, out var parsed) && double.IsFinite(parsed)
            ? parsed : frames / fps;
        return new VideoShape((int)JsonValues.Number(stream, "width", 0), (int)JsonValues.Number(stream, "height", 0), frames, fps, duration);
    }
    public async Task SetupAsync(string backend, string basePython, string provider, string log, IProgress<string>? progress, CancellationToken token)
    {
        var prefix = new List<string>();
        // With no interpreter given, Windows uses the py launcher with a version switch and other
        // systems use python3.
        if (string.IsNullOrWhiteSpace(basePython)) { basePython = OperatingSystem.IsWindows() ? "py" : "python3"; if (OperatingSystem.IsWindows()) prefix.Add("-3.12"); }
        prefix.AddRange([helper, "setup", "--backend", Path.GetFullPath(backend), "--provider", Provider(provider)]);
        // A Win32Exception here means the interpreter executable could not be started, and it is
        // rethrown as a message asking for a usable Python.
        try { await Run(basePython, prefix, log, progress, token); }
        catch (System.ComponentModel.Win32Exception ex) { throw new InvalidOperationException("Python 3.12 wurde nicht gefunden. Dessen python.exe im Einrichtungsbereich auswählen oder Python 3.12 installieren.", ex); }
    }
    public async Task<FaceInspection> InspectAsync(string video, int frame, string backend, string provider, string work, IProgress<string>? progress, CancellationToken token, FaceRegion? lipRegion = null)
    {
        if (!File.Exists(Python(backend))) throw new FileNotFoundException("Zuerst das Face-Switch-Backend einrichten.", Python(backend));
        Directory.CreateDirectory(work);
        var shape = await ShapeAsync(video, token);
        // The frame index is checked against the exact decoded frame count, so valid values run
        // from 0 to Frames − 1.
        if (frame < 0 || frame >= shape.Frames) throw new InvalidDataException("Ungültiges Videobild.");
        // faces.json has a fixed name inside work, so a later inspection in the same directory
        // overwrites the previous result.
        var result = Path.Combine(work, "faces.json");
        var request = new JsonObject { ["video"] = Path.GetFullPath(video), ["frame"] = frame, ["provider"] = Provider(provider), ["result"] = result,
            ["preview"] = Path.Combine(work, "preview.png") };
        if (lipRegion is not null)
        {
            // Uses the same bounds rule as SelectFace, but against the measured video size rather
            // than an earlier inspection.
            if (!new[] { lipRegion.X, lipRegion.Y, lipRegion.Width, lipRegion.Height }.All(double.IsFinite) ||
                lipRegion.X < 0 || lipRegion.Y < 0 || lipRegion.Width < 8 || lipRegion.Height < 8 ||
                lipRegion.X + lipRegion.Width > shape.Width + .001 || lipRegion.Y + lipRegion.Height > shape.Height + .001)
                throw new InvalidDataException("Ungültiger Gesichtsrahmen.");
            // The helper works with corner boxes [x1, y1, x2, y2], so width and height are added
            // to the origin here, and returned boxes are converted back below.
            request["lip_region"] = new JsonArray(lipRegion.X, lipRegion.Y, lipRegion.X + lipRegion.Width, lipRegion.Y + lipRegion.Height);
        }
        await Invoke("inspect", backend, request, work, progress, token);
        var root = JsonNode.Parse(await File.ReadAllTextAsync(result, token))!;
        var faces = root["faces"]!.AsArray().Select(n => { var box = n!["box"]!;
            return new FaceChoice((int)JsonValues.Number(n, "index", 0), (double)box[0]!, (double)box[1]!, (double)box[2]! - (double)box[0]!, (double)box[3]! - (double)box[1]!); })
            .ToArray();
        // Rejects a result that does not describe the requested frame at the probed size, which
        // catches a stale or mismatched faces.json.
        if (JsonValues.Number(root, "frame", 0) != frame || JsonValues.Number(root, "width", 0) != shape.Width || JsonValues.Number(root, "height", 0) != shape.Height)
            throw new InvalidDataException("Die Gesichtsauswahl passt nicht zum Video.");
        // The file hash is stored so that ProcessAsync can refuse a video that has changed since
        // inspection.
        return new FaceInspection(VideoRoleReferences.Hash(video), frame, shape.Width, shape.Height, faces);
    }
    public async Task<string> ProcessAsync(ProjectDocument p, Segment row, string video, int actor, bool allSources, FaceInspection inspection, FaceChoice face, double distance, string backend, string provider, string work, IProgress<string>? progress, CancellationToken token)
    {
        // The tolerance must lie between 0.05 and 0.6 in steps of 0.05: 0.35 × 20 = 7 passes,
        // while 0.33 × 20 = 6.6 fails.
        if (distance < .05 || distance > .6 || Math.Abs(distance * 20 - Math.Round(distance * 20)) > .001) throw new InvalidDataException("Ungültige Ähnlichkeitstoleranz.");
        if (VideoRoleReferences.Hash(video) != inspection.VideoHash || !inspection.Faces.Contains(face)) throw new InvalidDataException("Das Video oder die Gesichtsauswahl wurde verändert. Erneut untersuchen.");
        var sources = Sources(p, actor, allSources);
        // The source video is measured before processing so the finished file can be compared
        // against it.
        var shape = await ShapeAsync(video, token);
        var id = Guid.NewGuid().ToString("N");
        // The helper writes into the work directory under a unique name, and only the remuxed copy
        // under renders_raw is kept.
        var raw = Path.Combine(work, id + ".mp4");
        var final = Path.Combine(p.Directory, "renders_raw", $"seg_{row.Index:000}_faceswitch_{id}.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        var request = new JsonObject { ["video"] = Path.GetFullPath(video), ["sources"] = new JsonArray(sources.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            ["frame"] = inspection.Frame, ["face"] = face.Index, ["box"] = new JsonArray(face.X, face.Y, face.X + face.Width, face.Y + face.Height),
            ["distance"] = distance, ["provider"] = Provider(provider), ["output"] = raw, ["temp"] = Path.Combine(work, id + "_temp") };
        try
        {
            await Invoke("process", backend, request, work, progress, token);
            progress?.Report("Ursprüngliche Tonspur unverändert übernehmen und Videolänge prüfen …");
            // The swapped video stream is copied without re-encoding, and the original audio is
            // added when it exists; "1:a?" lets silent clips pass, and faststart moves the index
            // to the front of the file.
            await MediaService.RunAsync(ffmpeg,
                [
                    "-y", "-v", "error", "-i", raw, "-i", video,
                    "-map", "0:v:0", "-map", "1:a?", "-c", "copy", "-movflags", "+faststart", final
                ],
                token);
            var result = await ShapeAsync(final, token);
            // Size and frame count must match exactly, fps within .001 and duration within one
            // frame, which is 0.04 s at 25 fps.
            if (result.Width != shape.Width || result.Height != shape.Height || result.Frames != shape.Frames ||
                Math.Abs(result.Fps - shape.Fps) > .001 || Math.Abs(result.Duration - shape.Duration) > 1 / shape.Fps)
                throw new InvalidDataException("Face-Switch hat Bildgröße, Bildrate oder Videolänge verändert. Das Ergebnis wird nicht übernommen.");
            // The derivative is recorded only after every check has passed, so a rejected result
            // never reaches the segment's versions.
            SegmentVersions.RecordDerivative(p, row, video, final, actor, "faceswitch");
            return final;
        }
        catch { if (File.Exists(final)) File.Delete(final); throw; }
        finally { if (File.Exists(raw)) File.Delete(raw); }
    }

    public async Task<FaceInspection> InspectImageAsync(string image, string backend, string provider, string work, IProgress<string>? progress, CancellationToken token)
    {
        if (!File.Exists(image)) throw new FileNotFoundException("Szenenbild fehlt.", image);
        Directory.CreateDirectory(work);
        // The image is hashed before and after detection so that a file changed during the helper
        // run is rejected.
        var digest = VideoRoleReferences.Hash(image);
        // Unlike video inspection, each image result gets a unique file name, so repeated runs
        // never read an older result.
        var result = Path.Combine(work, "image_faces_" + Guid.NewGuid().ToString("N") + ".json");
        await Invoke("inspect-image", backend, new JsonObject { ["image"] = Path.GetFullPath(image), ["provider"] = Provider(provider), ["result"] = result }, work, progress, token);
        if (digest != VideoRoleReferences.Hash(image)) throw new InvalidDataException("Szenenbild wurde während der Erkennung verändert.");
        var root = JsonNode.Parse(await File.ReadAllTextAsync(result, token))!;
        var faces = root["faces"]!.AsArray().Select(n => { var box = n!["box"]!;
            return new FaceChoice((int)JsonValues.Number(n, "index", 0), (double)box[0]!, (double)box[1]!, (double)box[2]! - (double)box[0]!, (double)box[3]! - (double)box[1]!); }).ToArray();
        if (JsonValues.Number(root, "width", 0) <= 0 || JsonValues.Number(root, "height", 0) <= 0) throw new InvalidDataException("Ungültige Szenenbild-Abmessungen.");
        // Frame is always 0 for a still image, and the image hash is kept in the VideoHash field.
        return new FaceInspection(digest, 0, (int)JsonValues.Number(root, "width", 0), (int)JsonValues.Number(root, "height", 0), faces);
    }

    public async Task<string> ProcessImageAsync(ProjectDocument project, Segment row, string image, int actor, FaceInspection inspection, FaceChoice face, string backend, string provider, string work, IProgress<string>? progress, CancellationToken token)
    {
        if (inspection.VideoHash != VideoRoleReferences.Hash(image) || !inspection.Faces.Contains(face)) throw new InvalidDataException("Szenenbild oder Gesichtsauswahl verändert. Erneut erkennen lassen.");
        // Whether every approved reference is used comes from a project setting, which defaults to
        // true when missing.
        var sources = Sources(project, actor, JsonValues.Flag(project.Data, "csharp_faceswitch_all_sources", true));
        var output = Path.Combine(project.WorkDirectory("images"), $"seg_{row.Index:000}_face_{Guid.NewGuid():N}.png");
        var request = new JsonObject { ["image"] = Path.GetFullPath(image), ["sources"] = new JsonArray(sources.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            ["face"] = face.Index, ["box"] = new JsonArray(face.X, face.Y, face.X + face.Width, face.Y + face.Height), ["provider"] = Provider(provider), ["output"] = output, ["temp"] = Path.Combine(work, Guid.NewGuid().ToString("N")) };
        try
        {
            await Invoke("process-image", backend, request, work, progress, token);
            if (!File.Exists(output)) throw new InvalidDataException("Kein korrigiertes Szenenbild ausgegeben.");
            var probe = JsonNode.Parse(await MediaService.RunAsync(ffprobe, ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "json", output], token))!["streams"]![0]!;
            // The corrected image must have the same pixel size as the inspected one.
            if (JsonValues.Number(probe, "width", 0) != inspection.Width || JsonValues.Number(probe, "height", 0) != inspection.Height) throw new InvalidDataException("Gesichtskorrektur hat die Bildgröße verändert.");
            if (inspection.VideoHash != VideoRoleReferences.Hash(image)) throw new InvalidDataException("Das Originalbild wurde während der Korrektur verändert.");
            // The box node already belongs to request and a JsonNode can have only one parent, so
            // a deep copy is needed before it is attached to record.
            var record = new JsonObject { ["source"] = image, ["source_sha256"] = inspection.VideoHash, ["result"] = output, ["actor"] = actor, ["box"] = request["box"]!.DeepClone() };
            // The sidecar JSON records the source, its hash, the result path, the actor and the
            // box next to the output image.
            await File.WriteAllTextAsync(output + ".faceswitch.json", record.ToJsonString(), token);
            return output;
        }
        catch { if (File.Exists(output)) File.Delete(output); if (File.Exists(output + ".faceswitch.json")) File.Delete(output + ".faceswitch.json"); throw; }
    }

    internal async Task Invoke(string command, string backend, JsonObject request, string work, IProgress<string>? progress, CancellationToken token)
    {
        var python = Python(backend);
        if (!File.Exists(python)) throw new FileNotFoundException("Zuerst das Face-Switch-Backend einrichten.", python);
        // Each request file has a unique name, and its log is written next to it with a .log
        // suffix.
        var requestPath = Path.Combine(work, command + "_" + Guid.NewGuid().ToString("N") + ".json");
        await File.WriteAllTextAsync(requestPath, request.ToJsonString(), token);
        await Run(python, [helper, command, "--backend", Path.GetFullPath(backend), "--request", requestPath], requestPath + ".log", progress, token);
    }

    private async Task Run(string executable, IEnumerable<string> args, string log, IProgress<string>? progress, CancellationToken token)
    {
        // The helper must exist even for setup, because every command, setup included, is run
        // through this script.
        if (!File.Exists(helper)) throw new FileNotFoundException("Face-Switch-Helfer fehlt. Patch vollständig entpacken.", helper);
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, CreateNoWindow = true };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        // These variables turn off telemetry in the helper's libraries, make Python output
        // unbuffered so progress lines arrive live, and force UTF-8 to match the stream decoding
        // above.
        start.Environment["ORT_DISABLE_TELEMETRY"] = "1";
        start.Environment["GRADIO_ANALYTICS_ENABLED"] = "False";
        start.Environment["HF_HUB_DISABLE_TELEMETRY"] = "1";
        start.Environment["DO_NOT_TRACK"] = "1";
        start.Environment["PYTHONUNBUFFERED"] = "1";
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        start.Environment["PYTHONUTF8"] = "1";
        // Only rooted tool paths contribute a directory; their folders go to the front of PATH so
        // the helper finds the same ffmpeg and ffprobe as this class.
        var tools = new[] { ffmpeg, ffprobe }.Where(Path.IsPathRooted).Select(Path.GetDirectoryName).Where(d => d is not null).Distinct().ToArray();
        if (tools.Length > 0)
            start.Environment["PATH"] = string.Join(Path.PathSeparator, tools) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Face-Switch konnte nicht gestartet werden.");
        // Cancellation kills the whole process tree; the InvalidOperationException caught here
        // covers a process that is already gone.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        var output = new StringBuilder(); var mutex = new object();
        // Standard output and standard error are read at the same time, so neither pipe can fill
        // up and block the child process.
        async Task Drain(StreamReader reader)
        {
            var buffer = new char[1024]; int count;
            while ((count = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
            {
                var text = new string(buffer, 0, count);
                // The shared buffer is guarded by a lock because both readers append to it; once
                // it grows past 250,000 characters it is cut back to the last 200,000.
                lock (mutex) { output.Append(text); if (output.Length > 250000) output.Remove(0, output.Length - 200000); }
                var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                // Only the last non-empty line of each chunk is reported, and it is limited to its
                // final 450 characters.
                var last = lines.LastOrDefault(); if (last is not null) progress?.Report(last.Length > 450 ? last[^450..] : last);
            }
        }
        // A killed process ends its streams normally, so the explicit cancellation check is what
        // turns a cancelled run into an exception.
        try { await Task.WhenAll(Drain(process.StandardOutput), Drain(process.StandardError), process.WaitForExitAsync(token)); token.ThrowIfCancellationRequested(); }
        finally { Directory.CreateDirectory(Path.GetDirectoryName(log)!); await File.WriteAllTextAsync(log, output.ToString()); }
        // A nonzero exit code throws with at most the last 2,200 characters of output and the path
        // of the full log.
        if (process.ExitCode != 0) throw new InvalidOperationException("Face-Switch fehlgeschlagen:\n" + output.ToString()[^Math.Min(2200, output.Length)..] + "\nLog: " + log);
    }
}
