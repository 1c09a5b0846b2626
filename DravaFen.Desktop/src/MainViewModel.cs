/*
 * Holds the main window's bindable state and wires its commands. Almost every property reads or
 * writes a key in `project.Data`, the project's JSON object, and falls back to a fixed default
 * while no project is open. Setters raise change notifications, and style-related setters also
 * call `RefreshScenePreviewState`. The constructor turns each user action into a command:
 * asynchronous work goes through `Run`, failures go to `Error`, and guards such as `Ready`,
 * `HasSelection` or `CanEditDraft` decide when a command is enabled.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Net.Http;
using System.IO.Compression;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using System.Collections.Generic;
using System.Threading;

namespace DravaFen.Desktop;

/// <summary>Bindbarer Zustand und Bedienablauf des Hauptfensters.</summary>
public sealed partial class MainViewModel : Observable
{
    /// <summary>Bearbeitbarer Promptanhang des gespeicherten Stils. Detailgrad bleibt technisch davon getrennt.</summary>
    public string LookPrompt
    {
        // Without a project the getter yields an empty string; otherwise `VisualStyle` supplies
        // the editable prompt for the currently selected `Look`.
        get => project == null ? "" : VisualStyle.EditPrompt(project, Look);
        set
        {
            // Comparing with the current prompt skips a write, a notification and a preview
            // refresh when the binding sends back unchanged text.
            if (project == null || value == LookPrompt) return;
            VisualStyle.SetPrompt(project, Look, value);
            Changed(nameof(LookPrompt)); RefreshScenePreviewState();
        }
    }
    /// <summary>Bearbeiteten Promptanhang des aktiven Stils zurücksetzen.</summary>
    public void ResetLookPrompt()
    {
        // This is a silent no-op unless a project is open, a preset style is active and editing is
        // allowed.
        if (project == null || !HasLookPreset || !CanEdit) return;
        VisualStyle.ResetPrompt(project, Look);
        Changed(nameof(LookPrompt)); RefreshScenePreviewState();
    }
    /// <summary>0 bis 100.</summary>
    public double LookDetail
    {
        get => VisualStyle.DetailLevel(project);
        set
        {
            // NaN and infinities are rejected outright. NaN would pass through `Math.Clamp`
            // unchanged and then reach the integer cast.
            if (project == null || double.IsNaN(value) || double.IsInfinity(value)) return;
            // Uses default midpoint-to-even rounding: 42.5 becomes 42, 43.5 becomes 44, 150
            // becomes 100 and -3 becomes 0.
            int clamped = (int)Math.Round(Math.Clamp(value, 0d, 100d));
            // An equal rounded level returns early, so typing 42.3 over a stored 42 writes and
            // notifies nothing.
            if (clamped == LookDetail) return;
            // The level is always stored as a whole number from 0 to 100 under
            // `look_detail_level`.
            project.Data["look_detail_level"] = clamped;
            Changed(nameof(LookDetail)); RefreshScenePreviewState();
        }
    }

    /// <summary>
    /// With no project only the global style choices are offered; with a project the list comes
    /// from `VisualStyle.ProjectChoices`.
    /// </summary>
    public string[] Looks => project == null ? VisualStyle.Choices : VisualStyle.ProjectChoices(project);

    /// <summary>Vom Nutzer erzeugter Stil bleibt projektlokal und wird direkt ausgewählt.</summary>
    public void AddCustomLook(string name, string prompt)
    {
        if (project == null || !CanEdit) return;
        // Selection uses the name returned by `AddCustom` rather than the name passed in. `Looks`
        // is notified before `Look` is set, so the new entry is in the list when it gets selected.
        string saved = VisualStyle.AddCustom(project, name, prompt);
        Changed(nameof(Looks)); Look = saved;
    }
    /// <summary>Nicht mehr gewünschten projektinternen Stil entfernen und den automatischen Stil anwenden.</summary>
    public void RemoveCustomLook()
    {
        if (project == null || !CanEdit || !HasCustomLook) return;
        // The current name is captured first because removing the style and applying another
        // profile both act on `Look`.
        string current = Look;
        VisualStyle.RemoveCustom(project, current);
        VisualStyleProfiles.Remove(project, current);
        // After removal the profile named "Aus Style / Handlung" is applied and captured, and the
        // detail level is re-announced straight after.
        VisualStyleProfiles.Apply(project, "Aus Style / Handlung");
        VisualStyleProfiles.Capture(project); Changed(nameof(LookDetail));
        // The project is marked dirty directly here, with a UTC change time, because no `Put` call
        // happens on this path.
        dirty = true; changedAt = DateTime.UtcNow;
        // Every property that depends on the style list or selection is re-announced so the bound
        // controls resync.
        Changed(nameof(Looks)); Changed(nameof(Look)); Changed(nameof(LookPrompt)); Changed(nameof(HasLookPreset)); Changed(nameof(HasCustomLook));
        RefreshScenePreviewState();
    }
    public string Avoid
    {
        // `Text` and `Put` map this property one-to-one onto the `avoid` key.
        get => Text("avoid");
        set => Put("avoid", value, nameof(Avoid));
    }

    public string ProjectAvoid
    {
        get => Text("project_avoid");
        set => Put("project_avoid", value, nameof(ProjectAvoid));
    }

    public bool AutoAllRoles
    {
        // The flag reads false when no project is open or the key is missing.
        get => project != null && JsonValues.Flag(project.Data, "csharp_auto_all_roles", false);
        set
        {
            if (project == null || AutoAllRoles == value) return;
            // The flag is stored under `csharp_auto_all_roles`, and the status line tells the user
            // the new mode.
            project.Data["csharp_auto_all_roles"] = value;
            Changed(nameof(AutoAllRoles));
            Status = value ? "Automatische Rollenbindung aktiviert. Szenennamen und Freigaben vor dem Rendern prüfen." : "Automatische Rollenbindung deaktiviert.";
        }
    }

    public bool BindRolesDuringContinuation
    {
        // The flag defaults to false, which keeps continuations in the fast mode.
        get => project != null && JsonValues.Flag(project.Data, "csharp_h3_reference_continuations", false);
        set
        {
            if (project == null || BindRolesDuringContinuation == value) return;
            // Only the stored flag and the status message change; existing clips are untouched.
            project.Data["csharp_h3_reference_continuations"] = value;
            Changed(nameof(BindRolesDuringContinuation));
            Status = value ? "Fortsetzungen verwenden den H3-Referenzmodus (ggf. langsamer). Alte Clips werden dadurch nicht verändert." : "Fortsetzungen verwenden wieder den schnellen Fast-H3-Modus.";
        }
    }

    public string Plot
    {
        get => Text("story_plot");
        set => Put("story_plot", value, nameof(Plot));
    }

    public string Lyrics
    {
        get => Text("story_lyrics");
        set => Put("story_lyrics", value, nameof(Lyrics));
    }

    public string Comfy
    {
        // The local server address is the default twice: as the `JsonValues` fallback and again
        // when no project is open or the lookup yields null.
        get => (project == null ? null : JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188")) ?? "http://127.0.0.1:8188";
        set => Put("comfy", value, nameof(Comfy));
    }

    public string Fidelity
    {
        // Defaults to "match", one of the two values listed in `Fidelities`.
        get => (project == null ? null : JsonValues.Text(project.Data, "ref_fidelity", "match")) ?? "match";
        set => Put("ref_fidelity", value, nameof(Fidelity));
    }

    /// <summary>
    /// The getter resolves the tool through `Tool("ffmpeg")`, while the setter stores under the
    /// `csharp_ffmpeg` key.
    /// </summary>
    public string Ffmpeg { get => Tool("ffmpeg"); set => Put("csharp_ffmpeg", value, nameof(Ffmpeg)); }
    public string Ffprobe { get => Tool("ffprobe"); set => Put("csharp_ffprobe", value, nameof(Ffprobe)); }

    private string Api(string key, string fileName)
    {
        // The fallback points into the Templates folder beside the executable. For example,
        // `Api("h3api", "Fast_H3_API.json")` yields `<base>\Templates\Fast_H3_API.json` when the
        // project holds no override.
        string fallback = Path.Combine(AppContext.BaseDirectory, "Templates", fileName);
        // Project overrides are looked up in the `workflow_paths` sub-object rather than at the
        // top level of `project.Data`.
        return (project == null ? null : JsonValues.Text(project.Data["workflow_paths"], key, fallback)) ?? fallback;
    }

    private void SetApi(string key, string value, string property)
    {
        // Writes the path into the `workflow_paths` object. The change notification fires even
        // when no project is open.
        if (project != null) JsonValues.Object(project.Data, "workflow_paths")[key] = value;
        Changed(property);
    }

    public string LtxApi { get => Api("ltxia2vapi", "LTX 2.3_IA2V.json"); set => SetApi("ltxia2vapi", value, nameof(LtxApi)); }
    public string Ltx25Api { get => Api("ltx25api", "LTX 2.5_t2v.json"); set => SetApi("ltx25api", value, nameof(Ltx25Api)); }
    public string RefApi { get => Api("refapi", "Ref2VA API.json"); set => SetApi("refapi", value, nameof(RefApi)); }
    public string FastApi { get => Api("h3api", "Fast_H3_API.json"); set => SetApi("h3api", value, nameof(FastApi)); }

    public int Width
    {
        // The stored number is truncated by the cast, so 1280.9 reads back as 1280.
        get => (int)(project == null ? 1280d : JsonValues.Number(project.Data, "width", 1280d));
        set
        {
            // Setting an equal width returns early so segment statuses stay untouched. Any real
            // change resets every segment to pending and refreshes its row.
            if (Width == value) return;
            if (project != null) project.Data["width"] = value;
            foreach (var item in Segments) { item.Model.Status = "pending"; item.Refresh(); }
            Changed(nameof(Width));
        }
    }
    public int Height
    {
        get => (int)(project == null ? 720d : JsonValues.Number(project.Data, "height", 720d));
        set
        {
            // Same rule as `Width`: any real height change puts every segment back to pending.
            if (Height == value) return;
            if (project != null) project.Data["height"] = value;
            foreach (var item in Segments) { item.Model.Status = "pending"; item.Refresh(); }
            Changed(nameof(Height));
        }
    }

    public double Maximum
    {
        // Defaults to 5 without a project or stored value.
        get => project == null ? 5d : JsonValues.Number(project.Data, "segment_length", 5d);
        set
        {
            // There is no equality check: every assignment writes and notifies.
            if (project != null) project.Data["segment_length"] = value;
            Changed(nameof(Maximum));
        }
    }

    public double VocalOffset
    {
        // Each of the three voice offsets defaults to 0 and is stored under its own key.
        get => project == null ? 0d : JsonValues.Number(project.Data, "vocal_offset", 0d);
        set
        {
            if (project != null) project.Data["vocal_offset"] = value;
            Changed(nameof(VocalOffset));
        }
    }

    public double Vocal2Offset
    {
        get => project == null ? 0d : JsonValues.Number(project.Data, "vocal2_offset", 0d);
        set
        {
            if (project != null) project.Data["vocal2_offset"] = value;
            Changed(nameof(Vocal2Offset));
        }
    }

    public double ChoirOffset
    {
        get => project == null ? 0d : JsonValues.Number(project.Data, "vocal_choir_offset", 0d);
        set
        {
            if (project != null) project.Data["vocal_choir_offset"] = value;
            Changed(nameof(ChoirOffset));
        }
    }

    public bool KeepSeed
    {
        // Defaults to false when no project is open or the key is missing.
        get => project != null && JsonValues.Flag(project.Data, "keep_seed", false);
        set
        {
            if (project != null) project.Data["keep_seed"] = value;
            Changed(nameof(KeepSeed));
        }
    }
    public bool Turbo
    {
        // The `||` makes this read true when no project is open, and the stored default is also
        // true.
        get => project == null || JsonValues.Flag(project.Data, "ref2va_turbo", true);
        set
        {
            if (project != null) project.Data["ref2va_turbo"] = value;
            Changed(nameof(Turbo));
        }
    }
    public bool CheckFade
    {
        // Like `Turbo`, this reads true without a project and defaults to true.
        get => project == null || JsonValues.Flag(project.Data, "review_fades", true);
        set
        {
            if (project != null) project.Data["review_fades"] = value;
            Changed(nameof(CheckFade));
        }
    }

    /// <summary>
    /// The window title shows the project name and save path, or a fixed title when no project is
    /// open.
    /// </summary>
    public string ProjectTitle => project == null ? "DravaFen · C#" : project.Name + " · " + project.SavePath;

    /// <summary>
    /// This list is the only set of values accepted for the draft default renderer.
    /// </summary>
    public string[] Renderers => ["LTX 2.3 IA2V", "Fast H3", "Ref2VA", "LTX 2.5"];
    /// <summary>Vorgabe-Renderer für Entwurfssegmente; ohne gültigen Wert gilt Fast H3.</summary>
    public string DraftDefaultRenderer
    {
        get
        {
            var value = Text("csharp_draft_default_renderer");
            // A stored "LTX 2.5" is returned as is; an empty value or "Foo" falls back to "Fast
            // H3".
            return !string.IsNullOrEmpty(value) && Renderers.Contains(value) ? value : "Fast H3";
        }
        // Values outside `Renderers` are silently ignored and not stored.
        set { if (Renderers.Contains(value)) Put("csharp_draft_default_renderer", value, nameof(DraftDefaultRenderer)); }
    }
    public IReadOnlyList<string> AuthorCutPaces => StoryFirstAuthor.CutPaces;
    public string AuthorCutPace
    {
        get => project == null ? "Mittel" : StoryFirstAuthor.CutPace(project);
        // Only a listed cut pace that differs from the current one is stored.
        set { if (AuthorCutPaces.Contains(value) && value != AuthorCutPace) Put("csharp_author_cut_pace", value, nameof(AuthorCutPace)); }
    }
    public string[] CastOptions => ["Figur 1", "Figur 2", "Beide", "Keine"];
    public string[] VoiceOptions => SegmentEditor.VoiceOptions;
    public string[] Fidelities => ["match", "max"];

    public ObservableCollection<SegmentEditor> Segments { get; } = [];
    public ObservableCollection<SegmentEditor> Draft { get; } = [];
    public ObservableCollection<SectionEditor> Sections { get; } = [];
    public ObservableCollection<string> Log { get; } = [];
    /// <summary>
    /// Both model lists start with the "(Automatisch)" entry so the automatic choice is always
    /// available.
    /// </summary>
    public ObservableCollection<string> CrossViewLoRas { get; } = new() { "(Automatisch)" };
    public ObservableCollection<string> MoGeModels { get; } = new() { "(Automatisch)" };

    public ICommand OpenCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand PickSourceCommand { get; }
    public ICommand PickSceneCommand { get; }
    public ICommand PickSceneReferenceCommand { get; }
    public ICommand NeighborImagesCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand AnalyzeCommand { get; }
    public ICommand TimelineCommand { get; }
    public ICommand RulesCommand { get; }
    public ICommand AiCommand { get; }
    public ICommand ApplyDraftCommand { get; }
    public ICommand ApplyDraftRendererCommand { get; }
    public ICommand RenderCommand { get; }
    public ICommand PendingCommand { get; }
    /// <summary>Setzt das gewählte Segment manuell auf OK.</summary>
    public ICommand MarkRawOkCommand { get; }
    /// <summary>Markiert das gewählte Segment wieder als prüfungsbedürftig.</summary>
    public ICommand MarkPendingCommand { get; }
    public ICommand ImageCommand { get; }
    public ICommand AcceptImageCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand StopAfterSegmentCommand { get; }
    public ICommand AddSectionCommand { get; }
    public ICommand RemoveSectionCommand { get; }
    public ICommand JoinCommand { get; }
    public ICommand PlayVideoCommand { get; }
    public ICommand ImportDraftCommand { get; }
    public ICommand ExportDraftCommand { get; }
    public ICommand Role1Command { get; }
    public ICommand Role2Command { get; }
    public ICommand CameraModelsCommand { get; }

    /// <summary>
    /// Starts with a single placeholder template whose key is "__none" and whose data is empty.
    /// </summary>
    private IReadOnlyList<SequenceTemplate> sequenceTemplateChoices = [new("__none", "Keine Vorlage", new JsonObject())];
    private readonly ProjectRepository repository = new();
    private string status = "Projekt öffnen oder neu anlegen.";
    private string imagePreview = "";
    /// <summary>
    /// Both audio envelopes start as empty arrays rather than null.
    /// </summary>
    private float[] envelope = Array.Empty<float>();
    private float[] vocalEnvelope = Array.Empty<float>();
    private readonly Stopwatch operationClock = new();
    private RenderEta eta = new();
    private string etaStage = "";
    private string etaText = "";

    public MainViewModel(string? settingsPath = null)
    {
        // The settings repository is created before `InitializeState` runs, and all commands are
        // created after it.
        settings = new SettingsRepository(settingsPath);
        InitializeState();
        CameraModelsCommand = new AsyncCommand(() => Run(ReadCameraModelsAsync), Error, Ready);
        // Adding or removing a section marks the sections dirty. Sections that arrive in
        // `NewItems` also mark them dirty on any property change.
        Sections.CollectionChanged += (_, args) =>
        {
            sectionsDirty = true;
            if (args.NewItems != null)
                foreach (SectionEditor item in args.NewItems) item.PropertyChanged += (_, _) => sectionsDirty = true;
        };

        // Open and New only require that nothing is busy, because they work without a loaded
        // project.
        OpenCommand = new AsyncCommand(() => Run(_ => OpenAsync()), Error, () => !IsBusy);
        NewCommand = new AsyncCommand(() => Run(_ => NewAsync()), Error, () => !IsBusy);
        SaveCommand = new AsyncCommand(() => Run(_ => SaveAsync()), Error, Ready);
        PickSourceCommand = new Command(PickSource, Ready);
        PickSceneCommand = new Command(PickScene, CanPrepareSelected);
        PickSceneReferenceCommand = new Command(_ => PickScene("reference"), () => CanPrepareSelected() && CanChangePreviousLink());
        // While the render queue is active, the neighbour-image step is called directly with the
        // queue's token, or with no token, instead of being wrapped in `Run`.
        NeighborImagesCommand = new AsyncCommand(() => renderQueueActive ? UseNeighborImagesAsync(cancellation?.Token ?? CancellationToken.None) : Run(UseNeighborImagesAsync), Error, CanPrepareSelected);
        TestCommand = new AsyncCommand(() => Run(async token =>
        {
            using var comfy = new ComfyClient(Comfy, null, true);
            JsonObject info = await comfy.ObjectInfoAsync(token);
            // The zip is written to a uniquely named temporary file next to the target. It is
            // moved over `Comfy_Knoten_und_Modelle.zip` only after the full write, so a
            // half-written zip never replaces an existing one.
            string archive = Path.Combine(project.WorkDirectory("jobs"), "Comfy_Knoten_und_Modelle.zip");
            string temporary = archive + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The archive is disposed before the move so all its data is flushed to the
                // temporary file.
                using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
                {
                    var entry = zip.CreateEntry("object_info.json", CompressionLevel.Fastest);
                    using var output = entry.Open();
                    await JsonSerializer.SerializeAsync(output, info, cancellationToken: token);
                }
                // The third argument lets the move overwrite an earlier archive.
                File.Move(temporary, archive, true);
            }
            finally { File.Delete(temporary); }
            Message($"Comfy ist erreichbar. Knoten und Modelle gespeichert: {archive}");
        }), Error, Ready);
        AnalyzeCommand = new AsyncCommand(() => Run(AnalyzeAsync), Error, Ready);
        // Timeline and rule proposals run synchronously and need a project plus editable draft
        // state.
        TimelineCommand = new Command(_ => ProposeTimeline(), () => project != null && CanEditDraft);
        RulesCommand = new Command(_ => MakeRules(), () => project != null && CanEditDraft);
        AiCommand = new AsyncCommand(() => Run(AiAsync), Error, Ready);
        ApplyDraftCommand = new AsyncCommand(() => Run(_ => ApplyDraftAsync()), Error, () => Ready() && Draft.Count > 0);
        ApplyDraftRendererCommand = new Command(_ =>
        {
            var renderer = DraftDefaultRenderer;
            // Overwrites the renderer of every draft segment with the current default, whatever
            // each had before.
            foreach (var item in Draft) item.Renderer = renderer;
            Message($"Renderer für {Draft.Count} Entwurfssegmente: {renderer}.");
        }, () => project != null && CanEditDraft && Draft.Count > 0);
        // Rendering the selection passes false and needs a selected segment. `PendingCommand`
        // passes true and only needs `Ready`.
        RenderCommand = new AsyncCommand(() => Run(token => RenderAsync(false, token)), Error, HasSelection);
        MarkRawOkCommand = new AsyncCommand(() => Run(token => ManualStatusAsync("raw_ok", token)), Error, HasSelection);
        MarkPendingCommand = new AsyncCommand(() => Run(token => ManualStatusAsync("pending", token)), Error, HasSelection);
        PendingCommand = new AsyncCommand(() => Run(token => RenderAsync(true, token)), Error, Ready);
        ImageCommand = new AsyncCommand(() => Run(MakeImageAsync), Error, HasSelection);
        // The synchronous `AcceptImage` call is wrapped so that its exceptions reach `Error`, just
        // like those of the asynchronous commands.
        AcceptImageCommand = new Command(_ => { try { AcceptImage(); } catch (Exception exception) { Error(exception); } }, () => CanPrepareSelected() && CanChangePreviousLink() && HasPendingSceneImage);
        CancelCommand = new Command(_ => cancellation?.Cancel(), () => IsBusy);
        StopAfterSegmentCommand = new Command(_ =>
        {
            // The condition is checked again at execution time, since rendering may have ended
            // after the button was enabled.
            if (!CanStopAfterCurrentSegment) return;
            // Only sets a flag: the segment being rendered finishes and is saved before the queue
            // stops.
            stopAfterCurrentSegment = true;
            Message($"Stopp nach Segment {renderingSegment!.Index} vorgemerkt. Das aktuelle Video wird fertig gerendert und gespeichert.");
            RenderLockChanged();
        }, () => CanStopAfterCurrentSegment);
        AddSectionCommand = new Command(_ => AddSection(), () => project != null && CanEditDraft);
        RemoveSectionCommand = new Command(_ => RemoveSection(), () => project != null && CanEditDraft);
        JoinCommand = new AsyncCommand(() => Run(JoinAsync), Error, Ready);
        PlayVideoCommand = new Command(_ =>
        {
            // The video path and segment are read once at the start, so the review mark applies to
            // the segment that was actually played.
            var video = VideoPreview;
            var playedSegment = Selected;
            if (playedSegment != null && File.Exists(video))
            {
                // `UseShellExecute` opens the file with the system's default player.
                Process.Start(new ProcessStartInfo(video) { UseShellExecute = true });
                MarkVideoReviewed(playedSegment, video);
            }
        }, () => CanPreviewSelected && File.Exists(VideoPreview));
        ImportDraftCommand = new AsyncCommand(() => Run(_ => ImportDraftAsync()), Error, Ready);
        ExportDraftCommand = new AsyncCommand(() => Run(_ => ExportDraftAsync()), Error, () => Ready() && Draft.Count > 0);
        Role1Command = new AsyncCommand(() => Run(_ => SetRoleAsync(1)), Error, Ready);
        Role2Command = new AsyncCommand(() => Run(_ => SetRoleAsync(2)), Error, Ready);
    }

    /// <summary>
    /// Most commands depend on this guard: a project must be open and no operation may be running.
    /// </summary>
    private bool Ready() => project != null && !IsBusy;
    private bool HasSelection() => Ready() && Selected != null;
    /// <summary>
    /// Each log entry gets a local time stamp in HH:mm:ss format and two spaces before the text.
    /// </summary>
    private void Message(string message) { Status = message; Log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + message); }
    internal void Error(Exception error)
    {
        // A cancellation only sets the status to "Abgebrochen.". Any other error is shown in the
        // status, added to the log and displayed in a modal error box.
        Message(error is OperationCanceledException ? "Abgebrochen." : error.Message);
        if (error is not OperationCanceledException) MessageBox.Show(error.Message, "DravaFen", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
