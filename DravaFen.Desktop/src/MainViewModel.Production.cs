/*
 * Drives the path from screenplay draft to finished music video: drafting segments with a
 * storyline author, applying the draft to production segments, rendering them, pinning start
 * images, exchanging screenplay files and joining the clips with the song. Draft rows and
 * production rows live in separate collections, and only ApplyDraftAsync (or the lengths-only
 * path) copies the draft into production. Most methods change project.Data in place and then call
 * SaveAsync. The render queue shares queueTotal, queueCompleted, stopAfterCurrentSegment,
 * renderQueueActive and renderingSegment, and RenderLockChanged is raised whenever they change.
 * Many steps assume a project is open, which the null-forgiving accesses rely on.
 */
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using System.Windows;

namespace DravaFen.Desktop;

public sealed partial class MainViewModel : Observable
{
    async Task AiAsync(CancellationToken token)
    {
        // The song length comes from SongDuration, otherwise from the summed draft durations; with
        // SongDuration 0 and three 5 s draft rows it is 15.
        double songEnd=SongDuration>0.01?SongDuration:Draft.Sum(s=>s.Duration);
        // Only when both are near zero is the song file probed, and a usable result is cached in
        // SongDuration and song_analysis.duration.
        if(songEnd<=0.01 && File.Exists(project!.Asset("song"))) { songEnd=await Media().DurationAsync(project.Asset("song"),token); if(songEnd>0.01){SongDuration=songEnd; JsonValues.Object(project.Data,"song_analysis")["duration"]=songEnd;} }
        // Sections are passed sorted by their Start time, whatever order the Sections collection
        // holds them in.
        var result=await new StoryFirstAuthor(Workflows(),url=>new ComfyClient(url,null,true)).CreateAsync(project!,songEnd,Maximum,Sections.Select(s=>s.Value).OrderBy(s=>s.Start).ToArray(),Progress(),token);
        token.ThrowIfCancellationRequested();
        // The beats are deep-cloned because a System.Text.Json node can belong to only one parent.
        project!.Data["csharp_author_beats"]=result.Beats.DeepClone();
        project.Data["csharp_author_mode"]=result.UsedLocalAi?"comfy_textgenerate":"rules_fallback";
        // Builds one numbered Markdown block per beat, starting at 1. Entries that are not JSON
        // objects are skipped, and missing fields print as empty text.
        string beatMarkdown=string.Join("\n\n",result.Beats.OfType<JsonObject>().Select((beat,i)=>$"## {i+1}. {JsonValues.Text(beat,"place","")}\n\n"+$"**Textanker:** {JsonValues.Text(beat,"lyric_focus","")}\n\n"+$"**Ausgangslage:** {JsonValues.Text(beat,"setup","")}\n\n"+$"**Handlung:** {JsonValues.Text(beat,"action","")}\n\n"+$"**Folge:** {JsonValues.Text(beat,"consequence","")}\n"));
        await File.WriteAllTextAsync(Path.Combine(project.WorkDirectory("author"),"Handlungsbogen_aktuell.md"),"# Handlungsbogen\n\n"+(result.UsedLocalAi?"Lokaler KI-Entwurf":"Regelbasierter Entwurf, keine KI-Generierung")+"\n\n"+beatMarkdown,token);
        // When the author returns no segments, the existing draft is left as it was.
        if(result.Segments.Count>0){
            var renderer=DraftDefaultRenderer;
            // Each new segment is stamped with the current default renderer before SetDraft wraps
            // it.
            foreach(JsonObject item in result.Segments) item["renderer"]=renderer;
            SetDraft(result.Segments);
        }
        await SaveAsync();
        Message(result.Notice+(result.Segments.Count>0?$" {Draft.Count} Segmente nach dem Handlungsbogen geplant; Produktion unverändert.":" Vorhandener Drehbuchentwurf und Produktion bleiben unverändert."));
    }
    /// <summary>
    /// Replaces every draft row. Rows get an empty directory, unlike production rows, which get
    /// project.Directory. The selection becomes the first row, or null when the list is empty.
    /// </summary>
    void SetDraft(IReadOnlyList<JsonObject> values)
    {
        Draft.Clear();
        foreach(JsonObject s in values) Draft.Add(new SegmentEditor(new Segment(s),""));
        SelectedDraft=Draft.FirstOrDefault();
    }
    async Task ApplyDraftAsync()
    {
        if(!ConfirmSceneImageLeave()) return;
        if(Draft.Any(s=>string.IsNullOrWhiteSpace(s.Scene))) throw new InvalidOperationException("Zuerst die Szeneninhalte im Entwurf ausfüllen oder einen Autor verwenden.");
        // A lengths-only update is offered only when count, indexes and scenes all match and at
        // least one duration differs by more than 1e-6. For example, the same three scenes with
        // row 2 changed from 4.0 to 4.5 s qualify.
        if(Segments.Count>0 && Draft.Count==Segments.Count && Draft.Select(r=>r.Index).SequenceEqual(Segments.Select(r=>r.Index)) && Draft.Select(r=>r.Scene).SequenceEqual(Segments.Select(r=>r.Scene)) && Draft.Zip(Segments).Any(p=>Math.Abs(p.First.Duration-p.Second.Duration)>1e-6))
        {
            var lengthChoice=MessageBox.Show("Die Segmentlängen haben sich geändert. Nur die Längen übernehmen und alle Produktionsvideos und Audiopositionen erhalten?\n\nJa: nur Längen. Nein: vollständige Drehbuchübernahme (mit weiterer Sicherheitsabfrage).","Segmentlängen übernehmen",MessageBoxButton.YesNoCancel,MessageBoxImage.Question,MessageBoxResult.Yes);
            if(lengthChoice==MessageBoxResult.Cancel) return;
            // Yes applies the lengths and stops; No falls through to the full replacement below,
            // which asks again.
            if(lengthChoice==MessageBoxResult.Yes) { await ApplyDraftLengthsToProductionAsync(true); return; }
        }
        // The default button is No, so only an explicit Yes continues. With no production
        // segments, nothing is asked.
        if(Segments.Count>0 && MessageBox.Show("Alle vorhandenen Produktionssegmente durch den Drehbuchentwurf ersetzen?\n\nManuell bearbeitete Produktionsprompts, Rollen- und Segmentdaten würden ersetzt. Normales Bearbeiten des Drehbuchs verändert die Produktion dagegen nicht.","Drehbuch bewusst übernehmen",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
        await SaveAsync();
        // Production gets deep clones, so later draft edits cannot reach it. screenplay gets a
        // further clone, so the two arrays stay independent.
        project!.Data["segments"]=new JsonArray(Draft.Select(s=>s.Model.Data.DeepClone()).ToArray());
        project.Data["screenplay"]=project.Data["segments"]!.DeepClone();
        Segments.Clear();
        // Rows are rebuilt from project.Segments, which is read from the data just replaced.
        foreach(Segment segment in project.Segments)
        {
            var row=new SegmentEditor(segment,project.Directory);
            row.EnableProductionPromptRoleSync(project);
            Segments.Add(row);
        }
        Selected=Segments.FirstOrDefault();
        await SaveAsync();
    }
    async Task ManualStatusAsync(string status,CancellationToken token)
    {
        if(project==null || Selected==null) return;
        // Pending draft and section edits are saved first, so they persist together with the
        // status change.
        SaveDraft(); SaveSections();
        await ManualSegmentStatus.SetAsync(project,Segments.IndexOf(Selected),status,repository,token);
        Selected.Refresh();
        // Only raw_ok also records the accepted sequence, looked up by the segment's position in
        // Segments.
        if(status=="raw_ok") await CaptureAcceptedSequenceAsync(Segments.IndexOf(Selected),token);
        Message($"Segment {Selected.Index}: manuell auf {status} gesetzt und gespeichert. Vorhandenes Video bleibt erhalten.");
    }
    async Task RenderAsync(bool pending,CancellationToken token)
    {
        if(!ConfirmSceneImageLeave()) return;
        await SaveAsync();
        var renderer=Renderer();
        // The pending mode queues every segment whose status is unfinished or whose video file is
        // missing; otherwise only the selected one is queued. For statuses [raw_ok with file,
        // error, raw_ok without file], the queue is [1, 2].
        int[] indexes=pending ? Segments.Select((s,i)=>(s,i)).Where(x=>{var st=x.s.Status;return st=="pending"||st=="error"||st=="cancelled"||st=="preparing"||st=="rendering"||!File.Exists(project!.Resolve(x.s.Video));}).Select(x=>x.i).ToArray() : new[]{Segments.IndexOf(Selected!)};
        queueTotal=indexes.Length; queueCompleted=0; stopAfterCurrentSegment=false; renderQueueActive=true; RenderLockChanged();
        try
        {
            foreach(int item in indexes){
                token.ThrowIfCancellationRequested();
                var segment=Segments[item];
            string selectedVideo=project!.Resolve(segment.Video);
            SegmentVideoVersion? selectedTake=segment.SelectedVersion;
            // This is true when the user chose a take other than the current video, so reloading
            // after the render keeps that choice.
            bool keepSelectedVersion=selectedTake!=null && !string.Equals(selectedTake.Path,selectedVideo,StringComparison.OrdinalIgnoreCase);
                renderingSegment=segment; segment.SetRenderingNow(true); RenderLockChanged();
                try{await renderer.RenderAsync(project!,item,!KeepSeed,Progress(),token);}
                finally{segment.SetRenderingNow(false); segment.Refresh(); segment.LoadVersions(project!,keepSelectedVersion); if(ReferenceEquals(Selected,segment)){ImagePreview=PreviewImage(segment);Changed("VideoPreview");} renderingSegment=null; RenderLockChanged();}
                queueCompleted++; UpdateEtaText();
                // The stop request is checked only between segments; the remaining queued indexes
                // are left untouched.
                if(stopAfterCurrentSegment) { Message($"Nach Segment {segment.Index} beendet. {queueCompleted} von {queueTotal} Aufträgen bearbeitet; übrige Segmente bleiben für später erhalten."); return; }
            }
        }
        finally
        {
            // Queue state is reset whatever way the loop ended, including the early return and
            // exceptions.
            stopAfterCurrentSegment=false; renderingSegment=null; renderQueueActive=false; RenderLockChanged();
            // A failed save is reported as a message rather than thrown, so it cannot replace an
            // exception already propagating.
            if(dirty && project!=null) try{await SaveAsync();}catch(Exception ex){Message("Änderungen konnten nicht automatisch gespeichert werden: "+ex.Message);}
        }
    }
    async Task MakeImageAsync(CancellationToken token)
    {
        var segment=Selected!; int item=Segments.IndexOf(Selected!);
        // The preview shows the returned image, but it becomes the start image only through
        // AcceptImage.
        ImagePreview=await Renderer().SceneImageAsync(project!,item,true,Progress(),token);
        RefreshScenePreviewState();
        await SaveAsync();
        Message($"Neues Szenenbild für Segment {segment.Index}: Kamerafahrt festlegen und rendern; dieses Bild wird als Startbild verwendet.");
    }
    void AcceptImage()
    {
        if(Selected==null) return;
        string path=SceneImagePreview.PendingPath(project!,Selected.Model);
        // An empty pending path means no new scene image exists.
        if(path.Length==0) throw new InvalidOperationException("Kein neues Szenenbild zur Übernahme vorhanden.");
        SceneImagePreview.Validate(project!,Segments.IndexOf(Selected),path);
        PinStartImage(path);
    }

    internal async Task UseComposedStartImageAsync(SegmentEditor segment,string path)
    {
        // Callers work asynchronously, so the segment must still be the selection and editable.
        if(!CanEdit || project==null || !ReferenceEquals(Selected,segment)) throw new InvalidOperationException("Das gewählte Segment ist nicht mehr bearbeitbar.");
        PinStartImage(path);
        await SaveOnExitAsync();
        Message("Zusammengesetztes Startbild gespeichert.");
    }

    void PinStartImage(string candidate)
    {
        var segment=Selected??throw new InvalidOperationException("Kein Segment ausgewählt.");
        string hash=RenderCoordinator.Hash(candidate);
        // The camera plan is captured first because SelectedCamera is derived via
        // CameraPlan.Effective over the segment list, and BreakPreviousChain changes the previous
        // segment's ContinueNext.
        var savedCameraPlan=SelectedCamera;
        BreakPreviousChain();
        if(savedCameraPlan!=null) segment.Model.Data["camera_plan"]=savedCameraPlan.Json();
        segment.StartImage=candidate;
        // Path, hash and scene signature are stored together as the record of the pinned image.
        segment.Model.Data["csharp_pinned_path"]=candidate;
        segment.Model.Data["csharp_pinned_sha256"]=hash;
        segment.Model.Data["csharp_pinned_signature"]=RenderCoordinator.SceneSignature(project!,Segments.IndexOf(segment));
        SceneImagePreview.Accepted(segment.Model);
        ImagePreview=candidate;
        RefreshScenePreviewState();
        Message("Szenenbild als Startbild einer neuen Einstellung übernommen.");
    }
    void BreakPreviousChain()
    {
        if(Selected==null) return;
        int index=Segments.IndexOf(Selected);
        // The first segment has no predecessor, so nothing is unlinked for index 0.
        if(index>0) Segments[index-1].ContinueNext=false;
        Changed("CostumeEditable");Changed("UseSequenceMemory");Changed("SequenceTemplateStatus");RefreshSequenceTemplateSelection();
    }
    async Task JoinAsync(CancellationToken token)
    {
        var dialog=new SaveFileDialog{Filter="MP4|*.mp4",FileName="Musikvideo.mp4"}; if(dialog.ShowDialog()!=true) return;
        var items=Segments.Select(s=>new PostProductionInput(s.Model,s.SelectedVideoPath(project!))).ToArray();
        AudioReorganization.ValidateExport(project!,items);
        // The timeline check runs only if at least one segment carries the audio reorganisation
        // flag.
        if(items.Any(i=>JsonValues.Flag(i.Row.Data,"csharp_audio_reorg_checked",false))) AudioReorganization.ValidateTimeline(project!);
        var paths=items.Select(i=>i.Video).ToArray();
        // Joining starts only after every selected video file exists.
        if(paths.Any(p=>!File.Exists(p))) throw new InvalidOperationException("Zuerst alle Videosegmente fertigstellen.");
        await Media().JoinAsync(paths,project!.Asset("song"),dialog.FileName,token);
        Message("Musikvideo erstellt: "+dialog.FileName);
    }

public async Task SaveStyleReferencesAsync(IEnumerable<string> paths)
{
    var current=project; if(current==null) return;
    // The new JSON is read back before the project changes, so a failure here leaves the project
    // untouched.
    var updated=StyleReferences.ToJson(paths); StyleReferences.ReadPaths(updated);
    var previous=current.Data["style_reference_images"]?.DeepClone();
    current.Data["style_reference_images"]=updated;
    try{ArtPalette.Read(current);await SaveAsync();}
    catch{ current.Data["style_reference_images"]=previous;VisualStyleProfiles.Capture(current);throw;}
    RefreshScenePreviewState(); Message($"Stilbilder gespeichert: {updated.Count}.");
}
    async Task ImportDraftAsync()
    {
        var dialog=new OpenFileDialog{Filter="DravaFen-Drehbuch (*.mvfdb)|*.mvfdb|Bisherige Drehbücher (*.json)|*.json"};
        if(dialog.ShowDialog()!=true) return;
        var data=JsonNode.Parse(await File.ReadAllTextAsync(dialog.FileName));
        // Accepts either an object with a segments array or a bare array.
        var array=data is JsonObject root ? root["segments"] as JsonArray : data as JsonArray;
        if(array==null) throw new InvalidDataException("Keine Szenenliste im Drehbuch.");
        // Validate it as a separate temporary project document first.
        var validated=new ProjectDocument(new JsonObject{["segments"]=array.DeepClone()},dialog.FileName);
        if(data is JsonObject wrapper && wrapper.ContainsKey("style_reference_images"))
        {
            var current=project;
            if(current!=null)
            {
                var restored=StyleReferences.ReadPaths(wrapper["style_reference_images"])
                    .Select(path=>{ if(Path.IsPathRooted(path)) return path; string resolved=current.Resolve(path); return File.Exists(resolved)?resolved:validated.Resolve(path); });
                await SaveStyleReferencesAsync(restored);
            }
        }
        // The draft takes clones of the validated segments, not the parsed nodes themselves.
        SetDraft(validated.Segments.Select(s=>(JsonObject)s.Data.DeepClone()).ToArray());
    }
    async Task ExportDraftAsync()
    {
        var dialog=new SaveFileDialog{Filter="DravaFen-Drehbuch (*.mvfdb)|*.mvfdb",FileName="Drehbuch.mvfdb",DefaultExt=".mvfdb",AddExtension=true};
        if(dialog.ShowDialog()==true)
        {
            var document=new JsonObject{
                ["format"]="DravaFen Screenplay",
                ["segments"]=new JsonArray(Draft.Select(s=>s.Model.Data.DeepClone()).ToArray()),
            };
            if(project!=null && project.Data.ContainsKey("style_reference_images"))
            {
                // Style references are written only when the project has that key.
                document["style_reference_images"]=StyleReferences.ToJson(StyleReferences.Read(project));
            }
            await File.WriteAllTextAsync(dialog.FileName,document.ToJsonString());
        }
    }
    async Task SetRoleAsync(int actor)
    {
        var dialog=new OpenFileDialog{Title=$"Geprüftes Rollenbild für Figur {actor} auswählen",Filter="Rollenbild|*.png;*.jpg;*.jpeg;*.webp"}; if(dialog.ShowDialog()!=true) return;
        // Actor 1 uses the hero asset; any other number uses hero2.
        string source=project!.Asset(actor==1?"hero":"hero2"); if(!File.Exists(source)) throw new FileNotFoundException("Zuerst das Originalbild unter Quellen laden.");
        // The copy's name uses the first 24 characters of RenderCoordinator.Hash for the chosen
        // file, and File.Copy overwrites an existing copy of that name.
        string candidate=Path.Combine(project.WorkDirectory("roles"),$"role_{actor}_{RenderCoordinator.Hash(dialog.FileName)[..24]}{Path.GetExtension(dialog.FileName)}");
        File.Copy(dialog.FileName,candidate,true);
        // Each approval gets a fresh GUID revision and records the hashes of both source and copy.
        JsonValues.Object(JsonValues.Object(project.Data,"role_profiles"),actor.ToString())["approved"]=new JsonObject{["actor"]=actor,["name"]=$"Figur {actor}",["revision"]=Guid.NewGuid().ToString("N"),["image"]=candidate,["source"]=source,["source_sha256"]=RenderCoordinator.Hash(source),["image_sha256"]=RenderCoordinator.Hash(candidate),["identity_rules"]="Gesicht, Kopf und Körperform aus dieser Referenz bewahren.",["kind"]="portrait",["medium"]="photoreal"};
        // Any earlier candidate entry for that actor is dropped.
        JsonValues.Object(JsonValues.Object(project.Data,"role_profiles"),actor.ToString()).Remove("candidate"); await SaveAsync();
    }

    public void SetCamera(CameraPlan plan)
    {
        if(Selected==null || !CanEditSelected) return;
        // Resetting the status to pending puts the segment back into the queue that RenderAsync
        // builds when rendering pending segments.
        Selected.Model.Data["camera_plan"]=plan.Json(); Selected.Model.Status="pending"; Selected.Refresh(); Changed("CostumeEditable");
    }

    /// <summary>
    /// The result is null without a selection or project, or when the selected row is not in
    /// Segments.
    /// </summary>
    public CameraPlan? SelectedCamera => Selected!=null && project!=null && Segments.IndexOf(Selected)>=0
        ? CameraPlan.Effective(project.Segments,Segments.IndexOf(Selected))
        : null;

    public async Task UpdateSelectedDraftLengthAsync(double seconds)
    {
        if(!CanEditDraft) throw new InvalidOperationException("Während dieser Berechnung kann das Drehbuch nicht geändert werden.");
        if(project==null) throw new InvalidOperationException("Bitte zuerst ein Projekt öffnen.");
        if(SelectedDraft==null) throw new InvalidOperationException("Bitte zuerst ein Segment im Drehbuch auswählen.");
        // Accepts 0.5 to 60 seconds; NaN and infinities are rejected.
        if(!double.IsFinite(seconds) || seconds<0.5 || seconds>60) throw new InvalidOperationException("Bitte eine Länge zwischen 0,5 und 60 Sekunden eingeben (modellabhängig).");
        SelectedDraft.Duration=Math.Round(seconds,6);
        double t=Draft.Count>0?Draft[0].Start:0;
        // Start times are rebuilt from the first row's start. Starts 0 with durations 4, 5, 3 and
        // the second changed to 6 give starts 0, 4, 10 and an end of 13.
        foreach(var row in Draft) { row.Start=Math.Round(t,6); t+=row.Duration; }
        // Saving is skipped while the render queue runs.
        if(!renderQueueActive) await SaveAsync();
        // The warning appears only when a song length is known and the draft overruns it by more
        // than 0.01 s.
        if(SongDuration>0.1 && t>SongDuration+0.01) Message($"Länge übernommen. Achtung: Entwurf endet bei {t:0.##} s, Musik endet bei {SongDuration:0.##} s. Renderer können unterschiedliche Längenlimits haben.");
        else Message($"Segment {SelectedDraft.Index}: {seconds:0.##} s. Nachfolgende Startzeiten aktualisiert; Produktion unverändert.");
    }
}
