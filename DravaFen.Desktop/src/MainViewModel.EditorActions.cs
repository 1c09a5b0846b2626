/*
 * Runs several editor actions against the open project. Music reorganisation builds a plan, shows
 * it in a modal confirmation dialog, and applies it only if the user confirms. Music and bridge
 * generation write into the project's music folder. A neighbour segment's video frame or still
 * image can be pulled in as a continuity image. Post-production opens between two saves. A drawn
 * camera path is saved and then checked against the file on disk, using the shared dirty,
 * changedAt and saving state and the busy and render-queue state; its keyframe stills are made
 * through the renderer.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed partial class MainViewModel : Observable
{
    internal async Task ReorganizeMusicAsync(ProjectDocument? current, int? selectedId, Window owner, CancellationToken token)
    {
        // Pending edits are saved before the plan is built, and nothing in the project changes
        // until ApplyAsync runs after confirmation.
        await SaveAsync();
        var processor = new AudioReorganization(Tool("ffmpeg"), Tool("ffprobe"));
        var plan = await processor.AnalyzeAsync(
            current!, Maximum, Progress(), token);
        // Cancellation during analysis stops here, before any dialog is shown.
        token.ThrowIfCancellationRequested();
        var details = new TextBox {
            Text = plan.Summary +
            "\n\nOriginalmusik und bestehende MP4-Dateien bleiben erhalten. " +
            "Neue Segmente erhalten freie Nummern; Reihenfolge in der Liste entspricht der Audiozeit. " +
            "Nicht eindeutig zugeordnete oder bereits zur Neuberechnung vorgemerkte Clips bleiben pending. " +
            "Nur die Produktionsliste wird geändert; der separate Drehbuchentwurf bleibt erhalten.",
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12),
            Padding = new Thickness(8)
        };
        var panel = new DockPanel();
        var buttons = new StackPanel {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(12)
        };
        // The buttons are added to the panel first and docked at the bottom; details is added
        // last, so with DockPanel's default last-child fill it takes the remaining space.
        DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        var confirm = new System.Windows.Controls.Button {
            Content = UiLanguage.Display("Audio reorganisieren"), IsDefault = true,
            MinWidth = 160, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6)
        };
        var cancel = new System.Windows.Controls.Button {
            Content = UiLanguage.Display("Abbrechen"), IsCancel = true,
            MinWidth = 100, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6)
        };
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        panel.Children.Add(details);
        var dialog = new System.Windows.Window {
            Owner = owner, Title = UiLanguage.Display("Audio-Reorganisation"), Width = 760,
            Height = 520, MinWidth = 550, MinHeight = 350,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Content = panel
        };
        // Only the confirm button sets DialogResult to true. The cancel button or closing the
        // window gives false, so the method reports the abort and returns with the list unchanged.
        confirm.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
        { Message("Audio-Reorganisation abgebrochen. Produktionsliste unverändert."); return; }
        // The plan shown in the dialog is the one applied. RefreshProject rebuilds Segments, so
        // the old selection is looked up again by Index.
        await processor.ApplyAsync(current!, plan, repository, Progress(), token);
        RefreshProject();
        // If the previously selected index no longer exists, the first segment is selected
        // instead, or null if the list is empty.
        Selected = Segments.FirstOrDefault(r => r.Index == selectedId) ?? Segments.FirstOrDefault();
        Message($"Audio-Reorganisation: {plan.Added} neue, {plan.Trimmed} gekürzte, {plan.Moved} verschobene Segmente, {plan.Review} unklare Audiopositionen. Nur pending-Segmente rendern.");
    }

    /// <summary>
    /// Output goes to the project's music work directory; with no project open it goes to a
    /// DravaFen folder under the user's Music folder.
    /// </summary>
    private Task GenerateMusicAsync(MusicRequest request, Action<string> completed, CancellationToken token) =>
        new MusicGenerationService(Comfy, Tool("ffmpeg")).GenerateAsync(
            request, project?.WorkDirectory("music") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "DravaFen"),
            completed, Progress(), token);

    /// <summary>
    /// Uses the same folder rule as plain music generation and also passes ffprobe plus a callback
    /// that receives the bridge analysis.
    /// </summary>
    private Task GenerateMusicBridgeAsync(MusicBridgeRequest request, Action<string> completed,
        Action<MusicBridgeAnalysis> analyzed, CancellationToken token) =>
        new MusicGenerationService(Comfy, Tool("ffmpeg")).GenerateBridgeAsync(
            request, project?.WorkDirectory("music") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "DravaFen"),
            Tool("ffprobe"), completed, Progress(), token, analyzed);

    /// <summary>
    /// Returns an image path for continuity with a neighbour. With last true it takes the
    /// neighbour's exact last frame, falling back to its EndImage; otherwise it takes frame 0,
    /// falling back to its StartImage. It returns an empty string when there is no neighbour or no
    /// usable file.
    /// </summary>
    private static async Task<string> NeighborFrameAsync(ProjectDocument document, SegmentEditor current,
        MediaService media, List<string> extracted, List<string> notes,
        SegmentEditor? neighbor, bool last, CancellationToken token)
    {
        if (neighbor == null) return "";
        string label = last ? "Startbild" : "Endbild";
        string video = document.Resolve(neighbor.Video);
        if (File.Exists(video))
        {
            string side = last ? "start" : "end";
            // The GUID keeps repeated pulls from overwriting each other. For example, segment 7
            // with last true yields seg_007_anschluss_start_ followed by 32 hex digits and .png.
            string destination = Path.Combine(document.WorkDirectory("images"),
                $"seg_{current.Index:000}_anschluss_{side}_{Guid.NewGuid():N}.png");
            try
            {
                if (last) await media.ExactLastFrameAsync(video, destination, token);
                else await media.ImageFrameAsync(video, 0, destination, token);
                // Only newly extracted files are recorded in extracted; returned neighbour images
                // are not.
                extracted.Add(destination);
                notes.Add($"{label} aus Video von Segment {neighbor.Index}");
                return destination;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
            {
                // Only these three exception kinds fall through to the image fallback; anything
                // else, including cancellation, propagates.
                notes.Add($"Video von Segment {neighbor.Index}: {ex.Message}");
            }
        }
        string image = document.Resolve(last ? neighbor.EndImage : neighbor.StartImage);
        if (File.Exists(image))
        {
            notes.Add($"{label} aus Bildvorgabe von Segment {neighbor.Index}");
            return image;
        }
        return "";
    }

    internal PostProductionInput PostProductionInputFor(SegmentEditor row) =>
        new PostProductionInput(row.Model, row.SelectedVideoPath(project));

    internal async Task OpenPostProductionAsync(PostProductionInput[] selected, System.Windows.Window owner,
        CancellationToken token)
    {
        // Saving before and after the modal window means it starts from the current state and its
        // changes are persisted; SaveAsync is also passed in for saves while it is open.
        await SaveAsync();
        new PostProductionWindow(project, selected, Tool("ffmpeg"), Tool("ffprobe"), token, SaveAsync)
            { Owner = owner }.ShowDialog();
        await SaveAsync();
    }

    /// <summary>
    /// The dialog's current path goes into the segment first, so the keyframe still is made for the
    /// path on screen; passed is null for a first attempt and holds the confirmed criteria on a retry,
    /// measured the subject size marked in the reviewed still; edit names a still to correct.
    /// </summary>
    internal async Task<CameraAnchorPreview?> CameraKeyframeAsync(SegmentEditor segment, DrawnCameraPath path, int slot, IReadOnlyList<bool>? passed, string notes,
        (double Width, double Height)? measured = null, string edit = "", bool reframed = false)
    {
        CameraAnchorPreview? preview = null;
        segment.SetCameraPath(path);
        await Run(async token => preview = await Renderer().CameraKeyframeAsync(project!, Segments.IndexOf(segment), slot, passed, notes, measured, Progress(), token, edit, reframed));
        return preview;
    }

    public async Task SaveCameraPathAsync(SegmentEditor segment, string generatedStart, DrawnCameraPath path)
    {
        // Any pending save finishes before the segment is looked up.
        await FinishPendingSaveAsync();
        ProjectDocument document = project ?? throw new InvalidOperationException("Kein Projekt geöffnet.");
        Segment live = document.Segments.SingleOrDefault(r => r.Index == segment.Index)
            ?? throw new InvalidOperationException("Das Segment ist nicht mehr im Projekt vorhanden.");
        // The editor must wrap the same Data object as the live segment; if the list was rebuilt
        // since the assistant opened, no editor matches and the call fails.
        SegmentEditor editor = Segments.SingleOrDefault(r => ReferenceEquals(r.Model.Data, live.Data))
            ?? throw new InvalidOperationException("Die Produktionsliste wurde verändert. Bitte den Assistenten erneut öffnen.");
        // While busy, edits are allowed only when the render queue is active and this segment is
        // not the one rendering.
        if (IsBusy && (!renderQueueActive || ReferenceEquals(editor, renderingSegment)))
            throw new InvalidOperationException("Dieses Segment ist momentan gesperrt.");
        // PinStartImage takes no segment, so adopting a start image requires an idle editor with
        // this segment selected.
        if (generatedStart.Length > 0 && (IsBusy || !ReferenceEquals(Selected, editor)))
            throw new InvalidOperationException("Bitte laufende Renderaufträge abschließen und dieses Segment auswählen, bevor ein Startbild übernommen wird.");
        editor.SetCameraPath(path);
        dirty = true;
        changedAt = DateTime.UtcNow;
        if (generatedStart.Length > 0) PinStartImage(generatedStart);
        // When busy, the change stays marked dirty and is written by a later save.
        if (IsBusy)
        {
            Message("Kamerafahrt und Schlüsselbilder übernommen; Speicherung nach Renderwarteschlange.");
            return;
        }
        saving = true;
        try
        {
            await SaveAsync();
            // Reads the file back and finds the segment whose index matches; an object without an
            // index counts as 0.
            var segments = JsonNode.Parse(await File.ReadAllTextAsync(document.SavePath))?["segments"] as JsonArray;
            var saved = segments?.OfType<JsonObject>()
                .SingleOrDefault(r => (int)JsonValues.Number(r, "index", 0) == editor.Index)
                ?["camera_director"]?["drawn_path"] as JsonObject;
            // The stored path must equal the path's JSON exactly, and both must also normalise to
            // the same form through DrawnCameraPath.Read. A missing path or any mismatch fails.
            if (saved == null || !JsonNode.DeepEquals(saved, path.Json()) ||
                !JsonNode.DeepEquals(DrawnCameraPath.Read(saved).Json(), DrawnCameraPath.Read(path.Json()).Json()))
                throw new InvalidDataException("Die Kamerafahrt konnte in der Projektdatei nicht vollständig bestätigt werden: " + document.SavePath);
            Message($"Segment {editor.Index}: Kamerafahrt, Schemaform und vier Schlüsselbilder gespeichert.");
        }
        catch
        {
            // On any failure the change stays marked unsaved before the exception is rethrown.
            dirty = true;
            throw;
        }
        finally { saving = false; }
    }
}
