/*
 * Re-times a project's segments against the song audio in two phases. AnalyzeAsync decodes the
 * song to 2000 Hz mono floats and places each segment's clip in song time, either from a stored
 * render anchor or by matching its audio against the song and vocal stems. It recovers missing
 * clips from JSON backups, trims overlaps and fills gaps with new pending segments, and returns a
 * plan without touching the project. ApplyAsync writes that plan, re-cuts clips that are now too
 * long and saves the project. ValidateTimeline and ValidateExport later check that the segments
 * still tile the song and that each checked video carries a matching anchor.
 */
using System.Globalization;
using DravaFen.Application;
using DravaFen.Domain;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DravaFen.Infrastructure;

/// <summary>
/// Holds only the two tool paths, so one instance can serve several runs. All per-run state lives
/// in locals of AnalyzeAsync and its local functions.
/// </summary>
public sealed class AudioReorganization
{
    /// <summary>
    /// Flag written onto every segment placed by a reorganization. ValidateExport enforces its
    /// checks only when at least one export item carries it, so projects that were never
    /// reorganized export without these checks.
    /// </summary>
    public const string CheckedKey = "csharp_audio_reorg_checked";
    private readonly string ffmpeg, ffprobe;
    public AudioReorganization(string ffmpeg, string ffprobe) { this.ffmpeg = ffmpeg; this.ffprobe = ffprobe; }
    /// <summary>
    /// Formats seconds for FFmpeg arguments with the invariant culture, so a comma decimal
    /// separator never reaches the command line. It keeps up to nine decimals and drops trailing
    /// zeros, so 2.50 becomes "2.5".
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Decodes the first audio stream of a file to mono 32-bit little-endian floats at 2000 samples
    /// per second, optionally only its first seconds. The array length divided by 2000 is therefore
    /// the duration in seconds.
    /// </summary>
    private async Task<float[]> DecodeAsync(string path, double? seconds, CancellationToken token)
    {
        List<string> args = ["-v", "error", "-i", path, "-map", "0:a:0", "-vn"];
        if (seconds is not null) args.AddRange(["-t", N(seconds.Value)]);
        args.AddRange(["-ac", "1", "-ar", 2000.ToString(CultureInfo.InvariantCulture), "-f", "f32le", "pipe:1"]);
        byte[] bytes = await MediaService.RunAsync(ffmpeg, args, token);
        // Integer division drops a trailing partial float, so an odd byte count yields one sample
        // fewer and the copy never runs past the byte array.
        float[] data = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, data, 0, data.Length * sizeof(float));
        return data;
    }
    /// <summary>
    /// Builds an AudioReorganizationPlan without modifying the project. The maximum parameter caps
    /// new gap segments in seconds: a non-finite value falls back to 11, and every value is clamped
    /// to 0.5–11. Invalid timing or an unresolvable order throws before anything is returned, so
    /// callers get either a complete plan or none.
    /// </summary>
    public async Task<AudioReorganizationPlan> AnalyzeAsync(ProjectDocument project, double maximum, IProgress<RenderProgress>? progress, CancellationToken token)
    {
        string song = project.Asset("song");
        if (!File.Exists(song)) throw new FileNotFoundException("Die Originalmusik fehlt.", song);
        if (project.Segments.Count == 0) throw new InvalidDataException("Keine Produktionssegmente vorhanden.");
        // The song hash is taken before decoding and compared again at the end, so a change to the
        // song during the long analysis aborts the plan.
        string songHash = RenderCoordinator.Hash(song);
        // Only 60 and 24 fps are supported; any other output_fps value, such as 30, falls back to
        // 24. All frame rounding below uses this rate.
        int fps = JsonValues.Number(project.Data, "output_fps", 24) == 60 ? 60 : 24;
        // The whole song is decoded once and is reused later as the reference for audio matching.
        float[] master = await DecodeAsync(song, null, token);
        // Song length in frames. For example, 370000 samples / 2000 = 185 s, and at 24 fps that is
        // 4440 frames.
        int total = Frames(master.Length / 2000d);
        if (total <= 0) throw new InvalidDataException("Die Originalmusik enthält keine Audiodaten.");
        // Cap on gap-filler length in frames. At 24 fps the default 11 s gives 264 frames and 0.5
        // s gives 12; Math.Max keeps it at least 1.
        int maxFrames = Math.Max(1, Frames(Math.Clamp(double.IsFinite(maximum) ? maximum : 11, .5, 11)));
        FaceSwitchService inspector = new(ffmpeg, ffprobe, "");
        // Filled lazily by EnsureMatchersAsync, and only when some clip has no usable stored
        // anchor. Offset moves a stem match into song time.
        var matchers = new List<(AudioPositionMatcher Matcher, double Offset, string Label)>();
        List<AudioReorganizationItem> prepared = [];
        List<string> notes = [];
        int changed = 0, unsure = 0, added = 0, regenerate = 0;
        IReadOnlyList<Segment> original = project.Segments;
        // Backup segments chosen per segment index to stand in for clips whose video file is gone.
        Dictionary<int, Segment> reusable = new();
        // Gap fillers created by an earlier reorganization are excluded, since they never had a
        // rendered clip to recover.
        IEnumerable<Segment> missing = original.Where(r => !File.Exists(project.Resolve(r.Video)) && !JsonValues.Flag(r.Data, "csharp_audio_reorg_generated", false));
        // ToDictionary throws if two missing segments share an Index.
        Dictionary<int, Segment> missingBySegment = missing.ToDictionary(r => r.Index);
        string backupFolder = Path.Combine(project.Directory, "csharp_output", "backups");
        if (missingBySegment.Count > 0 && Directory.Exists(backupFolder))
        {
            // Backups are read newest first, at most 250 of them, so the candidate kept for an
            // index comes from the most recent qualifying backup.
            foreach (string file in Directory.EnumerateFiles(backupFolder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(250))
            {
                token.ThrowIfCancellationRequested();
                // Unreadable, malformed or inaccessible backups are skipped by the filtered catch
                // below; other exceptions propagate.
                try
                {
                    string text = await File.ReadAllTextAsync(file, token);
                    // A backup is used only if its song path resolves to the current song,
                    // compared case-insensitively, and it contains a segments array.
                    if (JsonNode.Parse(text) is not JsonObject document || !string.Equals(project.Resolve(JsonValues.Text(document, "song", "")), song, StringComparison.OrdinalIgnoreCase) || document["segments"] is not JsonArray rows) continue;
                    OutputStore.RestoreReferences(document, project.Directory);
                    foreach (Segment candidate in rows.OfType<JsonObject>().Select(r => new Segment(r)))
                    {
                        // A candidate qualifies only for a missing index that is still unfilled.
                        // It must have raw_ok status, the same scene, role names and renderer as
                        // the current segment, and an existing video file.
                        if (!missingBySegment.TryGetValue(candidate.Index, out Segment? source) || reusable.ContainsKey(candidate.Index) || candidate.Status != "raw_ok" || candidate.Scene != source.Scene) continue;
                        if (candidate.Data["rollen_namen"]?.ToJsonString() != source.Data["rollen_namen"]?.ToJsonString()) continue;
                        if (candidate.Renderer != source.Renderer) continue;
                        if (!File.Exists(project.Resolve(candidate.Video))) continue;
                        reusable[candidate.Index] = candidate;
                    }
                    // Scanning stops once every missing segment has a candidate.
                    if (reusable.Count == missingBySegment.Count) break;
                }
                catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException) { }
            }
        }
        // First pass: decide each segment's start frame and length in song time. It works on a
        // deep copy, so the project data stays untouched.
        for (int i = 0; i < original.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            Segment source = original[i];
            progress?.Report(new("Audio-Reorganisation", $"Segment {source.Index:000} prüfen ({i + 1}/{original.Count})", (double)i / original.Count));
            // A zero or negative duration, or a negative start, aborts the whole analysis.
            if (source.Duration <= 0 || source.Start < 0) throw new InvalidDataException($"Segment {source.Index}: Ungültige Zeitangaben.");
            JsonObject node = (JsonObject)source.Data.DeepClone();
            Segment referenced = source;
            Segment? backupSegment = null;
            // A backup clip stands in only when the segment's own video file is missing.
            bool usedReusable = !File.Exists(project.Resolve(source.Video)) && reusable.TryGetValue(source.Index, out backupSegment);
            if (usedReusable && backupSegment is not null) referenced = backupSegment;
            string video = project.Resolve(referenced.Video);
            double videoDuration = 0;
            bool exists = File.Exists(video);
            bool ready = false;
            // Without a usable anchor or match, the start stays where it was:
            // csharp_audio_edit_start when set, otherwise the segment's start.
            double anchor = JsonValues.Number(source.Data, "csharp_audio_edit_start", source.Start);
            string placement = exists ? "Audio nicht eindeutig zuordenbar" : "noch nicht gerendert";
            if (exists)
            {
                // Clip length is taken from the measured frame count over frame rate, not from
                // segment data.
                VideoShape shape = await inspector.ShapeAsync(video, token);
                videoDuration = shape.Frames / shape.Fps;
                // A stored anchor is trusted only for this song hash, and only if its duration
                // agrees with the measured clip within the larger of 0.06 s and one frame plus 5
                // ms. At 24 fps one frame plus 5 ms is about 0.0467 s, so 0.06 applies.
                if (RenderAudioAnchor.TryRead(referenced.Data, songHash, out double savedStart, out double savedDuration)
                    && Math.Abs(savedDuration - videoDuration) <= Math.Max(.06, 1 / shape.Fps + .005))
                {
                    anchor = savedStart; ready = true; placement = "gespeicherte Render-Audioposition";
                }
                else if (await NearestAsync(video, videoDuration) is { } match)
                {
                    // Falls back to audio matching, which returns null when the clip is too short
                    // or the match is ambiguous.
                    anchor = match.Start; ready = true; placement = match.Label;
                }
            }
            // Frames rounds away from zero, so 12.52 s at 24 fps is 300.48 and becomes frame 300.
            int start = Frames(anchor);
            // A start on or after the song's last frame is an error, not a clamp.
            if (start < 0 || start >= total) throw new InvalidDataException($"Segment {source.Index}: Audioposition außerhalb des Titels. Keine Änderungen durchgeführt.");
            // Length starts as the segment's duration in frames. It is cut to the clip's own
            // length when the clip was located, then to the frames left in the song. For example,
            // 5 s wanted from a 4 s clip at 24 fps gives min(120, 96) = 96.
            int length = Math.Max(1, Frames(source.Duration));
            if (ready) length = Math.Min(length, Math.Max(1, Frames(videoDuration)));
            // A segment starting at frame 4430 of 4440 gets at most 10 frames.
            length = Math.Min(length, total - start);
            node["start"] = Seconds(start); node["duration"] = Seconds(length); node[CheckedKey] = true;
            // Verified marks clips whose anchor ApplyAsync will record. These are located clips
            // that came from a backup, have raw_ok status, or are flagged timing-only.
            bool verified = ready && (usedReusable || source.Status == "raw_ok" || JsonValues.Flag(source.Data, "csharp_audio_timing_only", false));
            if (usedReusable && ready)
            {
                // Copies the backup's render results onto the new row, so the recovered clip's
                // files, seed and anchor replace the missing ones.
                foreach (string key in new[] { "raw", "thumb", "continuity_frame", "seed", "effective_renderer", "csharp_render_roles", "csharp_render_roles_mode", "csharp_render_role_names", "csharp_render_seconds", "csharp_output_fps", "scene_audio_path", "scene_audio_sha256", "scene_audio_video_sha256", "scene_sound_wav_result", "csharp_render_audio_anchor" })
                    if (referenced.Data[key] is JsonNode value) node[key] = value.DeepClone();
                notes.Add($"{source.Index:000}: freigegebenes Video aus Projektsicherung wiedergefunden ({placement}).");
            }
            if (usedReusable && !ready)
            {
                // A recovered backup clip that could not be confirmed is dropped entirely: the
                // item gets no video and will become pending.
                exists = false; video = ""; notes.Add($"{source.Index:000}: älteres Video gefunden, aber nicht eindeutig bestätigt. Keine automatische Übernahme."); unsure++;
            }
            // A present clip that could not be located keeps its file but is counted as unsure.
            // ApplyAsync marks it pending because Ready is false.
            if (exists && !ready) { unsure++; notes.Add($"{source.Index:000}: Audio nicht eindeutig; alter Clip bleibt erhalten, Segment auf pending."); }
            // A start counts as changed only if it moved by more than half a frame, which at 24
            // fps is about 0.0208 s.
            if (Math.Abs(source.Start - Seconds(start)) > .5 / fps + .000001) { changed++; notes.Add($"{source.Index:000}: {source.Start:0.00} → {Seconds(start):0.00} s ({placement})."); }
            prepared.Add(new(node, referenced, exists ? video : "", videoDuration, ready, verified, placement));
        }
        // Second pass over neighbours in the original segment order. Starts must strictly
        // increase, and a segment that runs past the next start is shortened to end there.
        for (int i = 0; i + 1 < prepared.Count; i++)
        {
            AudioReorganizationItem current = prepared[i], next = prepared[i + 1];
            int first = Frames(JsonValues.Number(current.Data, "start", 0));
            int second = Frames(JsonValues.Number(next.Data, "start", 0));
            // Two segments at the same frame, or in reverse order, abort the analysis instead of
            // being reordered.
            if (second <= first) throw new InvalidDataException($"Segmente {JsonValues.Number(current.Data, "index", 0):000} und {JsonValues.Number(next.Data, "index", 0):000}: nicht auflösbare Reihenfolge/Überdeckung. Bitte Startzeiten prüfen; es wurde nichts verändert.");
            // For example, a segment at frame 100 lasting 60 frames, followed by one at 140, is
            // shortened to 40 frames.
            if (first + Frames(JsonValues.Number(current.Data, "duration", 0)) > second) current.Data["duration"] = Seconds(second - first);
        }
        // New indexes start above both the highest existing index and any number found in seg_
        // clip file names, so gap fillers never reuse a number that already names a file. Max
        // cannot see an empty list, because an empty project threw earlier.
        int nextId = original.Max(r => r.Index);
        foreach (string folder in new[] { Path.Combine(project.Directory, "renders_raw"), Path.Combine(project.Directory, "csharp_output", "history"), Path.Combine(project.Directory, "csharp_output", "renders") })
            if (Directory.Exists(folder)) foreach (string file in Directory.EnumerateFiles(folder, "seg_*.mp4"))
            {
                Match match = Regex.Match(Path.GetFileName(file), "^seg_(\\d+)_");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int number)) nextId = Math.Max(nextId, number);
            }
        // Third pass: cursor is the end frame of the timeline built so far. Space before an item's
        // start is filled using the previous result item as template, or the item itself for a
        // leading gap.
        int cursor = 0;
        List<AudioReorganizationItem> result = [];
        foreach (AudioReorganizationItem item in prepared)
        {
            int start = Frames(JsonValues.Number(item.Data, "start", 0));
            if (start > cursor) Fill(start, result.LastOrDefault() ?? item);
            double duration = JsonValues.Number(item.Data, "duration", 0);
            // Counts and notes segments that end up more than half a frame shorter than their old
            // duration. Verified clips are also counted when they end up shorter than their
            // rendered video.
            if (duration < item.Original.Duration - .5 / fps || (item.Verified && duration < item.VideoDuration - .5 / fps)) { regenerate++; notes.Add($"{item.Original.Index:000}: Länge → {duration:0.00} s."); }
            // Overlaps were trimmed in the second pass, so cursor never passes the next item's
            // start.
            result.Add(item); cursor = start + Frames(duration);
        }
        // A tail gap is filled up to the song's end, so the plan covers every frame of the song.
        if (cursor < total) Fill(total, result[^1]);
        if (RenderCoordinator.Hash(song) != songHash) throw new IOException("Die Musikdatei wurde während des Abgleichs geändert.");
        return new(song, songHash, Seconds(total), fps, result, notes, added, regenerate, changed, unsure);
        // checked makes an out-of-range frame count throw OverflowException instead of wrapping.
        int Frames(double seconds) => checked((int)Math.Round(seconds * fps, MidpointRounding.AwayFromZero));
        double Seconds(int frames) => frames / (double)fps;
        // Builds the song matcher once on a worker thread. It then adds one matcher for each vocal
        // stem that exists and is a different file from the song; a stem that fails to decode or
        // is empty is skipped.
        async Task EnsureMatchersAsync()
        {
            if (matchers.Count > 0) return;
            await Task.Run(() => matchers.Add((new AudioPositionMatcher(master, 18000, token), 0, "Originalmusik")), token);
            foreach ((string role, string offsetKey) vocal in new[] { ("vocal", "vocal_offset"), ("vocal2", "vocal2_offset"), ("vocal_choir", "vocal_choir_offset") })
            {
                string path = project.Asset(vocal.role);
                if (!File.Exists(path) || string.Equals(path, song, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    float[] data = await DecodeAsync(path, null, token);
                    if (data.Length == 0) continue;
                    // The stem's offset from project data is stored with its matcher and added to
                    // each match position.
                    await Task.Run(() => matchers.Add((new AudioPositionMatcher(data, 18000, token), JsonValues.Number(project.Data, vocal.offsetKey, 0), vocal.role)), token);
                }
                catch (InvalidOperationException) { }
            }
        }
        // Locates a clip in the song by matching its opening audio against every matcher. It
        // returns a start only when one answer is clearly best.
        async Task<(double Start, string Label)?> NearestAsync(string candidateVideo, double candidateDuration)
        {
            // Clips shorter than 0.55 s are never matched.
            if (candidateDuration < .55) return null;
            await EnsureMatchersAsync();
            float[] sample;
            // Decoding is capped at 8 s and stops 35 ms before the clip's end.
            try { sample = await DecodeAsync(candidateVideo, Math.Min(8, candidateDuration - .035), token); }
            catch (InvalidOperationException) { return null; }
            // Drops up to 80 leading samples (40 ms at 2000 Hz), or a tenth of a shorter sample.
            // If fewer than 1000 samples (0.5 s) remain, no match is attempted.
            int crop = Math.Min(80, sample.Length / 10);
            if (sample.Length - crop < 1000) return null;
            sample = sample[crop..];
            List<(double start, double confidence, string label)> results = [];
            foreach (var entry in matchers)
            {
                (double Start, double Score)? found = await Task.Run(() => entry.Matcher.Find(sample, token), token);
                if (found is null) continue;
                // Shifts the hit back by the cropped time, so a crop of 80 moves it 0.04 s
                // earlier, and into song time by the matcher's offset.
                double position = found.Value.Start + entry.Offset - crop / 2000d;
                // A position is kept only if the clip fits in the song, allowing it to begin up to
                // 0.06 s early and end up to 0.12 s late. Slight negatives are clamped to 0.
                if (position >= -.06 && position + candidateDuration <= Seconds(total) + .12) results.Add((Math.Max(0, position), found.Value.Score, entry.Label));
            }
            if (results.Count == 0) return null;
            var best = results.OrderByDescending(r => r.confidence).First();
            // The match is rejected as ambiguous if another result starts more than 0.06 s away
            // with a score within 0.05 of the best.
            if (results.Any(x => Math.Abs(x.start - best.start) > .06 && x.confidence >= best.confidence - .05)) return null;
            return (best.start, $"Audioabgleich {best.label} ({best.confidence:P0})");
        }
        // Appends pending segments from cursor up to end. The gap is split into the fewest pieces
        // of at most maxFrames, with lengths differing by at most one frame.
        void Fill(int end, AudioReorganizationItem template)
        {
            if (end <= cursor) return;
            // A 601-frame gap with maxFrames 264 needs (601 + 263) / 264 = 3 pieces.
            int first = cursor; int count = (end - cursor + maxFrames - 1) / maxFrames;
            // Each piece takes the ceiling of the remaining frames over the remaining pieces, so
            // 601 frames split as 201, 200, 200.
            for (int i = 0; i < count; ++i) { int length = (end - cursor + count - i - 1) / (count - i); JsonObject data = NewSegment(template.Data, ++nextId, Seconds(cursor), Seconds(length)); result.Add(new(data, null, "", 0, false, false, "fehlender Audioabschnitt")); cursor += length; ++added; }
            notes.Add($"Lücke {Seconds(first):0.00}–{Seconds(end):0.00} s: {count} neue(s) Segment(e).");
        }
    }
    /// <summary>
    /// Creates a gap filler by copying the template's scene, role, lipsync and sound settings. It
    /// then forces pending status, no chaining or automatic start image, disabled scene audio and
    /// both reorg flags.
    /// </summary>
    private static JsonObject NewSegment(JsonObject source, int index, double start, double duration)
    {
        JsonObject result = new();
        foreach (string key in new[] { "renderer","scene_prompt","prompt","lyrics","music_kind","song_part","story_scene","story_beat","story_place","rollen_namen","cast","voice_targets","singing_actor","lipsync","lipsync_user_override","auto_all_roles","silent_mouth_extras","face_priority","choir_visible","role_costume","sequence_continuity","location_id","scene_reference","prefer_ref2va_scene_image","restyle_ref2va_scene_image","z_image_scene","flux_scene_reframe","finger_sync","piano_from_vocal2","scene_sound","scene_sound_save_wav","scene_sound_embed_video" })
            if (source[key] is not null) result[key] = source[key]!.DeepClone();
        result["index"] = index; result["start"] = start; result["duration"] = duration; result["status"] = "pending"; result[CheckedKey] = true; result["csharp_audio_reorg_pending"] = true; result["chain_next"] = false; result["auto_start_image"] = false;
        // The prompt comes from scene_prompt, or from prompt when scene_prompt is absent.
        string prompt = JsonValues.Text(source, "scene_prompt", JsonValues.Text(source, "prompt", ""));
        // If the prompt has a HANDLUNG section, its body up to the next known heading or the end
        // is replaced with a calm connecting instruction. Otherwise that instruction is placed in
        // front of the whole old prompt as scene context.
        result["scene_prompt"] = Regex.IsMatch(prompt, @"(?ims)(^\s*HANDLUNG\s*:\s*).*?(?=^\s*(?:ORT|ROLLEN|REGIE|KONTINUITÄT|GESANG)\s*:|\z)")
            ? Regex.Replace(prompt, @"(?ims)(^\s*HANDLUNG\s*:\s*).*?(?=^\s*(?:ORT|ROLLEN|REGIE|KONTINUITÄT|GESANG)\s*:|\z)", "$1Ruhiger kurzer Anschluss an die benachbarte Einstellung. Dieselben Rollen, derselbe Ort und Bildstil. Nur eine kleine natürliche Bewegung; keine neue Handlung beginnen und keine Figur hinzufügen.\n")
            : "Ruhiger kurzer Anschluss an die benachbarte Einstellung. Dieselben Rollen, derselbe Ort und Bildstil. Nur eine kleine natürliche Bewegung; keine neue Handlung beginnen und keine Figur hinzufügen.\nSzenenkontext: " + prompt;
        // A REGIE section, if present, gets a static-camera instruction; otherwise the text is
        // left unchanged.
        result["scene_prompt"] = Regex.Replace(JsonValues.Text(result, "scene_prompt", ""), @"(?ims)(^\s*REGIE\s*:\s*).*?(?=^\s*(?:ORT|ROLLEN|HANDLUNG|KONTINUITÄT|GESANG)\s*:|\z)", "$1Stabile Kamera, kein Perspektivwechsel.\n");
        if (source["camera_director"] is JsonObject directing)
        {
            // The camera director is kept as a copy, but disabled, stopped, not inherited and
            // without its drawn path.
            JsonObject calm = (JsonObject)directing.DeepClone(); calm.Remove("drawn_path"); calm["direction"]="Stillstand"; calm["speed"]="Stillstand"; calm["inherit"]=false; calm["enabled"]=false; result["camera_director"]=calm;
        }
        result["scene_audio_enabled"] = false; result["csharp_audio_reorg_generated"] = true;
        return result;
    }
    /// <summary>
    /// Writes a plan into the project and saves it, all or nothing. On any exception, including
    /// cancellation, the project data is restored from a deep copy and every file created here is
    /// deleted before rethrowing.
    /// </summary>
    public async Task ApplyAsync(ProjectDocument project, AudioReorganizationPlan plan, IProjectRepository repository, IProgress<RenderProgress>? progress, CancellationToken token)
    {
        // Refuses a plan made for a song that has changed since the analysis.
        if (RenderCoordinator.Hash(plan.Song) != plan.SongHash) throw new IOException("Originalmusik wurde geändert. Erneut analysieren.");
        JsonObject originalData = (JsonObject)project.Data.DeepClone();
        List<JsonObject> prepared = [];
        List<string> created = [];
        MediaService media = new(ffmpeg, ffprobe);
        FaceSwitchService inspector = new(ffmpeg, ffprobe, "");
        try
        {
            for (int i=0;i<plan.Items.Count;++i)
            {
                token.ThrowIfCancellationRequested();
                AudioReorganizationItem item = plan.Items[i];
                JsonObject data = (JsonObject)item.Data.DeepClone();
                Segment row = new(data);
                progress?.Report(new("Audio-Reorganisation", $"Segment {row.Index:000} übernehmen ({i+1}/{plan.Items.Count})", i/(double)plan.Items.Count));
                bool ready=item.Ready;
                // For verified items, a copy of the original row is first recorded as a version,
                // carrying an anchor for the clip's full length.
                if (item.Verified)
                {
                    Segment source = new((JsonObject)item.Original.Data.DeepClone());
                    source.Data["csharp_render_audio_anchor"]=RenderAudioAnchor.Create(row.Start,item.VideoDuration,plan.SongHash);
                    SegmentVersions.Record(project,source);
                    data["csharp_render_audio_anchor"]=source.Data["csharp_render_audio_anchor"]!.DeepClone();
                    // A clip longer than the new duration by more than half a frame is re-encoded
                    // to exactly the new frame count, such as 96 frames for 4.0 s at 24 fps.
                    if(ready && row.Duration<item.VideoDuration-(.5/plan.Fps))
                    {
                        // A fresh id keeps the new clip, still image and audio from overwriting
                        // earlier versions.
                        string id=Guid.NewGuid().ToString("N");
                        string output=Path.Combine(project.WorkDirectory("history"),$"seg_{row.Index:000}_{id}.mp4");
                        VideoShape shape=await inspector.ShapeAsync(item.Video,token);
                        int frames=Math.Max(1,(int)Math.Round(row.Duration*shape.Fps,MidpointRounding.AwayFromZero));
                        // Each output is listed before it is written, so the catch block also
                        // removes partially written files.
                        created.Add(output);
                        // The ? in 0:a:0? maps audio only when the clip has an audio stream; both
                        // a frame count and a time limit bound the cut.
                        await MediaService.RunAsync(ffmpeg,["-y","-v","error","-i",item.Video,"-map","0:v:0","-map","0:a:0?","-frames:v",frames.ToString(CultureInfo.InvariantCulture),"-t",N(frames/shape.Fps),"-c:v","libx264","-preset","medium","-crf","17","-pix_fmt","yuv420p","-c:a","aac","-b:a","320k","-movflags","+faststart",output],token);
                        VideoShape result=await inspector.ShapeAsync(output,token);
                        // The cut is rejected unless it has exactly the requested frames and lies
                        // within half a source frame plus 5 ms of the new duration.
                        if(result.Frames!=frames||Math.Abs(result.Frames/result.Fps-row.Duration)>(.5/shape.Fps)+.005) throw new InvalidDataException($"Segment {row.Index}: Schnittlänge konnte nicht exakt erzeugt werden.");
                        string last=Path.Combine(project.WorkDirectory("images"),$"seg_{row.Index:000}_{id}_last.png"); created.Add(last);
                        // A still from the cut is written to the _last.png path, which becomes
                        // both the thumbnail and the continuity frame.
                        await media.FrameAsync(output,last,true,token);
                        data["raw"]=output; data["thumb"]=last; data["continuity_frame"]=last; data.Remove("lip");
                        foreach(string field in new[]{"scene_audio_path","scene_sound_wav_result"})
                        {
                            string audio=project.Resolve(JsonValues.Text(data,field,"")); if(!File.Exists(audio))continue;
                            // Scene audio is cut along only if its stored hashes match both the
                            // audio file and the uncut video. A mismatch aborts the whole apply.
                            if(field=="scene_audio_path" && (JsonValues.Text(data,"scene_audio_sha256","")!=RenderCoordinator.Hash(audio)||JsonValues.Text(data,"scene_audio_video_sha256","")!=RenderCoordinator.Hash(item.Video))) throw new InvalidDataException($"Segment {row.Index}: Szenenton gehört nicht sicher zu dieser Videoversion.");
                            string wav=Path.Combine(project.WorkDirectory("history"),$"seg_{row.Index:000}_{id}_{field}.wav"); created.Add(wav);
                            // Audio is trimmed from 0 to the new duration, and new hashes tie the
                            // cut audio to the cut video.
                            await media.SliceAudioAsync(audio,0,row.Duration,0,wav,row.Duration,token); data[field]=wav;
                            if(field=="scene_audio_path"){data["scene_audio_sha256"]=RenderCoordinator.Hash(wav);data["scene_audio_video_sha256"]=RenderCoordinator.Hash(output);}
                        }
                    }
                    // The anchor is rewritten with the final duration, replacing the full-length
                    // one recorded for the version.
                    if(ready) data["csharp_render_audio_anchor"]=RenderAudioAnchor.Create(row.Start,row.Duration,plan.SongHash);
                }
                // Unlocated items, including every gap filler, become pending.
                if(!ready)
                {
                    data["csharp_audio_reorg_pending"]=true; row.Status="pending";
                    // A gap filler that directly follows a finished, non-pending clip starts from
                    // that clip's thumbnail, if the file exists.
                    if(item.Original is null && prepared.LastOrDefault() is { } previous && JsonValues.Text(previous,"raw","").Length>0 && !JsonValues.Flag(previous,"csharp_audio_reorg_pending",false))
                    {string previous_thumb=project.Resolve(JsonValues.Text(previous,"thumb",""));if(File.Exists(previous_thumb))row.StartImage=previous_thumb;}
                }
                else { data.Remove("csharp_audio_reorg_pending"); row.Status="raw_ok"; }
                // Temporary edit hints are removed, so a later analysis starts from the saved
                // start.
                data.Remove("csharp_audio_edit_start"); data.Remove("csharp_audio_timing_only"); prepared.Add(data);
            }
            token.ThrowIfCancellationRequested();
            // Segments are replaced in one assignment, only after every item has succeeded.
            project.Data["segments"] = new JsonArray(prepared.Select(n => (JsonNode)n).ToArray());
            // Stores the song length for ValidateTimeline to compare against.
            project.Data["csharp_audio_reorg_duration"]=plan.Duration;
            await repository.SaveAsync(project, token);
        }
        catch
        {
            // Keys are restored into the same object, so other holders of project.Data see the
            // rollback.
            project.Data.Clear();
            foreach (KeyValuePair<string,JsonNode?> value in originalData) project.Data[value.Key]=value.Value?.DeepClone();
            // Cleanup errors are ignored, so the original exception is the one that surfaces.
            foreach (string file in created) { try { File.Delete(file); } catch(IOException){} catch(UnauthorizedAccessException){} }
            throw;
        }
    }
    /// <summary>
    /// Checks that segments, in stored order, start at 0 and follow each other with no gap or
    /// overlap beyond 0.045 s. The last end must match the stored song length; with no stored
    /// length, that check always passes.
    /// </summary>
    public static void ValidateTimeline(ProjectDocument project)
    {
        double expected=0;
        foreach(Segment row in project.Segments)
        {
            if(Math.Abs(row.Start-expected)>.045) throw new InvalidDataException($"Segment {row.Index:000}: Lücke oder Überdeckung in der Audio-Zeitachse. Bitte Audio-Reorganisation erneut ausführen.");
            expected=row.Start+row.Duration;
        }
        double total=JsonValues.Number(project.Data,"csharp_audio_reorg_duration",expected);
        if(Math.Abs(expected-total)>.045) throw new InvalidDataException("Videolänge passt nicht mehr zur Originalmusik. Bitte Audio-Reorganisation erneut ausführen.");
    }
    /// <summary>
    /// Runs only when some export item carries CheckedKey. Each such item must not be pending, and
    /// its video's metadata must hold an anchor for the current song within 0.045 s of the start
    /// and 0.06 s of the duration.
    /// </summary>
    public static void ValidateExport(ProjectDocument project,IReadOnlyList<PostProductionInput> items)
    {
        if(!items.Any(i=>JsonValues.Flag(i.Row.Data,CheckedKey,false)))return;
        string song=project.Asset("song");string songHash=File.Exists(song)?RenderCoordinator.Hash(song):"";
        foreach(PostProductionInput item in items.Where(i=>JsonValues.Flag(i.Row.Data,CheckedKey,false)))
            if(JsonValues.Flag(item.Row.Data,"csharp_audio_reorg_pending",false) || !RenderAudioAnchor.TryRead(SegmentVersions.MetadataFor(project,item.Row,item.Video),songHash,out double start,out double duration) || Math.Abs(start-item.Row.Start)>.045 || Math.Abs(duration-item.Row.Duration)>.06)
                throw new InvalidDataException($"Segment {item.Row.Index:000}: Audio-Reorganisation noch offen oder falsche Videoversion. Passendes Video übernehmen bzw. Segment rendern.");
    }
}
