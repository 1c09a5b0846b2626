/*
 * Builds a settings window that takes one existing video, inspects it with a probe, and runs a
 * chain of enhancement stages before saving a checked copy under a new name. The constructor
 * creates every control in code, seeds it from keys in project.Data and wires change handlers that
 * keep dependent controls enabled or visible; SaveSettings writes the same keys back. PickAsync
 * probes a chosen file and fills chosenSource and inspectedShape, which StartAsync needs before it
 * will run. StartAsync validates the chosen options, sends the source through Real-ESRGAN, RIFE,
 * SeedVR2 or a frame-locked scaler, compares the result's height, rate, duration and frame count
 * against the source, and copies it to the destination. A shared PostProductionEta, fed by the
 * stages and by a one-second DispatcherTimer, drives RefreshEta, which shows runtime, remaining
 * time and progress.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed class ExternalVideoPostProductionWindow : Window
{
    /// <summary>
    /// Its Data object supplies the initial control values in the constructor and receives them
    /// again in SaveSettings; its WorkDirectory holds the 3-second preview clip.
    /// </summary>
    private readonly ProjectDocument project;
    /// <summary>
    /// Both the inspection source in PickAsync and the run source in StartAsync are linked to this
    /// token, so cancelling it stops either operation.
    /// </summary>
    private readonly CancellationToken parent;
    /// <summary>
    /// The ffmpeg and ffprobe paths are passed unchanged to every probe and processing service the
    /// window creates.
    /// </summary>
    private readonly string ffmpeg;
    private readonly string ffprobe;

    private TextBox source = null!;
    private Button pick = null!;
    private TextBlock info = null!;
    private ComboBox targetHeight = null!;
    private CheckBox sharpen = null!;
    private CheckBox ai = null!;
    private CheckBox esrgan = null!;
    private ComboBox esrganModel = null!;
    private TextBox esrganExe = null!;
    private Button browseEsrgan = null!;
    private ComboBox outputFps = null!;
    private ComboBox rifeBackend = null!;
    private TextBox rifeExe = null!;
    private Button browseRife = null!;
    private ComboBox speedMode = null!;
    private CheckBox shortTest = null!;
    private Slider strength = null!;
    private TextBlock strengthLabel = null!;
    private Button start = null!;
    private Button cancel = null!;
    private Button close = null!;
    private ProgressBar progress = null!;
    private TextBox status = null!;
    private TextBlock clockLine = null!;
    private TextBlock phaseLine = null!;
    /// <summary>
    /// True only between SetRunning(true) and SetRunning(false) in StartAsync; the Closing handler,
    /// RefreshEta and SetRunning's progress logic read it.
    /// </summary>
    private bool running;
    /// <summary>
    /// Created anew for each run in StartAsync and reset to null in its finally block; RefreshEta
    /// does nothing while it is null.
    /// </summary>
    private PostProductionEta? eta;
    private DispatcherTimer timer = null!;
    /// <summary>
    /// A linked source exists only while a run is active and is disposed and cleared afterwards, so
    /// the cancel and Closing handlers use null-conditional calls to cover the idle state.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set only after a successful probe in PickAsync; together with inspectedShape it is the
    /// precondition that StartAsync checks first.
    /// </summary>
    private string? chosenSource;
    /// <summary>
    /// Probe result for chosenSource; StartAsync takes the source size, rate, duration and frame
    /// count from it for validation, for the ETA length and for checking the output.
    /// </summary>
    private VideoShape? inspectedShape;

    public ExternalVideoPostProductionWindow(ProjectDocument project,
        string ffmpeg, string ffprobe, CancellationToken parent)
    {
        this.project = project;
        this.parent = parent;
        this.ffmpeg = ffmpeg;
        this.ffprobe = ffprobe;
        Title = "Postproduktion – Externe Videodatei";
        Width = 760;
        Height = 660;
        MinWidth = 620;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        source = new TextBox { IsReadOnly = true, MinWidth = 350, Margin = new Thickness(0, 0, 8, 0) };
        pick = new Button { Content = "Video wählen …", Padding = new Thickness(10, 5, 10, 5) };
        info = new TextBlock
        {
            Text = "Noch kein Video ausgewählt.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        };
        // The button is docked right and added before the text box, because with LastChildFill the
        // last child added takes the remaining width.
        DockPanel sourceRow = new() { LastChildFill = true };
        DockPanel.SetDock(pick, Dock.Right);
        sourceRow.Children.Add(pick);
        sourceRow.Children.Add(source);
        StackPanel content = new() { Margin = new Thickness(16) };
        content.Children.Add(new TextBlock
        {
            Text = "Eigenes Video verbessern",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold
        });
        content.Children.Add(new TextBlock
        {
            Text = "Eine bereits vorhandene Videodatei laden und bearbeiten – unabhängig von den " +
                   "Projektsegmenten. Die Originaldatei bleibt unverändert.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        });
        content.Children.Add(sourceRow);
        content.Children.Add(info);
        // The items are boxed ints, so the stored number is cast to int; a stored double such as
        // 1080.0 would otherwise never equal an item.
        targetHeight = new ComboBox
        {
            ItemsSource = new[] { 720, 1080, 1440, 2160, 4320 },
            SelectedItem = (int)JsonValues.Number(project.Data, "post_external_height", 1080),
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A stored height missing from the list, such as 900, leaves SelectedIndex at -1. Falling
        // back to 1080 keeps the SelectedItem casts in StartAsync and SaveSettings from ever
        // seeing null.
        if (targetHeight.SelectedIndex < 0)
        {
            targetHeight.SelectedItem = 1080;
        }
        sharpen = new CheckBox
        {
            Content = "Dezente Kantenschärfung (ohne erfundene Details)",
            IsChecked = JsonValues.Flag(project.Data, "post_external_sharp", false),
            Margin = new Thickness(0, 8, 0, 4)
        };
        ai = new CheckBox
        {
            Content = "Optionale KI-Detailverbesserung mit SeedVR2 (ComfyUI, langsam)",
            IsChecked = JsonValues.Flag(project.Data, "post_external_ai", false),
            Margin = new Thickness(0, 6, 0, 4)
        };
        esrgan = new CheckBox
        {
            Content = "Real-ESRGAN (lokal, Realfilm oder Anime)",
            IsChecked = JsonValues.Flag(project.Data, "post_realesrgan_enabled", false),
            Margin = new Thickness(0, 7, 0, 4)
        };
        string[] esrganModels =
        {
            "Realfilm – realesrgan-x4plus",
            "Anime-Video – realesr-animevideov3",
            "Anime-Zeichnung – realesrgan-x4plus-anime"
        };
        // The stored index is clamped to the three entries, so an out-of-range value such as 7
        // selects index 2 instead of leaving the box empty; esrganModelName maps the index back to
        // a model id.
        esrganModel = new ComboBox
        {
            ItemsSource = esrganModels,
            SelectedIndex = Math.Clamp((int)JsonValues.Number(project.Data, "post_realesrgan_model", 0), 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 390,
            Margin = new Thickness(0, 4, 0, 4)
        };
        esrganExe = new TextBox
        {
            Text = JsonValues.Text(project.Data, "post_realesrgan_exe", ""),
            MinWidth = 340,
            Margin = new Thickness(0, 2, 8, 0)
        };
        browseEsrgan = new Button
        {
            Content = "Real-ESRGAN-EXE wählen …",
            Padding = new Thickness(8, 4, 8, 4)
        };
        DockPanel esrganPath = new() { LastChildFill = true };
        DockPanel.SetDock(browseEsrgan, Dock.Right);
        esrganPath.Children.Add(browseEsrgan);
        esrganPath.Children.Add(esrganExe);
        browseEsrgan.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = "Real-ESRGAN (*.exe)|*.exe" }; if (dialog.ShowDialog(this) == true) esrganExe.Text = dialog.FileName; };
        // Checking Real-ESRGAN also unchecks and disables the AI checkbox through
        // UpdateEsrganState, so the two stage choices never run together.
        esrgan.Checked += (_, _) => UpdateEsrganState();
        esrgan.Unchecked += (_, _) => UpdateEsrganState();
        // Index 1 means 60 FPS output; StartAsync, UpdateFpsInfo, UpdateRifeVisibility and
        // SaveSettings all test SelectedIndex == 1, not the item text.
        outputFps = new ComboBox
        {
            ItemsSource = new[]
            {
                "Original-Bildrate beibehalten (ohne RIFE)",
                "60 FPS – echte Zwischenbilder mit RIFE (nur falls erforderlich)"
            },
            SelectedIndex = JsonValues.Flag(project.Data, "post_external_rife", false) ? 1 : 0,
            MinWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 6)
        };
        // Index 0 selects the Vulkan route and index 1 the ComfyUI route; StartAsync branches on
        // these indices, and the stored value is clamped to 0..1.
        rifeBackend = new ComboBox
        {
            ItemsSource = new[]
            {
                "Direkt über GPU / Vulkan (empfohlen, ohne ComfyUI)",
                "ComfyUI-RIFE (bisheriger Modus)"
            },
            SelectedIndex = Math.Clamp((int)JsonValues.Number(
                project.Data, "post_external_rife_backend", 0), 0, 1),
            MinWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 4)
        };
        rifeExe = new TextBox
        {
            Text = JsonValues.Text(project.Data, "post_rife_vulkan_exe", ""),
            MinWidth = 340,
            Margin = new Thickness(0, 2, 8, 0)
        };
        browseRife = new Button
        {
            Content = "RIFE-Vulkan-EXE wählen …",
            Padding = new Thickness(8, 4, 8, 4)
        };
        DockPanel rifePath = new() { LastChildFill = true };
        DockPanel.SetDock(browseRife, Dock.Right);
        rifePath.Children.Add(browseRife);
        rifePath.Children.Add(rifeExe);
        browseRife.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = "RIFE (*.exe)|*.exe" }; if (dialog.ShowDialog(this) == true) rifeExe.Text = dialog.FileName; };
        // Several handlers are attached to the same SelectionChanged events; each one recomputes
        // only its own controls from current state, so the order they run in does not matter.
        outputFps.SelectionChanged += (_, _) => UpdateRifeVisibility();
        rifeBackend.SelectionChanged += (_, _) => UpdateRifeVisibility();
        // These fields are declared near the helper methods at the end of the class, but they must
        // be set here, before any handler that reads them can fire.
        inspectedShapeForFps = null;
        fpsInfo = new TextBlock
        {
            Text = "Bildrate nach dem Laden der Quelle wählen.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        outputFps.SelectionChanged += (_, _) => UpdateFpsInfo();
        vulkanOrderLabel = new TextBlock
        {
            Text = "Vulkan-Verarbeitungsreihenfolge (RIFE + Real-ESRGAN)",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 9, 0, 3)
        };
        // Index 1 is passed to RifeRealEsrganVulkanPipeline as its order flag and is recorded as
        // esrgan_then_rife in the metadata; the box is visible only when that combined pipeline
        // would run.
        vulkanOrder = new ComboBox
        {
            ItemsSource = new[]
            {
                "A – Standard: RIFE zuerst, dann Real-ESRGAN (bewährt)",
                "B – Test: Real-ESRGAN zuerst, dann RIFE (weniger Upscaling-Bilder)"
            },
            SelectedIndex = Math.Clamp((int)JsonValues.Number(project.Data, "post_external_vulkan_order", 0), 0, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 520,
            Margin = new Thickness(0, 0, 0, 3)
        };
        vulkanOrderHint = new TextBlock
        {
            Text = "B: RIFE verarbeitet die hochskalierten Bilder. Mehr VRAM nötig; zunächst mit 3 Sekunden testen. Beide Modi verwenden dieselbe Vulkan-Pipeline wie die Projekt-Postproduktion.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7)
        };
        rifeParallelLabel = new TextBlock
        {
            Text = "RIFE Vulkan – parallele Bildverarbeitung",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 9, 0, 3)
        };
        // The items start at a parallelism of 2, so the stored value is shifted by -2 to get an
        // index and clamped to 0..4. A stored 3 selects index 1, a stored 9 selects index 4, and
        // StartAsync and SaveSettings add 2 back.
        rifeParallel = new ComboBox
        {
            ItemsSource = new[]
            {
                "2 – Sicher (Standard)",
                "3 – 12-GB-optimiert (Test)",
                "4 – Hohe Leistung (Test)",
                "5 – Maximalleistung (Test)",
                "6 – Experimentell, >16 GB empfohlen"
            },
            SelectedIndex = Math.Clamp((int)JsonValues.Number(project.Data, "post_external_rife_parallelism", 2) - 2, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 390,
            Margin = new Thickness(0, 0, 0, 3)
        };
        rifeParallelHint = new TextBlock
        {
            Text = "-j Laden:Berechnen:Speichern; keine Garantie für 12 GB VRAM. Höhere Werte können langsamer werden oder den Grafikspeicher überschreiten. Erst Kurztest.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7)
        };
        // Whether the order and parallelism controls are visible depends on three inputs, so a
        // change to any of them raises UpdateVulkanOrderVisibility.
        esrgan.Checked += (_, _) => UpdateVulkanOrderVisibility();
        esrgan.Unchecked += (_, _) => UpdateVulkanOrderVisibility();
        outputFps.SelectionChanged += (_, _) => UpdateVulkanOrderVisibility();
        rifeBackend.SelectionChanged += (_, _) => UpdateVulkanOrderVisibility();
        speedMode = new ComboBox
        {
            ItemsSource = new[] { "Sicher (bisherige CPU-Auslagerung)", "Ausgewogen (Modellcache, weniger CPU-Auslagerung)", "Schnell (GPU-orientiert, zuerst 3-Sekunden-Test!)" },
            SelectedIndex = Math.Clamp((int)JsonValues.Number(project.Data, "post_seedvr_speed", 1), 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 440,
            Margin = new Thickness(0, 4, 0, 4)
        };
        // The short test is never restored from settings, so every window starts set to process
        // the full length.
        shortTest = new CheckBox
        {
            Content = "Nur die ersten 3 Sekunden als KI-Probelauf bearbeiten",
            IsChecked = false,
            Margin = new Thickness(0, 3, 0, 3)
        };
        // A short test only applies to AI or Real-ESRGAN runs, so both checkboxes re-evaluate
        // whether it can be ticked.
        ai.Checked += (_, _) => UpdateShortTestState();
        ai.Unchecked += (_, _) => UpdateShortTestState();
        esrgan.Checked += (_, _) => UpdateShortTestState();
        esrgan.Unchecked += (_, _) => UpdateShortTestState();
        // Called once here so that a window opened with neither stage on starts with the
        // short-test box disabled.
        UpdateShortTestState();
        // The stored strength is clamped to the slider range. StartAsync divides it by 100, so the
        // default 35 becomes 0.35, and a value of 0 switches the SeedVR2 stage off even when AI is
        // checked.
        strength = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Clamp(JsonValues.Number(project.Data, "post_external_strength", 35), 0, 100),
            Width = 230,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        strengthLabel = new TextBlock
        {
            Text = $"KI-Detailanteil: {strength.Value:0} %",
            Margin = new Thickness(0, 4, 0, 0)
        };
        strength.ValueChanged += (_, _) => strengthLabel.Text = $"KI-Detailanteil: {strength.Value:0} %";
        content.Children.Add(new TextBlock
        {
            Text = "Zielhöhe",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        });
        content.Children.Add(targetHeight);
        content.Children.Add(sharpen);
        content.Children.Add(esrgan);
        content.Children.Add(esrganModel);
        content.Children.Add(new TextBlock
        {
            Text = "Real-ESRGAN: Realfilm/Anime-Zeichnung immer nativ 4× (keine fehlerhaften 2×/3×-Puffer); " +
                   "Anime-Video unterstützt 2×/3×/4×. Anschließend exakte Zielauflösung. Optional zuerst mit RIFE " +
                   "auf 60 FPS interpolieren.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 8)
        });
        content.Children.Add(vulkanOrderLabel);
        content.Children.Add(vulkanOrder);
        content.Children.Add(vulkanOrderHint);
        content.Children.Add(rifeParallelLabel);
        content.Children.Add(rifeParallel);
        content.Children.Add(rifeParallelHint);
        // Runs once the controls exist, to apply the visibility implied by the restored settings.
        UpdateVulkanOrderVisibility();
        content.Children.Add(ai);
        // Must run after ai exists: if both AI and Real-ESRGAN were stored as on, this unchecks
        // AI, so Real-ESRGAN takes precedence.
        UpdateEsrganState();
        content.Children.Add(new TextBlock
        {
            Text = "SeedVR2-Geschwindigkeit (nur bei KI-Details)",
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeights.SemiBold
        });
        content.Children.Add(speedMode);
        content.Children.Add(shortTest);
        content.Children.Add(new TextBlock
        {
            Text = "Schnell kann bei 12 GB VRAM zu Speichermangel führen. Zuerst nur 3 Sekunden testen; bei CUDA-Speicherfehler zurück auf Ausgewogen/Sicher. Bei RIFE + Real-ESRGAN zuerst Zwischenbilder, dann KI-Vergrößerung.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 6)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Ausgabe-Bildrate",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 3)
        });
        content.Children.Add(outputFps);
        content.Children.Add(new TextBlock
        {
            Text = "RIFE-Berechnung",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 7, 0, 2)
        });
        content.Children.Add(rifeBackend);
        content.Children.Add(new TextBlock
        {
            Text = "RIFE und Real-ESRGAN werden automatisch aus dem DravaFen-Installationsordner geladen. Keine separate Pfadauswahl. 24 → 60 FPS und 30 → 60 FPS.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 7)
        });
        // Applies the restored frame-rate choice to the backend and path controls once at startup.
        UpdateRifeVisibility();
        content.Children.Add(fpsInfo);
        content.Children.Add(strengthLabel);
        content.Children.Add(strength);
        content.Children.Add(new TextBlock
        {
            Text = "Bildtreu (Standard): gleiche Bildanzahl, Reihenfolge, Bewegungen, Bildrate und Dauer. " +
                   "Bestehender Ton wird übernommen. Beim KI-Modus können plausible neue Details, aber auch Flackern " +
                   "entstehen. RIFE ist unabhängig zuschaltbar und kann die Bewegung verändern; ohne RIFE bleiben auch " +
                   "vorhandene 60 FPS erhalten.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 8)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Das Seitenverhältnis der Quelldatei bleibt beim bildtreuen Hochskalieren erhalten. Die Quelldatei " +
                   "wird niemals überschrieben. 8K und lange Videos benötigen sehr viel Rechenzeit und Speicher.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10)
        });
        // Stays disabled until PickAsync has inspected a source; SetRunning enables it only while
        // inspectedShape is set.
        start = new Button
        {
            Content = "Video bearbeiten und speichern …",
            IsEnabled = false,
            Padding = new Thickness(12, 8, 12, 8)
        };
        cancel = new Button
        {
            Content = "Abbrechen",
            IsEnabled = false,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };
        close = new Button
        {
            Content = "Schließen",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };
        WrapPanel actionRow = new();
        actionRow.Children.Add(start);
        actionRow.Children.Add(cancel);
        actionRow.Children.Add(close);
        // The range is 0..1 so that RefreshEta can assign the Done/Total fraction directly.
        progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 15,
            IsIndeterminate = false,
            Margin = new Thickness(0, 10, 0, 6)
        };
        status = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 80,
            Text = "Bereit. Bitte eine Videodatei auswählen."
        };
        StackPanel footer = new() { Margin = new Thickness(16, 4, 16, 12) };
        clockLine = new TextBlock { Text = "Laufzeit: — · Restzeit: —", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 3) };
        phaseLine = new TextBlock { Text = "Noch keine Bearbeitung gestartet.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) };
        footer.Children.Add(actionRow);
        footer.Children.Add(progress);
        footer.Children.Add(clockLine);
        footer.Children.Add(phaseLine);
        footer.Children.Add(status);
        // The footer is docked to the bottom before the scroll viewer is added, so the buttons and
        // status stay visible however long the settings list grows.
        DockPanel root = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        running = false;
        eta = null;
        // Ticks once a second to refresh runtime and remaining time even while no stage is
        // reporting progress; StartAsync starts and stops it, and closing the window also stops
        // it.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => RefreshEta();
        Closed += (_, _) => timer.Stop();

        cancellation = null;
        chosenSource = null;
        inspectedShape = null;
        pick.Click += PickAsync;
        cancel.Click += (_, _) => cancellation?.Cancel();
        close.Click += (_, _) => Close();
        // During a run, closing only requests cancellation and keeps the window open; the user has
        // to close again after StartAsync has finished its cleanup. Settings are saved only when
        // the window actually closes.
        Closing += (_, args) =>
        {
            if (running)
            {
                cancellation?.Cancel();
                args.Cancel = true;
                status.Text = "Abbruch wird ausgeführt …";
                return;
            }
            SaveSettings();
        };
        start.Click += StartAsync;
    }

    /// <summary>
    /// As an async void handler it catches every failure itself, since an exception escaping here
    /// would have no caller to receive it.
    /// </summary>
    private async void PickAsync(object sender, RoutedEventArgs args)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Vorhandenes Video auswählen",
            Filter = "Videodateien|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.webm|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        string file = dialog.FileName;
        // The previous inspection is cleared before probing, so a failed or cancelled probe leaves
        // Start without a usable source.
        chosenSource = null;
        inspectedShape = null;
        inspectedShapeForFps = null;
        fpsInfo.Text = "Quelle wird geprüft …";
        source.Text = file;
        info.Text = "Die Einzelbilder werden gezählt. Bei langen Videos kann das dauern.";
        status.Text = "Quelle wird geprüft …";
        start.IsEnabled = false;
        // Disabled so a second pick cannot overlap this probe; the finally block re-enables it on
        // every path.
        pick.IsEnabled = false;
        using CancellationTokenSource inspection = CancellationTokenSource.CreateLinkedTokenSource(parent);
        void CancelInspection(object? sender, EventArgs args) => inspection.Cancel();
        // Removed again in finally, which runs before the using declaration disposes the source,
        // so a later Closed event never reaches a disposed source.
        Closed += CancelInspection;
        try
        {
            FaceSwitchService probe = new(ffmpeg, ffprobe, "");
            VideoShape shape = await probe.ShapeAsync(file, inspection.Token);
            // Checked again after the await, so a cancellation that arrives as the probe finishes
            // takes the cancel path instead of accepting the result.
            inspection.Token.ThrowIfCancellationRequested();
            // Counting frames of a long file can take a while, so the file is checked again before
            // it is accepted.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Die ausgewählte Datei ist nicht mehr erreichbar.", file);
            }
            info.Text = $"Quelle: {shape.Width}×{shape.Height} · {shape.Fps:0.###} FPS · " +
                        $"{shape.Duration:0.##} s · {shape.Frames} Bilder";
            // The FPS-hint shape is set before UpdateFpsInfo, which reads it; chosenSource and
            // inspectedShape are set last, so Start only becomes usable after every step has
            // succeeded.
            inspectedShapeForFps = shape;
            UpdateFpsInfo();
            inspectedShape = shape;
            chosenSource = file;
            status.Text = "Quelle geprüft. Zielauflösung und Bearbeitung wählen.";
            start.IsEnabled = true;
        }
        catch (OperationCanceledException) when (inspection.IsCancellationRequested)
        {
            info.Text = "Videoprüfung abgebrochen.";
            status.Text = "Bitte das Video erneut auswählen.";
        }
        catch (Exception error)
        {
            info.Text = "Videodatei konnte nicht gelesen werden.";
            fpsInfo.Text = "Bildrate nach dem Laden der Quelle wählen.";
            status.Text = $"Datei: {file}\n{error.Message}";
        }
        finally
        {
            Closed -= CancelInspection;
            pick.IsEnabled = true;
        }
    }

    /// <summary>
    /// Every early return happens before SetRunning(true), so a refused combination leaves the
    /// window idle and unchanged; once the run starts, the finally block always restores the
    /// controls and deletes working files.
    /// </summary>
    private async void StartAsync(object sender, RoutedEventArgs args)
    {
        if (chosenSource is null || inspectedShape is null)
        {
            return;
        }
        if (!File.Exists(chosenSource))
        {
            status.Text = $"Die ausgewählte Videodatei ist nicht mehr erreichbar:\n{chosenSource}";
            return;
        }
        // SelectedItem cannot be null because the constructor forces a valid selection. Equal
        // heights are allowed and only downscaling is refused, for example a 1440-line source with
        // a 1080 target.
        int height = (int)targetHeight.SelectedItem!;
        if (height < inspectedShape.Height)
        {
            status.Text = "Zielhöhe ist kleiner als die Quellhöhe. Für Vergrößerung eine höhere Auflösung wählen.";
            return;
        }
        string? realEsrganExe = null;
        string? rifeVulkanExe = null;
        // Bundled tools are looked up before any dialog opens, so a missing executable is reported
        // without first asking for an output name. The RIFE executable is looked up only when
        // Vulkan RIFE will actually run: 60 FPS chosen, Vulkan route, and a source below 59.999
        // FPS.
        try
        {
            if (esrgan.IsChecked == true)
            {
                realEsrganExe = BundledVideoTools.RealEsrgan(null);
            }
            if (outputFps.SelectedIndex == 1 && rifeBackend.SelectedIndex == 0 && inspectedShape.Fps < 59.999)
            {
                rifeVulkanExe = BundledVideoTools.Rife(null);
            }
        }
        catch (Exception error)
        {
            status.Text = error.Message;
            return;
        }
        // Portrait means width below height; a 1080×1920 source is refused only when AI details
        // are requested.
        if (ai.IsChecked == true && inspectedShape.Width < inspectedShape.Height)
        {
            status.Text = "Der bestehende SeedVR2-Workflow verarbeitet derzeit nur Querformat. Ohne KI-Details funktioniert auch Hochformat.";
            return;
        }
        // SeedVR2 and the ComfyUI RIFE route receive at most 1080 as working height (see
        // Math.Min(height, 1080) and stageHeight below), so taller sources are refused for them
        // instead of being reduced first.
        if ((ai.IsChecked == true || (outputFps.SelectedIndex == 1 && rifeBackend.SelectedIndex == 1 && inspectedShape.Fps < 59.999) ) && inspectedShape.Height > 1080)
        {
            status.Text = "SeedVR2/RIFE sind derzeit auf maximal 1080p Zwischenauflösung ausgelegt. Für diese höher aufgelöste Quelle bitte die bildtreue Skalierung ohne KI/RIFE wählen, damit keine Details durch Herunterskalieren verloren gehen.";
            return;
        }
        // The short test counts only when AI or Real-ESRGAN is on. UpdateShortTestState normally
        // keeps the box unchecked otherwise, and this repeats the rule at run time.
        bool shortTestOnly = shortTest.IsChecked == true &&
                                  (ai.IsChecked == true || esrgan.IsChecked == true);
        string modelName = esrganModelName();
        // The ComfyUI route needs a source within 0.001 of 24 or 30 FPS, so 25 or 23.976 FPS is
        // refused with a hint to use Vulkan. Sources at 59.999 FPS or above skip this check
        // because RIFE is not needed for them.
        if (outputFps.SelectedIndex == 1 && inspectedShape.Fps < 59.999 && rifeBackend.SelectedIndex == 1 &&
            Math.Abs(inspectedShape.Fps - 24) >= 0.001 &&
            Math.Abs(inspectedShape.Fps - 30) >= 0.001)
        {
            status.Text = $"ComfyUI-RIFE unterstützt derzeit nur 24 oder 30 FPS als Eingabe (Quelle: {inspectedShape.Fps:0.###}). Bitte 'Direkt über GPU / Vulkan' auswählen.";
            return;
        }
        // Example: clip.mov with a 2160 target, 60 FPS and a short test gives
        // clip_verbessert_2160p_60fps_KI_3s_Test.mp4; without RIFE a 29.97 FPS source appears as
        // 29.97fps.
        double targetFps = outputFps.SelectedIndex == 1 ? 60.0 : inspectedShape.Fps;
        string defaultName = Path.GetFileNameWithoutExtension(chosenSource) +
                             $"_verbessert_{height}p_{targetFps:0.###}fps" +
                             (shortTestOnly ? "_KI_3s_Test" : "") +
                             ".mp4";

        SaveFileDialog dialog = new()
        {
            Title = "Bearbeitetes Video speichern",
            Filter = "MP4-Video|*.mp4",
            FileName = defaultName,
            AddExtension = true,
            DefaultExt = ".mp4",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Full paths are compared without regard to case, so a differently cased spelling of the
        // source path is still recognised and the original is never used as the destination.
        if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(chosenSource), StringComparison.OrdinalIgnoreCase))
        {
            status.Text = "Originaldatei darf nicht überschrieben werden. Bitte einen anderen Dateinamen wählen.";
            return;
        }

        // Saved before the run starts, so the chosen options are kept even if the run fails or is
        // cancelled.
        SaveSettings();
        SetRunning(true);
        progress.Value = 0;
        clockLine.Text = "Laufzeit: 00:00:00 · Restzeit: wird ermittelt";
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(parent);
        // Every intermediate path is tracked so that the finally block can delete them, whichever
        // branch created them and whether or not the run succeeded.
        string? finalOutput = null;
        string? stageOutput = null;
        string? esrganPreview = null;
        string? fpsOutput = null;
        // The result is first copied to this name and then moved onto the chosen name, so the
        // destination only ever receives a complete copy.
        string temporaryOutput = dialog.FileName + ".partial.mp4";
        // The Progress instance is created on the UI thread, so reports arrive there and can
        // update the status text and ETA display directly.
        eta = new PostProductionEta(new Progress<RenderProgress>(p =>
        {
            status.Text = p.Stage + ": " + p.Message;
            RefreshEta();
        }), null);
        // One segment whose length is the span to process: at most 3 s for a short test (a 2.5 s
        // clip stays 2.5 s), and never below 0.001 s, so a zero duration from the probe still
        // gives the ETA a positive length.
        eta.Begin(new[] { Math.Max(0.001, shortTestOnly ? Math.Min(3, inspectedShape.Duration) : inspectedShape.Duration) });
        eta.BeginSegment(0, 1);
        timer.Start();
        RefreshEta();
        try
        {
            CancellationToken token = cancellation.Token;
            string processSource = chosenSource;
            // A strength of 0 turns SeedVR2 off even when the AI box is checked.
            bool useSeedVr = ai.IsChecked == true && strength.Value > 0;
            // RIFE runs only when 60 FPS is chosen and the source is not already within 0.001 of
            // 60; a 60.0 FPS source with 60 chosen keeps its frames unchanged.
            bool useRife = outputFps.SelectedIndex == 1 &&
                           Math.Abs(inspectedShape.Fps - 60.0) > 0.001;
            // UpdateEsrganState unchecks AI whenever Real-ESRGAN is on, so useSeedVr is false
            // throughout this branch.
            if (esrgan.IsChecked == true)
            {
                // For the short test, ffmpeg cuts the first 3 s into a uniquely named clip in the
                // project work folder (H.264 at CRF 16, AAC audio). All later stages read that
                // clip, and the finally block deletes it.
                if (shortTestOnly)
                {
                    string previewFolder = project.WorkDirectory("postproduction");
                    esrganPreview = Path.Combine(
                        previewFolder, $"realesrgan_preview_{Guid.NewGuid():N}.mp4");
                    Directory.CreateDirectory(Path.GetDirectoryName(esrganPreview)!);
                    status.Text = "Nur die ersten 3 Sekunden als Probelauf vorbereiten …";
                    await MediaService.RunAsync(ffmpeg, new[]
                    {
                        "-y", "-v", "error", "-i", chosenSource,
                        "-t", "3", "-c:v", "libx264", "-preset", "ultrafast",
                        "-crf", "16", "-c:a", "aac", esrganPreview
                    }, token);
                    processSource = esrganPreview;
                }
                // The combined Vulkan pipeline handles interpolation and upscaling in one call
                // without an intermediate video; the parallelism index is turned back into 2..6
                // here.
                if (useRife && rifeBackend.SelectedIndex == 0)
                {
                    status.Text = vulkanOrder.SelectedIndex == 1
                        ? "Vulkan B: erst Real-ESRGAN, dann RIFE (ohne Zwischenvideo) …"
                        : "Vulkan A: erst RIFE, dann Real-ESRGAN (ohne Zwischenvideo) …";
                    finalOutput = await new RifeRealEsrganVulkanPipeline(ffmpeg, ffprobe)
                        .ProcessExternalAsync(project, processSource, rifeVulkanExe,
                            realEsrganExe, modelName, height, eta!, token, vulkanOrder.SelectedIndex == 1,
                            rifeParallel.SelectedIndex + 2);
                    stageOutput = finalOutput;
                }
                else
                {
                    // Otherwise RIFE, if needed, runs first, and its 60 FPS output becomes the
                    // input to Real-ESRGAN.
                    if (useRife)
                    {
                        if (rifeBackend.SelectedIndex == 0)
                        {
                            status.Text = "RIFE verarbeitet Video direkt über Vulkan-GPU …";
                            fpsOutput = await new RifeVulkanInterpolation(ffmpeg, ffprobe)
                                .ProcessExternalAsync(project, processSource, rifeVulkanExe, eta!, token);
                            processSource = fpsOutput;
                        }
                        else
                        {
                            // The current input is probed because it may be the 3-second preview
                            // rather than the original, and the segment duration has to match that
                            // input.
                            VideoShape source = await new FaceSwitchService(ffmpeg, ffprobe, "")
                                .ShapeAsync(processSource, token);
                            // Working height for the ComfyUI route: 720 for inputs up to 720 lines
                            // and 1080 otherwise, so 540 becomes 720 and 900 becomes 1080; taller
                            // inputs were refused earlier.
                            int stageHeight = source.Height <= 720 ? 720 : 1080;
                            // The whole input is passed to the service as a single segment
                            // starting at 0.
                            Domain.Segment segment = new(new JsonObject
                            {
                                ["index"] = 0, ["start"] = 0, ["duration"] = source.Duration
                            });
                            status.Text = "RIFE berechnet zunächst 60 FPS …";
                            fpsOutput = await new PostProductionService(ffmpeg, ffprobe, null)
                                .ProcessAsync(project, segment, processSource, stageHeight,
                                              false, true, eta!, token, 0, false, false, false, 3);
                            processSource = fpsOutput;
                        }
                    }
                    // Real-ESRGAN scales to the exact target height, and its output is the final
                    // result for this branch.
                    status.Text = $"Real-ESRGAN verarbeitet Bilder ({modelName}) …";
                    finalOutput = await new RealEsrganUpscale(ffmpeg, ffprobe)
                        .ProcessExternalAsync(project, processSource, realEsrganExe,
                                              modelName, height, eta!, token);
                    stageOutput = finalOutput;
                }
            }
            else if (useRife && rifeBackend.SelectedIndex == 0)
            {
                status.Text = "RIFE berechnet 60 FPS direkt auf der Vulkan-GPU …";
                fpsOutput = await new RifeVulkanInterpolation(ffmpeg, ffprobe)
                    .ProcessExternalAsync(project, processSource, rifeVulkanExe, eta!, token);
                processSource = fpsOutput;
                if (useSeedVr)
                {
                    Domain.Segment segment = new(new JsonObject
                    {
                        ["index"] = 0, ["start"] = 0, ["duration"] = inspectedShape.Duration
                    });
                    processSource = await new PostProductionService(ffmpeg, ffprobe, null)
                        .ProcessAsync(project, segment, processSource,
                                      Math.Min(height, 1080), true, false, eta!, token,
                                      strength.Value / 100.0, shortTestOnly, false, false, 3);
                }
                stageOutput = processSource;
            }
            else if (useSeedVr || useRife)
            {
                Domain.Segment whole = new(new JsonObject
                {
                    ["index"] = 0, ["start"] = 0, ["duration"] = inspectedShape.Duration
                });
                status.Text = "Einzelbilder mit SeedVR2/RIFE bearbeiten …";
                processSource = await new PostProductionService(ffmpeg, ffprobe, null)
                    .ProcessAsync(project, whole, processSource, Math.Min(height, 1080),
                                  useSeedVr, useRife, eta!, token, strength.Value / 100.0,
                                  shortTestOnly, false, false, 3);
                stageOutput = processSource;
            }
            // Without Real-ESRGAN, the frame-locked upscaler brings the result to the exact target
            // height. After a staged pass the stage output is probed, and if it already has the
            // target height (for example a 1080 target) it is used as it is.
            if (esrgan.IsChecked != true)
            {
                if (useSeedVr || useRife)
                {
                    FaceSwitchService postProbe = new(ffmpeg, ffprobe, "");
                    VideoShape staged = await postProbe.ShapeAsync(processSource, token);
                    finalOutput = staged.Height == height
                        ? processSource
                        : await new FrameLockedUpscale(ffmpeg, ffprobe)
                            .ProcessExternalAsync(project, processSource, height,
                                                  sharpen.IsChecked == true, eta!, token);
                }
                else
                {
                    finalOutput = await new FrameLockedUpscale(ffmpeg, ffprobe)
                        .ProcessExternalAsync(project, processSource, height,
                                              sharpen.IsChecked == true, eta!, token);
                }
            }

            // Checked before verification, so a cancellation at this point never leads to a saved
            // file.
            token.ThrowIfCancellationRequested();
            string? processed = finalOutput;
            if (processed is null) throw new InvalidDataException(
                "Die Nachbearbeitung hat keinen Ausgabepfad geliefert.");
            if (!File.Exists(processed))
            {
                throw new FileNotFoundException("Die Nachbearbeitungsdatei fehlt.", processed);
            }
            status.Text = "Ausgabe-Bildrate und Einzelbildanzahl prüfen …";
            FaceSwitchService probe = new(ffmpeg, ffprobe, "");
            // The output is probed again and compared with values derived from the source
            // inspection, not with what the stages reported.
            VideoShape actual = await probe.ShapeAsync(processed, token);
            double expectedFps = outputFps.SelectedIndex == 1 ? 60.0 : inspectedShape.Fps;
            double expectedDuration = shortTestOnly
                ? Math.Min(3, inspectedShape.Duration)
                : inspectedShape.Duration;
            // The expected count starts from the source frames in the processed span, for example
            // 10 s at 24 FPS gives 240, and OutputCount converts that to the output rate.
            int expectedFrames = PostProductionTiming.OutputCount(
                (int)Math.Round(expectedDuration * inspectedShape.Fps),
                inspectedShape.Fps, expectedFps);
            // Height and frame count must match exactly. Duration may differ by one output frame
            // plus 40 ms; at 60 FPS that is 1/60 + 0.04 ≈ 0.057 s.
            if (actual.Height != height ||
                Math.Abs(actual.Fps - expectedFps) > 0.001 ||
                Math.Abs(actual.Duration - expectedDuration) > (1.0 / expectedFps) + 0.04 ||
                actual.Frames != expectedFrames)
            {
                throw new InvalidDataException(
                    $"Ausgabe stimmt nicht: {actual.Width}×{actual.Height}, " +
                    $"{actual.Fps:0.###} FPS, {actual.Frames} Bilder. Erwartet: " +
                    $"{height}p, {expectedFps:0.###} FPS, {expectedFrames} Bilder. Datei wird nicht als fertig gespeichert.");
            }
            status.Text = "Geprüftes Ergebnis unter neuem Namen speichern …";
            // Saving is reported to the ETA as its own one-file phase.
            PostWork.Phase(eta, "Ergebnis speichern", 1, "Datei");
            PostWork.Start(eta, 1);
            Directory.CreateDirectory(Path.GetDirectoryName(
                Path.GetFullPath(dialog.FileName))!);
            // A partial file left from an earlier aborted run is removed first, because File.Copy
            // without overwrite would throw on it.
            if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput);
            File.Copy(processed, temporaryOutput);
            token.ThrowIfCancellationRequested();
            // The final cancellation check comes before the move. Overwriting is allowed here
            // because the save dialog has already asked about replacing an existing file.
            File.Move(temporaryOutput, dialog.FileName, true);
            PostWork.End(eta);
            // The metadata file is written next to the saved video; IO errors are ignored because
            // the video itself is already in place.
            try
            {
                JsonObject result = new()
                {
                    ["original_file"] = Path.GetFullPath(chosenSource),
                    ["source_width"] = inspectedShape.Width,
                    ["source_height"] = inspectedShape.Height,
                    ["source_fps"] = inspectedShape.Fps,
                    ["source_frames"] = inspectedShape.Frames,
                    ["source_duration"] = inspectedShape.Duration,
                    ["output_file"] = Path.GetFullPath(dialog.FileName),
                    ["output_height"] = height,
                    ["realesrgan"] = esrgan.IsChecked == true,
                    ["realesrgan_model"] = esrgan.IsChecked == true ? modelName : "",
                    ["seedvr2_details"] = useSeedVr,
                    ["seedvr2_speed_mode"] = speedMode.SelectedIndex,
                    ["short_test_3s"] = shortTestOnly,
                    ["rife_interpolation"] = useRife,
                    ["rife_backend"] = useRife
                        ? rifeBackend.SelectedIndex == 0 ? "Vulkan" : "ComfyUI"
                        : "none",
                    ["vulkan_order"] = useRife && esrgan.IsChecked == true &&
                                      rifeBackend.SelectedIndex == 0
                        ? vulkanOrder.SelectedIndex == 1 ? "esrgan_then_rife" : "rife_then_esrgan"
                        : "not_applicable",
                    ["requested_fps"] = expectedFps,
                    ["verified_output_fps"] = actual.Fps,
                    ["verified_output_frames"] = actual.Frames,
                    ["frame_locked"] = !useRife,
                    ["original_unchanged"] = true
                };
                await File.WriteAllTextAsync(dialog.FileName + ".processing.json",
                    result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), token);
            }
            catch (IOException) { }
            eta?.CompleteSegment();
            progress.IsIndeterminate = false;
            progress.Value = 1;
            status.Text = $"Fertig: {dialog.FileName}\nOriginalvideo unverändert. Keine Projektsegmente überschrieben.";
        }
        catch (OperationCanceledException)
        {
            status.Text = "Bearbeitung abgebrochen. Originalvideo bleibt erhalten.";
        }
        catch (Exception error)
        {
            status.Text = $"Bearbeitung fehlgeschlagen: {error.Message}";
        }
        finally
        {
            // RefreshEta runs once more while eta is still set, so the final runtime stays on
            // screen after eta is cleared below.
            eta?.Stop(); timer.Stop(); RefreshEta();
            try { if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput); }
            catch (IOException) { }
            // The result has already been copied to the destination, so these are only working
            // files. Distinct drops repeats (the final and stage outputs are often the same path),
            // and the source path is skipped so the original is never deleted.
            foreach (string? output in new[] { finalOutput, stageOutput, fpsOutput }
                         .Where(f => !string.IsNullOrEmpty(f)).Distinct())
            {
                if (string.Equals(output, chosenSource, StringComparison.OrdinalIgnoreCase)) continue;
                try { if (File.Exists(output)) File.Delete(output!); }
                catch (IOException) { }
                // Each working output may have JSON side files with these suffixes next to it, and
                // they are removed along with it.
                foreach (string sidecar in new[]
                {
                    ".post.json", ".framelock.json", ".realesrgan.json"
                })
                {
                    try
                    {
                        if (File.Exists(output + sidecar)) File.Delete(output + sidecar);
                    }
                    catch (IOException) { }
                }
            }
            if (esrganPreview is not null)
            {
                try { if (File.Exists(esrganPreview)) File.Delete(esrganPreview); }
                catch (IOException) { }
            }
            // Disposed and set to null so a later click on cancel does nothing.
            cancellation?.Dispose();
            cancellation = null;
            // Called while eta is still set, so the progress bar does not switch to indeterminate;
            // eta is cleared afterwards.
            SetRunning(false);
            eta = null;
        }
    }

    /// <summary>
    /// Hours come from TotalHours so a run longer than a day does not wrap around: 26 h 5 min 3 s
    /// gives 26:05:03.
    /// </summary>
    internal static string FormatClock(TimeSpan value)
    {
        return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }

    private void RefreshEta()
    {
        if (eta is null) return;
        PostEtaSnapshot snapshot = eta.Snapshot();
        // PhaseRemaining is null until an estimate exists, and a placeholder is shown until then.
        string remaining = snapshot.PhaseRemaining is TimeSpan left
            ? "~ " + FormatClock(left)
            : "wird aus den verarbeiteten Bildern ermittelt";
        clockLine.Text = "Laufzeit: " + FormatClock(snapshot.Elapsed) + " · Restzeit (aktuelle Phase): " +
                         (snapshot.Finished ? "beendet" : remaining);
        // Counts appear only when the phase has a total, step time only after a full second, and a
        // stall note only after 30 s without progress reports.
        phaseLine.Text = snapshot.Phase +
                         (snapshot.Total > 0 ? $" · {snapshot.Done:0}/{snapshot.Total:0} {snapshot.Unit}" : "") +
                         (snapshot.StepElapsed.TotalSeconds >= 1 ? " · Schritt läuft seit " + FormatClock(snapshot.StepElapsed) : "") +
                         (snapshot.SinceActivity.TotalSeconds >= 30 ? " · letzte Fortschrittsmeldung vor " + FormatClock(snapshot.SinceActivity) : "");
        // A known total drives a determinate bar, for example Done 45 of Total 180 gives 0.25;
        // clamping keeps overshooting reports at 1.
        if (snapshot.Total > 0)
        {
            progress.IsIndeterminate = false;
            progress.Value = Math.Clamp(snapshot.Done / snapshot.Total, 0, 1);
            return;
        }
        // Without a total, the bar spins while a run is active and stops once it has ended.
        progress.IsIndeterminate = running;
    }

    private void UpdateEsrganState()
    {
        // Real-ESRGAN and AI details are mutually exclusive: turning Real-ESRGAN on disables AI
        // and clears its check, and turning it off only re-enables the box.
        bool v = esrgan.IsChecked == true;
        esrganModel.IsEnabled = v; esrganExe.IsEnabled = v; browseEsrgan.IsEnabled = v;
        ai.IsEnabled = !v;
        if (v) ai.IsChecked = false;
    }
    private void UpdateRifeVisibility()
    {
        // Only sets IsEnabled flags: the backend box needs 60 FPS, and the executable path
        // controls also need the Vulkan route.
        bool on = outputFps.SelectedIndex == 1;
        rifeBackend.IsEnabled = on;
        rifeExe.IsEnabled = on && rifeBackend.SelectedIndex == 0;
        browseRife.IsEnabled = on && rifeBackend.SelectedIndex == 0;
    }

    /// <summary>
    /// A separate copy of the inspected shape used only by UpdateFpsInfo; PickAsync clears it at
    /// the start of every pick and sets it after a successful probe.
    /// </summary>
    private VideoShape? inspectedShapeForFps;
    private TextBlock fpsInfo = null!;
    private TextBlock vulkanOrderLabel = null!;
    private ComboBox vulkanOrder = null!;
    private TextBlock vulkanOrderHint = null!;
    private TextBlock rifeParallelLabel = null!;
    private ComboBox rifeParallel = null!;
    private TextBlock rifeParallelHint = null!;

    /// <summary>
    /// Example: a 24 FPS source with 240 frames and 60 FPS chosen shows 240 → OutputCount(240, 24,
    /// 60) frames; with the original rate kept it only repeats the source rate.
    /// </summary>
    private void UpdateFpsInfo()
    {
        VideoShape? shape = inspectedShapeForFps;
        if (shape is null) return;
        bool convert = outputFps.SelectedIndex == 1;
        fpsInfo.Text = convert
            ? (shape.Fps >= 59.999 && Math.Abs(shape.Fps - 60.0) < 0.001
                ? "Quelle hat bereits 60 FPS: RIFE wird übersprungen; alle Einzelbilder bleiben erhalten."
                : $"Quelle: {shape.Fps:0.###} FPS → 60 FPS mit RIFE. {shape.Frames} → {PostProductionTiming.OutputCount(shape.Frames, shape.Fps, 60)} Bilder (bei konstanter Quellbildrate).")
            : $"Quelle: {shape.Fps:0.###} FPS; die Original-Bildrate bleibt unverändert.";
    }
    private void UpdateVulkanOrderVisibility()
    {
        // The same condition as the combined-pipeline branch in StartAsync, so the order and
        // parallelism controls appear only when they take effect.
        bool on = esrgan.IsChecked == true &&
                  outputFps.SelectedIndex == 1 && rifeBackend.SelectedIndex == 0;
        vulkanOrderLabel.Visibility = vulkanOrder.Visibility =
            vulkanOrderHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        rifeParallelLabel.Visibility = rifeParallel.Visibility =
            rifeParallelHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateShortTestState()
    {
        // The short test stays enabled only while AI or Real-ESRGAN is checked; otherwise it is
        // also unchecked so a stale tick cannot change the file name or the length processed.
        bool aiTest = ai.IsChecked == true || esrgan.IsChecked == true;
        shortTest.IsEnabled = aiTest;
        if (!aiTest) shortTest.IsChecked = false;
    }
    private string esrganModelName()
    {
        // Maps the combo index to the model id passed to the Real-ESRGAN stages; index 0, or -1 if
        // nothing is selected, falls back to realesrgan-x4plus.
        return esrganModel.SelectedIndex switch
        {
            1 => "realesr-animevideov3",
            2 => "realesrgan-x4plus-anime",
            _ => "realesrgan-x4plus"
        };
    }

    private void SetRunning(bool value)
    {
        // Applies the same rules as the Update* methods, joined with the running flag, so ending a
        // run restores each dependent control correctly. Start needs an inspected source, and
        // cancel is enabled only while a run is active.
        running = value;
        pick.IsEnabled = !value;
        targetHeight.IsEnabled = !value;
        sharpen.IsEnabled = !value;
        esrgan.IsEnabled = !value;
        esrganModel.IsEnabled = !value && esrgan.IsChecked == true;
        esrganExe.IsEnabled = !value && esrgan.IsChecked == true;
        browseEsrgan.IsEnabled = !value && esrgan.IsChecked == true;
        ai.IsEnabled = !value && esrgan.IsChecked != true;
        speedMode.IsEnabled = !value;
        shortTest.IsEnabled = !value && (ai.IsChecked == true || esrgan.IsChecked == true);
        outputFps.IsEnabled = !value;
        rifeBackend.IsEnabled = !value && outputFps.SelectedIndex == 1;
        rifeExe.IsEnabled = !value && outputFps.SelectedIndex == 1 && rifeBackend.SelectedIndex == 0;
        browseRife.IsEnabled = !value && outputFps.SelectedIndex == 1 && rifeBackend.SelectedIndex == 0;
        vulkanOrder.IsEnabled = !value;
        rifeParallel.IsEnabled = !value;
        strength.IsEnabled = !value;
        start.IsEnabled = !value && inspectedShape is not null;
        close.IsEnabled = !value;
        cancel.IsEnabled = value;
        // Spins while running before an ETA exists; once eta is set, RefreshEta decides whether
        // the bar is determinate.
        progress.IsIndeterminate = value && eta is null;
    }

    private void SaveSettings()
    {
        // Writes back every key the constructor reads, except the short-test flag; parallelism
        // gets +2 to reverse the constructor's -2, and strength is stored as the slider's double
        // value. Called before each run and when the window actually closes.
        project.Data["post_external_height"] = (int)targetHeight.SelectedItem!;
        project.Data["post_external_sharp"] = sharpen.IsChecked == true;
        project.Data["post_external_ai"] = ai.IsChecked == true;
        project.Data["post_realesrgan_enabled"] = esrgan.IsChecked == true;
        project.Data["post_realesrgan_model"] = esrganModel.SelectedIndex;
        project.Data["post_realesrgan_exe"] = esrganExe.Text.Trim();
        project.Data["post_seedvr_speed"] = speedMode.SelectedIndex;
        project.Data["post_external_rife"] = outputFps.SelectedIndex == 1;
        project.Data["post_external_rife_backend"] = rifeBackend.SelectedIndex;
        project.Data["post_external_vulkan_order"] = vulkanOrder.SelectedIndex;
        project.Data["post_external_rife_parallelism"] = rifeParallel.SelectedIndex + 2;
        project.Data["post_rife_vulkan_exe"] = rifeExe.Text.Trim();
        project.Data["post_external_strength"] = strength.Value;
    }

}
