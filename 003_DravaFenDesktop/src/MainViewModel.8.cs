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
        Changed(nameof(SequenceTemplateStatus));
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
