/*
 * Drives a window that either replaces a face in one video segment or, in lip-sync mode, collects
 * up to three marked face frames and lip-syncs the segment to a chosen vocal. On load it reads the
 * video's shape, puts the frame slider on the last frame and shows that frame; later slider moves
 * are debounced by a timer before a new frame is extracted. Every long task goes through Run,
 * which allows one operation at a time, ties it to the window's lifetime token, locks the inputs
 * and closes the window once a result exists or a close was requested. Lip markers sit in a slot
 * dictionary, and each face check is tagged with the backend and provider it used, so changing
 * either marks the check stale. Settings are written to the project before each backend call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public partial class FaceSwitchWindow : Window
{
    /// <summary>
    /// Lifecycle of one lip marker's face check: Pending until checked, Checking while the backend
    /// runs, then Recognized, Rejected (no single clear face) or Error (the check itself failed).
    /// </summary>
    private enum LipCheckState { Pending, Checking, Recognized, Rejected, Error }
    /// <summary>
    /// Immutable snapshot of one marked frame; every state change builds a new copy with `with` and
    /// stores it back in lipAnchors. Anchor is set only when State is Recognized. CheckConfig holds
    /// the backend/provider key of the last conclusive check (Recognized or Rejected) and is empty
    /// otherwise.
    /// </summary>
    private sealed record LipMarker(
        int Frame,
        FaceRegion Region,
        BitmapSource Bitmap,
        LipCheckState State = LipCheckState.Pending,
        LipSyncAnchor Anchor = null,
        string CheckConfig = "",
        string Detail = "");

    private readonly bool lipSyncOnly;
    /// <summary>
    /// Lip markers keyed by slot index 0 to 2, matching the three preview cards. A slot with no
    /// entry is shown as free.
    /// </summary>
    private readonly Dictionary<int, LipMarker> lipAnchors = new();
    /// <summary>
    /// displayedFrame starts at -1, so no frame counts as shown until the first preview finishes;
    /// UpdateAction and Process compare it with the slider to block work on a frame still being
    /// extracted.
    /// </summary>
    private int activeLipSlot, displayedFrame = -1;
    /// <summary>
    /// Set when the user picks a slot explicitly; the next drawn region then overwrites that slot
    /// even if it lies on another frame, instead of moving on to a free slot.
    /// </summary>
    private bool replaceLipSlot;
    /// <summary>
    /// Value returned by the processing service. Once it is non-null, Run closes the window after
    /// the operation ends.
    /// </summary>
    public string Result { get; private set; }
    public bool TakeOverResult => AdoptResult.IsChecked == true;
    private readonly ProjectDocument project;
    private readonly Segment row;
    private readonly string video, work;
    private readonly MediaService media;
    private readonly IProjectRepository repository;
    private readonly FaceSwitchService service;
    private readonly LipSyncService lipService;
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Non-null exactly while Run is executing an action; many handlers use this as their "busy"
    /// test.
    /// </summary>
    private CancellationTokenSource operation;
    private readonly System.Diagnostics.Stopwatch watch = new();
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly System.Windows.Threading.DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private FaceInspection inspection;
    private VideoShape shape;
    /// <summary>
    /// ready stays false until Loaded, so handlers fired by the constructor's initial assignments
    /// (provider, role, checkbox) do nothing.
    /// </summary>
    private bool ready, closeAfterOperation;
    public FaceSwitchWindow(ProjectDocument project, Segment row, string video,
        MediaService media, string ffmpeg, string ffprobe, IProjectRepository repository, CancellationToken token, bool lipSyncOnly = false)
    {
        this.project = project;
        this.row = row;
        this.video = video;
        this.media = media;
        this.repository = repository;
        lifetime = token;
        this.lipSyncOnly = lipSyncOnly;
        // Each window gets its own work folder, named with a 32-hex-digit GUID without hyphens, so
        // preview and log files of two open windows never collide.
        work = Path.Combine(project.WorkDirectory("work"), "faceswitch_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        service = new FaceSwitchService(ffmpeg, ffprobe,
            Path.Combine(AppContext.BaseDirectory, "FaceSwitch", "mivideo_faceswitch.py"));
        lipService = new LipSyncService(ffmpeg, ffprobe,
            Path.Combine(AppContext.BaseDirectory, "FaceSwitch", "mivideo_faceswitch.py"));
        InitializeComponent();
        ActorBox.ItemsSource = new[] { "Figur 1", "Figur 2" };
        // Starts on "Figur 2" only when the segment's cast is exactly the single figure 2; every
        // other cast starts on figure 1.
        ActorBox.SelectedIndex = row.Cast.Count == 1 && row.Cast[0] == 2 ? 1 : 0;
        if (lipSyncOnly)
        {
            Title = "LipSync nachträglich · vorhandenes Segment synchronisieren";
            RoleLabel.Text = "Stimme";
            ActorBox.ItemsSource = new[] { "Vocal 1", "Vocal 2", "Chor-Vocal" };
            // Maps the segment's first voice to the list: "2" gives index 1, "choir" gives index
            // 2, anything else or no voice gives index 0. Actor then becomes 1, 2 or 3.
            ActorBox.SelectedIndex = row.Voices.FirstOrDefault() switch { "2" => 1, "choir" => 2, _ => 0 };
            AllSources.Visibility = Visibility.Collapsed;
            LipModel.Visibility = Visibility.Visible;
            LipModel.ItemsSource = new[] { "wav2lip_gan_96", "edtalk_256" };
            LipModel.SelectedItem = JsonValues.Text(project.Data, "csharp_lipsync_model", "wav2lip_gan_96");
            // A saved model name that is not in the list leaves no selection, so the first model
            // is used.
            if (LipModel.SelectedIndex < 0) LipModel.SelectedIndex = 0;
            ProcessButton.Content = "Anwenden · LipSync";
            AdoptResult.IsChecked = false;
            LipAnchorPanel.Visibility = Visibility.Visible;
            SelectionInstructions.Text = UiLanguage.Display("Kopf umrahmen, Zeitpunkt wechseln und weiter markieren. Drei Vorschaubilder zeigen die gespeicherten Rahmen und ihre Gesichtserkennung.");
            ResultInfo.Text = "Die gewählte isolierte Vocalspur steuert dieselbe Person anhand von einem bis drei zeitlich getrennten Rahmen. Nicht sicher erkennbare Bilder bleiben unverändert. Die ursprüngliche Tonspur bleibt erhalten. Eine neue Videoversion wird erstellt; vor Übernahme prüfen. wav2lip bearbeitet den unteren Gesichtsbereich, edtalk kann mehr vom Gesicht verändern. Benötigte Modelle werden beim ersten Lauf geladen.";
        }
        ProviderBox.ItemsSource = new[] { "cuda", "cpu" };
        ProviderBox.SelectedItem = JsonValues.Text(project.Data, "csharp_faceswitch_provider", "cuda");
        BackendBox.Text = JsonValues.Text(project.Data, "csharp_faceswitch_backend", FaceSwitchService.DefaultBackend);
        PythonBox.Text = JsonValues.Text(project.Data, "csharp_faceswitch_python", "");
        AllSources.IsChecked = JsonValues.Flag(project.Data, "csharp_faceswitch_all_sources", true);
        DistanceBox.ItemsSource = new[] { .15, .20, .25, .30, .35, .40, .45, .50, .55, .60 };
        var distance = JsonValues.Number(project.Data, "csharp_faceswitch_distance", .35);
        // The saved distance is matched exactly against the fixed list; for example 0.35 is found,
        // while 0.33 falls back to 0.35.
        DistanceBox.SelectedItem = DistanceBox.Items.Cast<double>().Contains(distance) ? distance : .35;
        // The setup section opens by itself when the Python executable for the current backend
        // does not exist yet.
        SetupExpander.IsExpanded = !File.Exists(FaceSwitchService.Python(BackendBox.Text));
        Faces.SelectionChanged += (_, _) =>
        {
            if (lipSyncOnly) UpdateAction();
            else
            {
                UpdateAction();
                // The hint is written only while idle, so a running operation's progress text is
                // not overwritten.
                if (operation == null) StatusText.Text = Faces.Region == null
                    ? "Einen Rahmen um Kopf oder Zielperson ziehen."
                    : "Zielbereich markiert. Anwenden startet Gesichtserkennung und Korrektur des Videos.";
            }
        };
        Faces.UserSelectionChanged += async (_, _) =>
        {
            // Only user-drawn selections create or change lip markers; plain selection changes
            // merely refresh the buttons.
            if (lipSyncOnly) await HandleLipSelectionAsync();
        };
        timer.Tick += (_, _) => Elapsed.Text = "Laufzeit: " + watch.Elapsed.ToString(@"hh\:mm\:ss");
        // Debounce for slider moves: FrameChanged restarts this timer, so the frame is extracted
        // only 180 ms after the last move. A tick during a running operation is dropped.
        previewTimer.Tick += async (_, _) =>
        {
            previewTimer.Stop();
            if (operation == null) await Run(Preview);
        };
        Loaded += async (_, _) =>
        {
            ready = true;
            Sources();
            // Reading the shape and first preview runs through Run, so the inputs stay locked
            // until a frame is shown.
            await Run(async token =>
            {
                shape = await service.ShapeAsync(video, token);
                // A clip of 250 frames gives a slider range of 0 to 249 and starts at 249; an
                // empty clip gives 0 for both.
                FrameSlider.Maximum = Math.Max(0, shape.Frames - 1);
                FrameSlider.Value = Math.Max(0, shape.Frames - 1);
                await Preview(token);
                StatusText.Text = lipSyncOnly
                    ? LipAnchorHint()
                    : "Einen Rahmen um Kopf oder Zielperson ziehen und Anwenden klicken. Backend bei Bedarf einmalig einrichten.";
            });
        };
        Closing += OnClosing;
        Closed += (_, _) => { timer.Stop(); previewTimer.Stop(); };
        // The window takes at most 96 % of the work area's width; on a 1000 px wide screen that is
        // 960 px rather than 1120.
        Width = Math.Min(1120, SystemParameters.WorkArea.Width * .96);
        Height = Math.Min(lipSyncOnly ? 900 : 780, SystemParameters.WorkArea.Height * .94);
        // The minimum size is lowered when the screen is small, so it never exceeds the size just
        // set.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
    }

    /// <summary>
    /// Role or vocal number used by the services: list index plus one, so 1 to 2 for face switch
    /// and 1 to 3 for lip sync.
    /// </summary>
    private int Actor => ActorBox.SelectedIndex + 1;
    private string Provider => ProviderBox.SelectedItem as string ?? "cpu";
    /// <summary>
    /// Shows either the file name of the chosen vocal track or the number of role images. Any
    /// exception from the lookup, such as a missing voice, is shown in place of that info instead
    /// of escaping the handler.
    /// </summary>
    private void Sources()
    {
        if (!ready) return;
        try
        {
            SourceInfo.Text = lipSyncOnly
                ? Path.GetFileName(LipSyncService.Voice(project, Actor).Path)
                : FaceSwitchService.Sources(project, Actor, AllSources.IsChecked == true).Count + " Rollenbild(er)";
        }
        catch (Exception ex) { SourceInfo.Text = ex.Message; }
    }
    private void RoleChanged(object sender, SelectionChangedEventArgs e) => Sources();
    private void SourceChanged(object sender, RoutedEventArgs e) => Sources();
    /// <summary>
    /// Called whenever the frame changes or a selection is cleared, because an inspection belongs
    /// to one frame only.
    /// </summary>
    private void InvalidateInspection()
    {
        inspection = null;
        Faces.ResetSelection();
    }

    /// <summary>
    /// A different execution provider can give different detections, so the cached inspection, the
    /// drawn detections and lip checks made under the old setting are discarded.
    /// </summary>
    private void ProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        inspection = null;
        Faces.ClearDetections();
        InvalidateLipChecks();
    }

    /// <summary>
    /// Runs when the backend box loses focus; same invalidation as a provider change, because the
    /// check key includes the backend text.
    /// </summary>
    private void BackendChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        inspection = null;
        Faces.ClearDetections();
        InvalidateLipChecks();
    }

    /// <summary>
    /// Key that ties a face check to the backend and provider it ran with, e.g. "backend|cuda"; a
    /// marker whose stored key differs is treated as unchecked.
    /// </summary>
    private string LipCheckConfig => BackendBox.Text.Trim() + "|" + Provider;
    /// <summary>
    /// Returns the active slot's region only when that marker lies on the given frame, so a region
    /// is never shown on a frame it was not drawn on.
    /// </summary>
    private FaceRegion StoredLipRegion(int frame) =>
        lipAnchors.TryGetValue(activeLipSlot, out var marker) && marker.Frame == frame
            ? marker.Region
            : null;
    private string LipAnchorHint() => UiLanguage.Display("Kopf umrahmen, Zeitpunkt wechseln und nächsten Rahmen ziehen. Freie Plätze werden automatisch belegt. Einen gespeicherten Rahmen anklicken, um ihn zu ändern.");

    /// <summary>
    /// Selection and Apply are allowed only when idle and the shown frame equals the slider
    /// position. Face switch also needs a region of at least 8 by 8 pixels; lip sync needs at least
    /// one stored marker.
    /// </summary>
    private void UpdateAction()
    {
        var frameCurrent = shape != null &&
            displayedFrame == (int)FrameSlider.Value;
        Faces.IsEnabled = operation == null && frameCurrent;
        ProcessButton.IsEnabled = operation == null && frameCurrent &&
            (lipSyncOnly ? lipAnchors.Count > 0 : Faces.Region is { Width: >= 8, Height: >= 8 });
    }
    /// <summary>
    /// Moving the slider drops the inspection and selection at once, but the new frame is loaded
    /// only after the debounce timer fires.
    /// </summary>
    private void FrameChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!ready || shape == null) return;
        FrameInfo.Text = $"{FrameSlider.Value / shape.Fps:0.00} s · Bild {(int)FrameSlider.Value}";
        InvalidateInspection();
        UpdateAction();
        previewTimer.Stop();
        previewTimer.Start();
    }
    private async Task Preview(CancellationToken token)
    {
        // The frame image is always written to the same file and replaced on every preview.
        if (shape == null) return;
        var file = Path.Combine(work, "preview.png");
        var frame = (int)FrameSlider.Value;
        FrameInfo.Text = $"{frame / shape.Fps:0.00} s · Bild {frame}";
        await media.ImageFrameAsync(video, frame, file, token);
        // Set only after extraction finished, so UpdateAction keeps the pad disabled while the
        // image is still being produced.
        displayedFrame = frame;
        Faces.Load(file, Array.Empty<FaceChoice>(), lipSyncOnly ? StoredLipRegion(frame) : null);
        if (lipSyncOnly)
        {
            RefreshLipAnchors();
            RestoreLipOverlay();
            StatusText.Text = LipAnchorHint();
        }
        else StatusText.Text = "Einen Rahmen um Kopf oder Zielperson ziehen und Anwenden klicken.";
    }
    private async Task SaveConfig()
    {
        // Stores all window settings in the project data and saves the project through the
        // repository, so the next window opens with the same values.
        project.Data["csharp_faceswitch_backend"] = BackendBox.Text.Trim();
        project.Data["csharp_faceswitch_python"] = PythonBox.Text.Trim();
        project.Data["csharp_faceswitch_provider"] = Provider;
        project.Data["csharp_faceswitch_all_sources"] = AllSources.IsChecked == true;
        project.Data["csharp_faceswitch_distance"] = (double)(DistanceBox.SelectedItem ?? .35);
        if (lipSyncOnly) project.Data["csharp_lipsync_model"] = LipModel.SelectedItem as string ?? "wav2lip_gan_96";
        await repository.SaveAsync(project);
    }
    /// <summary>
    /// Central wrapper for every long task. A second call while one is running returns at once,
    /// without running the action. Cancellation and errors end up as status text instead of
    /// escaping to the async void handlers.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (operation != null) return;
        // Linked to the window's lifetime token, so cancelling from outside or with the Cancel
        // button both stop the action.
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        watch.Restart();
        timer.Start();
        // Stops a pending debounced preview so it cannot fire a second extraction during this
        // operation.
        previewTimer.Stop();
        SettingsPanel.IsEnabled = ProcessTools.IsEnabled = Faces.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = "Vorgang läuft …";
        try { await action(operation.Token); }
        catch (OperationCanceledException) { StatusText.Text = "Abgebrochen. Das aktive Video bleibt erhalten."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally
        {
            watch.Stop(); timer.Stop(); operation.Dispose(); operation = null;
            SettingsPanel.IsEnabled = ProcessTools.IsEnabled = Faces.IsEnabled = true; CancelButton.IsEnabled = false;
            // Re-enabling above unlocks the pad unconditionally; UpdateAction then locks it again
            // if the frame is not current.
            UpdateAction();
            // A successful process sets Result and closes the window; a lip-sync run declined by
            // the user returns null and keeps it open.
            if (closeAfterOperation || Result != null) Close();
        }
    }
    /// <summary>
    /// Progress&lt;T&gt; posts reports back to the UI thread, so backend messages can set
    /// StatusText directly.
    /// </summary>
    private IProgress<string> Progress() => new Progress<string>(message => StatusText.Text = message);
    /// <summary>
    /// Settings are saved first, so the backend and Python paths typed in are kept even if the
    /// setup fails.
    /// </summary>
    private async void Setup(object sender, RoutedEventArgs e) => await Run(async token =>
    {
        await SaveConfig();
        inspection = null;
        Faces.ClearDetections();
        await service.SetupAsync(BackendBox.Text.Trim(), PythonBox.Text.Trim(), Provider,
            Path.Combine(work, "setup.log"), Progress(), token);
        SetupExpander.IsExpanded = false;
        StatusText.Text = "Backend eingerichtet. Zielperson umrahmen und Anwenden klicken.";
    });
    private async void Inspect(object sender, RoutedEventArgs e) => await Run(async token =>
    {
        // In lip mode the region comes from the active slot's stored marker on this frame, not
        // from the pad.
        var selected = lipSyncOnly ? StoredLipRegion((int)FrameSlider.Value) : Faces.Region;
        await SaveConfig();
        // A stored marker on this frame is checked on its own, updating only that slot's state.
        if (lipSyncOnly && selected != null)
        {
            await CheckLipMarkerAsync(activeLipSlot, token);
            return;
        }
        inspection = await service.InspectAsync(video, (int)FrameSlider.Value,
            BackendBox.Text.Trim(), Provider, work, Progress(), token, lipSyncOnly ? selected : null);
        displayedFrame = inspection.Frame;
        // Reloads the preview image with the detected faces and keeps the chosen region
        // highlighted.
        Faces.Load(Path.Combine(work, "preview.png"), inspection.Faces, selected);
        StatusText.Text = inspection.Faces.Count == 0
            ? "Kein Gesicht erkannt. Einen anderen Zeitpunkt wählen."
            : "Zielgesicht anklicken oder einen Rahmen ziehen; anschließend Anwenden.";
    });
    /// <summary>
    /// Async void event handler; Run inside catches all failures of the actual work.
    /// </summary>
    private async void Process(object sender, RoutedEventArgs e)
    {
        var selected = Faces.Region;
        // Repeats UpdateAction's conditions in case the button state is out of date.
        if (displayedFrame != (int)FrameSlider.Value ||
            (lipSyncOnly ? lipAnchors.Count == 0 : selected == null)) return;
        // Checks for the backend before Run starts, so the drawn region and markers stay intact.
        if (!File.Exists(FaceSwitchService.Python(BackendBox.Text.Trim())))
        {
            SetupExpander.IsExpanded = true;
            StatusText.Text = "Das Face-Switch-Backend fehlt noch. Einmal oben Backend einrichten klicken; danach bleibt der Rahmen für Anwenden erhalten.";
            return;
        }
        await Run(async token =>
        {
            await SaveConfig();
            if (lipSyncOnly)
            {
                Result = await ProcessLipAnchorsAsync(token);
                return;
            }
            // Reuses an inspection made by Inspect on this frame; any frame, provider or backend
            // change has already cleared it.
            inspection = inspection ?? await service.InspectAsync(
                video, (int)FrameSlider.Value, BackendBox.Text.Trim(), Provider,
                work, Progress(), token);
            displayedFrame = inspection.Frame;
            Faces.Load(Path.Combine(work, "preview.png"), inspection.Faces, selected);
            // The selected face becomes the target; Faces.Select shows that choice on the pad
            // before processing starts.
            var choice = FaceSwitchService.SelectFace(inspection, selected);
            Faces.Select(choice);
            Result = await service.ProcessAsync(project, row, video, Actor,
                AllSources.IsChecked == true, inspection, choice,
                (double)(DistanceBox.SelectedItem ?? .35), BackendBox.Text.Trim(), Provider,
                work, Progress(), token);
        });
    }

    /// <summary>
    /// Turns a user-drawn region into a lip marker for a slot and checks it automatically when the
    /// backend exists. Invalid drawings are undone by restoring the stored overlay.
    /// </summary>
    private async Task HandleLipSelectionAsync()
    {
        if (operation != null || !ready || shape == null ||
            displayedFrame != (int)FrameSlider.Value) return;
        var selected = Faces.Region;
        var frame = Faces.CurrentBitmap;
        if (selected == null || selected.Width < 8 || selected.Height < 8 || frame == null)
        {
            RestoreLipOverlay();
            return;
        }
        // Two slots on the same frame are refused, so every marker stands for a separate point in
        // time.
        if (lipAnchors.Any(pair => pair.Key != activeLipSlot && pair.Value.Frame == displayedFrame))
        {
            RestoreLipOverlay();
            StatusText.Text = UiLanguage.Display("Dieser Zeitpunkt ist bereits markiert. Bitte einen anderen Zeitpunkt wählen.");
            return;
        }
        // Drawing on a new frame while the active slot holds another frame moves on to a free slot
        // instead of overwriting it. For example, with slots 0 and 2 used and slot 0 active, the
        // marker goes into slot 1.
        if (!replaceLipSlot && lipAnchors.TryGetValue(activeLipSlot, out var current) &&
            current.Frame != displayedFrame)
        {
            var free = Enumerable.Range(0, 3).Where(i => !lipAnchors.ContainsKey(i)).DefaultIfEmpty(-1).First();
            if (free < 0)
            {
                RestoreLipOverlay();
                StatusText.Text = UiLanguage.Display("Alle drei Rahmen sind belegt. Zum Ersetzen einen gespeicherten Rahmen auswählen.");
                return;
            }
            activeLipSlot = free;
            (new[] { LipFrame1, LipFrame2, LipFrame3 })[free].IsChecked = true;
        }
        var slot = activeLipSlot;
        replaceLipSlot = false;
        // A new or redrawn marker always starts as Pending with no check key, so any earlier check
        // result of this slot is dropped.
        lipAnchors[slot] = new(displayedFrame, selected, frame);
        RefreshLipAnchors();
        UpdateAction();
        if (!File.Exists(FaceSwitchService.Python(BackendBox.Text.Trim())))
        {
            StatusText.Text = UiLanguage.Display("Rahmen gespeichert. Backend einrichten und danach Alle Rahmen prüfen.");
            return;
        }
        // If Run is busy, this check is skipped and the marker stays Pending until it is checked
        // later.
        await Run(token => CheckLipMarkerAsync(slot, token));
    }

    /// <summary>
    /// Draws the whole frame in pixel size with the marked region in a state color: green when
    /// recognized, red after rejection or error, gold otherwise. The line width scales with the
    /// image; 1920 by 1080 gives 19.2, and small images keep the minimum of 2.
    /// </summary>
    private static ImageSource CreateLipPreview(LipMarker marker)
    {
        var bitmap = marker.Bitmap;
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            context.DrawImage(bitmap, new(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            var brush = marker.State == LipCheckState.Recognized
                ? Brushes.LimeGreen
                : marker.State is LipCheckState.Rejected or LipCheckState.Error
                    ? Brushes.OrangeRed
                    : Brushes.Gold;
            var thickness = Math.Max(2, Math.Max(bitmap.PixelWidth, bitmap.PixelHeight) / 100d);
            var region = marker.Region;
            context.DrawRectangle(null, new(brush, thickness), new(region.X, region.Y, region.Width, region.Height));
            // Das tatsächlich verwendete Gesicht bleibt sichtbar, nachdem die kompakte Markierung gespeichert wurde.
            var anchorFace = marker.Anchor?.Face;
            if (anchorFace != null)
                context.DrawRectangle(null, new(Brushes.LimeGreen, thickness * .65),
                    new(anchorFace.X, anchorFace.Y, anchorFace.Width, anchorFace.Height));
        }
        // Freezing makes the drawing and image immutable, so they can be assigned as Image sources
        // without later changes.
        group.Freeze();
        var image = new DrawingImage(group); image.Freeze(); return image;
    }

    /// <summary>
    /// Rebuilds all three cards from lipAnchors: border for the active slot, title with the marked
    /// time, thumbnail and check status. Free slots are reset completely.
    /// </summary>
    private void RefreshLipAnchors()
    {
        if (!lipSyncOnly || shape == null) return;
        var buttons = new[] { LipFrame1, LipFrame2, LipFrame3 };
        var images = new[] { LipPreview1, LipPreview2, LipPreview3 };
        var statuses = new[] { LipStatus1, LipStatus2, LipStatus3 };
        var cards = new[] { LipCard1, LipCard2, LipCard3 };
        for (var i = 0; i < buttons.Length; i++)
        {
            cards[i].BorderBrush = i == activeLipSlot ? Brushes.SteelBlue : Brushes.LightSlateGray;
            cards[i].BorderThickness = new(i == activeLipSlot ? 2 : 1);
            if (!lipAnchors.TryGetValue(i, out var marker))
            {
                buttons[i].Content = $"{UiLanguage.Display("Rahmen")} {i + 1} · {UiLanguage.Display("frei")}";
                images[i].Source = null;
                statuses[i].Text = UiLanguage.Display("Nicht belegt");
                statuses[i].Foreground = Brushes.DimGray;
                statuses[i].ToolTip = null;
                continue;
            }
            // Time is frame divided by fps, e.g. frame 75 at 25 fps shows "3.00 s".
            buttons[i].Content = $"{UiLanguage.Display("Rahmen")} {i + 1} · {marker.Frame / shape.Fps:0.00} s";
            images[i].Source = CreateLipPreview(marker);
            (string text, Brush color) = marker.State switch
            {
                LipCheckState.Recognized => ("Gesicht erkannt", Brushes.DarkGreen),
                LipCheckState.Rejected => ("Gesicht nicht erkannt / nicht eindeutig", Brushes.Firebrick),
                LipCheckState.Error => ("Prüfung fehlgeschlagen", Brushes.Firebrick),
                LipCheckState.Checking => ("Gesicht wird geprüft …", Brushes.DarkGoldenrod),
                _ => ("Noch nicht geprüft", Brushes.DarkGoldenrod)
            };
            statuses[i].Text = UiLanguage.Display(text);
            statuses[i].Foreground = color;
            statuses[i].ToolTip = string.IsNullOrEmpty(marker.Detail) ? null : marker.Detail;
        }
        LipAnchorCount.Text = $"{UiLanguage.Display("Gesichtsrahmen")}: {lipAnchors.Count}/3";
    }
    /// <summary>
    /// Shows the active marker on the pad only when it belongs to the shown frame and that frame is
    /// current; otherwise it clears the pad's overlay in lip mode.
    /// </summary>
    private void RestoreLipOverlay()
    {
        if (!lipSyncOnly || !lipAnchors.TryGetValue(activeLipSlot, out var marker) ||
            marker.Frame != displayedFrame || displayedFrame != (int)FrameSlider.Value)
        {
            if (lipSyncOnly) Faces.ShowRegion(null, null);
            return;
        }
        Faces.ShowRegion(marker.Region, marker.Anchor?.Face);
    }
    /// <summary>
    /// Explicit slot choice, from the radio button or the thumbnail, ignored while busy or out of
    /// range. It also arms replaceLipSlot, so the next drawing replaces this slot.
    /// </summary>
    private void SelectLipSlot(int slot)
    {
        if (!lipSyncOnly || !ready || operation != null || slot is < 0 or > 2) return;
        activeLipSlot = slot;
        replaceLipSlot = true;
        (new[] { LipFrame1, LipFrame2, LipFrame3 })[slot].IsChecked = true;
        // Jumping the slider to the marker's frame sets off the debounced preview, which then
        // shows the stored region; on the same frame the overlay is restored at once.
        if (lipAnchors.TryGetValue(slot, out var marker) && marker.Frame != (int)FrameSlider.Value)
            FrameSlider.Value = marker.Frame;
        else RestoreLipOverlay();
        RefreshLipAnchors();
        UpdateAction();
        StatusText.Text = LipAnchorHint();
    }
    private void LipSlotChanged(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton button && int.TryParse(button.Tag?.ToString(), out var slot))
            SelectLipSlot(slot);
    }
    private void LipPreviewClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is Image image && int.TryParse(image.Tag?.ToString(), out var slot))
            SelectLipSlot(slot);
    }
    /// <summary>
    /// Removes every marker but keeps the active slot index, so new markers start at the slot last
    /// picked.
    /// </summary>
    private void ClearLipAnchors(object sender, RoutedEventArgs e)
    {
        if (!lipSyncOnly || operation != null) return;
        lipAnchors.Clear();
        replaceLipSlot = false;
        InvalidateInspection(); RefreshLipAnchors(); UpdateAction();
        StatusText.Text = LipAnchorHint();
    }
    /// <summary>
    /// Only markers with a conclusive check made under another backend or provider return to
    /// Pending. Pending, Checking and Error markers already have an empty key and are left alone.
    /// </summary>
    private void InvalidateLipChecks()
    {
        if (!lipSyncOnly) return;
        foreach (var slot in lipAnchors.Keys.ToArray())
        {
            var marker = lipAnchors[slot];
            if (marker.CheckConfig.Length > 0 && marker.CheckConfig != LipCheckConfig)
                lipAnchors[slot] = marker with
                {
                    State = LipCheckState.Pending,
                    Anchor = null,
                    CheckConfig = "",
                    Detail = ""
                };
        }
        RefreshLipAnchors();
        RestoreLipOverlay();
    }
    /// <summary>
    /// Runs one backend inspection limited to the marker's region and stores the outcome in the
    /// slot. The stored copies are built from the marker read at entry, so fields not reset below
    /// keep their original values.
    /// </summary>
    private async Task CheckLipMarkerAsync(int slot, CancellationToken token)
    {
        if (!lipAnchors.TryGetValue(slot, out var marker)) return;
        var config = LipCheckConfig;
        lipAnchors[slot] = marker with
        {
            State = LipCheckState.Checking,
            Anchor = null,
            Detail = ""
        };
        RefreshLipAnchors();
        try
        {
            // Shown frame, slider and pad are not used here, so a marker can be checked while
            // another frame is displayed.
            var inspection = await service.InspectAsync(video, marker.Frame, BackendBox.Text.Trim(),
                Provider, work, Progress(), token, marker.Region);
            var choice = FaceSwitchService.SelectFace(inspection, marker.Region);
            lipAnchors[slot] = marker with
            {
                State = LipCheckState.Recognized,
                CheckConfig = config,
                Anchor = new LipSyncAnchor(inspection, choice, marker.Region),
                Detail = UiLanguage.Display("Genau ein Gesicht im Rahmen erkannt.")
            };
            StatusText.Text = $"{UiLanguage.Display("Rahmen")} {slot + 1}: {UiLanguage.Display("Gesicht erkannt")}";
        }
        catch (InvalidDataException ex)
        {
            lipAnchors[slot] = marker with
            {
                State = LipCheckState.Rejected,
                Anchor = null,
                CheckConfig = config,
                Detail = ex.Message
            };
            StatusText.Text = $"{UiLanguage.Display("Rahmen")} {slot + 1}: {ex.Message}";
        }
        catch (OperationCanceledException)
        {
            // On cancellation the slot goes back to Pending, and the exception is rethrown so Run
            // reports the stop.
            lipAnchors[slot] = marker with
            {
                State = LipCheckState.Pending,
                Anchor = null,
                CheckConfig = "",
                Detail = ""
            };
            throw;
        }
        catch (Exception ex)
        {
            // Other failures mark the slot as Error and are rethrown, which ends the rest of a
            // check-all or process run.
            lipAnchors[slot] = marker with
            {
                State = LipCheckState.Error,
                Anchor = null,
                CheckConfig = "",
                Detail = ex.Message
            };
            throw;
        }
        finally { RefreshLipAnchors(); RestoreLipOverlay(); }
    }
    /// <summary>
    /// Checks every marker in slot order inside one Run, then reports how many were recognized,
    /// e.g. "2/3".
    /// </summary>
    private async void CheckAllLipAnchors(object sender, RoutedEventArgs e)
    {
        if (!lipSyncOnly || operation != null || lipAnchors.Count == 0) return;
        if (!File.Exists(FaceSwitchService.Python(BackendBox.Text.Trim())))
        {
            SetupExpander.IsExpanded = true;
            StatusText.Text = UiLanguage.Display("Rahmen gespeichert. Backend einrichten und danach Alle Rahmen prüfen.");
            return;
        }
        await Run(async token =>
        {
            foreach (var slot in lipAnchors.Keys.OrderBy(i => i).ToArray())
                await CheckLipMarkerAsync(slot, token);
            StatusText.Text = $"{lipAnchors.Values.Count(m => m.State == LipCheckState.Recognized)}/{lipAnchors.Count} {UiLanguage.Display("Gesichter in den Rahmen erkannt")}.";
        });
    }
    /// <summary>
    /// Collects the recognized anchors in time order, checks again any that are stale or
    /// unfinished, and asks before going on with only some of them. Slots are sorted by frame, so
    /// slot 1 at frame 40 comes before slot 0 at frame 200.
    /// </summary>
    private async Task<string> ProcessLipAnchorsAsync(CancellationToken token)
    {
        var anchors = new List<LipSyncAnchor>();
        var rejected = new List<string>();
        foreach (var slot in lipAnchors.Keys.OrderBy(i => lipAnchors[i].Frame).ToArray())
        {
            token.ThrowIfCancellationRequested();
            var marker = lipAnchors[slot];
            // Rejected markers with a current key are not checked again; an Error check rethrows
            // and stops the whole run.
            if (marker.CheckConfig != LipCheckConfig || marker.State is
                LipCheckState.Pending or LipCheckState.Checking or LipCheckState.Error)
                await CheckLipMarkerAsync(slot, token);
            marker = lipAnchors[slot];
            if (marker.Anchor != null) anchors.Add(marker.Anchor);
            else rejected.Add($"Rahmen {slot + 1} ({marker.Frame / shape.Fps:0.00} s): {marker.Detail}");
        }
        // Throwing here leaves Result null, and Run shows the list of rejected frames.
        if (anchors.Count == 0)
            throw new InvalidDataException("Keiner der markierten Rahmen enthält ein sicher erkanntes Gesicht.\n" + string.Join("\n", rejected));
        if (rejected.Count > 0)
        {
            var text = string.Join("\n", rejected);
            // The dialog defaults to No; any answer other than Yes keeps the window open so
            // markers can be fixed.
            if (MessageBox.Show(this, text + $"\n\nMit {anchors.Count} gültigen Rahmen fortfahren? Nein: Rahmen korrigieren.",
                "LipSync · Gesichtserkennung", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                StatusText.Text = text;
                return null;
            }
        }
        return await lipService.ProcessAsync(project, row, video, Actor, anchors, (double)(DistanceBox.SelectedItem ?? .35),
            LipModel.SelectedItem as string ?? "wav2lip_gan_96", BackendBox.Text.Trim(), Provider,
            work, Progress(), token);
    }
    /// <summary>
    /// In lip mode only the active slot's marker is removed; in face switch mode the drawn region
    /// and cached inspection are cleared.
    /// </summary>
    private void ClearSelection(object sender, RoutedEventArgs e)
    {
        if (lipSyncOnly)
        {
            lipAnchors.Remove(activeLipSlot);
            InvalidateInspection(); RefreshLipAnchors(); UpdateAction();
            StatusText.Text = LipAnchorHint();
            return;
        }
        InvalidateInspection();
        StatusText.Text = "Einen neuen Rahmen um Kopf oder Zielperson ziehen.";
    }
    private void PickPython(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Python 3.12 auswählen", Filter = "Python|python.exe|Programme|*.exe" };
        if (dialog.ShowDialog(this) == true) PythonBox.Text = dialog.FileName;
    }
    /// <summary>
    /// Only asks for cancellation; Run's finally does the cleanup when the action actually stops.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e) => operation?.Cancel();
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Closing during an operation is deferred: the close is refused, the operation is cancelled,
    /// and Run's finally calls Close again once operation is null.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (operation == null) return;
        closeAfterOperation = true;
        e.Cancel = true;
        operation.Cancel();
        StatusText.Text = "Vorgang wird beendet …";
    }
}
