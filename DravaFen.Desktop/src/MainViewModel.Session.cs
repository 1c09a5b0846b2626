/*
 * Drives the main window's project lifecycle: restoring the previous session, debounced autosave,
 * elapsed and remaining time display, style preset import and export, a sample still render, and
 * browsing and adopting segment video versions. Edits set a dirty flag and a timestamp through
 * MarkChanged, and AutoSaveAsync writes the project once edits have settled for two seconds. A
 * saving flag keeps autosaves from overlapping, and other operations wait on it through
 * FinishPendingSaveAsync before touching project data. Long operations set IsBusy, which pauses
 * autosave and most change tracking.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;
public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Display label and output pixel size for each selectable resolution; every entry is 16:9.
    /// </summary>
    private static readonly (string Name, int W, int H)[] Sizes = [("240p · 16:9",432,240),("480p · 16:9",864,480),("720p · 16:9",1280,720),("1080p · 16:9",1920,1080),("2K · 16:9",2560,1440),("4K · 16:9",3840,2160)];
    public async Task RestoreSessionAsync(JsonObject session)
    {
        // With no recorded project, or a file that no longer exists, the current state is left
        // untouched.
        string path = JsonValues.Text(session, "last_project"); if (path.Length == 0 || !File.Exists(path)) return;
        // Completed outputs are imported into the opened project, and it is saved only when the
        // import reports a change; RefreshProject then rebuilds the rows that the selection
        // lookups below search.
        var opened = await repository.OpenAsync(path); ApplyGlobalSettings(opened); project = opened; if (await OutputStore.ImportCompletedAsync(project)) await repository.SaveAsync(project); await SequenceTemplateLibrary.ImportLegacyAsync(project, repository); RefreshProject();
        // Falls back to the first row when no row carries the stored index.
        Selected = Segments.FirstOrDefault(s => s.Index == (int)JsonValues.Number(session, "selected_segment")) ?? Segments.FirstOrDefault();
        SelectedDraft = Draft.FirstOrDefault(s => s.Index == (int)JsonValues.Number(session, "selected_draft")) ?? Draft.FirstOrDefault();
        // Math.Max keeps the upper bound at least 0, so the clamp never gets a maximum below its
        // minimum; dirty is cleared because the property changes made while restoring are not user
        // edits.
        Position = Math.Clamp(JsonValues.Number(session, "audio_position"), 0, Math.Max(0, SongDuration)); Message("Letztes Projekt wiederhergestellt: " + project.SavePath); dirty = false;
    }
    public async Task AutoSaveAsync(JsonObject ui)
    {
        // The ETA text is refreshed on every tick; a tick that arrives while a save is still
        // running returns at once instead of overlapping it.
        UpdateEtaText(); if (saving) return; saving = true;
        try
        {
            // Debounce: after an edit at 0 s, a tick at 1.5 s skips saving and a tick at 2.1 s
            // saves, provided no operation is busy.
            if (!IsBusy && dirty && project is not null && DateTime.UtcNow - changedAt >= TimeSpan.FromSeconds(2))
            {
                SaveSections(); SaveDraft(); VisualStyleProfiles.Capture(project); var savedChangeAt = changedAt;
                await repository.SaveAsync(project); await settings.SaveAsync(project); if (changedAt == savedChangeAt) dirty = false;
            }
            // The session is written on every tick, even when the project was not saved; 0 or an
            // empty path stands for no selection or no project.
            ui["last_project"] = project?.SavePath ?? ""; ui["selected_segment"] = Selected?.Index ?? 0; ui["audio_position"] = Position; ui["selected_draft"] = SelectedDraft?.Index ?? 0; await settings.SaveSessionAsync(ui);
        }
        finally { saving = false; }
    }
    /// <summary>
    /// Polls every 25 ms until the running autosave clears its flag.
    /// </summary>
    public async Task FinishPendingSaveAsync() { while (saving) await Task.Delay(25); }

    /// <summary>
    /// Changes made during busy operations are ignored, except while the render queue is active.
    /// </summary>
    private void MarkChanged() { if (project is not null && (!IsBusy || renderQueueActive)) { dirty = true; changedAt = DateTime.UtcNow; } }
    private void UpdateEta(RenderProgress p) { eta.Report(p.Stage, p.Fraction, operationClock.Elapsed.TotalSeconds); etaStage = p.Stage; UpdateEtaText(); }
    public void UpdateEtaText()
    {
        if (!IsBusy) { EtaText = operationClock.Elapsed.TotalSeconds <= 0 ? "" : "Laufzeit " + operationClock.Elapsed.ToString(@"hh\:mm\:ss"); return; }
        // Queue ETA is the average time per finished job times the jobs left: 600 s elapsed with 3
        // of 8 done gives 600/3*5 = 1000 s; it stays null before the first job finishes and after
        // the last.
        double? item = eta.Remaining(operationClock.Elapsed.TotalSeconds), queue = queueCompleted > 0 && queueCompleted < queueTotal ? operationClock.Elapsed.TotalSeconds / queueCompleted * (queueTotal - queueCompleted) : null;
        EtaText = $"Laufzeit {operationClock.Elapsed:hh\\:mm\\:ss} · {(item is { } i ? "ETA Auftrag ca. " + TimeSpan.FromSeconds(i).ToString(@"hh\:mm\:ss") : "ETA wird ermittelt")}{(queue is { } q ? " · ETA Gesamt ca. " + TimeSpan.FromSeconds(q).ToString(@"hh\:mm\:ss") : "")}";
    }
    public async Task ExportLooksAsync(string path)
    {
        var current = project; if (current is null || !CanEdit) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen oder anlegen.");
        IsBusy = true;
        // Waiting for the autosave first means the export reads settled project data.
        try { await FinishPendingSaveAsync(); await VisualStyleBackup.ExportAsync(current, settings.Read()["visual_style_custom"] as JsonObject, path); Message("Bildstile exportiert: " + path); }
        finally { IsBusy = false; }
    }
    public async Task ImportLooksAsync(VisualStyleBackup backup)
    {
        var current = project; if (current is null || !CanEdit) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen oder anlegen.");
        IsBusy = true;
        try
        {
            await FinishPendingSaveAsync(); var restored = await backup.RestoreAsync(current, settings.Read()["visual_style_custom"] as JsonObject);
            // Keeps copies of the current style keys, then replaces them with the restored ones;
            // keys missing from the backup are removed from the project.
            var previous = new JsonObject(); foreach (string key in VisualStyleBackup.ProjectKeys) { var value = current.Data[key]; if (value is not null) previous[key] = value.DeepClone(); var source = restored[key]; if (source is not null) current.Data[key] = source.DeepClone(); else current.Data.Remove(key); }
            // If saving fails, the old keys are put back and the project is marked dirty so
            // autosave retries, then the error is rethrown.
            try { await SaveAsync(); } catch { foreach (string key in VisualStyleBackup.ProjectKeys) { var value = previous[key]; if (value is not null) current.Data[key] = value.DeepClone(); else current.Data.Remove(key); } dirty = true; changedAt = DateTime.UtcNow; throw; }
            // Raises change notifications for every style-related property so the UI rereads the
            // imported values.
            foreach (string name in new[] { nameof(Looks), nameof(Look), nameof(LookPrompt), nameof(Style), nameof(HasCustomLook), nameof(HasLookPreset), nameof(LookDetail) }) Changed(name); RefreshScenePreviewState(); Message("Bildstile importiert und gespeichert.");
        }
        finally { IsBusy = false; }
    }
    public async Task<byte[]?> TestLookAsync()
    {
        var current = project; if (current is null || !CanEdit) return null;
        ArtPalette? palette = ArtPalette.Read(current);
        string prompt = PromptComposer.ZImageStill(current, "Ein Mann, eine Frau und ein Kind stehen nebeneinander vor einem schlichten Haus. Neben dem Haus steht ein Laubbaum. Weite Einstellung auf Augenhöhe bei diffusem Tageslicht. Das Haus, der Baum und die drei Figuren sind klar voneinander getrennt.");
        string attempt = Guid.NewGuid().ToString("D");
        // A fixed seed at 1024x576 makes repeated tests comparable across style changes; the
        // attempt id is also passed to the execute call.
        var plan = new RenderPlan(0, "Z-Image Turbo", false, [], [], 1024, 576, 0, 1, 271828L, attempt, new(false, false, false, new(0, 0, 3, 0, 0), new(0, 0, 3, 0, 0), "soft", false), false);
        byte[]? preview = null;
        await Run(async token => { var workflows = Workflows(); using var client = new ComfyClient(Comfy);
            // The timeout comes from the project's render_timeout_minutes and defaults to 60
            // minutes.
            var result = SceneImageWorkflow.Result(await client.ExecuteAsync(workflows.ZImage(plan, prompt, ""), attempt, TimeSpan.FromMinutes(JsonValues.Number(current.Data, "render_timeout_minutes", 60)), Progress(), token));
            string target = Path.GetTempFileName();
            // The palette is applied only when the project defines one; the temporary file is
            // deleted even if the download or palette step fails.
            try { await client.DownloadAsync(result, target, token); preview = palette is null ? await File.ReadAllBytesAsync(target, token) : await Media().ApplyPaletteToImageAsync(target, palette, token); }
            finally { File.Delete(target); } });
        return preview;
    }
    public void SelectVersions(SegmentEditor row)
    {
        if (!CanBrowseProduction || project is null || row.IsRenderingNow) return;
        // A first click only selects the row; a second click on the already selected row loads its
        // versions.
        if (!ReferenceEquals(Selected, row)) { Selected = row; return; }
        row.LoadVersions(project, true);
    }
    public bool PreviewVersion(SegmentEditor row, SegmentVideoVersion version)
    {
        if (!CanBrowseProduction || row.IsRenderingNow || !Segments.Contains(row) || !File.Exists(version.Path)) return false;
        Selected = row;
        // Setting Selected may not take effect, so the row is checked again before its version is
        // changed.
        if (!ReferenceEquals(Selected, row)) return false;
        // Prefers the row's own entry with the same path, compared case-insensitively, and falls
        // back to the given version.
        row.SelectedVersion = row.Versions.FirstOrDefault(v => string.Equals(v.Path, version.Path, StringComparison.OrdinalIgnoreCase)) ?? version;
        Changed(nameof(VideoPreview));
        return true;
    }
    public async Task AdoptVersionAsync(SegmentEditor row)
    {
        if (IsBusy || project is null || row.SelectedVersion is not { } version) return;
        int index = Segments.IndexOf(row); if (index < 0) return;
        // Pending edits are stored first so activation works on the current segment data.
        SaveDraft(); SaveSections();
        try
        {
            await Run(async token =>
            {
                await SegmentVersions.ActivateAsync(project, index, version.Path, Media(), new OutputStore(), repository, token);
                await CaptureAcceptedSequenceAsync(index, token);
                foreach (var other in Segments) other.Refresh();
                row.LoadVersions(project, false); Changed(nameof(VideoPreview)); ImagePreview = PreviewImage(row);
                Message("Videoversion übernommen. Endbild neu erstellt; betroffene Fortsetzungen stehen auf pending.");
            });
        }
        catch (Exception exception) { RefreshProject(); Selected = Segments[index]; Error(exception); }
    }

    private sealed record MasterPromptPackage(IReadOnlyList<JsonObject> Segments, string Style, string Identity, int TotalSeconds, int ConstantDuration);
    /// <summary>
    /// Non-array input yields an empty array; non-numeric or non-finite elements become 0, so the
    /// length is kept, e.g. [1.5, "x"] gives [1.5, 0].
    /// </summary>
    internal static float[] ReadFloats(JsonNode? value) => value is not JsonArray a ? [] : a.Select(n => n is JsonValue v && v.TryGetValue<float>(out var number) && float.IsFinite(number) ? number : 0).ToArray();
}
