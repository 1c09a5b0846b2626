/*
 * Edits the scene-by-scene screenplay draft held in Draft and mirrors it into the project JSON.
 * Structural edits renumber the draft and recompute contiguous start times before saving, and the
 * save is skipped while a render queue is active. The same class resets the whole screenplay after
 * writing a JSON backup, and runs a face-switch or lip-sync dialog whose result can become the
 * segment's active version. It renders an empty-location preview from a throwaway one-segment copy
 * of the project, and imports drafts from screenplay JSON or from a strictly validated
 * masterprompt ZIP. The shared state is project, Draft, Segments and the Selected/SelectedDraft
 * selections.
 */
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace DravaFen.Desktop
{
    public sealed partial class MainViewModel : Observable
    {
        /// <summary>
        /// Inserts an empty 5-second segment after the selected draft row, or at the end when
        /// nothing is selected. The new row inherits the predecessor's ContinueNext, and the
        /// predecessor is then set to chain into it, so an existing chain continues through the
        /// insertion. Example: A has ContinueNext false and B is inserted after it, so B gets false
        /// and A becomes true.
        /// </summary>
        public async Task AddDraftSegmentAsync()
        {
            if (!CanEditDraft || project == null) throw new InvalidOperationException("Der Drehbuchentwurf ist gerade nicht bearbeitbar.");
            var after = SelectedDraft;
            int insert = after == null ? Draft.Count : Draft.IndexOf(after) + 1;
            if (insert < 0) insert = Draft.Count;
            double duration = 5;
            // index and start are provisional here; ReindexDraftSegments recomputes both once the
            // row is in Draft.
            var item = new SegmentEditor(new Segment(new JsonObject { ["index"] = insert + 1, ["start"] = 0.0, ["duration"] = duration, ["renderer"] = DraftDefaultRenderer, ["scene_prompt"] = "", ["scene_sound"] = true, ["scene_sound_embed_video"] = false, ["scene_sound_save_wav"] = true, ["auto_all_roles"] = true, ["silent_mouth_extras"] = false, ["lipsync"] = true, ["status"] = "pending", ["chain_next"] = false, ["cast"] = new JsonArray(), ["rollen_namen"] = new JsonArray(), ["auto_start_image"] = true }), project.Directory);
            if (after != null)
            {
                item.Model.ContinueNext = after.Model.ContinueNext;
                after.Model.ContinueNext = true;
            }
            Draft.Insert(insert, item); ReindexDraftSegments(); SelectedDraft = item;
            // While the render queue runs, the change stays in memory only.
            if (!renderQueueActive) await SaveAsync();
            Message("Neues leeres Drehbuchsegment eingefügt. Dauer/Prompt/Rollen nach Wunsch ergänzen.");
        }
        public async Task DeleteSelectedDraftSegmentAsync()
        {
            if (!CanEditDraft || project == null) throw new InvalidOperationException("Der Drehbuchentwurf ist gerade nicht bearbeitbar.");
            var current = SelectedDraft; if (current == null) throw new InvalidOperationException("Bitte zuerst ein Segment auswählen.");
            int index = Draft.IndexOf(current); if (index < 0) return;
            // This applies only to a middle segment, which has neighbours on both sides. The
            // predecessor keeps chaining only if both it and the removed segment chained. Example:
            // A(true), B(false), C; removing B sets A to false so A does not start chaining into
            // C.
            if (index > 0 && index + 1 < Draft.Count) Draft[index - 1].Model.ContinueNext = Draft[index - 1].Model.ContinueNext && current.Model.ContinueNext;
            // Selection moves to the following row, else to the previous one, else to null when
            // the draft becomes empty.
            var replacement = index < Draft.Count - 1 ? Draft[index + 1] : (index > 0 ? Draft[index - 1] : null);
            Draft.RemoveAt(index); ReindexDraftSegments(); SelectedDraft = replacement;
            if (!renderQueueActive) await SaveAsync();
            Message("Segment aus dem Entwurf entfernt. Fertige Produktionsdateien bleiben erhalten.");
        }
        /// <summary>
        /// Renumbers rows 1-based and makes start times contiguous from the first row's start,
        /// rounded to 6 decimals so repeated additions don't accumulate drift. Example: first start
        /// 0 and durations 5, 7.5 and 3 give starts 0, 5 and 12.5.
        /// </summary>
        private void ReindexDraftSegments()
        {
            double start = Draft.Count > 0 ? Draft[0].Start : 0;
            for (int i=0;i<Draft.Count;i++)
            {
                Draft[i].Model.Data["index"] = i + 1;
                Draft[i].Start = Math.Round(start, 6);
                start += Draft[i].Duration;
            }
            // Clearing and re-adding the same rows raises collection notifications so bound views
            // re-read index and Start. The selection is captured first and restored afterwards,
            // because clearing can drop it.
            var current = SelectedDraft;
            var rows = Draft.ToArray();
            Draft.Clear();
            foreach(var row in rows)Draft.Add(row);
            SelectedDraft = current;
        }
        /// <summary>
        /// Empties only the draft collection; production Segments and the rest of the project data
        /// are not touched here.
        /// </summary>
        public async Task ClearOnlyDraftAsync()
        {
            if (!CanEditDraft) throw new InvalidOperationException("Der Drehbuchentwurf ist gerade nicht bearbeitbar.");
            if (project == null) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen.");
            SelectedDraft = null;
            Draft.Clear();
            if (!renderQueueActive) await SaveAsync();
            Message("Drehbuch-Entwurf geleert. Bereits übernommene Produktion, Rollen und Musik bleiben unverändert.");
        }
        public async Task ResetFullScreenplayAsync()
        {
            if (IsBusy) throw new InvalidOperationException("Während einer laufenden Berechnung ist das nicht möglich.");
            if (project == null) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen.");
            // Returns without any change when the user declines to leave the current scene-image
            // work.
            if (!ConfirmSceneImageLeave()) return;
            // Pending edits are flushed into project.Data first so the backup written below
            // contains them.
            SaveSections(); SaveDraft();
            string backupDir = Path.Combine(project.Directory, "csharp_output", "backups");
            Directory.CreateDirectory(backupDir);
            // The timestamp has millisecond precision and uses the invariant culture, which keeps
            // backup names unique across quick repeats and sortable by time.
            string backupFile = Path.Combine(backupDir, "projekt_vor_drehbuch_reset_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".json");
            await File.WriteAllTextAsync(backupFile, project.Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The backing fields are cleared directly and the notifications are raised by hand, so
            // the property setters do not run while segments are being removed.
            selected = null; selectedDraft = null;
            Changed(nameof(Selected)); Changed(nameof(SelectedDraft));
            Segments.Clear(); Draft.Clear();
            // The production segments, screenplay and draft become empty arrays, and the author
            // keys are removed, so the saved project has 0 segments.
            project.Data["segments"] = new JsonArray();
            project.Data["screenplay"] = new JsonArray();
            project.Data["csharp_draft"] = new JsonArray();
            project.Data.Remove("csharp_author_beats");
            project.Data.Remove("csharp_author_mode");
            ImagePreview = ""; Changed(nameof(VideoPreview));
            RefreshScenePreviewState();
            // Unlike the draft edits, this save always runs regardless of renderQueueActive.
            await SaveAsync();
            Message("Drehbuch, Produktionssegmente und Autor-Entwurf geleert (0 Segmente). " +
                "Globale Handlung, Rollen, Musik und gerenderte MP4-Dateien bleiben erhalten. " +
                "Sicherung: " + backupFile);
        }
        /// <summary>
        /// Returns false without opening the dialog unless a segment is selected and its preview
        /// video file exists on disk.
        /// </summary>
        public async Task<bool> FaceSwitchAsync(Window owner, bool lipSyncOnly = false)
        {
            SegmentEditor row;
            if (!HasSelection() || (row = Selected) == null || !File.Exists(VideoPreview)) { Notice("Zuerst ein vorhandenes Segmentvideo auswählen."); return false; }
            string video = VideoPreview; string result = null; bool adopted = false; int index = Segments.IndexOf(row);
            // The project is saved before the modal dialog opens. If the dialog returns a result
            // and TakeOverResult is set, the result is activated as the segment's version at index
            // and the accepted sequence is captured, after which every row is refreshed. result is
            // then replaced by the resolved path of the row's now-active video. Settings are saved
            // whether or not anything was adopted.
            try { await Run(async t => { await SaveAsync(); var w = new FaceSwitchWindow(project, row.Model, video, Media(), Tool("ffmpeg"), Tool("ffprobe"), repository, t, lipSyncOnly) { Owner = owner }; w.ShowDialog(); result = w.Result; if (result != null && w.TakeOverResult) { await SegmentVersions.ActivateAsync(project, index, result, Media(), new OutputStore(), repository, t); await CaptureAcceptedSequenceAsync(index, t); foreach (var segment in Segments) segment.Refresh(); result = project.Resolve(row.Video); adopted = true; } await settings.SaveAsync(project.Data); });
                // A null result means no new version was produced, so the method returns false;
                // otherwise versions are reloaded so the new file is listed.
                if (result == null) return false; row.LoadVersions(project, true);
                // First throws if no reloaded version matches the path, compared
                // case-insensitively; the catch below then handles it.
                row.SelectedVersion = row.Versions.First(v => string.Equals(v.Path, result, StringComparison.OrdinalIgnoreCase));
                Changed(nameof(VideoPreview));
                if (adopted) ImagePreview = PreviewImage(row);
                if (lipSyncOnly) Message(adopted ? "LipSync übernommen. Endbild und Fortsetzung aktualisiert; Original archiviert." : "LipSync als neue Videoversion erstellt. Prüfen und bei Gefallen mit ✓ übernehmen; Original bleibt erhalten.");
                else Message(adopted ? "Face-Switch übernommen. Endbild neu erstellt und bei Fortsetzung an das nächste Segment übergeben. Vorherige Version bleibt im Archiv; korrigiertes Video prüfen." : "Face-Switch als neue Videoversion erstellt. Prüfen und bei Gefallen mit ✓ übernehmen; dabei wird auch das Endbild neu erstellt.");
                return true; }
            catch (Exception ex) { RefreshProject(); if (index >= 0 && index < Segments.Count) Selected = Segments[index]; Error(ex); return false; }
        }
        /// <summary>
        /// Builds a text prompt describing the location with no people in it. It renders one scene
        /// image from a one-segment copy of the project and copies that image into the locations
        /// work folder as &lt;id&gt;_preview plus the source extension. It returns the copied path,
        /// or "" if nothing was assigned.
        /// </summary>
        public async Task<string> GenerateLocationImageAsync(string locationId)
        {
            if (project == null) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen.");
            if (IsBusy) throw new InvalidOperationException("Bitte die laufende Aufgabe zunächst abschließen.");
            JsonObject place = LocationMemory.Find(project, locationId) ?? throw new InvalidOperationException("Der gewählte Ort fehlt.");
            string result = "";
            await Run(async token =>
            {
                // The deep copy is edited instead of the real project. Its location library is
                // emptied, while the open project keeps its own.
                var clone = (JsonObject)project.Data.DeepClone();
                clone["location_library"] = new JsonArray();
                string name = place.Text("name", "");
                bool sports = LocationMemory.IsSportsLocation(name);
                // The prohibited list is split on commas, semicolons and line breaks; entries are
                // trimmed and empty ones dropped.
                string[] prohibitedTerms = LocationMemory.Prohibited(place).Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // For non-sports locations, this drops terms that only forbid plant pictures or
                // botanical images, or football shirts, sports shirts or T-shirts, optionally
                // prefixed with kein/keine/keinen/ohne. Those terms are turned into the positive
                // wall and textile lines below instead of being listed. Example: "keine
                // Pflanzenbilder" leaves VERBOTEN and adds the wall-design line. Sports locations
                // keep every term.
                var filteredProhibitedTerms = prohibitedTerms.Where(term => sports || !Regex.IsMatch(term,
                    @"(?:^(?:(?:kein(?:e|en)?|ohne)\s+)?(?:Pflanzenbilder|botanische\s+(?:Bilder|Zeichnungen))[.!]?$)|(?:^(?:(?:kein(?:e|en)?|ohne)\s+)?(?:Fußballtrikot|Fussballtrikot|Sporttrikot|T[- ]?Shirt)s?[.!]?$)",
                    RegexOptions.IgnoreCase)).ToArray();
                var details = new List<string>
                {
                    "ORT: " + name,
                    "ROLLEN: Keine sichtbaren Personen.",
                    sports ? "HANDLUNG: Unbesetzte Sportstätte mit vollständiger Anlage gemäß Ortsbeschreibung." : "HANDLUNG: Unbesetzter Ort. Sichtbar ist ausschließlich die festgelegte Einrichtung.",
                    "ARCHITEKTUR: " + place.Text("architecture", ""),
                    "FESTE ZONEN: " + LocationMemory.Zones(place),
                    sports ? "REGIE: Weite Totale mit natürlicher Perspektive und lesbarer Raumaufteilung." : "REGIE: Ruhige räumliche Übersicht. Blickrichtung und Seitenzuordnung folgen den festen Zonen und der Architektur.",
                    "KONTINUITÄT: Lage, Seitenzuordnung und Anzahl der Fenster, Türen und Möbel folgen der Ortsbeschreibung."
                };
                // Detection uses the unfiltered list, because the matching terms were already
                // removed from filteredProhibitedTerms.
                if (!sports)
                {
                    if (prohibitedTerms.Any(term => Regex.IsMatch(term,
                        @"^(?:(?:kein(?:e|en)?|ohne)\s+)?(?:Pflanzenbilder|botanische\s+(?:Bilder|Zeichnungen))[.!]?$",
                        RegexOptions.IgnoreCase)))
                        details.Add("Wandgestaltung: Freie Wandflächen zwischen den ausdrücklich beschriebenen Postern und Fotos.");
                }
                if (!sports)
                {
                    if (prohibitedTerms.Any(term => Regex.IsMatch(term,
                        @"^(?:(?:kein(?:e|en)?|ohne)\s+)?(?:Fußballtrikot|Fussballtrikot|Sporttrikot|T[- ]?Shirt)s?[.!]?$",
                        RegexOptions.IgnoreCase)))
                        details.Add("Textilien und sichtbare Kleidungsstücke sind auf die ausdrücklich beschriebene Einrichtung begrenzt.");
                }
                // The VERBOTEN line is omitted entirely when no terms remain after filtering.
                if (filteredProhibitedTerms.Length > 0)
                    details.Add("VERBOTEN: " + string.Join(", ", filteredProhibitedTerms));
                string prompt = string.Join("\n", details);
                // The clone gets exactly one segment, with an empty cast and lock_spatial_zones
                // set, so rendering segment index 0 below uses this prompt.
                clone["segments"] = new JsonArray(new JsonObject
                {
                    ["index"]=1,["start"]=0,["duration"]=5,["scene_prompt"]=prompt,
                    ["cast"]=new JsonArray(),["rollen_namen"]=new JsonArray(),
                    ["auto_all_roles"]=true,["lipsync"]=false,["auto_start_image"]=true,
                    ["start_image"]="",["end_image"]="",["renderer"]="Fast H3",
                    ["lock_spatial_zones"]=true
                });
                // The temporary project file is named per location id in the project folder; the
                // finally block deletes it and ignores failures during deletion.
                string temporaryPath = Path.Combine(project.Directory, ".location_preview_" + locationId + ".csharp.json");
                var temp = new ProjectDocument(clone, temporaryPath);
                try
                {
                    string generated = await Renderer().SceneImageAsync(temp, 0, true, Progress(), token);
                    // A returned path that does not exist is treated as a failed render.
                    if (!File.Exists(generated)) throw new FileNotFoundException("Comfy hat kein Ortsbild erzeugt.", generated);
                    string folder = project.WorkDirectory("locations");
                    string extension = Path.GetExtension(generated);
                    // Falls back to .png when the generated file has no extension.
                    if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
                    string target = Path.Combine(folder, locationId + "_preview" + extension);
                    // Overwrites any earlier preview of the same location.
                    File.Copy(generated, target, true);
                    result = target;
                    Message("Location-Vorschau erstellt: " + target + ". Bitte prüfen und dann freigeben.");
                }
                finally { try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { } }
            });
            return result;
        }
        /// <summary>Adds the places of the scenes' ORT lines to the location memory as unapproved entries and saves.</summary>
        public async Task ScanLocationsAsync()
        {
            if (project == null) return;
            IReadOnlyList<JsonObject> places = [];
            await Run(async _ => { places = LocationMemory.Scan(project); await SaveAsync(); });
            Message($"Ortsgedächtnis: {places.Count} Orte, davon {places.Count(p => p.Flag("approved"))} freigegeben.");
        }
        /// <summary>
        /// Writes the Location tab's fields (architecture, zones, extras, prohibited,
        /// reference_image) into the place and saves; approve also sets approved, which
        /// LocationMemory.PrepareForRender requires before the place's segments render.
        /// </summary>
        public async Task SaveLocationAsync(string locationId, IReadOnlyDictionary<string, string> fields, bool approve)
        {
            if (project == null) return;
            JsonObject place = LocationMemory.Find(project, locationId) ?? throw new InvalidOperationException("Der gewählte Ort fehlt.");
            foreach (var (key, value) in fields) place[key] = value;
            if (approve) place["approved"] = true;
            await Run(_ => SaveAsync());
        }
        /// <summary>
        /// Has two paths. A .mvfdb or .json screenplay replaces the draft without a confirmation
        /// and without saving. A masterprompt ZIP asks for confirmation, replaces style, identity
        /// and the draft, and then saves.
        /// </summary>
        internal async Task ImportDraftPackageAsync()
        {
            if (!Ready()) return;
            var dialog=new Microsoft.Win32.OpenFileDialog { Title="Masterprompt-ZIP oder Drehbuch importieren", Filter="Masterprompt-Paket (*.zip)|*.zip|DravaFen-Drehbuch (*.mvfdb)|*.mvfdb|Bisherige Drehbücher (*.json)|*.json", CheckFileExists=true };
            if(dialog.ShowDialog()!=true)return;
            if (MvfFileTypes.HasExtension(dialog.FileName, ".mvfdb") || MvfFileTypes.HasExtension(dialog.FileName, ".json"))
            {
                var imported=JsonNode.Parse(await File.ReadAllTextAsync(dialog.FileName,Encoding.UTF8));
                // Accepts either an object with a "segments" array or a bare array; anything else
                // throws.
                JsonArray array=imported is JsonObject imp?(imp["segments"] as JsonArray):imported as JsonArray;
                if(array==null)throw new InvalidDataException("Keine Szenenliste im Drehbuch.");
                // The array is wrapped in a temporary ProjectDocument so the segments are read
                // through the project model. Deep clones then go into the draft, leaving the
                // parsed document unchanged.
                var tempProject=new ProjectDocument(new JsonObject{["segments"]=array.DeepClone()},dialog.FileName);
                SetDraft(tempProject.Segments.Select(s=>(JsonObject)s.Data.DeepClone()).ToArray());
                Message($"{Draft.Count} Szenen aus Drehbuch in den Entwurf geladen. Bestehende Produktion unverändert.");
                return;
            }
            var package = ReadMasterPromptZip(dialog.FileName);
            var decision=MessageBox.Show("Das ZIP enthält " + package.Segments.Count + " Szenen (" + package.TotalSeconds.ToString("0")
                + " Sekunden) und globale Vorgaben für Stil und Identität.\n\nBestehender Drehbuch-Entwurf und globale "
                + "Vorgaben werden ersetzt. Bereits produzierte Videos und Szenen bleiben unverändert.\n\n"
                + "Masterprompt jetzt als Entwurf importieren?","Masterprompt-ZIP importieren",MessageBoxButton.YesNo,MessageBoxImage.Question);
            // Any answer other than Yes leaves the project unchanged.
            if(decision!=MessageBoxResult.Yes)return;
            Style=package.Style; project.Data["identity_lock"]=package.Identity;
            project.Data["masterprompt_import_zip"] = System.IO.Path.GetFileName(dialog.FileName);
            project.Data["masterprompt_identity_note"] = "Globale Identität aus ZIP übernommen; weitere Rollen über Rollenbibliothek verankern.";
            // Maximum is only set when every scene has the same length; ConstantDuration is 0
            // otherwise.
            if(package.ConstantDuration>0)Maximum=package.ConstantDuration;
            SetDraft(package.Segments);
            await SaveAsync();
            Message($"Masterprompt importiert: {Draft.Count} Szenen, {package.TotalSeconds.ToString("0")} Sekunden, Stil/Identität. "
                + "Vorhandene Renderdateien unverändert. Bitte Entwurf prüfen und anschließend in Produktion übernehmen.");
        }
        /// <summary>
        /// Reads only GLOBAL_STYLE.txt, GLOBAL_IDENTITY.txt, MASTERPROMPT_5s.txt and the optional
        /// SCHNITTE.txt, matched by file name case-insensitively in any folder of the archive. It
        /// returns the draft segments together with style, identity, total seconds and a constant
        /// duration, or 0 when durations vary.
        /// </summary>
        private static MasterPromptPackage ReadMasterPromptZip(string zipPath)
        {
            var required = new[] { "GLOBAL_STYLE.txt", "GLOBAL_IDENTITY.txt", "MASTERPROMPT_5s.txt" };
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (!required.Contains(Path.GetFileName(entry.FullName), StringComparer.OrdinalIgnoreCase)
                        && !Path.GetFileName(entry.FullName).Equals("SCHNITTE.txt", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The declared uncompressed size is capped at 1 MiB before the entry is
                    // opened; the decoded text is measured again below.
                    if (entry.Length < 0 || entry.Length > 1024 * 1024)
                        throw new InvalidDataException("Masterprompt-Datei zu groß: " + entry.FullName);
                    string name = Path.GetFileName(entry.FullName);
                    // Two entries with the same file name in different folders are rejected rather
                    // than one silently winning.
                    if (files.ContainsKey(name)) throw new InvalidDataException("Doppelte Masterprompt-Datei im ZIP: " + name);
                    using (var stream = entry.Open())
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    {
                        string content = reader.ReadToEnd();
                        if (Encoding.UTF8.GetByteCount(content) > 1024 * 1024)
                            throw new InvalidDataException("Masterprompt-Datei überschreitet die zulässige Größe: " + name);
                        files.Add(name, content.TrimStart('\uFEFF').Trim());
                    }
                }
            }
            foreach (var name in required)
                if (!files.TryGetValue(name, out var content) || string.IsNullOrWhiteSpace(content))
                    throw new InvalidDataException("Im Masterprompt-ZIP fehlt die Datei: " + name);

            string raw = files["MASTERPROMPT_5s.txt"];
            // A scene header is a line holding only a bracketed range such as [0-5] or [5 – 10],
            // with a hyphen or en dash. Between 1 and 1000 headers are accepted.
            var matches = Regex.Matches(raw, @"(?m)^\s*\[(\d+)\s*[-–]\s*(\d+)\]\s*$");
            if (matches.Count == 0 || matches.Count > 1000)
                throw new InvalidDataException("Keine oder zu viele gültige Szenen [0-5], [5-10] usw. gefunden.");
            // Anything other than whitespace before the first header is rejected instead of being
            // dropped.
            if (!string.IsNullOrWhiteSpace(raw.Substring(0, matches[0].Index)))
                throw new InvalidDataException("Vor der ersten Zeitmarke steht unerwarteter Text.");

            bool hasCuts = files.TryGetValue("SCHNITTE.txt", out string cutsText);
            var cuts = new HashSet<int>();
            if (hasCuts)
            {
                // SCHNITTE.txt holds one non-negative whole second per line; blank lines and lines
                // starting with # are skipped. Duplicates are rejected and 0 is mandatory.
                foreach (var rawLine in cutsText.Split('\n'))
                {
                    string value = rawLine.Trim();
                    if (value.Length == 0 || value.StartsWith('#')) continue;
                    if (!int.TryParse(value, out int cut) || cut < 0)
                        throw new InvalidDataException("Ungültige Sekundenangabe in SCHNITTE.txt: " + value);
                    if (!cuts.Add(cut))
                        throw new InvalidDataException("Doppelter Schnitt in SCHNITTE.txt: " + value);
                }
                if (!cuts.Contains(0))
                    throw new InvalidDataException("SCHNITTE.txt muss den Filmbeginn 0 enthalten.");
            }

            var result = new List<JsonObject>(matches.Count);
            // expected carries the previous end, so each range must start exactly where the last
            // one ended, beginning at 0. duration keeps the first length and drops to 0 once any
            // length differs. Example: [0-5][5-10][10-15] gives duration 5 and expected 15, while
            // [0-5][5-12] gives duration 0.
            int expected = 0, duration = -1;
            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                // Each range must be contiguous, have a positive length and be at most 120 seconds
                // long.
                if (!int.TryParse(match.Groups[1].Value, out int start)
                    || !int.TryParse(match.Groups[2].Value, out int end)
                    || start != expected || end <= start || end - start > 120)
                    throw new InvalidDataException("Ungültiger oder nicht anschließender Zeitbereich bei Szene " + (i + 1) + ".");
                // A scene's prompt is the text from the end of its header to the next header, or
                // to the end of the file.
                int next = i + 1 < matches.Count ? matches[i + 1].Index : raw.Length;
                int contentStart = match.Index + match.Length;
                string prompt = raw.Substring(contentStart, next - contentStart).Trim();
                if (string.IsNullOrWhiteSpace(prompt))
                    throw new InvalidDataException("Szene " + (i + 1) + " ist leer.");
                int segmentDuration = end - start;
                if (i == 0) duration = segmentDuration;
                else if (duration != segmentDuration) duration = 0;
                result.Add(new JsonObject
                {
                    ["index"] = i + 1,
                    ["start"] = start,
                    ["duration"] = segmentDuration,
                    ["scene_prompt"] = prompt,
                    ["status"] = "pending",
                    ["lipsync"] = false,
                    ["chain_next"] = hasCuts && i + 1 < matches.Count && !cuts.Contains(end)
                });
                expected = end;
            }

            if (hasCuts)
            {
                // Every cut must coincide with a segment start; the parse cannot fail here because
                // the loop above already validated every start.
                var starts = new HashSet<int>(matches.Select(m => int.Parse(m.Groups[1].Value)));
                if (cuts.Any(x => !starts.Contains(x)))
                    throw new InvalidDataException("SCHNITTE.txt enthält einen Wert, der kein Segmentanfang ist.");
            }
            // The segments go through a temporary ProjectDocument so they are returned as the
            // project model reads them. expected, the final end second, is passed on as the total
            // length.
            var tempProject = new ProjectDocument(new JsonObject { ["segments"] = new JsonArray(result.Select(s => s.DeepClone()).ToArray()) }, Path.Combine(Path.GetTempPath(), "mvf_import_validation.csharp.json"));
            return new MasterPromptPackage(tempProject.Segments.Select(s => (JsonObject)s.Data.DeepClone()).ToArray(), files["GLOBAL_STYLE.txt"], files["GLOBAL_IDENTITY.txt"], expected, duration);
        }

        /// <summary>
        /// The waveform is loaded using the configured ffmpeg tool path.
        /// </summary>
        internal Task<MusicWaveformData> ReadMusicWaveformAsync(string source, CancellationToken token)
            => MusicWaveformData.LoadAsync(Tool("ffmpeg"), source, token);

    }
}
