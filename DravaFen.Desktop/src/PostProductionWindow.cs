/*
 * Builds a post-production window in code: a segment list on top, three tabs (direct export, short
 * preview, enhancement), and a shared progress area at the bottom. Every long job follows the same
 * pattern. It saves the settings into project data, locks the controls, creates a cancellation
 * source linked to the parent token, and restarts the remaining-time estimator. It then calls the
 * external tool services and releases everything in a finally block. Enhancement fills `results`
 * with verified segment files, and the export handler only joins those. A shared flag blocks
 * closing while a job runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

/// <summary>
/// The whole UI is assembled in the constructor with no XAML. The fields hold only the controls and
/// run state that the handlers and helper methods share after construction.
/// </summary>
public sealed class PostProductionWindow : Window
{
    private DravaFen.Domain.ProjectDocument project;
    private IReadOnlyList<PostProductionInput> inputs;
    private TextBlock strengthLabel, modelCaption, vulkanOrderLabel, vulkanOrderHint, rifeParallelLabel, rifeParallelHint, clockLine, phaseLine;
    private Slider strength;
    private ComboBox enhancementChoice, esrganModel, vulkanOrder, rifeParallel, frameHeight, previewMode, previewLength, height, joinWindow;
    private CheckBox sixty, reuse, frameSharp, frameDetails, details, joins;
    private Button directExport, preview, process, frameLock, esrganButton, browseEsrgan, export, close, cancel;
    private TextBox esrganExe, status;
    private ProgressBar bar;
    /// <summary>
    /// Maps a segment's Row.Index to its enhanced, already checked file. It is cleared whenever a
    /// setting that changes the result is edited, so export cannot mix outputs from different
    /// settings.
    /// </summary>
    private Dictionary<int,string> results;
    /// <summary>
    /// Estimator for the current job. It is null until the first RestartEta, and UpdateEtaLine
    /// returns early while it is null.
    /// </summary>
    private PostProductionEta? eta;
    /// <summary>
    /// `exporting` switches the phase line from per-segment wording to whole-export wording.
    /// `running` is set only through SetRunning and decides whether closing is allowed.
    /// </summary>
    private bool exporting, running;
    private DispatcherTimer timer;
    private Progress<RenderProgress> rawProgress;
    /// <summary>
    /// Cancellation source for the one job that is running. Each handler creates it linked to the
    /// parent token, then disposes it and sets it to null in its finally block, so the Cancel
    /// button does nothing between jobs.
    /// </summary>
    private CancellationTokenSource? active;
    /// <summary>
    /// Target file chosen in the "Bearbeiten und exportieren" dialog. It is handed from the process
    /// handler to the export handler, which takes it once and sets it back to null.
    /// </summary>
    private string? pendingEnhancedExportPath;

    /// <summary>
    /// `ffmpeg` and `ffprobe` are tool paths passed to every service. `parent` cancels all jobs
    /// together with the window's own Cancel button. `save` is awaited after each finished segment
    /// so new versions are stored before the next one starts.
    /// </summary>
    public PostProductionWindow(DravaFen.Domain.ProjectDocument project, IReadOnlyList<PostProductionInput> inputs, string ffmpeg, string ffprobe, CancellationToken parent, Func<Task> save)
    {
        this.project=project;this.inputs=inputs;
        Title="Postproduktion und Export"; Width=980;
        // Gesamtfenster auf kleinen Notebookbildschirmen vollständig sichtbar halten.
        var work=SystemParameters.WorkArea;
        const double preferredHeight=840;
        // Caps the window at 94 % of the usable screen height. For example, a work area of 768 px
        // gives 721.9 px instead of the preferred 840.
        Height=Math.Min(preferredHeight,work.Height*0.94);
        MinWidth=750; MinHeight=540; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var list=new ListBox{MaxHeight=150};
        // Each entry shows the segment index padded to three digits plus the file name, for
        // example 7 becomes "007 · clip.mp4". The full path is in the tooltip.
        foreach(var i in inputs)list.Items.Add(new TextBlock{Text=$"{i.Row.Index:000} · {Path.GetFileName(i.Video)}",ToolTip=i.Video});
        var source=new StackPanel{Margin=new Thickness(14)}; source.Children.Add(new Expander{Header=$"Exportquellen · {inputs.Count} Segmente",Content=list,IsExpanded=true});
        source.Children.Add(new TextBlock{Text="1 · Ohne KI exportieren   2 · Kurze Vorschau prüfen   3 · Optional Bildqualität verbessern. Die Originalsegmente bleiben erhalten.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)});
        // Counts adjacent segment pairs (i, i+1) that form a cut whose mode is a transition mode.
        // Four inputs give three pairs to check. With zero or one input, Math.Max keeps the range
        // empty, so the count is 0.
        int configuredCuts=Enumerable.Range(0,Math.Max(0,inputs.Count-1)).Count(i=>PostProductionCutTransitions.IsCut(project,inputs[i].Row,inputs[i+1].Row)&&PostProductionCutTransitions.IsTransitionMode(PostProductionCutTransitions.Mode(project,inputs[i].Row)));
        source.Children.Add(new TextBlock{Text=$"Schnitt-Überblendungen: {configuredCuts} gewählt (Einstellungen aus der Segmentliste). Fortsetzungen und Auswahllücken bleiben unverändert.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)});

        var options=new StackPanel{Margin=new Thickness(12)};
        // The stored height is cast to int so it can match the boxed int items. A stored value
        // outside {720, 1080} leaves no selection, and the next line falls back to the first item.
        height=new ComboBox{ItemsSource=new[]{720,1080},SelectedItem=(int)project.Data.Number("post_height",720),Width=150,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        if(height.SelectedIndex<0)height.SelectedIndex=0;
        options.Children.Add(new TextBlock{Text="Zielhöhe (bisherige KI-Nachbearbeitung)"});options.Children.Add(height);
        frameHeight=new ComboBox{ItemsSource=new[]{720,1080,1440,2160,4320},SelectedItem=(int)project.Data.Number("post_framelock_height",1080),Width=150,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        // An unknown stored FrameLock height such as 900 matches no item, so 1080 is selected
        // instead. Later code casts SelectedItem to int and needs a selection.
        if(frameHeight.SelectedIndex<0)frameHeight.SelectedItem=1080;frameSharp=new CheckBox{Content="Dezente Kantenschärfung (keine KI-Details)",IsChecked=project.Data.Flag("post_framelock_sharp"),Margin=new Thickness(0,5,0,4)};
        options.Children.Add(new TextBlock{Text="FrameLock / Real-ESRGAN – 720p, 1080p, 1440p, 4K oder 8K",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,3)});
        frameDetails=new CheckBox{Content="Optional: zuerst KI-Details mit SeedVR2 bis 1080p erzeugen (langsam, ComfyUI erforderlich)",IsChecked=project.Data.Flag("post_framelock_ai"),Margin=new Thickness(0,5,0,4)};options.Children.Add(frameHeight);options.Children.Add(frameSharp);options.Children.Add(frameDetails);
        string[] realModels={"Realfilm – realesrgan-x4plus","Anime-Video – realesr-animevideov3","Anime-Zeichnung – realesrgan-x4plus-anime"};
        // The stored model index is clamped to 0–2, so an out-of-range value still selects a valid
        // model.
        esrganModel=new ComboBox{ItemsSource=realModels,SelectedIndex=Math.Clamp((int)project.Data.Number("post_realesrgan_model"),0,2),MinWidth=380,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,3,0,4)};
        esrganExe=new TextBox{Text=project.Data.Text("post_realesrgan_exe"),MinWidth=340};
        browseEsrgan=new Button{Content="Real-ESRGAN-EXE wählen …",Padding=new Thickness(8,4,8,4)};
        browseEsrgan.Click+=(_,_)=>{};
        var esrganPath=new DockPanel{LastChildFill=true};DockPanel.SetDock(browseEsrgan,Dock.Right);esrganPath.Children.Add(browseEsrgan);esrganPath.Children.Add(esrganExe);
        options.Children.Add(new TextBlock{Text="Real-ESRGAN – Film und Anime (lokal, ohne ComfyUI)",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,3)});
        options.Children.Add(esrganModel);
        options.Children.Add(new TextBlock{Text="Zielhöhe oben unter FrameLock auswählen. Real-ESRGAN wird automatisch aus dem DravaFen-Installationsordner geladen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)});
        options.Children.Add(new TextBlock{Text="1:1-Bildfolge: gleiche Frames, gleiche Reihenfolge, gleiche Bildrate und Dauer. 240p enthält nicht genügend Informationen, um verlorene Details wirklich zurückzuholen. Für optionale KI-Details erst die SeedVR2-Bearbeitung bis 1080p nutzen; sie kann erfundene Details und Flackern verursachen. Die Bildtreue-Hochskalierung erzeugt keine neuen Bewegungen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)});
        details=new CheckBox{Content="Details mit SeedVR2 verbessern",IsChecked=project.Data.Flag("post_details"),Margin=new Thickness(0,12,0,6)};sixty=new CheckBox{Content="60 fps mit RIFE berechnen (Vulkan bei Real-ESRGAN)",IsChecked=project.Data.Flag("post_sixty",true)};
        options.Children.Add(details);options.Children.Add(sixty);
        strength=new Slider{Minimum=0,Maximum=100,Value=Math.Clamp(project.Data.Number("post_detail_strength",35),0,100),Width=200,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};strengthLabel=new TextBlock{Text=$"KI-Detailanteil: {strength.Value:0} % (Farbe/Helligkeit am Original verankert)"};
        strength.ValueChanged+=(_,_)=>strengthLabel.Text=$"KI-Detailanteil: {strength.Value:0} % (Farbe/Helligkeit am Original verankert)";options.Children.Add(strengthLabel);options.Children.Add(strength);
        reuse=new CheckBox{Content="Vorhandene passende KI-Ergebnisse als Detailquelle wiederverwenden",IsChecked=project.Data.Flag("post_reuse_ai",true)};options.Children.Add(reuse);
        joins=new CheckBox{Content="Fortsetzungen beim Export mit RIFE verbinden",IsChecked=project.Data.Flag("post_joins",true),Margin=new Thickness(0,10,0,4)};
        joinWindow=new ComboBox{ItemsSource=new[]{80,120,200},SelectedItem=(int)project.Data.Number("post_join_ms",120),Width=150,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};if(joinWindow.SelectedIndex<0)joinWindow.SelectedItem=120;
        options.Children.Add(joins);options.Children.Add(new TextBlock{Text="Anschlussfenster je Seite (Millisekunden)"});options.Children.Add(joinWindow);options.Children.Add(new TextBlock{Text="Empfohlen: 120 ms. Ersetzt wenige Bilder an Fortsetzungen, ohne die Dauer zu ändern. Schnitte und Lücken in der Auswahl bleiben getrennt. Stark abweichende Bilder werden übersprungen und im Prüfbericht neben dem Export vermerkt. Die Korrektur erscheint im exportierten Gesamtvideo, nicht in den einzelnen Segmentversionen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)});
        options.Children.Add(new TextBlock{Text="Module: Unterstützt werden die nativen SeedVR2-/RIFE-Knoten von Comfy und die entsprechenden Erweiterungen. Native Zwischenbilder benötigen ein RIFE-Modell unter models/frame_interpolation. Reiner MP4-Export / Skalierung benötigt nur vorhandenes FFmpeg. Exportformat: 16:9, H.264/AAC; bei abweichendem Seitenverhältnis mit Rand. Die Anschlusskorrektur benötigt ebenfalls RIFE. Für durchgehend 60 fps zuerst die Auswahl nachbearbeiten; der Export allein ergänzt Zwischenbilder nur an den Fortsetzungen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)});

        // The method picker starts on Real-ESRGAN (index 1) and is not restored from project data.
        // From here on, the panel built above is rearranged: the controls that are no longer used
        // are removed and the essential ones are inserted at fixed positions at the top.
        enhancementChoice=new ComboBox{ItemsSource=new[]{"Bildtreu 1:1 (FrameLock)","Real-ESRGAN (Realfilm/Anime)","SeedVR2 (max. 1080p)"},SelectedIndex=1,Width=370,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,4,0,9)};options.Children.Remove(height);
        // Removes the old labels by matching the start of their text. ToArray takes a snapshot
        // first, because removing children while enumerating the live collection would throw.
        foreach(var t in options.Children.OfType<TextBlock>().Where(t=>t.Text.StartsWith("Zielhöhe (bisherige")||t.Text.StartsWith("FrameLock / Real-ESRGAN")||t.Text.StartsWith("Real-ESRGAN –")||t.Text.StartsWith("Zielhöhe oben")||t.Text.StartsWith("1:1-Bildfolge:")).ToArray()){options.Children.Remove(t);}
        options.Children.Remove(frameSharp);options.Children.Remove(frameDetails);options.Children.Remove(details);options.Children.Remove(strengthLabel);options.Children.Remove(strength);options.Children.Remove(reuse);options.Children.Remove(joins);options.Children.Remove(joinWindow);options.Children.Remove(esrganModel);
        options.Children.Insert(0,new TextBlock{Text="Verfahren",FontWeight=FontWeights.SemiBold});options.Children.Insert(1,enhancementChoice);
        options.Children.Insert(2,new TextBlock{Text="Zielhöhe",FontWeight=FontWeights.SemiBold});
        options.Children.Remove(frameHeight);options.Children.Insert(3,frameHeight);
        options.Children.Insert(4,new TextBlock{Text="4K/60 fps mit Real-ESRGAN: Erst Segmentblenden und Gesamtfilm, danach die unten gewählte Vulkan-Reihenfolge. Ein Klick, keine segmentweise Verarbeitung.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,10)});
        vulkanOrderLabel=new TextBlock{Text="Vulkan-Verarbeitungsreihenfolge (4K / 60 fps)",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,9,0,3)};
        vulkanOrder=new ComboBox{ItemsSource=new[]{"Standard: RIFE 720p → Real-ESRGAN 4K (bewährt)","Test: Real-ESRGAN 4K → RIFE 4K (weniger Upscaling-Bilder)"},SelectedIndex=Math.Clamp((int)project.Data.Number("post_vulkan_order"),0,1),MinWidth=490,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,3)};
        vulkanOrderHint=new TextBlock{Text="Testmodus: RIFE verarbeitet große 4K-Bilder und kann mehr als 12 GB VRAM benötigen. Zuerst nur ein 10-Sekunden-Segment testen. Originale bleiben erhalten.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
        options.Children.Insert(5,vulkanOrderLabel);options.Children.Insert(6,vulkanOrder);options.Children.Insert(7,vulkanOrderHint);
        rifeParallelLabel=new TextBlock{Text="RIFE Vulkan – parallele Bildverarbeitung",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,9,0,3)};
        rifeParallel=new ComboBox{ItemsSource=new[]{"2 – Sicher (Standard)","3 – 12-GB-optimiert (Test)","4 – Hohe Leistung (Test)","5 – Maximalleistung (Test)","6 – Experimentell, >16 GB empfohlen"},SelectedIndex=Math.Clamp((int)project.Data.Number("post_rife_parallelism",2)-2,0,4),MinWidth=390,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,3)};
        rifeParallelHint=new TextBlock{Text="Steuert RIFEs -j Laden:Berechnen:Speichern. 3 ist keine garantierte 12-GB-Grenze. Höhere Werte können mehr VRAM benötigen oder langsamer sein; mit 10 Sekunden testen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
        options.Children.Insert(8,rifeParallelLabel);options.Children.Insert(9,rifeParallel);options.Children.Insert(10,rifeParallelHint);
        // Inserting at 5 and 6 pushes the Vulkan and RIFE blocks down by two. The final order is:
        // method, target height, 4K hint, model picker, Vulkan order, RIFE parallelism, then the
        // remaining controls such as the 60 fps box.
        modelCaption=new TextBlock{Text="Real-ESRGAN-Modell",Margin=new Thickness(0,4,0,2)};options.Children.Insert(5,modelCaption);options.Children.Insert(6,esrganModel);
        
        // Shows the model picker only for Real-ESRGAN. Vulkan order and RIFE parallelism appear
        // only for Real-ESRGAN with 60 fps, the combination that takes the whole-film path in the
        // process handler. SeedVR2 is limited to at most 1080p.
        void SetupVisibility(){
            bool realEsrgan=enhancementChoice.SelectedIndex==1;
            modelCaption.Visibility=esrganModel.Visibility=realEsrgan?Visibility.Visible:Visibility.Collapsed;
            bool vulkan=realEsrgan&&(sixty.IsChecked??false);
            vulkanOrderLabel.Visibility=vulkanOrder.Visibility=vulkanOrderHint.Visibility=vulkan?Visibility.Visible:Visibility.Collapsed;
            rifeParallelLabel.Visibility=rifeParallel.Visibility=rifeParallelHint.Visibility=vulkan?Visibility.Visible:Visibility.Collapsed;
            if(enhancementChoice.SelectedIndex==2&&frameHeight.SelectedItem is int v&&v>1080)frameHeight.SelectedItem=1080;
        }
        // Any change of method, height, 60 fps, Vulkan order or parallelism clears `results`.
        // Segments verified under the old settings must be recalculated before export.
        enhancementChoice.SelectionChanged+=(_,_)=>{SetupVisibility();results.Clear();};
        // Setting SelectedItem inside its own SelectionChanged raises the event again. The second
        // pass sees 1080 and stops, so the recursion ends after one step.
        frameHeight.SelectionChanged+=(_,_)=>{if(enhancementChoice.SelectedIndex==2&&frameHeight.SelectedItem is int v&&v>1080)frameHeight.SelectedItem=1080;results.Clear();};
        sixty.Checked+=(_,_)=>{results.Clear();SetupVisibility();};sixty.Unchecked+=(_,_)=>{results.Clear();SetupVisibility();};vulkanOrder.SelectionChanged+=(_,_)=>{results.Clear();};rifeParallel.SelectionChanged+=(_,_)=>{results.Clear();};
        SetupVisibility();

        var actions=new StackPanel{Margin=new Thickness(16)};
        var processRow=new WrapPanel{Margin=new Thickness(0,10,0,4)};process=new Button{Content="Bearbeiten und exportieren",Padding=new Thickness(12,8,12,8),MinHeight=36,Margin=new Thickness(0,4,10,4)};processRow.Children.Add(process);options.Children.Add(processRow);
        preview=new Button{Content="3 s Vorschau",Margin=new Thickness(0,0,8,0)};frameLock=new Button{Content="Bildtreu 1:1 hochskalieren",Margin=new Thickness(8,0,0,0)};esrganButton=new Button{Content="Real-ESRGAN (Realfilm/Anime)",Margin=new Thickness(8,0,0,0)};export=new Button{Content="Export (intern)",Margin=new Thickness(8,0,0,0)};cancel=new Button{Content="Abbrechen",IsEnabled=false,Margin=new Thickness(8,0,0,0)};close=new Button{Content="Schließen",Margin=new Thickness(8,0,0,0)};
        foreach(var b in new[]{frameLock,esrganButton,export})processRow.Children.Add(b);
        preview.Content="3 s Vorschau berechnen";preview.Padding=new Thickness(12,8,12,8);actions.Children.Add(preview);
        var row=new WrapPanel();foreach(var b in new[]{cancel,close}){b.Padding=new Thickness(12,6,12,6);row.Children.Add(b);}
        var bottom=new StackPanel{Margin=new Thickness(16,4,16,12)};bottom.Children.Add(row);
        bar=new ProgressBar{Height=14,Minimum=0,Maximum=1,Margin=new Thickness(0,12,0,6)};status=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=100,Text="Bereit. Für erste Tests 720p und wenige Segmente wählen."};
        clockLine=new TextBlock{Text="Laufzeit: — · Restzeit: —",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.Bold};
        phaseLine=new TextBlock{Text="Noch kein Auftrag gestartet.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,6)};
        bottom.Children.Add(bar);bottom.Children.Add(clockLine);bottom.Children.Add(phaseLine);bottom.Children.Add(status);

        var tabs=new TabControl{Margin=new Thickness(12,0,12,0)};
        var directPanel=new StackPanel{Margin=new Thickness(16)};
        directPanel.Children.Add(new TextBlock{Text="Gesamtvideo ohne KI-Nachbearbeitung",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,10)});
        directPanel.Children.Add(new TextBlock{Text="Verbindet die gewählten Segmentvideos in ihrer Reihenfolge mit der Musikspur. Ohne SeedVR2, Real-ESRGAN, RIFE und Anschlusskorrektur. Das erste Segment bestimmt Hoch- oder Querformat. Abweichende Clips werden bei Bedarf verkleinert und mit schwarzen Rändern eingepasst.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
        directPanel.Children.Add(new TextBlock{Text="Auflösung: 1280 × 720 im Querformat, 720 × 1280 im Hochformat. Die Bildrate richtet sich nach dem ersten Segment.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
        directExport=new Button{Content="Gesamtvideo direkt als MP4 exportieren",Padding=new Thickness(16,10,16,10),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,MinHeight=42};directPanel.Children.Add(directExport);
        directPanel.Children.Add(new TextBlock{Text="Die Segmentblenden aus der Postproduktionsliste werden beim Export berücksichtigt. Kein Upscaling und keine Bildinterpolation.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)});
        tabs.Items.Add(new TabItem{Header="1 · Direktexport",Content=new ScrollViewer{Content=directPanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        actions.Children.Insert(0,new TextBlock{Text="Vorschau eines kurzen Ausschnitts",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)});
        actions.Children.Insert(1,new TextBlock{Text="Erstes ausgewähltes Segment für 3, 5 oder 10 Sekunden. Methode und Zielhöhe aus „Verbessern“. Die Testvorschau nutzt dieselbe Methode, Zielhöhe und RIFE-Einstellung wie „Verbessern“.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
        previewMode=new ComboBox{ItemsSource=new[]{"Original (ohne Nachbearbeitung)","Gewähltes Verfahren + Zielhöhe + optionale RIFE-60-fps"},SelectedIndex=0,Width=410,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,10)};actions.Children.Insert(2,previewMode);
        previewLength=new ComboBox{ItemsSource=new[]{3,5,10},SelectedItem=3,Width=130,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,10)};
        actions.Children.Insert(3,new TextBlock{Text="Vorschaudauer (Sekunden)",Margin=new Thickness(0,0,0,3)});actions.Children.Insert(4,previewLength);
        actions.Children.Insert(5,new TextBlock{Text="Die Originalsegmente werden bei einer Vorschau nicht ersetzt.",Margin=new Thickness(0,0,0,12)});
        tabs.Items.Add(new TabItem{Header="2 · Vorschau",Content=new ScrollViewer{Content=actions,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        var intro=new StackPanel{Margin=new Thickness(12,12,12,0)};
        intro.Children.Add(new TextBlock{Text="Bildverbesserung und Export in einem Schritt",FontSize=18,FontWeight=FontWeights.SemiBold});
        intro.Children.Add(new TextBlock{Text="Wähle Methode und Zielhöhe. Schritt 1 berechnet alle Ergebnisse; Schritt 2 exportiert ausschließlich geprüfte Ergebnisse.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,10)});
        var notes=new StackPanel{Margin=new Thickness(8)};
        // Any text block longer than 160 characters moves from the options panel into the
        // collapsed notes expander. The length threshold alone decides which hints stay visible
        // inline.
        foreach(var note in options.Children.OfType<TextBlock>().Where(t=>t.Text.Length>160).ToArray()){options.Children.Remove(note);notes.Children.Add(note);}
        options.Children.Add(new Expander{Header="Technische Hinweise und Erklärungen",IsExpanded=false,Margin=new Thickness(0,14,0,0),Content=notes});
        var improve=new StackPanel();improve.Children.Add(intro);improve.Children.Add(options);
        tabs.Items.Add(new TabItem{Header="3 · Verbessern",Content=new ScrollViewer{Content=improve,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        // DockPanel docks children in the order they are added. The segment list goes on top and
        // the progress area at the bottom, and the tab control, added last, fills the rest.
        var root=new DockPanel();DockPanel.SetDock(source,Dock.Top);root.Children.Add(source);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);root.Children.Add(tabs);
        Content=root;

        results=new Dictionary<int,string>();
        running=false;
        active=null;
        eta=null;
        exporting=false;
        // The one-second timer keeps the elapsed and remaining times moving even while a tool
        // reports no progress. It is stopped when the window closes.
        timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        timer.Tick+=(_,_)=>UpdateEtaLine();
        Closed+=(_,_)=>timer.Stop();
        // Progress<T> captures the UI synchronization context here in the constructor, so OnEta
        // runs on the UI thread even when services report from worker threads.
        rawProgress=new Progress<RenderProgress>(OnEta);
        // Cancels only the running job. Because `active` is linked to `parent`, cancelling the
        // parent token stops the job as well.
        cancel.Click+=(_,_)=>active?.Cancel();
        close.Click+=(_,_)=>Close();

        // While a job runs, closing is refused. Instead the job is cancelled and the user has to
        // close again after it finishes. Settings are saved only when closing is actually allowed.
        Closing += (_, e) => { if(!running) SaveProject(); if(running) { active?.Cancel(); e.Cancel = true; status.Text = "Abbruch läuft; bitte auf das Ende des Auftrags warten …"; } };

        frameLock.Click += async (_,_) => {
            // All job handlers begin in this order. Save the settings, lock the UI, create a fresh
            // linked token, then set the phase-line mode, all before the first await.
            SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=false;
            // One ETA entry per segment, weighted by its duration. Math.Max gives zero-length rows
            // 0.001 s so they still count as a step.
            RestartEta(inputs.Select(i=>Math.Max(.001,i.Row.Duration)).ToArray());
            try {
                var converter=new FrameLockedUpscale(ffmpeg,ffprobe);
                // With SeedVR2 details enabled, each segment is first enhanced at 1080p. If that
                // produced a new file and the target height is 1080, the SeedVR2 file is already
                // the result. Otherwise FrameLock scales the prepared or original file to the
                // chosen height. `save` runs per segment, so finished versions survive a later
                // cancel.
                for(int index=0;index<inputs.Count;index++){var item=inputs[index];eta?.BeginSegment(item.Row.Index,index+1);var sourceVideo=item.Video;if(frameDetails.IsChecked==true){status.Text=$"Segment {item.Row.Index:000}: SeedVR2-Details zuerst in 1080p vorbereiten …";sourceVideo=await new PostProductionService(ffmpeg,ffprobe).ProcessAsync(project,item.Row,item.Video,1080,true,false,eta,active.Token,.30,false,true,true,3);}var output=sourceVideo!=item.Video&&(int)frameHeight.SelectedItem==1080?sourceVideo:await converter.ProcessAsync(project,item.Row,sourceVideo,(int)frameHeight.SelectedItem!,frameSharp.IsChecked==true,eta,active.Token);eta?.CompleteSegment();status.Text=$"Segment {item.Row.Index:000} bildtreu vergrößert. Neue Version: {output}";
                await save();}
                bar.Value=1;status.Text="FrameLock abgeschlossen. Alle Originalsegmente unverändert. Neue Versionen unter Produktion auswählen.";
            }catch(OperationCanceledException){status.Text="FrameLock abgebrochen. Bereits fertige Einzelversionen bleiben erhalten.";}
            catch(Exception ex){status.Text=ex.Message;}
            finally{StopEta();active.Dispose();active=null;SetRunning(false);}
        };

        esrganButton.Click += async (_,_) => {
            // Real-ESRGAN startet stets aus dem gepackten
            // Programmordner von DravaFen heraus, unabhängig
            // vom benutzerseitig konfigurierten Tool-Pfad.
            string bundledEsrgan;
            // The bundled Real-ESRGAN path is resolved before any state changes. If it fails, the
            // handler only reports the message and returns without locking the UI.
            try{bundledEsrgan=BundledVideoTools.RealEsrgan();}
            catch(Exception ex){status.Text=ex.Message;return;}
            // Maps the picker index to the model name. Index 0 or any other value uses
            // realesrgan-x4plus, and the same mapping is repeated in the other handlers.
            string model=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};
            SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=false;
            RestartEta(inputs.Select(i=>Math.Max(.001,i.Row.Duration)).ToArray());
            try {
                var converter=new RealEsrganUpscale(ffmpeg,ffprobe);
                for(int index=0;index<inputs.Count;index++){var item=inputs[index];eta?.BeginSegment(item.Row.Index,index+1);status.Text=$"Segment {item.Row.Index:000}: Real-ESRGAN ({model}) …";var output=await converter.ProcessAsync(project,item.Row,item.Video,bundledEsrgan,model,(int)frameHeight.SelectedItem!,eta,active.Token);eta?.CompleteSegment();status.Text=$"Segment {item.Row.Index:000} erfolgreich verarbeitet: {output}";
                await save();}
                bar.Value=1;status.Text="Real-ESRGAN abgeschlossen. Neue Segmentversionen in der Produktion auswählen; Originale unverändert.";
            }catch(OperationCanceledException){status.Text="Real-ESRGAN abgebrochen; fertige Segmentversionen bleiben erhalten.";}
            catch(Exception ex){status.Text="Real-ESRGAN: "+ex.Message;}
            finally{StopEta();active.Dispose();active=null;SetRunning(false);}
        };
        pendingEnhancedExportPath=null;
        // The save dialog comes first, so cancelling it changes nothing. The chosen path is kept
        // in a field because the final joining step runs later in the export handler.
        process.Click += async (_,_) => {
            var dialog=new SaveFileDialog{Filter="MP4-Video|*.mp4",FileName="DravaFen_4K_Export.mp4"};
            if(dialog.ShowDialog(this)!=true)return;
            pendingEnhancedExportPath=dialog.FileName;
            // Nur Real-ESRGAN mit 60 fps: Zuerst Segmentblenden und kompletten Gesamtfilm anfertigen,
            // anschließend global in der gewählten
            // Vulkan-Reihenfolge verarbeiten. Ein einziger Klick.
            if(enhancementChoice.SelectedIndex==1&&sixty.IsChecked==true){
                // The path is moved into a local and the field is cleared, so the export handler
                // can never reuse this target.
                string finalPath=pendingEnhancedExportPath!;pendingEnhancedExportPath=null;
                SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=true;
                // The whole film counts as one ETA entry whose weight is the sum of all segment
                // durations.
                RestartEta(new[]{inputs.Sum(i=>Math.Max(.001,i.Row.Duration))});
                eta?.BeginSegment(inputs[0].Row.Index,1);
                // A GUID-named folder keeps parallel or repeated runs apart. The finally block
                // deletes it, whatever the outcome.
                string masterDir=Path.Combine(project.WorkDirectory("postproduction"),"fullfilm_master_"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(masterDir);
                try{
                    var inspector=new FaceSwitchService(ffmpeg,ffprobe,"");
                    var format=await inspector.ShapeAsync(inputs[0].Video,active.Token);
                    // Only the first segment is inspected. Rounding accepts common near rates:
                    // 29.97 becomes 30 (difference 0.03) and 23.976 becomes 24. A source at 24.2
                    // rounds to 24, but the 0.2 difference exceeds 0.12 and is rejected. A 25 fps
                    // source is refused outright.
                    int inputFps=(int)Math.Round(format.Fps);
                    if(inputFps is not (24 or 30))throw new InvalidDataException($"Gesamtfilm-RIFE benötigt 24 oder 30 fps im Ausgangsmaterial, gefunden: {format.Fps:0.###} fps.");
                    if(Math.Abs(format.Fps-inputFps)>.12)throw new InvalidDataException("Ausgangsmaterial benötigt eine konstante Bildrate (24/30 fps).");
                    int inputHeight=format.Height;
                    int masterOutputHeight=(int)frameHeight.SelectedItem!;
                    // The pipeline only scales up. For example, a 1080p source with a 720 target
                    // is rejected before any work starts.
                    if(masterOutputHeight<inputHeight)throw new InvalidDataException("Die gewünschte Zielhöhe liegt unter der Originalauflösung.");
                    string model=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};
                    string master=Path.Combine(masterDir,"master_mit_segmentblenden.mp4");
                    status.Text="Schritt 1/2: 720p-Master erstellen – Segmentblenden vor RIFE anwenden …";
                    var masterInputs=inputs.Select(i=>new PostProductionInput(i.Row,i.Video)).ToArray();
                    // The master keeps the source height and rounded frame rate, so RIFE and
                    // Real-ESRGAN see unscaled frames with the transitions already in place.
                    await new PostProductionExport(ffmpeg,ffprobe,null).ExportAsync(project,masterInputs,master,inputHeight,inputFps,eta,active.Token,false,120);
                    status.Text=vulkanOrder.SelectedIndex==1 ? "Schritt 2/2: Testmodus · Real-ESRGAN zuerst, dann RIFE 4K …" : "Schritt 2/2: Standard · RIFE Vulkan, dann Real-ESRGAN Vulkan …";
                    // Index 1 of the order picker reverses the order to Real-ESRGAN first. The
                    // parallelism passed is the picker index plus 2, so the five entries map to
                    // 2–6.
                    string gpuResult=await new RifeRealEsrganVulkanPipeline(ffmpeg,ffprobe).ProcessExternalAsync(project,master,BundledVideoTools.Rife(),BundledVideoTools.RealEsrgan(),model,masterOutputHeight,eta,active.Token,vulkanOrder.SelectedIndex==1,rifeParallel.SelectedIndex+2);
                    var finalInfo=await inspector.ShapeAsync(gpuResult,active.Token);
                    // The result must have exactly the target height and 60 fps within 0.12. Its
                    // duration is compared with the master only if those pass, and it may differ
                    // by at most 0.06 s.
                    bool invalid=finalInfo.Height!=masterOutputHeight||Math.Abs(finalInfo.Fps-60)>.12;
                    if(!invalid)invalid=Math.Abs(finalInfo.Duration-(await inspector.ShapeAsync(master,active.Token)).Duration)>.06;
                    if(invalid)throw new InvalidDataException($"4K/60fps-Ausgabekontrolle fehlgeschlagen: {finalInfo.Width}x{finalInfo.Height} · {finalInfo.Fps:0.###} fps.");
                    // The checked file is moved over the chosen target, replacing any existing
                    // file there. A failed check throws before this line, so the target is never
                    // written with an unchecked result.
                    File.Move(gpuResult,finalPath,true);
                    eta?.CompleteSegment();bar.Value=1;status.Text=$"Gesamtfilm gespeichert: {finalInfo.Width}x{finalInfo.Height}, {finalInfo.Fps:0.###} fps · {finalPath}";
                }catch(OperationCanceledException){status.Text="Gesamtfilm-Bearbeitung abgebrochen. Rohsegmente unverändert.";}
                catch(Exception ex){status.Text="Gesamtfilm-Bearbeitung fehlgeschlagen: "+ex.Message;}
                finally{StopEta();active.Dispose();active=null;SetRunning(false);try{if(Directory.Exists(masterDir))Directory.Delete(masterDir,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
                return;
            }
            // `shouldExport` is set only after every segment has passed its check. The export is
            // started after the finally block, once `active` has been disposed and the UI
            // released.
            bool shouldExport=false;SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=false;
            RestartEta(inputs.Select(i=>Math.Max(.001,i.Row.Duration)).ToArray());
            int targetHeight=(int)frameHeight.SelectedItem!;
            // 0 means "keep the source frame rate". The checks below compare against the original
            // rate in that case.
            int targetFps=sixty.IsChecked==true ? 60 : 0;
            int methodIndex=enhancementChoice.SelectedIndex;
            // Clearing up front means a run that fails halfway leaves only the segments it
            // verified. The export handler's completeness check then refuses to join them.
            results.Clear();
            try {
                var inspector=new FaceSwitchService(ffmpeg,ffprobe,"");
                string modelName=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};
                // The bundled executable is looked up only for Real-ESRGAN, so a missing bundle
                // does not stop FrameLock or SeedVR2.
                string esrganExe = methodIndex==1 ? BundledVideoTools.RealEsrgan() : "";
                for(int index=0;index<inputs.Count;index++)
                {
                    // Cancellation is checked at the start of each segment, so a cancel between
                    // two tool calls stops before the next segment begins.
                    active.Token.ThrowIfCancellationRequested();
                    var item=inputs[index];eta?.BeginSegment(item.Row.Index,index+1);
                    var originalShape=await inspector.ShapeAsync(item.Video,active.Token);
                    string file=item.Video;
                    // 24/30-fps-Quellmaterial: RIFE liefert zuerst
                    // echte Zwischenbilder (echte 60 fps). Alle
                    // Verfahren arbeiten danach auf der neuen Datei.
                    if(targetFps==60&&Math.Abs(originalShape.Fps-60d)>.1)
                    {
                        if(Math.Abs(originalShape.Fps-24)>.1
                            && Math.Abs(originalShape.Fps-30)>.1)
                            throw new InvalidDataException($"Segment {item.Row.Index:000}: RIFE unterstützt hier nur 24/30 → 60 fps. Quelle: {originalShape.Fps:0.###} fps.");
                        status.Text=$"Segment {item.Row.Index:000}: RIFE berechnet echte Zwischenbilder …";
                        // RIFE keeps a 720 or 1080 source height. Any other height, for example
                        // 480, is interpolated at 720.
                        int rifeOutputHeight=originalShape.Height is 720 or 1080 ? originalShape.Height : 720;
                        file=await new PostProductionService(ffmpeg,ffprobe).ProcessAsync(
                            project,item.Row,file,rifeOutputHeight,
                            false,true,eta,active.Token,.35,false,false,false,3);
                    }
                    if(methodIndex==0)
                    {
                        // If the file already has the target height, for example a 1080 target
                        // after RIFE at 1080, the upscaler is skipped.
                        if((await inspector.ShapeAsync(file,active.Token)).Height!=targetHeight)
                            file=await new FrameLockedUpscale(ffmpeg,ffprobe).ProcessAsync(
                                project,item.Row,file,targetHeight,
                                false,eta,active.Token);
                    }
                    else if(methodIndex==1)
                    {
                        if((await inspector.ShapeAsync(file,active.Token)).Height!=targetHeight)
                            file=await new RealEsrganUpscale(ffmpeg,ffprobe).ProcessAsync(
                                project,item.Row,file,
                                esrganExe,modelName,
                                targetHeight,eta,active.Token);
                    }
                    else
                    {
                        // SeedVR2 stops with an error above 1080p instead of quietly lowering the
                        // target height.
                        if(targetHeight>1080)
                            throw new InvalidDataException("SeedVR2 unterstützt in dieser Pipeline maximal 1080p. Für 4K bitte Real-ESRGAN auswählen.");
                        file=await new PostProductionService(ffmpeg,ffprobe).ProcessAsync(
                            project,item.Row,file,
                            targetHeight,true,false,eta,active.Token,
                            strength.Value/100,false,false,false,3);
                    }
                    // Modellseitig kann ein Skalierungsversuch
                    // fehlschlagen und die Eingabedatei unverändert
                    // bleiben. Dann darf die Rohdatei NIEMALS als
                    // verbessert exportiert werden. Ausdrücklich prüfen,
                    // ob Zielhöhe und Bildrate tatsächlich vorhanden sind.
                    var resultShape=await inspector.ShapeAsync(file,active.Token);
                    // Bei RIFE-60-fps werden 60 fps erwartet,
                    // sonst die Bildrate des Originals.
                    double expectedFinalFps=targetFps==60?60d:originalShape.Fps;
                    // Example: a 30 fps source without 60 fps and a 1440 target must come out at
                    // exactly 1440 px high and between 29.88 and 30.12 fps. Otherwise the whole
                    // run stops and no export is released.
                    if(resultShape.Height!=targetHeight || Math.Abs(resultShape.Fps-expectedFinalFps)>.12)
                        throw new InvalidDataException($"Segment {item.Row.Index:000}: Ergebnis ungültig: {resultShape.Width}×{resultShape.Height} bei {resultShape.Fps:0.###} fps, erwartet {targetHeight}p/{expectedFinalFps:0.###} fps. Kein Export freigegeben.");
                    // The key is Row.Index, the same key the export handler uses to find the file
                    // again.
                    results[item.Row.Index]=file;eta?.CompleteSegment();status.Text=$"Segment {item.Row.Index:000}: geprüft · {resultShape.Width}×{resultShape.Height} · {resultShape.Fps:0.###} fps";
                    await save();
                }
                bar.Value=1;status.Text=$"Alle {results.Count} Segmente geprüft: {targetHeight}p, {(targetFps==60?"60 fps (RIFE)":"Originalbildrate")}. Export startet automatisch.";
                shouldExport=true;
            }catch(OperationCanceledException){status.Text="Verarbeitung abgebrochen. Unvollständige Ergebnisse werden NICHT exportiert.";}
            catch(Exception ex){status.Text="Verbesserung fehlgeschlagen: "+ex.Message;}
            finally{StopEta();active.Dispose();active=null;SetRunning(false);}
            // Raising the Click event runs the export handler directly, with the path still stored
            // in pendingEnhancedExportPath.
            if(shouldExport)export.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            else pendingEnhancedExportPath=null;
        };
        preview.Click += async (_,_) => {
            SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=false;
            // The preview always uses the first input. Its length is the selected seconds,
            // shortened to the segment's duration. For example, 10 s on a 4.2 s segment gives 4.2
            // s.
            var input=inputs[0];double clipLength=Math.Max(.001,Math.Min((int)previewLength.SelectedItem!,input.Row.Duration));RestartEta(new[]{clipLength});
            eta?.BeginSegment(input.Row.Index,1);
            try
            {
                string path;
                if(previewMode.SelectedIndex==0)
                {
                    string folder=project.WorkDirectory("postproduction_previews");Directory.CreateDirectory(folder);path=Path.Combine(folder,$"preview_original_{input.Row.Index:000}_{Guid.NewGuid():N}.mp4");
                    // Cuts the first N seconds of video only, without audio, into a fresh H.264
                    // file. A GUID in the name keeps earlier previews from being overwritten.
                    await MediaService.RunAsync(ffmpeg,new[]{"-y","-v","error","-i",input.Video,"-t",((int)previewLength.SelectedItem!).ToString(CultureInfo.InvariantCulture),"-map","0:v:0","-an","-c:v","libx264","-preset","veryfast","-crf","18","-pix_fmt","yuv420p",path},active.Token);
                }
                else if(previewMode.SelectedIndex==1)
                {
                    int target=(int)frameHeight.SelectedItem!;int method=enhancementChoice.SelectedIndex;int selectedPreviewLength=(int)previewLength.SelectedItem!;
                    string folder=project.WorkDirectory("postproduction_previews");Directory.CreateDirectory(folder);
                    // Die Testvorschau übernimmt die produktiven
                    // Einstellungen (Methode, Zielhöhe und RIFE).
                    var inspectorForOriginal=new FaceSwitchService(ffmpeg,ffprobe,"");var originalShape=await inspectorForOriginal.ShapeAsync(input.Video,active.Token);
                    if(method==2){
                        // SeedVR2 works on the full segment and receives the preview length as its
                        // last argument, so no intermediate clip is cut for this method.
                        path=await new PostProductionService(ffmpeg,ffprobe).ProcessAsync(project,input.Row,input.Video,target,true,sixty.IsChecked==true,eta,active.Token,strength.Value/100,true,false,false,selectedPreviewLength);
                    }else{string clip=Path.Combine(folder,$"preview_src_{input.Row.Index:000}_{Guid.NewGuid():N}.mp4");
                    await MediaService.RunAsync(ffmpeg,new[]{"-y","-v","error","-i",input.Video,"-t",selectedPreviewLength.ToString(CultureInfo.InvariantCulture),"-map","0:v:0","-an","-c:v","libx264","-preset","veryfast","-crf","18","-pix_fmt","yuv420p",clip},active.Token);path=clip;
                    // Real-ESRGAN with 60 fps uses the same Vulkan pipeline, order and parallelism
                    // as the whole-film path, so the preview matches what the full job would
                    // produce.
                    if(method==1&&sixty.IsChecked==true){string modelName=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};path=await new RifeRealEsrganVulkanPipeline(ffmpeg,ffprobe).ProcessExternalAsync(project,clip,BundledVideoTools.Rife(),BundledVideoTools.RealEsrgan(),modelName,target,eta,active.Token,vulkanOrder.SelectedIndex==1,rifeParallel.SelectedIndex+2);}
                    else{
                    // Otherwise the preview follows the per-segment path: RIFE when 60 fps is
                    // wanted and the source is not already 60, then upscaling only if the height
                    // still differs from the target.
                    if(sixty.IsChecked==true&&Math.Abs(originalShape.Fps-60)>.1){int interpolationHeight=originalShape.Height is 720 or 1080 ? originalShape.Height : 720;path=await new PostProductionService(ffmpeg,ffprobe).ProcessAsync(project,input.Row,path,interpolationHeight,false,true,eta,active.Token,.35,false,false,false,3);}
                    if((await new FaceSwitchService(ffmpeg,ffprobe,"").ShapeAsync(path,active.Token)).Height!=target)
                    {if(method==0)path=await new FrameLockedUpscale(ffmpeg,ffprobe).ProcessExternalAsync(project,path,target,false,eta,active.Token);
                    else{string modelName=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};path=await new RealEsrganUpscale(ffmpeg,ffprobe).ProcessExternalAsync(project,path,BundledVideoTools.RealEsrgan(),modelName,target,eta,active.Token);}}}
                    // The intermediate clip is deleted unless it is itself the result. The path
                    // comparison ignores case, as Windows file paths do.
                    if(!string.Equals(path,clip,StringComparison.OrdinalIgnoreCase)&&File.Exists(clip))File.Delete(clip);}
                }
                else
                {
                    string folder=project.WorkDirectory("postproduction_previews");Directory.CreateDirectory(folder);
                    string clip=Path.Combine(folder,$"source_{input.Row.Index:000}_{Guid.NewGuid():N}.mp4");
                    try
                    {
                        await MediaService.RunAsync(ffmpeg,new[]{"-y","-v","error","-i",input.Video,"-t",((int)previewLength.SelectedItem!).ToString(CultureInfo.InvariantCulture),"-map","0:v:0","-an","-c:v","libx264","-preset","veryfast","-crf","17","-pix_fmt","yuv420p",clip},active.Token);
                        int target=(int)frameHeight.SelectedItem!;
                        if(previewMode.SelectedIndex==2)path=await new FrameLockedUpscale(ffmpeg,ffprobe).ProcessExternalAsync(project,clip,target,frameSharp.IsChecked==true,eta,active.Token);
                        else{string bundledEsrgan=BundledVideoTools.RealEsrgan();string modelName=esrganModel.SelectedIndex switch{1=>"realesr-animevideov3",2=>"realesrgan-x4plus-anime",_=>"realesrgan-x4plus"};path=await new RealEsrganUpscale(ffmpeg,ffprobe).ProcessExternalAsync(project,clip,bundledEsrgan,modelName,target,eta,active.Token);}
                    }
                    finally{if(File.Exists(clip))File.Delete(clip);}
                    // The upscaled output is moved to a `preview_` name, and its `.framelock.json`
                    // file next to it is removed if one exists.
                    string previewPath=Path.Combine(folder,$"preview_{input.Row.Index:000}_{Guid.NewGuid():N}.mp4");
                    File.Move(path,previewPath);if(File.Exists(path+".framelock.json"))File.Delete(path+".framelock.json");path=previewPath;
                }
                // The estimator is stopped before the modal preview opens, so the clock does not
                // keep running while the user watches. The UI stays locked until the window
                // closes, because the finally block runs only after ShowDialog returns.
                eta?.CompleteSegment();StopEta();status.Text="Vorschau erstellt. Kein Segment wurde ersetzt: "+path;
                // Manual load behaviour lets the code control playback. It starts when the media
                // opens or the window loads, and the Play button always restarts from zero.
                var player=new MediaElement{Source=new Uri(path),LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Manual,Stretch=System.Windows.Media.Stretch.Uniform};
                var controls=new WrapPanel();var play=new Button{Content="Abspielen"};var pause=new Button{Content="Pause"};controls.Children.Add(play);controls.Children.Add(pause);
                play.Click+=(_,_)=>{player.Position=TimeSpan.Zero;player.Play();};pause.Click+=(_,_)=>player.Pause();
                var panel=new DockPanel();DockPanel.SetDock(controls,Dock.Bottom);panel.Children.Add(controls);panel.Children.Add(player);
                var previewWindow=new Window{Title=$"{(int)previewLength.SelectedItem!}-Sekunden-Test · Segment {input.Row.Index:000} · keine Übernahme",Owner=this,Width=900,Height=580,Content=panel,WindowStartupLocation=WindowStartupLocation.CenterOwner};
                player.MediaOpened+=(_,_)=>player.Play();
                previewWindow.Loaded+=(_,_)=>player.Play();
                // Clearing Source on close lets the player release the preview file.
                previewWindow.Closed+=(_,_)=>{player.Stop();player.Source=null;};
                previewWindow.ShowDialog();
            }
            catch (OperationCanceledException) { status.Text = "Vorschauberechnung abgebrochen."; }
            catch(Exception ex){status.Text=ex.Message;}
            finally{StopEta();active.Dispose();active=null;SetRunning(false);}
        };
        directExport.Click += async (_,_) =>
        {
            var dialog=new SaveFileDialog{Filter="MP4-Video|*.mp4",FileName="DravaFen_Direktexport.mp4"};
            if(dialog.ShowDialog(this)!=true)return;

            SaveProject();
            SetRunning(true);
            active=CancellationTokenSource.CreateLinkedTokenSource(parent);
            exporting=true;
            RestartEta(new[]{inputs.Sum(i=>Math.Max(.001,i.Row.Duration))});
            eta?.BeginSegment(inputs[0].Row.Index,1);
            try
            {
                var first=await new FaceSwitchService(ffmpeg,ffprobe,"").ShapeAsync(inputs[0].Video,active.Token);
                // Orientation comes from the first segment only. A square frame counts as
                // landscape and gets 1280 × 720.
                bool vertical=first.Height>first.Width;
                // Rounding accepts rates such as 29.97 (→ 30) or 23.976 (→ 24). Rates that round
                // to anything other than 24, 25, 30 or 60 are rejected before any file is written.
                int targetWidth=vertical?720:1280,targetHeight=vertical?1280:720,targetFps=(int)Math.Round(first.Fps);
                if(targetFps is not (24 or 25 or 30 or 60))
                    throw new InvalidDataException($"Direktexport: Bildrate {first.Fps:0.###} fps wird derzeit nicht unterstützt (24/25/30/60 fps). Das Quellvideo bleibt unverändert.");

                status.Text=$"Direktexport: {targetWidth}×{targetHeight}, {targetFps} fps. Keine KI-Bildverbesserung.";
                var sources=inputs.Select(i=>new PostProductionInput(i.Row,i.Video)).ToArray();
                // The original segment files are passed unchanged. The explicit width makes the
                // export fit every clip into the 1280 × 720 or 720 × 1280 frame.
                await new PostProductionExport(ffmpeg,ffprobe,null).ExportAsync(
                    project,sources,dialog.FileName,targetHeight,targetFps,eta,active.Token,
                    false,120,targetWidth);
                eta?.CompleteSegment();
                bar.Value=1;
                status.Text=$"Direktexport abgeschlossen: {targetWidth}×{targetHeight}, {targetFps} fps · {dialog.FileName}";
            }
            catch(OperationCanceledException)
            {
                status.Text="Direktexport abgebrochen.";
            }
            catch(Exception ex)
            {
                status.Text="Direktexport: "+ex.Message;
            }
            finally
            {
                StopEta();
                active.Dispose();
                active=null;
                SetRunning(false);
            }
        };

        export.Click += async (_,_) =>
        {
            // Export uses the FrameLock height selector as its target for every method.
            int target=(int)frameHeight.SelectedItem!;
            // Nur wenn der Nutzer im Qualitäts-Reiter die
            // aktuelle Methode vollständig verarbeitet
            // hat, wird sie exportiert.
            if(results.Count!=inputs.Count||inputs.Any(i=>!results.ContainsKey(i.Row.Index)))
            {
                status.Text="Zuerst alle ausgewählten Segmente mit 'Auswahl verbessern' bearbeiten. Direkter Export unveränderter Segmente steht im Reiter 1 bereit.";
                return;
            }
            // 0 stands for "each segment keeps its original rate". The check below compares with
            // each segment's own source rate in that case.
            int expectedFps=sixty.IsChecked==true?60:0;
            try
            {
                // Vollständige Segmentprüfung vor dem Zusammenbau: kein
                // stiller Fallback auf die Originalsegmente.
                var checker=new FaceSwitchService(ffmpeg,ffprobe,"");
                foreach(var item in inputs)
                {
                    string enhanced=results[item.Row.Index];
                    if(!File.Exists(enhanced))
                        throw new FileNotFoundException("Verbesserte Segmentdatei fehlt",enhanced);
                    // The checks run with the parent token because no job source exists yet at
                    // this point.
                    var shape=await checker.ShapeAsync(enhanced,parent);
                    var original=await checker.ShapeAsync(item.Video,parent);
                    double expectedExportFps=expectedFps==60?60:original.Fps;
                    if(shape.Height!=target || Math.Abs(shape.Fps-expectedExportFps)>.12)
                        throw new InvalidDataException($"Segment {item.Row.Index:000} ist nicht {target}p/{expectedExportFps:0.###} fps. Bitte neu verbessern. Kein stiller Fallback auf das Original.");
                }
            }
            catch(Exception ex){status.Text="Exportprüfung: "+ex.Message;return;}

            // The target path is taken only once. A second export without a new "Bearbeiten und
            // exportieren" run ends at the missing-target message.
            string? exportPath=pendingEnhancedExportPath;
            pendingEnhancedExportPath=null;
            if(string.IsNullOrWhiteSpace(exportPath)){status.Text="Exportziel fehlt. Bitte Bearbeiten und exportieren erneut starten.";return;}
            SaveProject();SetRunning(true);active=CancellationTokenSource.CreateLinkedTokenSource(parent);exporting=true;
            // The export counts as a single ETA step weighted with the total duration.
            RestartEta(new[]{inputs.Sum(i=>Math.Max(.001,i.Row.Duration))});
            eta?.BeginSegment(inputs[0].Row.Index,1);
            try
            {
                var sources=inputs.Select(i=>new PostProductionInput(i.Row,results[i.Row.Index])).ToArray();
                // With 60 fps the export runs at 60. Otherwise it uses the rounded rate of the
                // first enhanced segment.
                int fps=expectedFps==60?60:(int)Math.Round((await new FaceSwitchService(ffmpeg,ffprobe,"").ShapeAsync(sources[0].Video,active.Token)).Fps);
                // Unlike the master film and the direct export, the enhanced export uses the
                // selected join window instead of a fixed 120 ms.
                await new PostProductionExport(ffmpeg,ffprobe,null).ExportAsync(
                    project,sources,exportPath!,target,fps,eta,active.Token,false,
                    (int)joinWindow.SelectedItem!,null);
                var finalShape=await new FaceSwitchService(ffmpeg,ffprobe,"").ShapeAsync(exportPath!,active.Token);
                // The joined file is checked again. Height must equal the target, and the frame
                // rate may differ from the export rate by at most 0.12.
                if(finalShape.Height!=target || Math.Abs(finalShape.Fps-fps)>.12)
                    throw new InvalidDataException($"Exportkontrolle fehlgeschlagen: {finalShape.Width}×{finalShape.Height} / {finalShape.Fps:0.###} fps.");
                eta?.CompleteSegment();
                bar.Value=1;
                status.Text=$"Export geprüft: {finalShape.Width}×{finalShape.Height}, {finalShape.Fps:0.###} fps · {exportPath}";
            }
            catch(OperationCanceledException){status.Text="Export abgebrochen.";}
            catch(Exception ex){status.Text="Exportfehler: "+ex.Message;}
            finally{StopEta();active.Dispose();active=null;SetRunning(false);}
        };
    }
    /// <summary>
    /// Writes every option to project data, including controls that are not shown, so all settings
    /// come back when the window opens again. RIFE parallelism is stored as index + 2 (index 1
    /// becomes 3), and the constructor reverses this with value − 2.
    /// </summary>
    private void SaveProject(){project.Data["post_height"]=(int)height.SelectedItem!;project.Data["post_details"]=details.IsChecked==true;project.Data["post_sixty"]=sixty.IsChecked==true;project.Data["post_joins"]=joins.IsChecked==true;project.Data["post_join_ms"]=(int)joinWindow.SelectedItem!;project.Data["post_detail_strength"]=strength.Value;project.Data["post_reuse_ai"]=reuse.IsChecked==true;project.Data["post_framelock_height"]=(int)frameHeight.SelectedItem!;project.Data["post_framelock_sharp"]=frameSharp.IsChecked==true;project.Data["post_framelock_ai"]=frameDetails.IsChecked==true;
        project.Data["post_realesrgan_model"]=esrganModel.SelectedIndex;project.Data["post_realesrgan_exe"]=esrganExe.Text.Trim();project.Data["post_vulkan_order"]=vulkanOrder.SelectedIndex;project.Data["post_rife_parallelism"]=rifeParallel.SelectedIndex+2;}
    /// <summary>
    /// Locks every input and action while a job runs and enables only Cancel. The bar is
    /// indeterminate until UpdateEtaLine gets a progress total.
    /// </summary>
    private void SetRunning(bool value){running=value;
        directExport.IsEnabled=!value;preview.IsEnabled=!value;previewMode.IsEnabled=!value;previewLength.IsEnabled=!value;strength.IsEnabled=!value;reuse.IsEnabled=!value;process.IsEnabled=!value;frameLock.IsEnabled=!value;esrganButton.IsEnabled=!value;esrganModel.IsEnabled=!value;esrganExe.IsEnabled=!value;browseEsrgan.IsEnabled=!value;vulkanOrder.IsEnabled=!value;rifeParallel.IsEnabled=!value;frameHeight.IsEnabled=!value;frameSharp.IsEnabled=!value;frameDetails.IsEnabled=!value;export.IsEnabled=!value;close.IsEnabled=!value;cancel.IsEnabled=value;height.IsEnabled=!value;details.IsEnabled=!value;sixty.IsEnabled=!value;joins.IsEnabled=!value;joinWindow.IsEnabled=!value;enhancementChoice.IsEnabled=!value;bar.IsIndeterminate=value;}
    /// <summary>
    /// Each job gets a new estimator that reports through the shared progress object. `durations`
    /// gives one weight per expected step, then the clock is started and drawn at once.
    /// </summary>
    private void RestartEta(IReadOnlyList<double> durations){eta=new PostProductionEta(rawProgress,null);eta.Begin(durations);timer.Start();UpdateEtaLine();}
    /// <summary>
    /// Stops the estimator and the timer, then draws the line one last time so it shows the
    /// finished state.
    /// </summary>
    private void StopEta(){eta?.Stop();timer.Stop();UpdateEtaLine();}
    /// <summary>
    /// Runs on the UI thread through the captured Progress context. Every tool message replaces the
    /// status text and refreshes the time lines.
    /// </summary>
    private void OnEta(RenderProgress progress){status.Text=$"{progress.Stage}: {progress.Message}";UpdateEtaLine();}
    /// <summary>
    /// Reads one snapshot from the estimator and builds the clock line, the phase line and the bar
    /// from it. The text blocks are rebuilt from scratch on each call.
    /// </summary>
    private void UpdateEtaLine()
    {
        if(eta is null)return;var snapshot=eta.Snapshot();
        // The overall remaining time falls back to the phase time during exports. During segment
        // work it is shown only after the first segment has finished.
        string overall = snapshot.Finished ? "beendet" : snapshot.OverallRemaining is {} overallRemaining ? "~ "+FormatTime(overallRemaining) : exporting?"siehe Phasenrest":"wird nach dem ersten fertigen Segment berechnet";
        clockLine.Text = $"Laufzeit: {FormatTime(snapshot.Elapsed)} · Gesamtrest: {overall}";
        // Optional parts are appended: done/total units, phase remaining time, the current step
        // once it has run at least 1 s, a stall note after 30 s without a message, and a marker
        // while the estimate is still the first guess.
        phaseLine.Text = (exporting?$"Exportauswahl ({inputs.Count} Segmente) · {snapshot.Phase}":$"Segment {snapshot.Segment:000} ({snapshot.Position}/{snapshot.Count}) · {snapshot.Phase}")+(snapshot.Total>0?$" · {snapshot.Done:0}/{snapshot.Total:0} {snapshot.Unit}":"")+(snapshot.Finished?" · beendet":snapshot.PhaseRemaining is {} phaseRemaining?" · Phasenrest ~ "+FormatTime(phaseRemaining):" · Phasenrest wird berechnet")+(snapshot.StepElapsed.TotalSeconds>=1?" · aktueller Schritt: "+FormatTime(snapshot.StepElapsed):"")+(snapshot.SinceActivity.TotalSeconds>=30?" · letzte Meldung vor "+FormatTime(snapshot.SinceActivity):"")+(!snapshot.Finished && snapshot.InitialEstimate?" · erste Schätzung":"");
        // Done/Total is clamped to 0–1. Without a total, the bar is indeterminate only while a job
        // runs.
        if(snapshot.Total>0){bar.IsIndeterminate=false;bar.Value=Math.Clamp(snapshot.Done/snapshot.Total,0,1);} else bar.IsIndeterminate=running;
    }
    /// <summary>
    /// Total hours are not wrapped at 24. For example, 26 h 5 min 3 s shows as "26:05:03" and 90 s
    /// as "00:01:30".
    /// </summary>
    internal static string FormatTime(TimeSpan t)=>$"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
}
