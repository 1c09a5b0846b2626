/*
 * The main window: seven tabs over one MainViewModel. The XAML binds the commands and settings;
 * this code-behind calls the view model's methods that take the window as owner or need a file
 * dialog, opens the camera, drawn-path, start-image, backup and system-check windows, plays the
 * song under the waveform, and keeps the session: restored on load, autosaved every second, saved
 * on close.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using Microsoft.Win32;

namespace DravaFen.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The window's only view model; it is also the DataContext the XAML binds to, and every
    /// handler below reaches the project through it.
    /// </summary>
    private readonly MainViewModel vm = new();
    /// <summary>
    /// One tick a second keeps the play position in step and autosaves; it is started only at the
    /// end of Loaded, so no autosave can run before the session and UI state have been read.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancelled once when closing starts, which stops waveform reads, the health check and the
    /// backup window's work that were given its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// UI state of the session, read on load; each tick writes the selected tab into it before
    /// handing it to AutoSaveAsync.
    /// </summary>
    private JsonObject ui = new();
    /// <summary>
    /// playing mirrors the player as PlaySong and SongEnded toggle it; closing marks that the save
    /// on exit has begun, so the Close call that follows it is let through.
    /// </summary>
    private bool playing, closing;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = vm;
        // Index 1 is English and index 0 is every other language, the same mapping LanguageChanged
        // uses in reverse.
        LanguageSelector.SelectedIndex = UiLanguage.Current == "English" ? 1 : 0;
        // A seek on the song waveform moves the player, the view model's position (where new
        // sections are split) and the marker together, so all three agree even while paused.
        SongWave.SeekRequested += (_, seconds) => { SongPlayer.Position = TimeSpan.FromSeconds(seconds); vm.Position = seconds; SongWave.SetPosition(seconds); };
        // The music studio waveform has no player behind it, so a seek there only moves its own
        // marker.
        MusicWave.SeekRequested += (_, seconds) => MusicWave.SetPosition(seconds);
        // Setting Song raises SongPlayback, so the waveform is reloaded whenever the song file
        // changes.
        vm.PropertyChanged += async (_, e) => { if (e.PropertyName == nameof(MainViewModel.SongPlayback)) await ShowSongAsync(); };
        // Order matters: the UI state is read first, then the tab and session are restored and the
        // song shown, and only then is the timer started; if a step throws, Do reports it and the
        // later steps, timer included, are skipped.
        Loaded += async (_, _) => await Do(async () => { ui = vm.ReadUiState(); Tabs.SelectedIndex = (int)JsonValues.Number(ui, "tab"); await vm.RestoreSessionAsync(ui); await ShowSongAsync(); timer.Start(); });
        timer.Tick += async (_, _) =>
        {
            // While paused the position is left as it is, so the next play resumes from the last
            // tick's or the last seek's value.
            if (playing) { vm.Position = SongPlayer.Position.TotalSeconds; SongWave.SetPosition(vm.Position); }
            ui["tab"] = Tabs.SelectedIndex;
            await Do(() => vm.AutoSaveAsync(ui));
        };
        Closing += async (_, e) =>
        {
            // Close at the end of this handler raises Closing again; with closing already set the
            // event is not cancelled and the window really closes.
            if (closing) return;
            // The first close is cancelled so the async saves can finish; the timer stops to keep
            // autosave from running alongside them, and cancelling lifetime stops running reads.
            e.Cancel = true; closing = true; timer.Stop(); lifetime.Cancel();
            // The pending autosave is finished before the exit save; errors go to vm.Error and the
            // window still closes afterwards.
            await Do(async () => { await vm.FinishPendingSaveAsync(); await vm.SaveOnExitAsync(); });
            Close();
        };
    }

    /// <summary>
    /// Every async void handler runs its work through here, so an exception is shown by the view
    /// model instead of leaving the handler.
    /// </summary>
    private async Task Do(Func<Task> action) { try { await action(); } catch (Exception exception) { vm.Error(exception); } }
    private void LanguageChanged(object sender, SelectionChangedEventArgs e) => UiLanguage.Set(LanguageSelector.SelectedIndex == 1 ? "English" : "Deutsch");
    /// <summary>
    /// Returns null when the dialog is cancelled; callers test for a path with "is { } path" and
    /// otherwise do nothing.
    /// </summary>
    private static string? OpenFile(string filter) { var dialog = new OpenFileDialog { Filter = filter }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    private static string? SaveFile(string filter, string name) { var dialog = new SaveFileDialog { Filter = filter, FileName = name }; return dialog.ShowDialog() == true ? dialog.FileName : null; }

    private async Task ShowSongAsync()
    {
        // A missing song file clears the waveform instead of keeping the last song's.
        if (!File.Exists(vm.SongPlayback)) { SongWave.SetAudio(null); return; }
        SongWave.SetAudio(await vm.ReadMusicWaveformAsync(vm.SongPlayback, lifetime.Token));
    }
    private void PlaySong(object sender, RoutedEventArgs e)
    {
        // Playback always restarts from vm.Position, so a seek made while paused is honoured.
        if (playing) SongPlayer.Pause(); else { SongPlayer.Position = TimeSpan.FromSeconds(vm.Position); SongPlayer.Play(); }
        playing = !playing;
    }
    /// <summary>
    /// Streams without a known length leave the waveform's duration unchanged.
    /// </summary>
    private void SongOpened(object sender, RoutedEventArgs e) { if (SongPlayer.NaturalDuration.HasTimeSpan) SongWave.SetDuration(SongPlayer.NaturalDuration.TimeSpan.TotalSeconds); }
    /// <summary>
    /// Stopped and marked not playing, so the next click plays again from vm.Position.
    /// </summary>
    private void SongEnded(object sender, RoutedEventArgs e) { SongPlayer.Stop(); playing = false; }

    // 1 · Quellen
    private void Backup(object sender, RoutedEventArgs e)
    {
        // Modal; the project may be null when none is open.
        new BackupWindow(AppContext.BaseDirectory, vm.SettingsFolder, vm.Project, lifetime.Token) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// The health check's items are shown one per line as name, state and details.
    /// </summary>
    private async void Info(object sender, RoutedEventArgs e) => await Do(async () =>
    {
        var items = await SystemHealthCheck.RunAsync(AppContext.BaseDirectory, vm.SettingsFolder, lifetime.Token);
        MessageBox.Show(this, string.Join("\n", items.Select(i => $"{i.Name}: {i.State} · {i.Details}")), UiLanguage.Display("Informationen zu DravaFen"));
    });
    /// <summary>
    /// Role numbers 1 and 2 are the two characters; the window is passed as owner for the view
    /// model's dialogs.
    /// </summary>
    private async void LearnRole1(object sender, RoutedEventArgs e) => await Do(() => vm.LearnRoleAsync(1, this));
    private async void LearnRole2(object sender, RoutedEventArgs e) => await Do(() => vm.LearnRoleAsync(2, this));
    private async void CharacterLibrary(object sender, RoutedEventArgs e) => await Do(() => vm.ManageCharacterLibraryAsync(this));
    private async void ImportRoles(object sender, RoutedEventArgs e) => await Do(() => vm.ImportCharacterRolesAsync(this));

    // 2 · Audio / Zeitlinie
    private async void Reorganize(object sender, RoutedEventArgs e) => await Do(() => vm.Run(token => vm.ReorganizeMusicAsync(vm.Project, vm.Selected?.Index, this, token)));

    // 3 · Drehbuch
    private async void ImportPackage(object sender, RoutedEventArgs e) => await Do(vm.ImportDraftPackageAsync);
    /// <summary>
    /// Method groups are passed to Do unchanged; each returns the view model's Task.
    /// </summary>
    private async void AddDraftSegment(object sender, RoutedEventArgs e) => await Do(vm.AddDraftSegmentAsync);
    private async void DeleteDraftSegment(object sender, RoutedEventArgs e) => await Do(vm.DeleteSelectedDraftSegmentAsync);
    private async void ClearDraft(object sender, RoutedEventArgs e) => await Do(vm.ClearOnlyDraftAsync);
    /// <summary>
    /// Resets the whole screenplay, unlike ClearDraft, which empties only the draft.
    /// </summary>
    private async void ResetScreenplay(object sender, RoutedEventArgs e) => await Do(vm.ResetFullScreenplayAsync);
    private async void DraftLengthChanged(object sender, RoutedEventArgs e)
    {
        // The length is sent only when the box parses as a number in the current culture; other
        // text is ignored without a message.
        if (double.TryParse(DraftLength.Text, out double seconds)) await Do(() => vm.UpdateSelectedDraftLengthAsync(seconds));
    }

    // 4 · Location
    private void AddLook(object sender, RoutedEventArgs e) { try { vm.AddCustomLook(NewLookName.Text, vm.LookPrompt); } catch (Exception exception) { vm.Error(exception); } }
    /// <summary>
    /// Errors from the synchronous look methods are caught here because these handlers do not go
    /// through Do.
    /// </summary>
    private void RemoveLook(object sender, RoutedEventArgs e) { try { vm.RemoveCustomLook(); } catch (Exception exception) { vm.Error(exception); } }
    /// <summary>
    /// Puts the look prompt back to its preset text.
    /// </summary>
    private void ResetLook(object sender, RoutedEventArgs e) => vm.ResetLookPrompt();
    private async void ExportLooks(object sender, RoutedEventArgs e)
    {
        // The save dialog suggests "Bildstile" plus the style extension; a cancelled dialog
        // exports nothing.
        if (SaveFile($"DravaFen-Bildstile (*{MvfFileTypes.Style})|*{MvfFileTypes.Style}", "Bildstile" + MvfFileTypes.Style) is { } path) await Do(() => vm.ExportLooksAsync(path));
    }
    private async void ImportLooks(object sender, RoutedEventArgs e)
    {
        // Reading the file happens inside Do, so a file that cannot be read is reported like any
        // other error.
        if (OpenFile($"DravaFen-Bildstile (*{MvfFileTypes.Style})|*{MvfFileTypes.Style}") is { } path) await Do(async () => await vm.ImportLooksAsync(await VisualStyleBackup.ReadAsync(path)));
    }
    private async void StyleImages(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp", Multiselect = true };
        // Several images can be chosen; all file names are handed over in one call.
        if (dialog.ShowDialog() == true) await Do(() => vm.SaveStyleReferencesAsync(dialog.FileNames));
    }
    private async void TestLook(object sender, RoutedEventArgs e) => await Do(async () =>
    {
        // Without an image nothing changes, so the previous preview stays visible.
        if (await vm.TestLookAsync() is not { } png) return;
        // OnLoad decodes the whole stream at EndInit, so the bitmap no longer depends on the
        // memory stream afterwards.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = new MemoryStream(png); image.EndInit();
        LookPreview.Source = image;
    });
    private void LoadLocations(object? sender, EventArgs e)
    {
        // Entries that are not JSON objects are skipped; each remaining place becomes an id and
        // name pair for the list, and without a project the list is left as it is.
        if (vm.Project is { } project) Locations.ItemsSource = LocationMemory.Entries(project).OfType<JsonObject>()
            .Select(l => new KeyValuePair<string, string>(JsonValues.Text(l, "id"), JsonValues.Text(l, "name"))).ToArray();
    }
    private async void GenerateLocation(object sender, RoutedEventArgs e)
    {
        // The generated image's path is written into the location image box.
        if (Locations.SelectedValue is string id) await Do(async () => LocationImage.Text = await vm.GenerateLocationImageAsync(id));
    }
    /// <summary>
    /// The list is rebuilt after the scan so new places appear.
    /// </summary>
    private async void ScanLocations(object sender, RoutedEventArgs e) => await Do(async () => { await vm.ScanLocationsAsync(); LoadLocations(null, EventArgs.Empty); });
    /// <summary>The place's text fields and set picture fill the boxes tagged with their keys.</summary>
    private void ShowLocation(object sender, SelectionChangedEventArgs e)
    {
        // Each text box's Tag is the JSON key it shows; missing keys give an empty text.
        if (vm.Project is { } project && Locations.SelectedValue is string id && LocationMemory.Find(project, id) is { } place)
            foreach (var box in LocationFields.Children.OfType<TextBox>()) box.Text = JsonValues.Text(place, (string)box.Tag);
    }
    private async Task SaveLocation(bool approve)
    {
        // The boxes are collected as key-to-text pairs by their Tag; two boxes with the same tag
        // would make ToDictionary throw, which Do reports.
        if (Locations.SelectedValue is string id) await Do(() => vm.SaveLocationAsync(id, LocationFields.Children.OfType<TextBox>().ToDictionary(b => (string)b.Tag, b => b.Text), approve));
    }
    /// <summary>
    /// Saving and approving share one path and differ only in the approve flag.
    /// </summary>
    private async void SaveLocation(object sender, RoutedEventArgs e) => await SaveLocation(false);
    private async void ApproveLocation(object sender, RoutedEventArgs e) => await SaveLocation(true);
    private void PickLocationImage(object sender, RoutedEventArgs e)
    {
        // The chosen file only fills the box; it is stored when the place is saved.
        if (OpenFile("Bilder (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp") is { } path) LocationImage.Text = path;
    }

    // 5 · Produktion
    private async void ComposeStartImage(object sender, RoutedEventArgs e)
    {
        // Needs an open project and a selected segment; otherwise the click does nothing.
        if (vm.Project is not { } project || vm.Selected is not { } segment) return;
        // The composition canvas takes the project's frame size.
        var window = new StartImageCompositionWindow(vm.Width, vm.Height) { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;
        // Segment index padded to three digits plus a fresh GUID, e.g. segment 7 gives
        // composed_007_ followed by 32 hex digits, so repeated compositions never overwrite each
        // other.
        string path = Path.Combine(project.WorkDirectory("start_images"), $"composed_{segment.Index:000}_{Guid.NewGuid():N}.png");
        // Written before the view model call, because the view model receives only the file path.
        CameraAnchorLayoutImage.SavePng(window.Result, path);
        await Do(() => vm.UseComposedStartImageAsync(segment, path));
    }
    private async void CorrectFace(object sender, RoutedEventArgs e) => await Do(() => vm.CorrectSceneFaceAsync(this));
    private void EditCamera(object sender, RoutedEventArgs e)
    {
        // Without a camera plan for the selection the editor is not opened.
        if (vm.SelectedCamera is not { } plan) return;
        var window = new CameraWindow(plan) { Owner = this };
        // The plan is applied only when the camera window closes with OK.
        if (window.ShowDialog() == true) vm.SetCamera(window.Result);
    }
    private async void DrawCameraPath(object sender, RoutedEventArgs e)
    {
        // The drawn-path editor below works on local controls; nothing reaches the segment unless
        // the dialog ends with OK.
        if (vm.Project is not { } project || vm.Selected is not { } segment) return;
        var path = segment.CameraPath;
        // The start image is resolved once; the reframe box is enabled only when that file exists.
        string start = project.Resolve(segment.StartImage);
        var surface = new CameraPathSurface(path) { Height = 360 };
        // The elevation surface's range (mouse wheel) is the path's shared elevation range.
        var elevation = new CameraElevationSurface { Height = 140, EffectivePoints = path.Elevation, Range = path.ElevationRange };
        var speed = new ComboBox { ItemsSource = DrawnCameraPath.Speeds, SelectedItem = path.Speed };
        var reframe = new CheckBox { Content = UiLanguage.Display("Vorschau als Startbild"), IsChecked = path.ReframeStart, IsEnabled = File.Exists(start) };
        // The path's options, labelled from the lists they index.
        static Slider Slide(double minimum, double maximum, double value) => new() { Minimum = minimum, Maximum = maximum, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1, AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft };
        static UIElement Row(string label, UIElement control) => new DockPanel { Children = { new TextBlock { Text = UiLanguage.Display(label), Width = 170 }, control } };
        // An empty first entry lets the camera follow no role.
        var role = new ComboBox { ItemsSource = segment.CameraPathRoles.Prepend("").ToArray(), SelectedItem = path.Role };
        var level = new ComboBox { ItemsSource = DrawnCameraPath.Heights, SelectedItem = path.Height };
        // Facing is stored by index into RoleFacings, so the translated labels keep the same
        // order.
        var facing = new ComboBox { ItemsSource = DrawnCameraPath.RoleFacings.Select(UiLanguage.Display).ToArray(), SelectedIndex = path.RoleFacing };
        var free = Slide(-180, 180, path.FreeFacingDegrees);
        var dynamics = new ComboBox { ItemsSource = CameraDriveTiming.Labels.Select(UiLanguage.Display).ToArray(), SelectedIndex = path.DriveDynamics };
        var peak = Slide(100, CameraDriveTiming.MaxPeakPercent, path.PeakSpeedPercent);
        // A stored shape not in Values gives index -1; Current then clamps it to 0 and falls back
        // to the first shape.
        var shape = new ComboBox { ItemsSource = CameraProxyShape.Labels.Select(UiLanguage.Display).ToArray(), SelectedIndex = Array.IndexOf(CameraProxyShape.Values, path.KeyframeShape) };
        var swap = new CheckBox { Content = UiLanguage.Display("Vorder- und Rückseite vertauschen"), IsChecked = path.SwapProxyFront };
        // Diameter stays text; Current keeps the old value when it does not parse.
        var diameter = new TextBox { Text = path.SubjectDiameterMeters.ToString() };
        var fov = Slide(15, 120, path.HorizontalFovDegrees);
        var required = new CheckBox { Content = UiLanguage.Display("Freigabepflicht"), IsChecked = path.RequireApprovedKeyframes };
        var hard = new CheckBox { Content = UiLanguage.Display("Harte Zwischenbildanker"), IsChecked = path.HardIntermediateGuides };
        // Keyframes: a still per video anchor slot is generated, reviewed (criteria, notes and the subject
        // size marked in the still make the next attempt a retry), corrected or reframed, and approved into the path.
        var approvals = path.ApprovedKeyframes.ToList();
        // Holds the yaw, pitch, roll and zoom adjustment of each keyframe slot, with one slot
        // selected at a time.
        var edits = new CameraKeyframeEdits(path);
        var keyframes = new CheckBox { Content = UiLanguage.Display("Schlüsselbilder"), IsChecked = path.KeyframesEnabled };
        // Indexed by slot number 0 to 3, the values VideoAnchorSlots yields.
        string[] slotNames = ["Startbild", "START+1/3", "ENDE-1/3", "Endbild"];
        var slot = new ComboBox();
        // Yaw, pitch, roll and zoom in that order; zoom runs from 25 to 300 percent with 100 as no
        // change.
        Slider[] adjust = [Slide(-180, 180, 0), Slide(-90, 90, 0), Slide(-180, 180, 0), Slide(25, 300, 100)];
        var reset = new Button { Content = UiLanguage.Display("Zurücksetzen") };
        var generate = new Button { Content = UiLanguage.Display("KI-Zielbild") };
        var image = new Image { Height = 180 };
        var measure = new TextBlock();
        // One box per retry criterion; their states go with the next generation when it is a
        // retry.
        var criteria = CameraAnchorRetry.Criteria.Select(c => new CheckBox { Content = new TextBlock { Text = c, TextWrapping = TextWrapping.Wrap } }).ToArray();
        var notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 50 };
        var correct = new Button { Content = UiLanguage.Display("Bild korrigieren") };
        var motif = new CheckBox { Content = UiLanguage.Display("Nur Motiv skalieren") };
        var reframeStill = new Button { Content = UiLanguage.Display("Ausschnitt anpassen") };
        var approve = new Button { Content = UiLanguage.Display("Ansicht freigeben"), IsEnabled = false };
        // The stills are made through the view model's Run, so they wait while any work runs, the render queue included.
        foreach (var button in new[] { generate, correct, reframeStill }) button.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(MainViewModel.CanEdit)) { Source = vm });
        // preview is the latest generated still for the slot, box the subject marked in the shown
        // still as fractions of its size, from the drag start, shown the file on screen.
        CameraAnchorPreview? preview = null;
        Rect? box = null;
        Point from = default;
        string shown = "";
        // Rebuilt from the controls at each call, so every consumer sees the current settings; an
        // empty elevation drawing keeps the stored elevation, and negative list indices fall back
        // to 0.
        DrawnCameraPath Current() => path with
        {
            Points = surface.Points.ToArray(), Elevation = elevation.Points.Count > 0 ? elevation.Points : path.Elevation, Speed = speed.SelectedItem as string ?? path.Speed,
            KeyframesEnabled = keyframes.IsChecked == true, ApprovedKeyframes = approvals.ToArray(), KeyframeAdjustments = edits.Snapshot(),
            Role = role.SelectedItem as string ?? path.Role, Height = level.SelectedItem as string ?? path.Height, RoleFacing = Math.Max(0, facing.SelectedIndex),
            FreeFacingDegrees = free.Value, DriveDynamics = Math.Max(0, dynamics.SelectedIndex), PeakSpeedPercent = (int)peak.Value, ReframeStart = reframe.IsChecked == true,
            RequireApprovedKeyframes = required.IsChecked == true, HardIntermediateGuides = hard.IsChecked == true, KeyframeShape = CameraProxyShape.Values[Math.Max(0, shape.SelectedIndex)],
            SwapProxyFront = swap.IsChecked == true, SubjectDiameterMeters = double.TryParse(diameter.Text, out double meters) ? meters : path.SubjectDiameterMeters,
            HorizontalFovDegrees = fov.Value, ElevationRange = elevation.Range
        };
        // Maps the selected list entry to its slot number, because the offered slots depend on the
        // path and need not be 0 to 3 in order.
        int Slot() => Current().VideoAnchorSlots[Math.Max(0, slot.SelectedIndex)];
        // Refills the slot list from the current path and selects the first entry, which raises
        // SelectionChanged and loads that slot's still.
        void Offer() { slot.ItemsSource = Current().VideoAnchorSlots.Select(s => UiLanguage.Display(slotNames[s])).ToArray(); slot.SelectedIndex = 0; }
        // The sliders show the selected slot's adjustment; a captured copy survives the writes back while they are set.
        void ShowAdjustment() { var a = edits.Current; foreach (var (control, value) in adjust.Zip([a.Yaw, a.Pitch, a.Roll, a.Zoom])) control.Value = value; }
        // Any slider change stores all four values for the selected slot.
        foreach (var control in adjust) control.ValueChanged += (_, _) => edits.Set(edits.SelectedIndex, new(adjust[0].Value, adjust[1].Value, adjust[2].Value, adjust[3].Value));
        reset.Click += (_, _) => { edits.ResetCurrent(); ShowAdjustment(); };
        static BitmapImage Bitmap(string file)
        {
            // IgnoreImageCache makes a file rewritten under the same path, as the reframe does,
            // show its new pixels; OnLoad releases the file after reading.
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; bitmap.UriSource = new Uri(file); bitmap.EndInit();
            return bitmap;
        }
        // Showing another file clears the mark and its measurement, since a mark belongs to one
        // still.
        void Show(string file) { shown = file; box = null; measure.Text = ""; image.Source = File.Exists(file) ? Bitmap(file) : null; }
        // Slot 0 without a keyframe shows the start image, so its subject can be marked for the start image's reframe.
        string Still() => approvals.FirstOrDefault(a => a.Slot == Slot()) is { } a ? project.Resolve(a.Image) : Slot() == 0 ? start : "";
        // Dragging over the still marks the subject; its share of the frame is the measured size.
        Point Fraction(System.Windows.Input.MouseEventArgs m) { var p = m.GetPosition(image); return new(Math.Clamp(p.X / image.ActualWidth, 0, 1), Math.Clamp(p.Y / image.ActualHeight, 0, 1)); }
        // The mouse is captured so the release still arrives when the drag ends outside the image.
        image.MouseLeftButtonDown += (_, m) => { from = Fraction(m); image.CaptureMouse(); };
        image.MouseLeftButtonUp += (_, m) =>
        {
            image.ReleaseMouseCapture();
            // Rect orders the two corners itself; a click without movement has zero size and
            // clears the mark. A drag from (0.2, 0.3) to (0.6, 0.8) marks 40% × 50%.
            box = new Rect(from, Fraction(m)) is { Width: > 0, Height: > 0 } marked ? marked : null;
            measure.Text = box is { } b ? $"{b.Width:P0} × {b.Height:P0}" : "";
        };
        // Choosing another slot drops the preview and disables approval, so a still is never
        // approved for a slot it was not made for.
        slot.SelectionChanged += (_, _) => { preview = null; approve.IsEnabled = false; edits.Select(Slot()); ShowAdjustment(); Show(Still()); };
        hard.Click += (_, _) => Offer();
        async Task<CameraAnchorPreview?> Make(IReadOnlyList<bool>? passed, string edit = "", bool reframed = false)
        {
            // The criteria, notes and marked size make the call a retry; the size goes along only
            // when criteria are passed and a subject is marked.
            var made = await vm.CameraKeyframeAsync(segment, Current(), Slot(), passed, notes.Text, passed is not null && box is { } b ? (b.Width, b.Height) : null, edit, reframed);
            // A failed or empty result leaves the previous preview and approval state as they
            // were.
            if (made is not null) { preview = made; Show(made.Image); approve.IsEnabled = true; }
            return made;
        }
        // Criteria are sent only when the current preview belongs to the selected slot; otherwise
        // a fresh still is made.
        generate.Click += async (_, _) => await Do(() => Make(preview?.Approval.Slot == Slot() ? criteria.Select(c => c.IsChecked == true).ToArray() : null));
        // The still on screen is handed over as the image to correct, and nothing happens when no
        // file is shown.
        correct.Click += async (_, _) => await Do(async () => { if (File.Exists(shown)) await Make(null, shown); });
        // The marked subject is scaled to the preview's target share, the whole still or only the motif over its
        // interpolated background; FLUX.2 completes the transitions, and the still's own pixels are blended back in.
        reframeStill.Click += async (_, _) => await Do(async () =>
        {
            // Needs both a generated preview and a subject marked on it.
            if (preview is not { } current || box is not { } subject) return;
            var still = Bitmap(current.Image); bool only = motif.IsChecked == true;
            // The target shares are capped at 1, so the subject is never fitted to more than the
            // whole frame.
            double scale = CameraAnchorLayout.Fit(subject.Width, subject.Height, Math.Min(1, current.WidthFraction), Math.Min(1, current.HeightFraction));
            // E.g. keyframe_2.png becomes keyframe_2_reframe.png beside it.
            string composed = Path.ChangeExtension(current.Image, null) + "_reframe.png";
            CameraAnchorLayoutImage.SavePng(only ? CameraAnchorLayoutImage.ComposeBackgroundZoom(still, subject, scale) : CameraAnchorLayoutImage.ComposeFull(still, subject, scale), composed);
            Show(composed);
            // If the completion fails, the composed layout stays on screen and nothing is blended
            // back.
            if (await Make(null, composed, true) is not { } done) return;
            var completion = Bitmap(done.Image);
            // The finished still overwrites the completion's own file, which is why Bitmap
            // bypasses the image cache.
            CameraAnchorLayoutImage.SavePng(only ? CameraAnchorLayoutImage.FinishMotifOnly(still, CameraAnchorLayoutImage.RestoreBackground(still, completion, subject), subject, scale)
                : CameraAnchorLayoutImage.FinishFull(still, completion, subject, scale), done.Image);
            Show(done.Image);
        });
        approve.Click += (_, _) =>
        {
            if (preview is not { } approved) return;
            // Each slot keeps at most one approval; a newer approval replaces the older one.
            approvals.RemoveAll(a => a.Slot == approved.Approval.Slot);
            approvals.Add(approved.Approval);
            approve.IsEnabled = false;
            // A marked subject size that misses the target moves the slot's zoom to the distance the approved still shows.
            if (box is not { } b || CameraAnchorReview.SizeMatches(b.Width, b.Height, approved.WidthFraction, approved.HeightFraction) || CameraKeyframePlan.Build(Current()) is not { Count: 4 } poses) return;
            double distance = poses[edits.SelectedIndex].Distance;
            // The slot's zoom is recomputed from the pose distance and the distance at which the
            // approved width share would appear.
            edits.Set(edits.SelectedIndex, edits.Current with { Zoom = CameraKeyframePlan.DistanceAdjustment(edits.Current.Zoom, distance, CameraKeyframePlan.DistanceForWidth(distance, approved.WidthFraction, b.Width)) });
            ShowAdjustment();
        };
        // Reversing the drive first fixes an automatic keyframe facing, so the subject keeps its side.
        var reverse = new Button { Content = UiLanguage.Display("Richtung") };
        // path is replaced so later Current calls start from the fixed facing; the facing controls
        // are updated to match before both drawings are reversed.
        reverse.Click += (_, _) => { path = Current().WithFixedFacingBeforeReverse(); facing.SelectedIndex = path.RoleFacing; free.Value = path.FreeFacingDegrees; surface.Reverse(); elevation.Reverse(); };
        var ok = new Button { Content = UiLanguage.Display("Übernehmen"), IsDefault = true };
        var panel = new StackPanel { Margin = new Thickness(8) };
        // The array order is the top-to-bottom order of the editor.
        UIElement[] children = [surface, elevation, reverse, Row("Tempo", speed), Row("Kameraziel", role), Row("Kamerahöhe", level), Row("Motivausrichtung", facing),
            Row("Freie Motivausrichtung", free), Row("Fahrdynamik", dynamics), Row("Höchstgeschwindigkeit (%)", peak), Row("Schemaform", shape), swap,
            Row("Motivdurchmesser (m)", diameter), Row("Horizontaler Bildwinkel (°)", fov), reframe, keyframes, required, hard, slot,
            Row("Blickrichtung", adjust[0]), Row("Neigung", adjust[1]), Row("Bilddrehung", adjust[2]), Row("Zoom (%)", adjust[3]), reset,
            generate, image, measure, .. criteria, notes, correct, motif, reframeStill, approve, ok];
        foreach (UIElement child in children) panel.Children.Add(child);
        // Fills the slot list before the window opens so the first slot's still is shown at once.
        Offer();
        var window = new Window { Title = UiLanguage.Display("Kamerafahrt planen"), Owner = this, Width = 520, Height = 900, Content = new ScrollViewer { Content = panel } };
        ok.Click += (_, _) => window.DialogResult = true;
        // Cancelling discards the drawn path, the approvals and the adjustments.
        if (window.ShowDialog() != true) return;
        var drawn = Current();
        string generated = "";
        // A reframed start image is made only when the option is set, a subject is marked, the
        // start image itself is on screen and the plan yields poses.
        if (drawn.ReframeStart && box is { } marked && shown == start && CameraKeyframePlan.Build(drawn) is { Count: > 0 } poses)
        {
            // The start image is enlarged so the subject marked in it takes the share of the frame that the
            // first keyframe of the drawn path projects.
            var (width, height) = CameraGuideRaster.ProjectedBounds(poses[0], vm.Width, vm.Height, CameraProxyShape.Resolve(drawn.KeyframeShape, drawn.Role));
            // Same naming as composed start images: padded segment index and a GUID, under the
            // path_ prefix.
            generated = Path.Combine(project.WorkDirectory("start_images"), $"path_{segment.Index:000}_{Guid.NewGuid():N}.png");
            CameraAnchorLayoutImage.SavePng(CameraAnchorLayoutImage.ComposeFull(Bitmap(start), marked, CameraAnchorLayout.Fit(marked.Width, marked.Height, Math.Min(1, width), Math.Min(1, height))), generated);
        }
        // generated stays empty when no reframed start image was made.
        await Do(() => vm.SaveCameraPathAsync(segment, generated, drawn));
    }
    private async void NewSequence(object sender, RoutedEventArgs e) => await Do(vm.StartNewSequenceAsync);
    private async void FaceSwitch(object sender, RoutedEventArgs e) => await Do(() => vm.FaceSwitchAsync(this));
    private async void LipSync(object sender, RoutedEventArgs e) => await Do(() => vm.FaceSwitchAsync(this, true));
    /// <summary>
    /// Loads the version list for the selected segment only.
    /// </summary>
    private void LoadVersions(object? sender, EventArgs e) { if (vm.Selected is { } row) vm.SelectVersions(row); }
    private void PreviewVersion(object sender, SelectionChangedEventArgs e)
    {
        // Previews only when a segment is selected and the chosen item is a video version.
        if (vm.Selected is { } row && VersionBox.SelectedItem is SegmentVideoVersion version) vm.PreviewVersion(row, version);
    }
    private async void AdoptVersion(object sender, RoutedEventArgs e) { if (vm.Selected is { } row) await Do(() => vm.AdoptVersionAsync(row)); }
    /// <summary>
    /// Nothing happens without a chosen template id in the box.
    /// </summary>
    private async void ChooseSequenceTemplate(object sender, RoutedEventArgs e) { if (SequenceTemplateBox.SelectedValue is string id) await Do(() => vm.ChooseSequenceTemplateAsync(id)); }
    private async void CreateSequenceTemplate(object sender, RoutedEventArgs e) => await Do(() => vm.CreateSequenceTemplateAsync(SequenceTemplateName.Text));
    private async void SaveSequenceDetails(object sender, RoutedEventArgs e) => await Do(vm.SaveSequenceDetailsAsync);
    /// <summary>
    /// The box's value is the index of the first segment of the source run.
    /// </summary>
    private async void CopySequenceDetails(object sender, RoutedEventArgs e) { if (SequenceDetailSourceBox.SelectedValue is int root) await Do(() => vm.CopySequenceDetailsAsync(root)); }

    // 6 · Postproduktion
    private async void PostProduction(object sender, RoutedEventArgs e)
    {
        // Every selected grid row is converted; with none selected nothing is opened.
        var rows = SegmentGrid.SelectedItems.OfType<SegmentEditor>().Select(vm.PostProductionInputFor).ToArray();
        if (rows.Length > 0) await Do(() => vm.Run(token => vm.OpenPostProductionAsync(rows, this, token)));
    }
    private async void PostProductionExternal(object sender, RoutedEventArgs e) => await Do(() => vm.PostProductionExternalAsync(this));

    // 7 · KI-Musikstudio
    /// <summary>Without a reference file no reference nodes are needed.</summary>
    private string ReferenceMode => MusicReference.Text.Trim().Length == 0 ? "" : (string)((ComboBoxItem)MusicReferenceMode.SelectedItem).Tag;
    /// <summary>
    /// Quality and the reference mode go along; the mode is empty when no reference file is given.
    /// </summary>
    private async void CheckMusic(object sender, RoutedEventArgs e) => await vm.CheckMusicAsync(MusicQuality.IsChecked == true, ReferenceMode);
    private void MusicLyricsFromProject(object sender, RoutedEventArgs e) => MusicLyrics.Text = vm.Lyrics;
    private async void GenerateMusic(object sender, RoutedEventArgs e)
    {
        // Length, tempo and variant count must all parse as integers; otherwise nothing is
        // generated and no message is shown.
        if (!int.TryParse(MusicSeconds.Text, out int seconds) || !int.TryParse(MusicBpm.Text, out int bpm) || !int.TryParse(MusicVariants.Text, out int variants)) return;
        // Voice comes from the selected item's Tag, and language and key are trimmed.
        var request = new MusicRequest(MusicTitle.Text, MusicStyle.Text, MusicLyrics.Text, (string)((ComboBoxItem)MusicVoice.SelectedItem).Tag,
            MusicLanguage.Text.Trim(), MusicKey.Text.Trim(), bpm, seconds, variants, MusicInstrumental.IsChecked == true)
            { HighQuality = MusicQuality.IsChecked == true, ReferencePath = MusicReference.Text.Trim(), ReferenceMode = ReferenceMode, ReferenceStrength = MusicReferenceStrength.Value };
        // Each finished file path is appended to the music list as it arrives.
        await vm.GenerateMusicAsync(request, path => MusicList.Items.Add(path));
    }
    /// <summary>
    /// The bridge analysis is shown as a notice through its text form.
    /// </summary>
    private async void AnalyzeBridge(object sender, RoutedEventArgs e) =>
        await vm.AnalyzeMusicBridgeAsync(BridgeFirst.Text, BridgeSecond.Text, analysis => vm.Notice(analysis.ToString()));
    private async void GenerateBridge(object sender, RoutedEventArgs e)
    {
        // A length that does not parse as an integer generates nothing.
        if (int.TryParse(BridgeSeconds.Text, out int seconds))
            await vm.GenerateMusicBridgeAsync(new MusicBridgeRequest(BridgeFirst.Text, BridgeSecond.Text, seconds, MusicStyle.Text, MusicQuality.IsChecked == true), path => MusicList.Items.Add(path));
    }
    private void LoadMusic(object sender, RoutedEventArgs e)
    {
        // Loaded files only join the list; they are not copied.
        if (OpenFile("Audio (*.wav;*.mp3;*.flac)|*.wav;*.mp3;*.flac") is { } path) MusicList.Items.Add(path);
    }
    private async void ExportMusic(object sender, RoutedEventArgs e)
    {
        // The suggested name is the source's base name with .mp3; the filter also offers WAV.
        if (MusicList.SelectedItem is string source && SaveFile("MP3 (*.mp3)|*.mp3|WAV (*.wav)|*.wav", Path.GetFileNameWithoutExtension(source) + ".mp3") is { } target)
            await vm.ExportMusicAsync(source, target);
    }
    private async void UseMusic(object sender, RoutedEventArgs e)
    {
        // The waveform is reloaded after the generated piece becomes the project's song.
        if (MusicList.SelectedItem is string path) await Do(async () => { await vm.UseGeneratedMusicAsync(path, MusicLyrics.Text); await ShowSongAsync(); });
    }
    private async void MusicSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only existing files are read, and their waveform goes to the studio view, not the song
        // view.
        if (MusicList.SelectedItem is string path && File.Exists(path)) await Do(async () => MusicWave.SetAudio(await vm.ReadMusicWaveformAsync(path, lifetime.Token)));
    }
}
