/*
 * Holds the main view model's commands for music generation, song bridges, music export, neighbour
 * start and end images, new sequences, character roles and face correction, plus the
 * project-backed settings for output rate, resolution, identity and scene images. Nearly every
 * command returns early while IsBusy is set, runs its work through Run with a cancellation token,
 * and sends any exception to Error. Commands that open dialogs or call services first await
 * SaveAsync, so they read the saved project. Settings are read from and written to project.Data,
 * and a project switch is detected by comparing references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Only checks that the model and nodes are available for the chosen quality, reference mode
    /// and bridge flag; nothing is generated or stored.
    /// </summary>
    internal async Task CheckMusicAsync(bool quality, string referenceMode, bool bridge = false) {
        if(IsBusy)return;
        try{await Run(async token=>{await new MusicGenerationService(Comfy,Tool("ffmpeg")).CheckAsync(token,quality,referenceMode,bridge); Message("ACE-Step 1.5: Modell und Knoten sind verfügbar.");});}catch(Exception exception){Error(exception);}
    }
    internal async Task GenerateMusicAsync(MusicRequest request, Action<string> completed) {
        if(IsBusy)return;
        // The caller's completed callback gets the generated path before the status message is
        // shown. If generation throws, completed is never called.
        try{await Run(async token=>{await GenerateMusicAsync(request,completed,token); Message("KI-Musik erstellt. Rechte und Lizenzen müssen bei der Kommerzialisierung unabhängig geprüft werden.");});}catch(Exception exception){Error(exception);}
    }
    internal async Task AnalyzeMusicBridgeAsync(string first,string second,Action<MusicBridgeAnalysis> completed) {
        if(IsBusy)return;
        try{await Run(async token=>{
            MusicBridgeAnalysis analysis=await new MusicGenerationService(Comfy,Tool("ffmpeg")).AnalyzeBridgeAsync(first,second,Tool("ffprobe"),token,Progress());
            completed(analysis);Message("KI-Musikanalyse abgeschlossen. Tempo und Tonart sind Schätzwerte.");
        });}catch(Exception exception){Error(exception);}
    }
    /// <summary>
    /// The service analyses both songs itself when it needs to; the optional analyzed callback
    /// hands that analysis back so the caller can reuse it.
    /// </summary>
    internal async Task GenerateMusicBridgeAsync(MusicBridgeRequest request,Action<string> completed,Action<MusicBridgeAnalysis>? analyzed=null) {
        if(IsBusy)return;
        try{await Run(async token=>{
            await GenerateMusicBridgeAsync(request,completed,analysis=>analyzed?.Invoke(analysis),token);
            Message("KI-Überleitungsaudio erstellt. Vorderes und hinteres Segment bleiben unverändert; live bleibt resampling-frei.");
        });}catch(Exception exception){Error(exception);}
    }
    internal async Task ExportMusicAsync(string source,string destination) {
        if(IsBusy)return;
        // Full paths that match ignoring case end the export at once, so a file is never written
        // onto itself. An .mp3 destination is encoded by ffmpeg at 320k; any other extension is
        // copied byte for byte, overwriting. If the source has a waveform layout it is saved next
        // to the destination. Otherwise a stale sidecar at the destination is deleted, and IO or
        // access errors during that delete are ignored.
        try{await Run(async token=>{if(Path.GetFullPath(source).Equals(Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase))return;if(Path.GetExtension(destination).Equals(".mp3",StringComparison.OrdinalIgnoreCase))await MediaService.RunAsync(Tool("ffmpeg"),["-nostdin","-y","-i",source,"-c:a","libmp3lame","-b:a","320k",destination],token);else File.Copy(source,destination,true);var layout=MusicWaveformLayout.Read(source);if(layout is not null){if(!await layout.TrySaveAsync(destination,token))Message("Musik exportiert, aber die Wellenform-Markierung konnte nicht gespeichert werden.");else Message("Musik exportiert: "+destination);}else{try{File.Delete(MusicWaveformLayout.Sidecar(destination));}catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){}Message("Musik exportiert: "+destination);}});}catch(Exception exception){Error(exception);}
    }
    internal async Task UseGeneratedMusicAsync(string path,string lyrics) {
        if(!Ready()||!File.Exists(path))return;
        // The question appears only when the project already has segments, draft rows or a song.
        // Its default answer is No, so closing it keeps the current song.
        if(Segments.Count>0||Draft.Count>0||!string.IsNullOrEmpty(Song)){var question=UiLanguage.Current=="English"?"Use the new song? Existing video segments and timing remain unchanged. Old vocal tracks will be disconnected. A new project is recommended for a different song.":"Den neuen Titel übernehmen? Bestehende Videosegmente und Zeitgrenzen bleiben unverändert. Alte Vocalspuren werden getrennt. Für einen anderen Titel empfiehlt sich ein neues Projekt.";if(MessageBox.Show(question,"DravaFen",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;}
        // The duration check runs before any field is set, so an empty or unreadable file leaves
        // song, lyrics and vocal tracks unchanged. Accepting a song clears all vocal and choir
        // paths and offsets, then analysis runs again.
        try{await Run(async token=>{if(await Media().DurationAsync(path,token)<=0)throw new InvalidDataException("Audiodatei ist leer.");Song=path;Lyrics=lyrics;Vocal="";Vocal2="";Choir="";VocalOffset=0;Vocal2Offset=0;ChoirOffset=0;PianoFromVocal2=false;await AnalyzeAsync(token);});}catch(Exception exception){Error(exception);}
    }
    /// <summary>
    /// Fills the selected segment's start image from the end of the previous segment and its end
    /// image from the start of the next one. It snapshots the segment first so changes made during
    /// the awaits can be detected before anything is written.
    /// </summary>
    private async Task UseNeighborImagesAsync(System.Threading.CancellationToken token) {
        var document=project; var current=Selected; if (document is null || current is null) return;
        // Records whether a render queue was running when the call began; the guard further down
        // uses it.
        bool ownsBusyOperation=!renderQueueActive;
        int index=Segments.IndexOf(current);
        if(index<0) return;
        var previous=index>0?Segments[index-1]:null; var next=index+1<Segments.Count?Segments[index+1]:null;
        string originalStatus=current.Status, originalVideo=current.Video, originalStart=current.StartImage, originalEnd=current.EndImage;
        var media=Media(); var extracted=new List<string>(); bool applied=false; var notes=new List<string>();
        try{
            // The previous segment's last frame becomes the start image and the next segment's
            // first frame the end image; NeighborFrameAsync falls back to their image settings.
            string start=await NeighborFrameAsync(document,current,media,extracted,notes,previous,true,token); string end=await NeighborFrameAsync(document,current,media,extracted,notes,next,false,token);
            token.ThrowIfCancellationRequested();
            // Stops without writing if the project was replaced, the segment was removed or is
            // rendering, or its status, video or images changed during the awaits. The busy test
            // only applies when a render queue was running at the start, has since stopped, and
            // something else now holds IsBusy.
            if(!ReferenceEquals(project,document)||!Segments.Contains(current)||current.IsRenderingNow||(IsBusy&&!renderQueueActive&&!ownsBusyOperation)||current.Status!=originalStatus||current.Video!=originalVideo||current.StartImage!=originalStart||current.EndImage!=originalEnd) return;
            if(start.Length>0)current.StartImage=start;else notes.Add("Startbild beibehalten · kein Anschluss verfügbar");
            if(end.Length>0)current.EndImage=end;else notes.Add("Endbild beibehalten · kein Anschluss verfügbar");
            // Saving is skipped while the render queue runs. The preview moves to the new start
            // image, or to the end image when only that was found.
            if(start.Length>0||end.Length>0){applied=true;if(ReferenceEquals(Selected,current)){ImagePreview=start.Length>0?start:end;RefreshScenePreviewState();}if(!renderQueueActive)await SaveAsync();}
            Message($"Anschlussbilder für Segment {current.Index} · {string.Join(" · ",notes)}.");
        }finally{if(!applied)foreach(var path in extracted) if(File.Exists(path))File.Delete(path);}
    }
    /// <summary>
    /// Saves before the service call so it works on the current rows. All rows are refreshed
    /// afterwards, and also on failure, so the grid shows whatever the service wrote.
    /// </summary>
    public async Task StartNewSequenceAsync() {
        if(!HasSelection()||project is null)return;var row=Selected;if(row is null)return;int index=Segments.IndexOf(row);
        try{await Run(async token=>{await SaveAsync(); await NewSequenceService.StartAsync(project,index,repository,token); foreach(var segment in Segments)segment.Refresh();Changed(nameof(CostumeEditable));Changed(nameof(UseSequenceMemory));RefreshScenePreviewState();row.LoadVersions(project,true);ImagePreview=PreviewImage(row);Changed(nameof(VideoPreview));Message($"Neue Sequenz ab Segment {row.Index}: Schnitt davor, Start-/Endbild und Kulissenvorlage gelöst, Gedächtnis aus. Szenentexte und Videos erhalten. Jetzt ‚Neues Szenenbild‘ erstellen.");});}catch(Exception exception){foreach(var segment in Segments)segment.Refresh();Error(exception);}
    }

    public async Task PostProductionExternalAsync(Window owner) {
        if(project is null||IsBusy)return;
        // The project is saved before the dialog opens and again after it closes, which keeps
        // changes made in the dialog.
        try{await Run(async token=>{await SaveAsync();new ExternalVideoPostProductionWindow(project,Tool("ffmpeg"),Tool("ffprobe"),token){Owner=owner}.ShowDialog();await SaveAsync();});Message("Externe Videobearbeitung abgeschlossen. Original und Projektsegmente bleiben unverändert.");}catch(Exception exception){Error(exception);}
    }

    public void MarkVideoReviewed(SegmentEditor row,string path) {
        // The review state, dirty flag and change time update only when MarkPlayed reports a
        // change, and never for a row that is rendering or was removed.
        if (project is null || !Segments.Contains(row) || row.IsRenderingNow || !SegmentReviewState.MarkPlayed(project, row.Model, path)) return;
        row.RefreshReviewState(); dirty = true; changedAt = DateTime.UtcNow;
    }

    public async Task ImportCharacterRolesAsync(Window owner) {
        if(!Ready())return;var dialog=new OpenFileDialog{Title="DravaFen-Rollenpaket importieren",Filter="DravaFen-Rollenpakete (*.zip)|*.zip",CheckFileExists=true,Multiselect=false};
        if(dialog.ShowDialog(owner)!=true)return;
        // The result box uses a warning icon when no role was imported. Hero and Hero2 are raised
        // again because the import can change them.
        try{await Run(async token=>{await SaveAsync();var result=await new CharacterLibraryService(Media(),repository).ImportRolePackageAsync(project!,dialog.FileName,token);Changed(nameof(Hero));Changed(nameof(Hero2));Message(result.Summary);MessageBox.Show(owner,result.Summary,"Rollenimport",MessageBoxButton.OK,result.Imported>0?MessageBoxImage.Information:MessageBoxImage.Warning);});}catch(Exception exception){Error(exception);}
    }

    public async Task ManageCharacterLibraryAsync(Window owner) {
        if(!Ready())return;
        try{await Run(async token=>{await SaveAsync();new CharacterLibraryWindow(project!,Media(),repository,token){Owner=owner}.ShowDialog();Changed(nameof(Hero));Changed(nameof(Hero2));Message("Rollenbibliothek gespeichert. Freigegebene Startbilder und bestehende Videos bleiben erhalten.");});}catch(Exception exception){Error(exception);}
    }

    public async Task LearnRoleAsync(int actor,Window owner) {
        if(!Ready())return;
        try{await Run(async token=>{await SaveAsync();new RoleLearningWindow(project!,actor,Media(),repository,token){Owner=owner}.ShowDialog();Message($"Rollenreferenzen für Figur {actor} gespeichert. Vorhandene Szenen und Videos bleiben erhalten.");});}catch(Exception exception){Error(exception);}
    }

    public Func<string,MessageBoxResult>? AskScenePreview { get; set; }
    /// <summary>
    /// True only when the selected row is still in Segments and a pending scene image path is
    /// recorded for it.
    /// </summary>
    public bool HasPendingSceneImage => project is not null && Selected is not null && Segments.Contains(Selected) && SceneImagePreview.PendingPath(project,Selected!.Model).Length>0;
    public string ScenePreviewNotice { get => !HasPendingSceneImage ? "" : $"Neues Szenenbild · Segment {Selected!.Index} · wird beim Rendern als Startbild verwendet"; }
    /// <summary>
    /// InvalidateRequerySuggested makes WPF commands check CanExecute again, since their state
    /// depends on the pending image.
    /// </summary>
    private void RefreshScenePreviewState() { Changed(nameof(HasPendingSceneImage)); Changed(nameof(ScenePreviewNotice)); CommandManager.InvalidateRequerySuggested(); }

    public async Task CorrectSceneFaceAsync(Window owner) {
        if(!HasSelection()||Selected is not {} current||!File.Exists(ImagePreview)){Notice("Zuerst ein vorhandenes Szenenbild in der Bildvorschau auswählen.");return;}
        string source=ImagePreview; int index=Segments.IndexOf(current);
        try{await Run(async token=>{
            // The scene signature is taken after saving and before the editor opens. It is
            // compared again once the editor closes.
            await SaveAsync();string expected=RenderCoordinator.SceneSignature(project!,index);
            var faceTools=new FaceSwitchService(Tool("ffmpeg"),Tool("ffprobe"),Path.Combine(AppContext.BaseDirectory,"FaceSwitch","mivideo_faceswitch.py"));
            var editor=new FaceImageWindow(project!,current.Model,source,faceTools,token){Owner=owner};editor.ShowDialog();string? result=editor.Result;
            // A null Result means the editor closed without a result, so nothing is recorded.
            if(result==null)return;
            // If the scene settings changed while the editor was open, the result is not recorded
            // as the pending start image; the exception reaches Error.
            if(expected!=RenderCoordinator.SceneSignature(project!,index))throw new InvalidOperationException("Szenenvorgaben wurden während der Korrektur verändert. Ergebnis als manuelles Startbild wählen.");
            SceneImagePreview.Record(project!,current.Model,result,expected);await SaveAsync();ImagePreview=result;RefreshScenePreviewState();
            Message("Gesichtskorrektur vorbereitet. Dieses Bild wird beim nächsten Rendern als Startbild verwendet.");
        });}catch(Exception exception){Error(exception);}
    }
    public bool ConfirmSceneImageLeave() => true;
    public void Notice(string message) => Message(message);

    public string EtaText { get => etaText; private set => Set(ref etaText, value); }
    /// <summary>
    /// The selected version's path is preferred over the row's resolved Video. The value is empty
    /// when there is no project, no selection or no file on disk.
    /// </summary>
    public string VideoPreview => project is not null && Selected is not null && File.Exists(Selected.SelectedVersion?.Path ?? project.Resolve(Selected.Video)) ? Selected.SelectedVersion?.Path ?? project.Resolve(Selected.Video) : "";

    /// <summary>
    /// Without a project the getter returns false and the setter only raises the change
    /// notification. The value lives in project.Data, so it is saved with the project.
    /// </summary>
    public bool IdentityReference { get=>project!=null && JsonValues.Flag(project.Data,"csharp_identity_reference",false); set{if(project!=null) project.Data["csharp_identity_reference"]=value; Changed(nameof(IdentityReference));} }
    public double IdentityStrength { get=>project==null?1:JsonValues.Number(project.Data,"csharp_identity_strength",1); set{if(project!=null) project.Data["csharp_identity_strength"]=value; Changed(nameof(IdentityStrength));} }
    public bool PrepareSceneImage { get=>project!=null && JsonValues.Flag(project.Data,"prepare_scene_image",false); set{if(project!=null) project.Data["prepare_scene_image"]=value; Changed(nameof(PrepareSceneImage));} }
    public int[] OutputFpsChoices => [24,60];
    public int OutputFps {
        // Any stored value other than exactly 60 reads as 24; for example a stored 30 shows as 24.
        get=>project!=null && JsonValues.Number(project.Data,"output_fps",24)==60 ? 60 : 24;
        set{
            // Values other than 24 or 60, or a value equal to the current one, are ignored. This
            // keeps segments from being reset when nothing changed.
            if(project==null || value is not (24 or 60) || OutputFps==value) return;
            project.Data["output_fps"]=value;
            // Every segment is set to pending because the frame rate changes every output clip.
            foreach(var segment in Segments){segment.Model.Status="pending";segment.Refresh();}
            Changed(nameof(OutputFps));Message(value==60?"60 FPS gewählt: Ausgabe wird aus Modellframes zeitgetreu interpoliert; Renderdauer unverändert.":"24 FPS gewählt: Ausgabe ohne Zwischenbildberechnung.");
        }
    }
    public string[] Resolutions => Sizes.Select(s=>s.Name).Append("Benutzerdefiniert").ToArray();
    /// <summary>
    /// When no size matches, FirstOrDefault gives the default entry; its null Name falls back to
    /// the custom label, and the setter treats a width of 0 as an unknown name and returns.
    /// </summary>
    public string Resolution { get=>Sizes.FirstOrDefault(s=>s.W==Width && s.H==Height).Name ?? "Benutzerdefiniert"; set{var s=Sizes.FirstOrDefault(s=>s.Name==value); if(s.W==0) return; Width=s.W; Height=s.H; Changed(nameof(Resolution)); Message("Auflösung geändert: Segmente stehen auf pending. Bisherige Clips bleiben bis zum erfolgreichen Neurender erhalten.");} }

    private void InitializeState(){
        // Changes to any property with a public setter mark the state as changed. A width or
        // height change also raises Resolution, whose value is derived from both.
        PropertyChanged+=(_,e)=>{if(GetType().GetProperty(e.PropertyName??"")?.SetMethod?.IsPublic==true)MarkChanged(); if(e.PropertyName is nameof(Width) or nameof(Height))Changed(nameof(Resolution));};
        // Each new row in Segments or Draft gets a handler, and previousChain holds that row's
        // last ContinueNext value. The cut is recorded through EndAtCut only when a Segments row
        // changes from chained to not chained, and the row's current index is passed.
        foreach(var list in new[]{Segments,Draft}){list.CollectionChanged+=(_,e)=>{MarkChanged();if(e.NewItems!=null)foreach(SegmentEditor row in e.NewItems){bool previousChain=row.ContinueNext;row.PropertyChanged+=(_,property)=>{if(typeof(SegmentEditor).GetProperty(property.PropertyName??"")?.SetMethod?.IsPublic==true)MarkChanged();if(property.PropertyName==nameof(SegmentEditor.SelectedVersion)&&ReferenceEquals(row,Selected))Changed(nameof(VideoPreview));if(property.PropertyName==nameof(SegmentEditor.ContinueNext)){if(ReferenceEquals(list,Segments)&&project!=null&&previousChain&&!row.ContinueNext)SequenceContinuity.EndAtCut(project,Segments.IndexOf(row));previousChain=row.ContinueNext;Changed(nameof(CostumeEditable));Changed(nameof(UseSequenceMemory));Changed(nameof(SequenceTemplateStatus));RefreshSequenceTemplateSelection();}};};};}
        Sections.CollectionChanged+=(_,e)=>{MarkChanged();if(e.NewItems!=null)foreach(SectionEditor row in e.NewItems)row.PropertyChanged+=(_,__)=>MarkChanged();};
    }
    /// <summary>
    /// Candidates in order: the pending scene image, then thumb, then scene_reference_result, then
    /// StartImage. The first one that resolves to an existing file is returned; otherwise the
    /// result is empty.
    /// </summary>
    private string PreviewImage(SegmentEditor row){ if(row==null||project==null)return ""; string pending=SceneImagePreview.PendingPath(project,row.Model); if(pending.Length>0)return pending; foreach(var value in new[]{JsonValues.Text(row.Model.Data,"thumb",""),JsonValues.Text(row.Model.Data,"scene_reference_result",""),row.StartImage}){ if(File.Exists(project.Resolve(value)))return project.Resolve(value); } return ""; }
    /// <summary>
    /// DeepClone is needed because a System.Text.Json node can have only one parent, and each row's
    /// Data stays attached to its model.
    /// </summary>
    private void SaveDraft(){ if(project!=null)project.Data["csharp_draft"]=new JsonArray(Draft.Select(s=>s.Model.Data.DeepClone()).ToArray()); }
    /// <summary>
    /// The stamp is length and write ticks, for example "2048:5000". It is empty for a blank path
    /// or a missing file.
    /// </summary>
    private static string AudioStamp(string path){if(string.IsNullOrWhiteSpace(path))return "";var file=new FileInfo(path);if(!file.Exists)return "";return file.Length+":"+file.LastWriteTimeUtc.Ticks;}
    private void CacheAudioAnalysis(){
        // Stores the envelopes together with the paths and file stamps, so a later restore can
        // tell whether the audio changed.
        if(project==null)return;project.Data["csharp_audio_cache"]=new JsonObject{["song"]=Song,["vocal"]=Vocal,["song_stamp"]=AudioStamp(project.Asset("song")),["vocal_stamp"]=AudioStamp(project.Asset("vocal")),["wave"]=new JsonArray(Envelope.Select(v=>(JsonNode?)JsonValue.Create(v)).ToArray()),["voice_wave"]=new JsonArray(vocalEnvelope.Select(v=>(JsonNode?)JsonValue.Create(v)).ToArray())};
    }
    private void RestoreAudioAnalysis(){
        // A cache without a JsonObject is ignored, and the current envelopes are kept.
        if(project?.Data["csharp_audio_cache"] is not JsonObject cache)return;
        string songStamp=AudioStamp(project.Asset("song")),vocalStamp=AudioStamp(project.Asset("vocal"));
        // The song envelope is restored only when both path and stamp match; a missing file gives
        // an empty stamp and never restores. The vocal envelope is checked on its own below.
        if(JsonValues.Text(cache,"song","")==Song&&songStamp.Length>0&&JsonValues.Text(cache,"song_stamp","")==songStamp)
            Envelope=ReadFloats(cache["wave"]);
        if(JsonValues.Text(cache,"vocal","")==Vocal&&vocalStamp.Length>0&&JsonValues.Text(cache,"vocal_stamp","")==vocalStamp)
            vocalEnvelope=ReadFloats(cache["voice_wave"]);
    }
    public JsonObject ReadUiState(){
        // Only IO and JSON errors give an empty session with a message; any other exception
        // reaches the caller.
        try{return settings.ReadSession();}
        catch(Exception exception) when(exception is IOException or System.Text.Json.JsonException){Message("Sitzung konnte nicht gelesen werden: "+exception.Message);return new JsonObject();}
    }
}
