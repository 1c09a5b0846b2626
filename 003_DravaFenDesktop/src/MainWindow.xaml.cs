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
    private readonly MainViewModel vm = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly CancellationTokenSource lifetime = new();
    private JsonObject ui = new();
    private bool playing, closing;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = vm;
        LanguageSelector.SelectedIndex = UiLanguage.Current == "English" ? 1 : 0;
        SongWave.SeekRequested += (_, seconds) => { SongPlayer.Position = TimeSpan.FromSeconds(seconds); vm.Position = seconds; SongWave.SetPosition(seconds); };
        MusicWave.SeekRequested += (_, seconds) => MusicWave.SetPosition(seconds);
        vm.PropertyChanged += async (_, e) => { if (e.PropertyName == nameof(MainViewModel.SongPlayback)) await ShowSongAsync(); };
        Loaded += async (_, _) => await Do(async () => { ui = vm.ReadUiState(); Tabs.SelectedIndex = (int)JsonValues.Number(ui, "tab"); await vm.RestoreSessionAsync(ui); await ShowSongAsync(); timer.Start(); });
        timer.Tick += async (_, _) =>
        {
            if (playing) { vm.Position = SongPlayer.Position.TotalSeconds; SongWave.SetPosition(vm.Position); }
            ui["tab"] = Tabs.SelectedIndex;
            await Do(() => vm.AutoSaveAsync(ui));
        };
        Closing += async (_, e) =>
        {
            if (closing) return;
            e.Cancel = true; closing = true; timer.Stop(); lifetime.Cancel();
            await Do(async () => { await vm.FinishPendingSaveAsync(); await vm.SaveOnExitAsync(); });
            Close();
        };
    }

    private async Task Do(Func<Task> action) { try { await action(); } catch (Exception exception) { vm.Error(exception); } }
    private void LanguageChanged(object sender, SelectionChangedEventArgs e) => UiLanguage.Set(LanguageSelector.SelectedIndex == 1 ? "English" : "Deutsch");
    private static string? OpenFile(string filter) { var dialog = new OpenFileDialog { Filter = filter }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    private static string? SaveFile(string filter, string name) { var dialog = new SaveFileDialog { Filter = filter, FileName = name }; return dialog.ShowDialog() == true ? dialog.FileName : null; }

    private async Task ShowSongAsync()
    {
        if (!File.Exists(vm.SongPlayback)) { SongWave.SetAudio(null); return; }
        SongWave.SetAudio(await vm.ReadMusicWaveformAsync(vm.SongPlayback, lifetime.Token));
    }
    private void PlaySong(object sender, RoutedEventArgs e)
    {
        if (playing) SongPlayer.Pause(); else { SongPlayer.Position = TimeSpan.FromSeconds(vm.Position); SongPlayer.Play(); }
        playing = !playing;
    }
    private void SongOpened(object sender, RoutedEventArgs e) { if (SongPlayer.NaturalDuration.HasTimeSpan) SongWave.SetDuration(SongPlayer.NaturalDuration.TimeSpan.TotalSeconds); }
    private void SongEnded(object sender, RoutedEventArgs e) { SongPlayer.Stop(); playing = false; }

    // 1 · Quellen
    private void Backup(object sender, RoutedEventArgs e)
    {
        new BackupWindow(AppContext.BaseDirectory, vm.SettingsFolder, vm.Project, lifetime.Token) { Owner = this }.ShowDialog();
    }
    private async void Info(object sender, RoutedEventArgs e) => await Do(async () =>
    {
        var items = await SystemHealthCheck.RunAsync(AppContext.BaseDirectory, vm.SettingsFolder, lifetime.Token);
        MessageBox.Show(this, string.Join("\n", items.Select(i => $"{i.Name}: {i.State} · {i.Details}")), UiLanguage.Display("Informationen zu DravaFen"));
    });
    private async void LearnRole1(object sender, RoutedEventArgs e) => await Do(() => vm.LearnRoleAsync(1, this));
    private async void LearnRole2(object sender, RoutedEventArgs e) => await Do(() => vm.LearnRoleAsync(2, this));
    private async void CharacterLibrary(object sender, RoutedEventArgs e) => await Do(() => vm.ManageCharacterLibraryAsync(this));
    private async void ImportRoles(object sender, RoutedEventArgs e) => await Do(() => vm.ImportCharacterRolesAsync(this));

    // 2 · Audio / Zeitlinie
    private async void Reorganize(object sender, RoutedEventArgs e) => await Do(() => vm.Run(token => vm.ReorganizeMusicAsync(vm.Project, vm.Selected?.Index, this, token)));

    // 3 · Drehbuch
    private async void ImportPackage(object sender, RoutedEventArgs e) => await Do(vm.ImportDraftPackageAsync);
    private async void AddDraftSegment(object sender, RoutedEventArgs e) => await Do(vm.AddDraftSegmentAsync);
    private async void DeleteDraftSegment(object sender, RoutedEventArgs e) => await Do(vm.DeleteSelectedDraftSegmentAsync);
    private async void ClearDraft(object sender, RoutedEventArgs e) => await Do(vm.ClearOnlyDraftAsync);
    private async void ResetScreenplay(object sender, RoutedEventArgs e) => await Do(vm.ResetFullScreenplayAsync);
    private async void DraftLengthChanged(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(DraftLength.Text, out double seconds)) await Do(() => vm.UpdateSelectedDraftLengthAsync(seconds));
    }

    // 4 · Location
    private void AddLook(object sender, RoutedEventArgs e) { try { vm.AddCustomLook(NewLookName.Text, vm.LookPrompt); } catch (Exception exception) { vm.Error(exception); } }
    private void RemoveLook(object sender, RoutedEventArgs e) { try { vm.RemoveCustomLook(); } catch (Exception exception) { vm.Error(exception); } }
    private void ResetLook(object sender, RoutedEventArgs e) => vm.ResetLookPrompt();
    private async void ExportLooks(object sender, RoutedEventArgs e)
    {
        if (SaveFile($"DravaFen-Bildstile (*{MvfFileTypes.Style})|*{MvfFileTypes.Style}", "Bildstile" + MvfFileTypes.Style) is { } path) await Do(() => vm.ExportLooksAsync(path));
    }
    private async void ImportLooks(object sender, RoutedEventArgs e)
    {
        if (OpenFile($"DravaFen-Bildstile (*{MvfFileTypes.Style})|*{MvfFileTypes.Style}") is { } path) await Do(async () => await vm.ImportLooksAsync(await VisualStyleBackup.ReadAsync(path)));
    }
    private async void StyleImages(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp", Multiselect = true };
        if (dialog.ShowDialog() == true) await Do(() => vm.SaveStyleReferencesAsync(dialog.FileNames));
    }
    private async void TestLook(object sender, RoutedEventArgs e) => await Do(async () =>
    {
        if (await vm.TestLookAsync() is not { } png) return;
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = new MemoryStream(png); image.EndInit();
        LookPreview.Source = image;
    });
    private void LoadLocations(object? sender, EventArgs e)
    {
        if (vm.Project is { } project) Locations.ItemsSource = LocationMemory.Entries(project).OfType<JsonObject>()
            .Select(l => new KeyValuePair<string, string>(JsonValues.Text(l, "id"), JsonValues.Text(l, "name"))).ToArray();
    }
    private async void GenerateLocation(object sender, RoutedEventArgs e)
    {
        if (Locations.SelectedValue is string id) await Do(async () => LocationImage.Text = await vm.GenerateLocationImageAsync(id));
    }
    private async void ScanLocations(object sender, RoutedEventArgs e) => await Do(async () => { await vm.ScanLocationsAsync(); LoadLocations(null, EventArgs.Empty); });
    /// <summary>The place's text fields and set picture fill the boxes tagged with their keys.</summary>
    private void ShowLocation(object sender, SelectionChangedEventArgs e)
    {
        if (vm.Project is { } project && Locations.SelectedValue is string id && LocationMemory.Find(project, id) is { } place)
            foreach (var box in LocationFields.Children.OfType<TextBox>()) box.Text = JsonValues.Text(place, (string)box.Tag);
    }
    private async Task SaveLocation(bool approve)
    {
        if (Locations.SelectedValue is string id) await Do(() => vm.SaveLocationAsync(id, LocationFields.Children.OfType<TextBox>().ToDictionary(b => (string)b.Tag, b => b.Text), approve));
    }
    private async void SaveLocation(object sender, RoutedEventArgs e) => await SaveLocation(false);
    private async void ApproveLocation(object sender, RoutedEventArgs e) => await SaveLocation(true);
    private void PickLocationImage(object sender, RoutedEventArgs e)
    {
        if (OpenFile("Bilder (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp") is { } path) LocationImage.Text = path;
    }

    // 5 · Produktion
    private async void ComposeStartImage(object sender, RoutedEventArgs e)
    {
        if (vm.Project is not { } project || vm.Selected is not { } segment) return;
        var window = new StartImageCompositionWindow(vm.Width, vm.Height) { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;
        string path = Path.Combine(project.WorkDirectory("start_images"), $"composed_{segment.Index:000}_{Guid.NewGuid():N}.png");
        CameraAnchorLayoutImage.SavePng(window.Result, path);
        await Do(() => vm.UseComposedStartImageAsync(segment, path));
    }
    private async void CorrectFace(object sender, RoutedEventArgs e) => await Do(() => vm.CorrectSceneFaceAsync(this));
    private void EditCamera(object sender, RoutedEventArgs e)
    {
        if (vm.SelectedCamera is not { } plan) return;
        var window = new CameraWindow(plan) { Owner = this };
        if (window.ShowDialog() == true) vm.SetCamera(window.Result);
    }
    private async void DrawCameraPath(object sender, RoutedEventArgs e)
    {
        if (vm.Project is not { } project || vm.Selected is not { } segment) return;
        var path = segment.CameraPath;
        var surface = new CameraPathSurface(path) { Height = 360 };
        var elevation = new CameraElevationSurface { Height = 140, EffectivePoints = path.Elevation };
        var speed = new ComboBox { ItemsSource = DrawnCameraPath.Speeds, SelectedItem = path.Speed };
        var reframe = new CheckBox { Content = UiLanguage.Display("Vorschau als Startbild"), IsEnabled = File.Exists(project.Resolve(segment.StartImage)) };
        // Keyframes: a still per video anchor slot is generated, reviewed (criteria and notes make the next
        // attempt a retry) and approved into the path.
        var approvals = path.ApprovedKeyframes.ToList();
        var keyframes = new CheckBox { Content = UiLanguage.Display("Schlüsselbilder"), IsChecked = path.KeyframesEnabled };
        string[] slotNames = ["Startbild", "START+1/3", "ENDE-1/3", "Endbild"];
        var slot = new ComboBox { ItemsSource = path.VideoAnchorSlots.Select(s => UiLanguage.Display(slotNames[s])).ToArray(), SelectedIndex = 0 };
        var generate = new Button { Content = UiLanguage.Display("KI-Zielbild") };
        var image = new Image { Height = 180 };
        var criteria = CameraAnchorRetry.Criteria.Select(c => new CheckBox { Content = new TextBlock { Text = c, TextWrapping = TextWrapping.Wrap } }).ToArray();
        var notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 50 };
        var approve = new Button { Content = UiLanguage.Display("Ansicht freigeben"), IsEnabled = false };
        CameraAnchorPreview? preview = null;
        int Slot() => path.VideoAnchorSlots[Math.Max(0, slot.SelectedIndex)];
        DrawnCameraPath Current() => path with
        {
            Points = surface.Points.ToArray(), Elevation = elevation.Points.Count > 0 ? elevation.Points : path.Elevation, Speed = speed.SelectedItem as string ?? path.Speed,
            KeyframesEnabled = keyframes.IsChecked == true, ApprovedKeyframes = approvals.ToArray()
        };
        void Show(string file)
        {
            if (!File.Exists(file)) { image.Source = null; return; }
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(file); bitmap.EndInit();
            image.Source = bitmap;
        }
        slot.SelectionChanged += (_, _) => { preview = null; approve.IsEnabled = false; Show(approvals.FirstOrDefault(a => a.Slot == Slot()) is { } a ? project.Resolve(a.Image) : ""); };
        generate.Click += async (_, _) => await Do(async () =>
        {
            bool retry = preview?.Approval.Slot == Slot();
            preview = await vm.CameraKeyframeAsync(segment, Current(), Slot(), retry ? criteria.Select(c => c.IsChecked == true).ToArray() : null, notes.Text);
            if (preview is not null) { Show(preview.Image); approve.IsEnabled = true; }
        });
        approve.Click += (_, _) =>
        {
            if (preview is not { } approved) return;
            approvals.RemoveAll(a => a.Slot == approved.Approval.Slot);
            approvals.Add(approved.Approval);
            approve.IsEnabled = false;
        };
        // Reversing the drive first fixes an automatic keyframe facing, so the subject keeps its side.
        var reverse = new Button { Content = UiLanguage.Display("Richtung") };
        reverse.Click += (_, _) => { path = Current().WithFixedFacingBeforeReverse(); surface.Reverse(); elevation.Reverse(); };
        var ok = new Button { Content = UiLanguage.Display("Übernehmen"), IsDefault = true };
        var panel = new StackPanel { Margin = new Thickness(8) };
        UIElement[] children = [surface, elevation, reverse, speed, reframe, keyframes, slot, generate, image, .. criteria, notes, approve, ok];
        foreach (UIElement child in children) panel.Children.Add(child);
        Show(approvals.FirstOrDefault(a => a.Slot == Slot()) is { } shown ? project.Resolve(shown.Image) : "");
        var window = new Window { Title = UiLanguage.Display("Kamerafahrt planen"), Owner = this, Width = 520, Height = 900, Content = new ScrollViewer { Content = panel } };
        ok.Click += (_, _) => window.DialogResult = true;
        if (window.ShowDialog() != true) return;
        var drawn = Current();
        string generated = "";
        if (reframe.IsChecked == true && CameraKeyframePlan.Build(drawn) is { Count: > 0 } poses)
        {
            // The start image is enlarged so the subject takes the share of the frame that the
            // first keyframe of the drawn path projects.
            var (width, height) = CameraGuideRaster.ProjectedBounds(poses[0], vm.Width, vm.Height, drawn.KeyframeShape);
            var box = new Rect((1 - Math.Min(1, width)) / 2, (1 - Math.Min(1, height)) / 2, Math.Min(1, width), Math.Min(1, height));
            var source = new BitmapImage(new Uri(project.Resolve(segment.StartImage)));
            generated = Path.Combine(project.WorkDirectory("start_images"), $"path_{segment.Index:000}_{Guid.NewGuid():N}.png");
            CameraAnchorLayoutImage.SavePng(CameraAnchorLayoutImage.ComposeFull(source, box, 1 / Math.Max(width, height)), generated);
        }
        await Do(() => vm.SaveCameraPathAsync(segment, generated, drawn));
    }
    private async void NewSequence(object sender, RoutedEventArgs e) => await Do(vm.StartNewSequenceAsync);
    private async void FaceSwitch(object sender, RoutedEventArgs e) => await Do(() => vm.FaceSwitchAsync(this));
    private async void LipSync(object sender, RoutedEventArgs e) => await Do(() => vm.FaceSwitchAsync(this, true));
    private void LoadVersions(object? sender, EventArgs e) { if (vm.Selected is { } row) vm.SelectVersions(row); }
    private void PreviewVersion(object sender, SelectionChangedEventArgs e)
    {
        if (vm.Selected is { } row && VersionBox.SelectedItem is SegmentVideoVersion version) vm.PreviewVersion(row, version);
    }
    private async void AdoptVersion(object sender, RoutedEventArgs e) { if (vm.Selected is { } row) await Do(() => vm.AdoptVersionAsync(row)); }
    private async void ChooseSequenceTemplate(object sender, RoutedEventArgs e) { if (SequenceTemplateBox.SelectedValue is string id) await Do(() => vm.ChooseSequenceTemplateAsync(id)); }
    private async void CreateSequenceTemplate(object sender, RoutedEventArgs e) => await Do(() => vm.CreateSequenceTemplateAsync(SequenceTemplateName.Text));
    private async void SaveSequenceDetails(object sender, RoutedEventArgs e) => await Do(vm.SaveSequenceDetailsAsync);
    private async void CopySequenceDetails(object sender, RoutedEventArgs e) { if (SequenceDetailSourceBox.SelectedValue is int root) await Do(() => vm.CopySequenceDetailsAsync(root)); }

    // 6 · Postproduktion
    private async void PostProduction(object sender, RoutedEventArgs e)
    {
        var rows = SegmentGrid.SelectedItems.OfType<SegmentEditor>().Select(vm.PostProductionInputFor).ToArray();
        if (rows.Length > 0) await Do(() => vm.Run(token => vm.OpenPostProductionAsync(rows, this, token)));
    }
    private async void PostProductionExternal(object sender, RoutedEventArgs e) => await Do(() => vm.PostProductionExternalAsync(this));

    // 7 · KI-Musikstudio
    /// <summary>Without a reference file no reference nodes are needed.</summary>
    private string ReferenceMode => MusicReference.Text.Trim().Length == 0 ? "" : (string)((ComboBoxItem)MusicReferenceMode.SelectedItem).Tag;
    private async void CheckMusic(object sender, RoutedEventArgs e) => await vm.CheckMusicAsync(MusicQuality.IsChecked == true, ReferenceMode);
    private void MusicLyricsFromProject(object sender, RoutedEventArgs e) => MusicLyrics.Text = vm.Lyrics;
    private async void GenerateMusic(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(MusicSeconds.Text, out int seconds) || !int.TryParse(MusicBpm.Text, out int bpm) || !int.TryParse(MusicVariants.Text, out int variants)) return;
        var request = new MusicRequest(MusicTitle.Text, MusicStyle.Text, MusicLyrics.Text, (string)((ComboBoxItem)MusicVoice.SelectedItem).Tag,
            MusicLanguage.Text.Trim(), MusicKey.Text.Trim(), bpm, seconds, variants, MusicInstrumental.IsChecked == true)
            { HighQuality = MusicQuality.IsChecked == true, ReferencePath = MusicReference.Text.Trim(), ReferenceMode = ReferenceMode, ReferenceStrength = MusicReferenceStrength.Value };
        await vm.GenerateMusicAsync(request, path => MusicList.Items.Add(path));
    }
    private async void AnalyzeBridge(object sender, RoutedEventArgs e) =>
        await vm.AnalyzeMusicBridgeAsync(BridgeFirst.Text, BridgeSecond.Text, analysis => vm.Notice(analysis.ToString()));
    private async void GenerateBridge(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(BridgeSeconds.Text, out int seconds))
            await vm.GenerateMusicBridgeAsync(new MusicBridgeRequest(BridgeFirst.Text, BridgeSecond.Text, seconds, MusicStyle.Text, MusicQuality.IsChecked == true), path => MusicList.Items.Add(path));
    }
    private void LoadMusic(object sender, RoutedEventArgs e)
    {
        if (OpenFile("Audio (*.wav;*.mp3;*.flac)|*.wav;*.mp3;*.flac") is { } path) MusicList.Items.Add(path);
    }
    private async void ExportMusic(object sender, RoutedEventArgs e)
    {
        if (MusicList.SelectedItem is string source && SaveFile("MP3 (*.mp3)|*.mp3|WAV (*.wav)|*.wav", Path.GetFileNameWithoutExtension(source) + ".mp3") is { } target)
            await vm.ExportMusicAsync(source, target);
    }
    private async void UseMusic(object sender, RoutedEventArgs e)
    {
        if (MusicList.SelectedItem is string path) await Do(async () => { await vm.UseGeneratedMusicAsync(path, MusicLyrics.Text); await ShowSongAsync(); });
    }
    private async void MusicSelected(object sender, SelectionChangedEventArgs e)
    {
        if (MusicList.SelectedItem is string path && File.Exists(path)) await Do(async () => MusicWave.SetAudio(await vm.ReadMusicWaveformAsync(path, lifetime.Token)));
    }
}
