/*
 * Project lifecycle and song-section editing for the main window: opening, creating and saving
 * project documents, rebuilding every editor collection from the project's JSON, and analysing the
 * song and vocal audio into editable sections and draft shot timelines. Long operations go through
 * Run, which owns one cancellation source, the operation clock and the ETA state for the duration
 * of a task. A Progress callback feeds status, progress bar and log from the same ETA state.
 * Service objects (media, workflows, renderer, planning) are built fresh on each call from the
 * current project's stored paths, so a changed tool or template path takes effect on the next
 * operation.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Progress&lt;T&gt; posts each report to the synchronization context captured when it is
    /// constructed, so a reporter created on the UI thread updates these bound properties there.
    /// </summary>
    private IProgress<RenderProgress> Progress() => new Progress<RenderProgress>(p =>
    {
        Status = $"{p.Stage} · {p.Message}";
        // When the reported stage differs from the stored etaStage, the bar restarts at zero
        // before any fraction is applied; a fraction of 0.25 then shows as 25.
        if (etaStage != p.Stage) ProgressValue = 0;
        if (p.Fraction.HasValue) ProgressValue = p.Fraction.Value * 100;
        UpdateEta(p);
        // A line is logged only when the last entry does not already end with this message, so
        // repeated reports of one message with rising fractions add a single log line.
        if (Log.Count == 0 || !Log[^1].EndsWith(p.Message)) Log.Add($"{DateTime.Now:HH:mm:ss}  {p.Message}");
    });

    /// <summary>
    /// Each run gets fresh clock, ETA, queue counters and cancellation source; the finally block
    /// always disposes and clears the source and resets IsBusy, even when the task throws, and the
    /// exception still reaches the caller after this cleanup.
    /// </summary>
    internal async Task Run(Func<CancellationToken, Task> task)
    {
        IsBusy = true;
        operationClock.Restart();
        eta = new RenderEta();
        etaStage = "";
        queueTotal = 0; queueCompleted = 0;
        cancellation = new CancellationTokenSource();
        try { await task(cancellation.Token); }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            IsBusy = false;
            operationClock.Stop();
            UpdateEtaText();
            // Every segment editor is refreshed once the operation ends, whether it succeeded,
            // failed or was cancelled.
            foreach (var segment in Segments) segment.Refresh();
        }
    }

    private MediaService Media() => new(Tool("ffmpeg"), Tool("ffprobe"));

    /// <summary>
    /// The Auto entry is always first; blank values and copies of AutoModel are dropped and the
    /// rest are deduplicated ordinally in input order, so ["", "a", "a", AutoModel] becomes
    /// [AutoModel, "a"].
    /// </summary>
    private static void SetModelOptions(ObservableCollection<string> target, IEnumerable<string> values)
    {
        target.Clear();
        target.Add(AutoModel);
        foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v) && v != AutoModel).Distinct(StringComparer.Ordinal))
            target.Add(value);
    }

    /// <summary>
    /// Reads the server's node info, takes the allowed values for the LoRA and MoGe loader inputs,
    /// and refills both option lists.
    /// </summary>
    private async Task ReadCameraModelsAsync(CancellationToken token)
    {
        using var client = new ComfyClient(Comfy);
        var info = await client.ObjectInfoAsync(token);
        var loras = ComfyModelCatalog.Choices(info, "LTXICLoRALoaderModelOnly", "lora_name");
        var mogeModels = ComfyModelCatalog.Choices(info, "LoadMoGeModel", "model_name");
        SetModelOptions(CrossViewLoRas, loras);
        SetModelOptions(MoGeModels, mogeModels);
        // Raising change for the selected values makes bindings re-evaluate them against the
        // refilled lists.
        Changed(nameof(CrossViewLoRa));
        Changed(nameof(MoGeModel));
        Message($"Comfy {Comfy}: {loras.Count} LoRA-Einträge und {mogeModels.Count} MoGe-Einträge gelesen. Bei mehreren Kopien den vollständigen CrossView-Eintrag auswählen.");
    }

    /// <summary>
    /// Without a project the bare tool name is returned; with one, a stored csharp_&lt;name&gt;
    /// value wins, otherwise an .exe of that name beside the application if it exists, else the
    /// bare name. For "ffmpeg" with nothing stored and ffmpeg.exe packaged, the packaged path is
    /// used.
    /// </summary>
    private string Tool(string name)
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        return project is null ? name : JsonValues.Text(project.Data, $"csharp_{name}", File.Exists(packaged) ? packaged : name) ?? name;
    }

    /// <summary>
    /// Maps each bundled template file name to the API file path resolved against the project, so
    /// an open project is required here.
    /// </summary>
    private WorkflowBuilder Workflows() => new(Path.Combine(AppContext.BaseDirectory, "Templates"), new Dictionary<string, string>
    {
        ["LTX 2.3_IA2V.json"] = project!.Resolve(LtxApi),
        ["LTX 2.5_t2v.json"] = project.Resolve(Ltx25Api),
        ["Ref2VA API.json"] = project.Resolve(RefApi),
        ["Fast_H3_API.json"] = project.Resolve(FastApi)
    });

    private RenderCoordinator Renderer() => new(new RenderPlanner(), new PromptComposer(), Workflows(), Media(), repository,
        url => new ComfyClient(url), new OutputStore(), new MaskedPerformanceService(
            Tool("ffmpeg"), Tool("ffprobe"), Path.Combine(AppContext.BaseDirectory, "FaceSwitch", "mivideo_faceswitch.py")));
    private PlanningService Planning() => new(Workflows(), url => new ComfyClient(url));

    /// <summary>
    /// The current project is saved before the new one is read, global settings are applied before
    /// the document becomes the project, and a second save happens only when completed outputs were
    /// imported.
    /// </summary>
    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "DravaFen-Projekt (*.mvfpr)|*.mvfpr|Bisherige Projekte (*.json)|*.json", Title = "DravaFen-Projekt öffnen" };
        if (dialog.ShowDialog() == true)
        {
            if (!ConfirmSceneImageLeave()) return;
            if (project is not null) await SaveAsync();
            var document = await repository.OpenAsync(dialog.FileName);
            ApplyGlobalSettings(document);
            project = document;
            if (await OutputStore.ImportCompletedAsync(project)) await repository.SaveAsync(project);
            await SequenceTemplateLibrary.ImportLegacyAsync(project, repository);
            RefreshProject();
            Changed(nameof(BindRolesDuringContinuation));
            Message("Projekt übernommen. Speichern verwendet die separate C#-Projektdatei.");
        }
    }

    /// <summary>
    /// The project name comes from the folder that holds the chosen file, not from the file name
    /// itself.
    /// </summary>
    private async Task NewAsync()
    {
        var dialog = new SaveFileDialog { Filter = "DravaFen-Projekt (*.mvfpr)|*.mvfpr", FileName = "Projekt.mvfpr", DefaultExt = ".mvfpr", AddExtension = true };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        if (!ConfirmSceneImageLeave()) return;
        if (project is not null) await SaveAsync();
        project = new ProjectDocument(new JsonObject
        {
            ["name"] = Path.GetFileName(Path.GetDirectoryName(dialog.FileName)),
            ["segments"] = new JsonArray(), ["width"] = 1280, ["height"] = 720, ["segment_length"] = 5,
            ["output_fps"] = 24, ["scene_sound"] = true,
            ["csharp_auto_all_roles"] = true,
            ["style"] = "Fotorealistischer Realfilm mit natürlichen Hauttönen, plausibler Beleuchtung und einheitlichem Filmbild.",
            ["ref_fidelity"] = "match",
            ["comfy"] = "http://127.0.0.1:8188"
        }, dialog.FileName);
        var copied = settings.Read();
        foreach (var key in SettingsRepository.Keys)
        {
            var value = copied[key];
            // A JsonNode can have only one parent, so the settings value is cloned before it is
            // attached to the project data.
            if (value is not null) project.Data[key] = value.DeepClone();
        }
        VisualStyleProfiles.Initialize(project, copied["visual_style_profiles"] as JsonObject);
        RefreshProject();
        // Saving right away writes the project file to the chosen path before any cleanup is
        // offered.
        await SaveAsync();
        await OfferComfySharedCleanupAsync();
    }

    /// <summary>
    /// A global avoid list replaces the project's only when it is a string value.
    /// </summary>
    private void ApplyGlobalSettings(ProjectDocument document)
    {
        var values = settings.Read();
        if (values["avoid"] is JsonValue avoid && avoid.TryGetValue<string>(out var terms))
            document.Data["avoid"] = terms;
        if (values["visual_style_custom"] is JsonObject defaults)
        {
            var target = JsonValues.Object(document.Data, "visual_style_custom");
            // Global custom styles are copied only under names the project does not already offer
            // (case-insensitive), so project styles keep their own definitions.
            foreach (var item in defaults)
                if (!VisualStyle.ProjectChoices(document).Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                    target[item.Key] = item.Value?.DeepClone();
        }
        VisualStyleProfiles.Initialize(document, values["visual_style_profiles"] as JsonObject);
    }

    /// <summary>
    /// Rebuilds every editor collection from the project JSON and then raises change for all bound
    /// project properties, so it must run after project is assigned.
    /// </summary>
    private void RefreshProject()
    {
        Segments.Clear();
        foreach (var segment in project!.Segments)
        {
            var editor = new SegmentEditor(segment, project.Directory);
            editor.EnableProductionPromptRoleSync(project);
            Segments.Add(editor);
        }
        Selected = Segments.FirstOrDefault();
        RefreshSequenceTemplateSelection();
        Draft.Clear();
        if (project.Data["csharp_draft"] is JsonArray draft)
            foreach (var node in draft.OfType<JsonObject>())
                Draft.Add(new SegmentEditor(new Segment((JsonObject)node.DeepClone()), project.Directory));
        Sections.Clear();
        vocalEnvelope = [];
        Envelope = [];
        // A manual_song_sections array takes precedence over the analysis sections whenever it
        // exists, even when empty.
        var manualSections = project.Data["manual_song_sections"] as JsonArray;
        var sections = manualSections ?? project.Data["song_analysis"]?["sections"] as JsonArray;
        if (sections is not null)
            foreach (var node in sections.OfType<JsonObject>())
                Sections.Add(new SectionEditor
                {
                    Source = (JsonObject)node.DeepClone(),
                    Start = JsonValues.Number(node, "start"), End = JsonValues.Number(node, "end"),
                    Label = JsonValues.Text(node, "label", JsonValues.Text(node, "name", "Abschnitt")),
                    Kind = JsonValues.Text(node, "kind", "verse"),
                    Lyrics = JsonValues.Text(node, "lyrics")
                });
        sectionsDirty = false;
        SongDuration = JsonValues.Number(project.Data["song_analysis"], "duration");
        RestoreAudioAnalysis();
        SetModelOptions(CrossViewLoRas, [JsonValues.Text(project.Data, "csharp_crossview_lora", "")]);
        SetModelOptions(MoGeModels, [JsonValues.Text(project.Data, "csharp_crossview_moge", "")]);
        foreach (var p in new[] { nameof(Song), nameof(SongPlayback), nameof(Vocal), nameof(Vocal2), nameof(PianoFromVocal2), nameof(Choir), nameof(Hero), nameof(Hero2),
            nameof(Style), nameof(Looks), nameof(Look), nameof(LookPrompt), nameof(LookDetail), nameof(HasLookPreset), nameof(HasCustomLook), nameof(Avoid), nameof(ProjectAvoid), nameof(DraftDefaultRenderer), nameof(AuthorCutPace),
            nameof(Plot), nameof(Lyrics), nameof(Comfy), nameof(Fidelity), nameof(Width), nameof(Height), nameof(Maximum), nameof(KeepSeed), nameof(CheckFade), nameof(Turbo), nameof(BindRolesDuringContinuation),
            nameof(VocalOffset), nameof(Vocal2Offset), nameof(ChoirOffset), nameof(ProjectTitle), nameof(Ffmpeg), nameof(Ffprobe), nameof(LtxApi), nameof(Ltx25Api), nameof(RefApi), nameof(FastApi), nameof(AutoAllRoles),
            nameof(CrossViewLoRa), nameof(MoGeModel), nameof(PrepareSceneImage), nameof(IdentityReference), nameof(IdentityStrength), nameof(OutputFps), nameof(Resolution) }) Changed(p);
        RenderLockChanged();
        // Cleared last so the freshly loaded state counts as unchanged.
        dirty = false;
    }

    /// <summary>
    /// Sections, draft and style profiles are written into project.Data first, so the repository
    /// save and the settings save both see the current edits; without a project nothing happens.
    /// </summary>
    private async Task SaveAsync()
    {
        if (project is null) return;
        SaveSections();
        SaveDraft();
        VisualStyleProfiles.Capture(project);
        await repository.SaveAsync(project);
        await settings.SaveAsync(project);
        dirty = false;
        Message("Gespeichert: " + project.SavePath);
    }

    public Task SaveOnExitAsync() => SaveAsync();

    /// <summary>
    /// Replaces the whole manual section array, and only after a section edit has been marked.
    /// </summary>
    private void SaveSections()
    {
        if (project is null || !sectionsDirty) return;
        project.Data["manual_song_sections"] = new JsonArray(Sections.Select(s => s.Json()).ToArray());
        sectionsDirty = false;
    }

    private void PickSource(object key)
    {
        // The file filter follows the key: API templates for the four API keys, executables for
        // the two tools, media files for everything else. An unknown key shows the dialog but
        // assigns nothing.
        var dialog = new OpenFileDialog { Filter = key is "ltxapi" or "ltx25api" or "refapi" or "fastapi" ? "API-Vorlagen|*.json" : key is "ffmpeg" or "ffprobe" ? "Programme|*.exe|Alle Dateien|*.*" : "Medien|*.wav;*.mp3;*.flac;*.m4a;*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*" };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        if (key as string == "song") Song = dialog.FileName;
        if (key as string == "vocal") Vocal = dialog.FileName;
        if (key as string == "vocal2") Vocal2 = dialog.FileName;
        if (key as string == "vocal_choir") Choir = dialog.FileName;
        if (key as string == "hero") Hero = dialog.FileName;
        if (key as string == "hero2") Hero2 = dialog.FileName;
        if (key as string == "ffmpeg") Ffmpeg = dialog.FileName;
        if (key as string == "ffprobe") Ffprobe = dialog.FileName;
        if (key as string == "ltxapi") LtxApi = dialog.FileName;
        if (key as string == "ltx25api") Ltx25Api = dialog.FileName;
        if (key as string == "refapi") RefApi = dialog.FileName;
        if (key as string == "fastapi") FastApi = dialog.FileName;
    }

    private void PickScene(object field)
    {
        // Freigabe laeuft asynchron; ein inzwischen geaendertes Modell darf den
        // Dialogpfad nicht in ein anderes Segment uebertragen.
        var target = Selected;
        var dialog = new OpenFileDialog { Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp" };
        // The selection and permission checks run after the dialog closes, because they can change
        // while it is open.
        if (!dialog.ShowDialog().GetValueOrDefault()
            || !CanPrepareSelected()
            || Selected is null
            || !ReferenceEquals(Selected, target)
            || field as string == "reference" && !CanChangePreviousLink()) return;
        if (field as string == "start") Selected.StartImage = dialog.FileName;
        else if (field as string == "end") Selected.EndImage = dialog.FileName;
        else if (field as string == "reference")
        {
            // A scene reference replaces the start image: the link to the previous segment is
            // broken and the start image cleared.
            Selected.SceneReference = dialog.FileName;
            BreakPreviousChain();
            Selected.StartImage = "";
        }
    }

    /// <summary>
    /// Measures song length and loudness envelopes, proposes sections and saves the project whether
    /// or not the proposal was accepted.
    /// </summary>
    private async Task AnalyzeAsync(CancellationToken token)
    {
        Message("Audio wird analysiert …");
        var media = Media();
        var songFile = project!.Asset("song");
        SongDuration = await media.DurationAsync(songFile, token);
        Envelope = await media.AnalyzeAsync(songFile, token);
        JsonValues.Object(project.Data, "song_analysis")["duration"] = SongDuration;
        var vocalFile = project.Asset("vocal");
        // Without a vocal file the vocal envelope is empty, which routes section estimation to the
        // lyrics-only path.
        vocalEnvelope = File.Exists(vocalFile) ? await media.AnalyzeAsync(vocalFile, token) : [];
        CacheAudioAnalysis();
        var lyrics = Lyrics;
        var textSections = LyricSections.Estimate(lyrics, SongDuration, Envelope);
        // The vocal alignment is used only when the vocal envelope has more than 20 values;
        // otherwise the lyric text estimate is used.
        var vocalResult = vocalEnvelope.Length > 20
            ? MusicalSectionAlignment.Estimate(lyrics, SongDuration, Envelope, vocalEnvelope, VocalOffset)
            : null;
        var suggestions = vocalResult?.Sections ?? textSections;
        // && binds tighter than ||: sections are replaced silently when there are none or exactly
        // one with a placeholder label such as "Song", "Musik" or "Abschnitt".
        var replace = Sections.Count == 0
            || Sections.Count == 1
            && (string.Equals(Sections[0].Label?.Trim(), "Song", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Sections[0].Label?.Trim(), "Musik", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Sections[0].Label?.Trim(), "Abschnitt", StringComparison.OrdinalIgnoreCase));
        // Existing sections are only replaced after the user confirms, and the dialog is shown
        // only for more than one suggestion; its default answer is No.
        if (!replace && suggestions.Count > 1)
            replace = System.Windows.MessageBox.Show(
                $"Es sind bereits {Sections.Count} Abschnitte gespeichert.\n\n" +
                $"Die neue Analyse schlägt {suggestions.Count} Abschnitte vor.\n" +
                "Vorhandene Abschnittsgrenzen durch die neuen Vorschläge ersetzen?",
                "DravaFen – Abschnittsanalyse",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
        // An empty suggestion list never clears the existing sections.
        if (replace && suggestions.Count > 0)
        {
            Sections.Clear();
            foreach (var s in suggestions) Sections.Add(new SectionEditor { Start = s.Start, End = s.End, Label = s.Label, Kind = s.Kind, Lyrics = s.Lyrics });
            sectionsDirty = true;
        }
        await SaveAsync();
        if (vocalResult is not null)
            Message($"Audioanalyse: {suggestions.Count} Vorschläge, " +
                $"Song {SongDuration:F1}s; erster Gesang ~{vocalResult.FirstVocal:F1}s; {vocalResult.VocalGaps.Count} längere Vocal-Pausen. " +
                (replace ? "Zeitleiste aktualisiert." : "Bestehende Einteilung beibehalten.") +
                " Grenzen sind Schätzungen, bitte probehören.");
        else
            Message($"Audioanalyse: {suggestions.Count} Textabschnitte, Song {SongDuration:F1}s. " +
                "Keine Vocal-Spur verfügbar: Zeitgrenzen nur grob geschätzt. " +
                (replace ? "Zeitleiste aktualisiert." : "Bestehende Einteilung beibehalten."));
    }

    /// <summary>
    /// Splits the section that contains the playback position at that position; with a section
    /// 10–30 and position 18 the old one becomes 10–18 and the new one 18–30. If no section
    /// contains it, the new one runs to the song end.
    /// </summary>
    private void AddSection()
    {
        var current = Sections.FirstOrDefault(s => s.Start <= Position && s.End > Position);
        var end = current?.End ?? SongDuration;
        if (current is not null) current.End = Position;
        var section = new SectionEditor { Start = Position, End = end, Label = "Neuer Abschnitt", Kind = "verse" };
        Sections.Add(section); SelectedSection = section;
    }

    /// <summary>
    /// The gap is closed by extending the previous section, keeping its later end, or else by
    /// moving the next section's start back; removing 10–20 from 0–10, 10–20, 20–30 leaves 0–20 and
    /// 20–30.
    /// </summary>
    private void RemoveSection()
    {
        if (SelectedSection is not { } removed) return;
        var previous = Sections.Where(s => s != removed && s.Start < removed.Start).OrderBy(s => s.Start).LastOrDefault();
        var next = Sections.Where(s => s != removed && s.Start >= removed.End).OrderBy(s => s.Start).FirstOrDefault();
        if (previous is not null) previous.End = Math.Max(previous.End, removed.End);
        else if (next is not null) next.Start = removed.Start;
        Sections.Remove(removed);
        SelectedSection = previous ?? next;
    }

    private void ProposeTimeline()
    {
        // Sections are sorted by start before planning, so the planner sees them in time order
        // regardless of list order.
        var slices = Planning().Timeline(SongDuration, Maximum, Sections.Select(s => s.Value).OrderBy(s => s.Start).ToArray(), Envelope);
        foreach (var slice in slices)
        {
            // Every proposed slice is marked for lipsync and gets the draft default renderer.
            slice["lipsync"] = true;
            slice["renderer"] = DraftDefaultRenderer;
        }
        Draft.Clear();
        // Draft editors get an empty project directory and wrap their own slices, so production
        // segments stay unchanged.
        foreach (var slice in slices) Draft.Add(new SegmentEditor(new Segment(slice), ""));
        SelectedDraft = Draft.FirstOrDefault();
        Message($"{Draft.Count} Segmente als Entwurf. Produktion wird erst mit Übernehmen geändert.");
    }

    private void MakeRules()
    {
        // Rules need a draft, so one is proposed first when the draft is empty.
        if (Draft.Count == 0) ProposeTimeline();
        SetDraft(Planning().Rules(project!, Draft.Select(s => s.Model.Data).ToArray()));
    }
}
