/*
 * The shared state of the main view model: the open project and settings, the dirty and autosave
 * flags, the render-queue state, the selections and the status and preview properties. Source and
 * style settings map onto project.Data keys through Text and Put, like the properties in
 * MainViewModel.cs. The CanEdit* guards decide what may change while an operation runs: nothing
 * while IsBusy, except that the render queue keeps the draft and every segment other than the one
 * rendering editable. RenderLockChanged re-announces the guards whenever that state moves.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed partial class MainViewModel : Observable
{
    private const string AutoModel = "(Automatisch)";
    private ProjectDocument? project;
    private readonly SettingsRepository settings;
    private bool dirty, saving, sectionsDirty, busy, renderQueueActive, stopAfterCurrentSegment;
    private DateTime changedAt;
    private CancellationTokenSource? cancellation;
    private SegmentEditor? renderingSegment, selected, selectedDraft;
    private SectionEditor? selectedSection;
    private int queueTotal, queueCompleted;
    private double songDuration, position, progressValue;
    /// <summary>The open project and the settings folder, for the windows the main window opens.</summary>
    internal ProjectDocument? Project => project;
    internal string SettingsFolder => Path.GetDirectoryName(settings.Path)!;

    /// <summary>Without a project the text is empty.</summary>
    private string Text(string key) => project == null ? "" : JsonValues.Text(project.Data, key);
    private void Put(string key, string value, string property)
    {
        if (project != null) project.Data[key] = value;
        Changed(property);
    }

    public string Song { get => Text("song"); set { Put("song", value, nameof(Song)); Changed(nameof(SongPlayback)); } }
    /// <summary>The song file resolved against the project folder, for the player.</summary>
    public string SongPlayback => project == null ? "" : project.Asset("song");
    public string Vocal { get => Text("vocal"); set => Put("vocal", value, nameof(Vocal)); }
    public string Vocal2 { get => Text("vocal2"); set => Put("vocal2", value, nameof(Vocal2)); }
    public string Choir { get => Text("vocal_choir"); set => Put("vocal_choir", value, nameof(Choir)); }
    public string Hero { get => Text("hero"); set => Put("hero", value, nameof(Hero)); }
    public string Hero2 { get => Text("hero2"); set => Put("hero2", value, nameof(Hero2)); }
    /// <summary>Project default behind every segment's FingerSync, so all rows re-read it.</summary>
    public bool PianoFromVocal2
    {
        get => project != null && JsonValues.Flag(project.Data, "piano_from_vocal2", false);
        set
        {
            if (project != null) project.Data["piano_from_vocal2"] = value;
            foreach (var row in Segments.Concat(Draft)) row.RefreshFingerSync();
            Changed(nameof(PianoFromVocal2));
        }
    }
    /// <summary>The free style text, which is also the prompt of the automatic look.</summary>
    public string Style { get => Text("style"); set { Put("style", value, nameof(Style)); Changed(nameof(LookPrompt)); RefreshScenePreviewState(); } }
    public string Look
    {
        get => project == null ? VisualStyle.Automatic : JsonValues.Text(project.Data, "look_mode", VisualStyle.Automatic);
        set
        {
            // A binding may send null while the list is refilled; that and an unchanged value are
            // ignored.
            if (project == null || value is null || value == Look || !CanEdit) return;
            VisualStyleProfiles.Select(project, value);
            foreach (var name in new[] { nameof(Look), nameof(LookPrompt), nameof(LookDetail), nameof(HasLookPreset), nameof(HasCustomLook) }) Changed(name);
            RefreshScenePreviewState();
        }
    }
    public bool HasLookPreset => project != null && VisualStyle.HasPreset(Look);
    public bool HasCustomLook => project != null && VisualStyle.IsCustom(project, Look);
    /// <summary>The automatic entry is stored as an empty value.</summary>
    public string CrossViewLoRa { get => Text("csharp_crossview_lora") is { Length: > 0 } value ? value : AutoModel; set => Put("csharp_crossview_lora", value == AutoModel ? "" : value ?? "", nameof(CrossViewLoRa)); }
    public string MoGeModel { get => Text("csharp_crossview_moge") is { Length: > 0 } value ? value : AutoModel; set => Put("csharp_crossview_moge", value == AutoModel ? "" : value ?? "", nameof(MoGeModel)); }

    public SegmentEditor? Selected
    {
        get => selected;
        set
        {
            if (!Set(ref selected, value)) return;
            ImagePreview = value == null ? "" : PreviewImage(value);
            foreach (var name in new[] { nameof(VideoPreview), nameof(SelectedCamera), nameof(UseSequenceMemory), nameof(SequenceTemplateStatus) }) Changed(name);
            RefreshSequenceDetails();
            RenderLockChanged(); RefreshScenePreviewState();
        }
    }
    public SegmentEditor? SelectedDraft { get => selectedDraft; set => Set(ref selectedDraft, value); }
    public SectionEditor? SelectedSection { get => selectedSection; set => Set(ref selectedSection, value); }
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) RenderLockChanged(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    public string ImagePreview { get => imagePreview; private set => Set(ref imagePreview, value); }
    public float[] Envelope { get => envelope; private set => Set(ref envelope, value); }
    public double SongDuration { get => songDuration; private set => Set(ref songDuration, value); }
    /// <summary>Playback position in seconds; new sections are split here.</summary>
    public double Position { get => position; set => Set(ref position, value); }
    /// <summary>0 to 100.</summary>
    public double ProgressValue { get => progressValue; private set => Set(ref progressValue, value); }

    public bool CanEdit => !IsBusy;
    public bool CanEditDraft => !IsBusy || renderQueueActive;
    public bool CanEditSelected => Selected is { IsRenderingNow: false } && (!IsBusy || renderQueueActive);
    public bool CanPreviewSelected => Selected is { IsRenderingNow: false };
    public bool CanBrowseProduction => project != null && (!IsBusy || renderQueueActive);
    public bool CanStopAfterCurrentSegment => renderQueueActive && renderingSegment != null && !stopAfterCurrentSegment;
    private bool CanPrepareSelected() => project != null && CanEditSelected;
    /// <summary>Unlinking is refused while the previous segment is the one rendering.</summary>
    private bool CanChangePreviousLink() => Selected != null && Segments.IndexOf(Selected) is var index && (index <= 0 || !Segments[index - 1].IsRenderingNow);
    /// <summary>Costumes are set where a sequence starts; continuing segments carry them on.</summary>
    public bool CostumeEditable => CanEditSelected && Segments.IndexOf(Selected!) is var index && index >= 0 && (index == 0 || !Segments[index - 1].ContinueNext);

    private void RenderLockChanged()
    {
        foreach (var name in new[] { nameof(CanEdit), nameof(CanEditDraft), nameof(CanEditSelected), nameof(CanPreviewSelected), nameof(CanBrowseProduction), nameof(CanStopAfterCurrentSegment), nameof(CostumeEditable) }) Changed(name);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Sequence memory of the selected segment's run (SequenceContinuity).</summary>
    public bool UseSequenceMemory
    {
        get => project != null && Selected != null && Segments.IndexOf(Selected) is >= 0 and var index && SequenceContinuity.IsEnabled(SequenceContinuity.Read(project, index));
        set
        {
            if (project == null || !CanEditSelected || Segments.IndexOf(Selected!) is not (>= 0 and var index) || value == UseSequenceMemory) return;
            SequenceContinuity.SetEnabled(project, index, value);
            Changed(nameof(UseSequenceMemory)); Changed(nameof(SequenceTemplateStatus));
        }
    }
    /// <summary>Name of the template the selected segment's sequence uses, or the placeholder's.</summary>
    public string SequenceTemplateStatus
    {
        get
        {
            if (project == null || Selected == null || Segments.IndexOf(Selected) is not (>= 0 and var index)) return "";
            string id = JsonValues.Text(SequenceContinuity.Read(project, index), "template_id");
            return (sequenceTemplateChoices.FirstOrDefault(t => t.Id == id) ?? sequenceTemplateChoices[0]).Name;
        }
    }
    /// <summary>Re-reads the project's templates behind the "__none" placeholder.</summary>
    private void RefreshSequenceTemplateSelection()
    {
        sequenceTemplateChoices = project == null ? [sequenceTemplateChoices[0]] : [sequenceTemplateChoices[0], .. SequenceTemplateLibrary.List(project)];
        Changed(nameof(SequenceTemplateStatus)); Changed(nameof(SequenceTemplateChoices));
        RefreshSequenceDetails();
    }

    /// <summary>The "__none" placeholder, then the project's templates, for the template box.</summary>
    public IReadOnlyList<SequenceTemplate> SequenceTemplateChoices => sequenceTemplateChoices;
    /// <summary>Id of the template the selected segment uses, "__none" without one.</summary>
    public string SequenceTemplateId => project != null && Selected != null && Segments.IndexOf(Selected) is >= 0 and var index
        && JsonValues.Text(SequenceContinuity.Read(project, index), "template_id") is { Length: > 0 } id ? id : "__none";
    /// <summary>The six detail fields of the selected segment's sequence, as the editor shows them.</summary>
    public IReadOnlyList<SequenceDetailField> SequenceDetails { get; private set; } = [];
    /// <summary>Other runs with details, for copying into the selected one.</summary>
    public IReadOnlyList<SequenceDetailSource> SequenceDetailSources => project != null && Selected != null && Segments.IndexOf(Selected) is >= 0 and var index
        ? SequenceDetailTransfer.Sources(project, index) : [];

    /// <summary>Re-reads the selected segment's details (template values included) into fresh editor rows.</summary>
    private void RefreshSequenceDetails()
    {
        var details = project != null && Selected != null && Segments.IndexOf(Selected) is >= 0 and var index ? SequenceContinuity.Read(project, index) : new JsonObject();
        SequenceDetails = SequenceContinuity.Fields.Select(f => new SequenceDetailField(f.Key, f.Label, JsonValues.Text(details, f.Key))).ToArray();
        foreach (var name in new[] { nameof(SequenceDetails), nameof(SequenceTemplateId), nameof(SequenceDetailSources), nameof(UseSequenceMemory) }) Changed(name);
    }
    /// <summary>Position of the selected segment while it may be changed and nothing runs; -1 otherwise.</summary>
    private int EditableSequenceIndex() => project != null && !IsBusy && CanEditSelected ? Segments.IndexOf(Selected!) : -1;
    /// <summary>The selected segment's details with the editor's six values written over them.</summary>
    private JsonObject EditedSequenceDetails(int index)
    {
        var details = SequenceContinuity.Read(project!, index);
        foreach (var field in SequenceDetails) details[field.Key] = field.Value;
        return details;
    }

    /// <summary>
    /// Gives every segment of the selected segment's run the chosen template (Draft, then
    /// AssignAsync), because a template choice makes each segment answer for itself. All drafts
    /// are built before the first assignment changes the run. "__none" keeps the details without
    /// a template and switches the memory off.
    /// </summary>
    public async Task ChooseSequenceTemplateAsync(string id)
    {
        int index = EditableSequenceIndex();
        if (index < 0) return;
        SequenceTemplate? template = id == "__none" ? null : SequenceTemplateLibrary.Find(project!, id) ?? throw new InvalidDataException("Die Vorlage wurde nicht gefunden.");
        int first = SequenceContinuity.Root(project!, index), last = first;
        while (last + 1 < project!.Segments.Count && project.Segments[last].ContinueNext) last++;
        var drafts = Enumerable.Range(first, last - first + 1).Select(i =>
        {
            if (template != null) return SequenceTemplateLibrary.Draft(project, i, template, false);
            var details = SequenceContinuity.Read(project, i);
            details.Remove("template_id"); details.Remove("template_name"); details.Remove("template_scope");
            details["enabled"] = false; details["explicit_use"] = false; details["auto_capture"] = false;
            return details;
        }).ToArray();
        await Run(async token => { for (int i = 0; i < drafts.Length; i++) await SequenceTemplateLibrary.AssignAsync(project, first + i, drafts[i], repository, token); });
        RefreshSequenceTemplateSelection();
        Message(template == null ? $"Segment {project.Segments[first].Index}–{project.Segments[last].Index}: keine Sequenzvorlage, Sequenzgedächtnis aus."
            : $"Segment {project.Segments[first].Index}–{project.Segments[last].Index}: Sequenzvorlage „{template.Name}“ zugewiesen.");
    }

    /// <summary>Stores the selected sequence's details, as the editor shows them, as a new named template.</summary>
    public async Task CreateSequenceTemplateAsync(string name)
    {
        int index = EditableSequenceIndex();
        if (index < 0) return;
        var details = EditedSequenceDetails(index);
        SequenceTemplate? created = null;
        await Run(async token => created = await SequenceTemplateLibrary.CreateAsync(project!, name, details, repository, token));
        RefreshSequenceTemplateSelection();
        Message($"Sequenzvorlage „{created!.Name}“ erstellt.");
    }

    /// <summary>
    /// Saves the editor's values on the sequence. While a template is in use, Read lays the
    /// template over these values, so the template itself is updated (keeping its reference
    /// images) and the change reaches every sequence that uses it.
    /// </summary>
    public async Task SaveSequenceDetailsAsync()
    {
        int index = EditableSequenceIndex();
        if (index < 0) return;
        var details = EditedSequenceDetails(index);
        SequenceContinuity.Save(project!, index, details);
        var template = SequenceContinuity.IsEnabled(details) ? SequenceTemplateLibrary.Find(project!, JsonValues.Text(details, "template_id")) : null;
        await Run(async token =>
        {
            if (template == null) await SaveAsync();
            else await SequenceTemplateLibrary.UpdateAsync(project!, template.Id, template.Name, details,
                (template.Details["reference_images"] as JsonArray)?.GetValues<string>().ToArray() ?? [], repository, token);
        });
        RefreshSequenceTemplateSelection();
        Message(template == null ? "Sequenzdetails gespeichert." : $"Sequenzdetails gespeichert; Sequenzvorlage „{template.Name}“ für alle zugewiesenen Sequenzen aktualisiert.");
    }

    /// <summary>Fills the selected sequence's blank fields from the run starting at sourceRoot.</summary>
    public async Task CopySequenceDetailsAsync(int sourceRoot)
    {
        int index = EditableSequenceIndex();
        if (index < 0) return;
        var details = SequenceDetailTransfer.Copy(EditedSequenceDetails(index), SequenceContinuity.Read(project!, sourceRoot), false, false, project!.Segments[sourceRoot].Index);
        SequenceContinuity.Save(project, index, details);
        await Run(_ => SaveAsync());
        RefreshSequenceDetails();
        Message($"Sequenzdetails aus Segment {project.Segments[sourceRoot].Index} in leere Felder übernommen.");
    }

    /// <summary>
    /// After a video was accepted, fills the blank sequence details of its run from that video,
    /// but only when auto capture asks for this video (SequenceAnalysisService.NeedsCapture).
    /// </summary>
    private async Task CaptureAcceptedSequenceAsync(int index, CancellationToken token)
    {
        if (project == null || index < 0 || index >= project.Segments.Count || project.Segments[index].Status != "raw_ok") return;
        string video = project.Resolve(project.Segments[index].Video);
        if (!File.Exists(video) || !SequenceAnalysisService.NeedsCapture(SequenceContinuity.Read(project, index), RenderCoordinator.Hash(video))) return;
        var details = await new SequenceAnalysisService(Media(), Workflows(), Tool("ffmpeg")).AnalyzeAsync(project, index, Progress(), token);
        SequenceContinuity.Save(project, index, details);
        await SaveAsync();
        Message($"Sequenzdetails aus Segment {project.Segments[index].Index} erfasst.");
    }

    /// <summary>
    /// Copies only start and duration of each draft row onto the production row at the same
    /// position; videos stay, and changed rows go to pending as timing-only edits.
    /// </summary>
    private async Task ApplyDraftLengthsToProductionAsync(bool save)
    {
        int changed = 0;
        foreach (var (draft, row) in Draft.Zip(Segments))
        {
            if (row.Start == draft.Start && row.Duration == draft.Duration) continue;
            row.Start = draft.Start; row.Duration = draft.Duration; changed++;
        }
        if (save) await SaveAsync();
        Message($"Segmentlängen übernommen: {changed} Segmente geändert und auf pending gesetzt. Produktionsvideos und Szenen bleiben erhalten.");
    }

    /// <summary>
    /// A new project starts with an offer to delete DravaFen's old results in the shared ComfyUI
    /// output folder; the projects keep their own copies. The default answer is No.
    /// </summary>
    private async Task OfferComfySharedCleanupAsync()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Comfy-Desktop", "ComfyUI-Shared", "output", "DravaFen_CSharp");
        if (!Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any()) return;
        if (MessageBox.Show("Im gemeinsamen Comfy-Ausgabeordner liegen Ergebnisse früherer DravaFen-Projekte:\n" + folder + "\n\nDiese Comfy-Kopien jetzt löschen? Die Projekte behalten ihre eigenen Dateien.",
            "DravaFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await Task.Run(() => Directory.Delete(folder, true));
        Message("Comfy-Ausgabeordner bereinigt: " + folder);
    }
}

/// <summary>One continuity field in the details editor; Value takes the typed text.</summary>
public sealed class SequenceDetailField(string key, string label, string value)
{
    public string Key => key;
    public string Label => label;
    public string Value { get; set; } = value;
}
