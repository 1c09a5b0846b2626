/*
 * Manages the reference collection for each character slot (actor 1 or 2), stored as JSON under
 * role_profiles in the project data. Every public operation follows the same path. Current loads a
 * validated deep copy, the method edits it and writes image files into the actor's roles folder,
 * Sheet rebuilds the combined view sheet wherever approvals change, and Commit persists the
 * result. Candidates come from six evenly spaced video frames, from local images or from a zip
 * package. Approval turns a candidate into a cropped head view or a classified detail image.
 * Export writes to a temporary file first and then moves it into place.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>Imports and approves reference images used to preserve each character's identity.</summary>
public sealed class RoleLearningService
{
    /// <summary>
    /// Reference categories a sample can carry. Only identity_head marks head views; the other four
    /// are accepted only as detail purposes by ApproveDetailAsync and by the detail part of
    /// ImportRoleAsync.
    /// </summary>
    public static readonly string[] Purposes =
    {
        "identity_head", "expression", "full_body", "costume", "prop"
    };
    /// <summary>
    /// Allowed expression labels for detail samples. Index 0 is the fallback used when an imported
    /// detail carries an unknown expression.
    /// </summary>
    public static readonly string[] Expressions =
    {
        "Neutral", "Lächeln", "Lachen", "Traurig", "Angst", "Überrascht", "Sonstiges"
    };
    /// <summary>
    /// Allowed view labels for detail samples, checked in ApproveDetailAsync. Index 0 is the
    /// fallback for imported details with an unknown view.
    /// </summary>
    public static readonly string[] BodyViews =
    {
        "Vorne", "Links schräg", "Rechts schräg", "Links", "Rechts", "Hinten", "Detail"
    };

    /// <summary>
    /// Allowed view labels for head samples. Index 0 is the default view given to every new
    /// candidate and to imported heads whose view is not in this list.
    /// </summary>
    public static readonly string[] Views =
    {
        "Vorne", "Links schräg", "Rechts schräg", "Linkes Profil", "Rechtes Profil", "Rückansicht"
    };
    private readonly MediaService media;
    private readonly IProjectRepository repository;

    public RoleLearningService(MediaService media, IProjectRepository repository)
    {
        this.media = media;
        this.repository = repository;
    }

    /// <summary>
    /// Formats a number with invariant culture and up to nine decimals, dropping trailing zeros, so
    /// 1.5 gives "1.5" and 2.0 gives "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the actor's folder under the project's roles work directory and creates it when
    /// missing. It is called before every file write, so callers never need to create the folder
    /// themselves.
    /// </summary>
    private static string Folder(ProjectDocument p, int actor)
    {
        var folder = Path.Combine(p.WorkDirectory("roles"), "video_" + actor);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Only slots 1 and 2 exist. Any other value throws before the project is touched.
    /// </summary>
    private static JsonObject Current(ProjectDocument p, int actor)
    {
        if (actor != 1 && actor != 2)
            throw new ArgumentOutOfRangeException(nameof(actor));
        // Slot 1 uses the "hero" asset and slot 2 uses "hero2". A collection cannot be loaded
        // until that original picture exists.
        var original = p.Asset(actor == 1 ? "hero" : "hero2");
        if (!File.Exists(original))
            throw new FileNotFoundException($"Zuerst das Originalbild von Figur {actor} laden.", original);
        // The stored collection is deep-cloned, so edits made by callers do not reach the project
        // data until Commit. When nothing is stored yet, a fresh disabled collection is created,
        // tied to the hash of the original picture.
        if (VideoRoleReferences.Collection(p, actor)?.DeepClone() is not JsonObject collection)
            collection = new JsonObject { ["format"]=1, ["enabled"]=false, ["source_sha256"]=VideoRoleReferences.Hash(original), ["samples"]=new JsonArray() };
        // Every operation that uses Current runs this validation first. A collection that fails it
        // blocks all edits for the actor.
        VideoRoleReferences.Validate(p, actor, collection);
        return collection;
    }

    /// <summary>
    /// Swaps the actor's video_references for the edited collection and saves the project. If
    /// saving fails, the previous value is restored, or the key is removed when there was none, and
    /// the exception is rethrown so the caller also cleans up its files.
    /// </summary>
    private async Task Commit(ProjectDocument p, int actor, JsonObject next, CancellationToken token)
    {
        var profile = JsonValues.Object(JsonValues.Object(p.Data, "role_profiles"), actor.ToString());
        // The previous value is cloned before it is replaced, so a rollback can restore exactly
        // what was stored.
        var old = profile["video_references"]?.DeepClone();
        profile["video_references"] = next;
        try { await repository.SaveAsync(p, token); }
        catch { if (old is null) profile.Remove("video_references"); else profile["video_references"] = old; throw; }
    }

    /// <summary>Adds several exactly-six-frame candidate samples and records their provenance.</summary>
    public async Task ImportAsync(ProjectDocument p,int actor,string video,IProgress<string>? progress,CancellationToken token)
    {
        // Cancellation and the duplicate-video check both happen before any frame is written.
        var collection=Current(p,actor); if(!File.Exists(video))throw new FileNotFoundException("Video fehlt.",video);
        // The limit of 240 samples is checked up front for all six new frames: 234 existing
        // samples reach exactly 240 and are allowed, while 235 would give 241 and are rejected.
        if(((JsonArray)collection["samples"]!).Count+6>240)throw new InvalidDataException("Zuerst nicht benötigte Kandidaten entfernen (höchstens 240 Ansichten je Rolle).");
        var duration=await media.DurationAsync(video,token);
        if(!double.IsFinite(duration)||duration<=0)throw new InvalidDataException("Das Video hat keine gültige Dauer.");
        string videoHash;
        // The video is identified by the hash of its content, so the same file under another name
        // still counts as a duplicate.
        await using(var input=File.OpenRead(video))videoHash=Convert.ToHexString(await SHA256.HashDataAsync(input,token));
        if(((JsonArray)collection["samples"]!).OfType<JsonObject>().Any(s=>JsonValues.Text(s,"video_sha256")==videoHash))
            throw new InvalidDataException("Dieses Video ist bereits in der Sammlung. Vorhandene Ansichten prüfen oder entfernen.");
        // Tracks every frame file written so far. The finally block deletes whatever is still
        // listed, which means all frames are removed if extraction, cancellation or Commit fails.
        var created=new List<string>();
        try
        {
            for(int i=0;i<6;i++)
            {
                token.ThrowIfCancellationRequested();
                progress?.Report($"{Path.GetFileName(video)} · Bild {i+1}/6 vorbereiten");
                var id=Guid.NewGuid().ToString("N"); var output=Path.Combine(Folder(p,actor),id+"_candidate.png"); created.Add(output);
                // Takes each frame from the middle of one of six equal slices, capped at 0.05 s
                // before the end. For 12 s the times are 1, 3, 5, 7, 9 and 11 s. For a 0.03 s clip
                // the cap is Max(0, -0.02) = 0, so every frame is taken at 0.
                var seconds=Math.Min(duration*(i+0.5)/6,Math.Max(0,duration-0.05));
                await media.ImageAtAsync(video,seconds,output,token);
                ((JsonArray)collection["samples"]!).Add(new JsonObject { ["id"]=id,["candidate"]=output,["video_name"]=Path.GetFileName(video),["video_sha256"]=videoHash,["seconds"]=seconds,["approved"]=false,["view"]=Views[0] });
            }
            // Clearing the list after a successful Commit keeps the finally block from deleting
            // files the saved collection now refers to.
            await Commit(p,actor,collection,token); created.Clear();
        }
        finally { foreach(var f in created) if(File.Exists(f))File.Delete(f); }
    }


    /// <summary>Imports one or several locally selected images as role sample candidates.</summary>
    public async Task ImportImagesAsync(ProjectDocument p,int actor,IReadOnlyList<string> images,IProgress<string>? progress,CancellationToken token)
    {
        // All images are added to one collection and committed together, so a single bad file
        // rejects the whole batch and its already converted files are deleted.
        var collection=Current(p,actor); var samples=(JsonArray)collection["samples"]!;
        // The capacity check counts the whole batch before any conversion starts.
        if(samples.Count+images.Count>240)throw new InvalidDataException("Höchstens 240 Kandidaten je Rollenplatz.");
        var created=new List<string>();
        try
        {
            foreach(var source in images)
            {
                token.ThrowIfCancellationRequested();
                if(!File.Exists(source))throw new FileNotFoundException("Referenzbild fehlt.",source);
                // The extension is compared in lower case, so ".JPG" is accepted. Every accepted
                // format is converted to PNG below.
                if(!new[]{".png",".jpg",".jpeg",".webp",".bmp"}.Contains(Path.GetExtension(source).ToLowerInvariant()))throw new InvalidDataException("Bildformat wird nicht unterstützt: "+Path.GetFileName(source));
                var sourceLength=new FileInfo(source).Length;
                // The size limit is 25 × 1024 × 1024 = 26,214,400 bytes; empty files are rejected
                // as well.
                if(sourceLength<=0||sourceLength>25*1024*1024)throw new InvalidDataException("Bild ist leer oder größer als 25 MB: "+Path.GetFileName(source));
                var hash=VideoRoleReferences.Hash(source);
                // Duplicates are detected by content hash against earlier image imports. Two
                // identical files in the same batch are also caught, because each one is added to
                // samples before the next is checked.
                if(samples.OfType<JsonObject>().Any(s=>JsonValues.Text(s,"import_sha256")==hash))throw new InvalidDataException("Dieses Bild wurde bereits importiert: "+Path.GetFileName(source));
                var size=await media.ImageSizeAsync(source,token);
                // Pixel dimensions are read from the source before conversion and must lie between
                // 64 and 8192 on both sides.
                if(size.Width<64||size.Height<64||size.Width>8192||size.Height>8192)throw new InvalidDataException("Ungültige Bildgröße (64 bis 8192 Pixel): "+Path.GetFileName(source));
                progress?.Report("Bild wird importiert: "+Path.GetFileName(source));
                // The file is registered for cleanup before conversion, so a partly written PNG is
                // removed if conversion fails.
                var id=Guid.NewGuid().ToString("N"); var image=Path.Combine(Folder(p,actor),id+"_candidate.png"); created.Add(image);
                await media.ImageToPngAsync(source,image,token);
                samples.Add(new JsonObject{["id"]=id,["candidate"]=image,["video_name"]=Path.GetFileName(source),["import_sha256"]=hash,["seconds"]=0,["approved"]=false,["purpose"]="identity_head",["view"]=Views[0]});
            }
            await Commit(p,actor,collection,token); created.Clear();
        }
        finally{foreach(var f in created)if(File.Exists(f))File.Delete(f);}
    }


    /// <summary>Approves a body or prop image; identity crop enforcement deliberately does not apply here.</summary>
    public async Task ApproveDetailAsync(ProjectDocument p,int actor,string id,string purpose,string view,string expression,CancellationToken token)
    {
        // Head approval goes through ApproveAsync. This method accepts only the four non-identity
        // purposes.
        if(!Purposes.Contains(purpose)||purpose=="identity_head")throw new InvalidDataException("Ungültige Referenzkategorie.");
        var collection=Current(p,actor);
        // Single throws if the id is missing or occurs more than once.
        var sample=((JsonArray)collection["samples"]!).OfType<JsonObject>().Single(s=>JsonValues.Text(s,"id")==id);
        var source=p.Resolve(JsonValues.Text(sample,"candidate"));
        var size=await media.ImageSizeAsync(source,token);
        if(size.Width<64||size.Height<64)throw new InvalidDataException("Das Referenzbild ist zu klein.");
        if(!BodyViews.Contains(view))throw new InvalidDataException("Ungültige Blickrichtung.");
        if(!Expressions.Contains(expression))throw new InvalidDataException("Ungültiger Gesichtsausdruck.");
        // The detail image is a full copy of the candidate under a new name, with no cropping.
        var image=Path.Combine(Folder(p,actor),Guid.NewGuid().ToString("N")+"_detail.png");
        try{
            File.Copy(source,image);
            sample["image"]=image;sample["image_sha256"]=VideoRoleReferences.Hash(image);
            // Any crop rectangle left from a head approval or an import is removed, because the
            // detail image is not cropped.
            sample["purpose"]=purpose;sample["view"]=view;sample["expression"]=expression;sample["approved"]=true;sample.Remove("crop");
            // The sheet is rebuilt before Commit so the saved collection refers to the new sheet.
            // If either step fails, the catch deletes the copied detail image and rethrows.
            await Sheet(p,actor,collection,token);await Commit(p,actor,collection,token);
        }catch{if(File.Exists(image))File.Delete(image);throw;}
    }

    /// <summary>Crops a head image and approves it as an identity view.</summary>
    public async Task ApproveAsync(ProjectDocument p,int actor,string id,HeadCrop crop,string view,CancellationToken token)
    {
        // The approved list is read before this sample changes, so it reflects the state before
        // this approval.
        var collection=Current(p,actor);
        var approved=VideoRoleReferences.Approved(collection);
        var sample=((JsonArray)collection["samples"]!).OfType<JsonObject>().Single(s=>JsonValues.Text(s,"id")==id);
        // The limit of six applies only to newly approved samples. A sample that is already
        // approved can be cropped again or given another view even when six are approved.
        if(!JsonValues.Flag(sample,"approved")&&approved.Count>=6)throw new InvalidDataException("Höchstens sechs freigegebene Ansichten je Rolle. Ähnliche Ansichten entfernen und unterschiedliche Blickrichtungen auswählen.");
        if(!Views.Contains(view))throw new InvalidDataException("Ungültige Blickrichtung.");
        var source=p.Resolve(JsonValues.Text(sample,"candidate"));
        var output=Path.Combine(Folder(p,actor),Guid.NewGuid().ToString("N")+"_head.png");
        // Each approval writes a new head file, so the file of any earlier approval is left in
        // place.
        await media.CropHeadAsync(source,crop,output,token);
        sample["image"]=output; sample["image_sha256"]=VideoRoleReferences.Hash(output);
        // The crop rectangle is stored with the sample so the cut can be traced back to its
        // candidate.
        sample["crop"]=new JsonObject{["x"]=crop.X,["y"]=crop.Y,["width"]=crop.Width,["height"]=crop.Height};
        sample["view"]=view; sample["purpose"]="identity_head"; sample["approved"]=true;
        // The first approved head becomes the primary view when the collection has none. Sheet
        // repairs a primary id that no longer points to an approved sample.
        if(JsonValues.Text(collection,"primary_id").Length==0)collection["primary_id"]=id;
        await Sheet(p,actor,collection,token);await Commit(p,actor,collection,token);
    }

    /// <summary>
    /// Recomputes primary_id and the combined sheet from the approved samples. It changes only the
    /// in-memory collection; the caller must still call Commit.
    /// </summary>
    private async Task Sheet(ProjectDocument p,int actor,JsonObject collection,CancellationToken token)
    {
        var approved=VideoRoleReferences.Approved(collection);
        // With no approved sample the collection is disabled and its primary id and sheet entries
        // are dropped, so nothing refers to a stale sheet.
        if(approved.Count==0){collection["enabled"]=false;collection.Remove("primary_id");collection.Remove("sheet");collection.Remove("sheet_sha256");return;}
        // A primary id that is missing or no longer approved falls back to the first approved
        // sample.
        if(!approved.Any(s=>JsonValues.Text(s,"id")==JsonValues.Text(collection,"primary_id")))collection["primary_id"]=JsonValues.Text(approved[0],"id");
        // Ordering by a bool in descending order puts the primary first, because true sorts above
        // false; the others keep their order because OrderBy is stable.
        var images=approved.OrderByDescending(s=>JsonValues.Text(s,"id")==JsonValues.Text(collection,"primary_id")).Select(s=>p.Resolve(JsonValues.Text(s,"image"))).ToArray();
        // Every rebuild writes a sheet under a new file name and records its hash for the check in
        // ExportAsync.
        var output=Path.Combine(Folder(p,actor),Guid.NewGuid().ToString("N")+"_views.png");
        await media.RoleSheetAsync(images,output,token);
        collection["sheet"]=output;collection["sheet_sha256"]=VideoRoleReferences.Hash(output);
    }

    /// <summary>Changes the preferred reference view among the approved views.</summary>
    public async Task PrimaryAsync(ProjectDocument p,int actor,string id,CancellationToken token)
    {
        // Only an approved sample can become primary. Sheet then redraws the sheet with that view
        // first.
        var collection=Current(p,actor);
        if(!VideoRoleReferences.Approved(collection).Any(s=>JsonValues.Text(s,"id")==id))
            throw new InvalidDataException("Nur eine freigegebene Ansicht kann Hauptansicht sein.");
        collection["primary_id"]=id;
        await Sheet(p,actor,collection,token);await Commit(p,actor,collection,token);
    }

    /// <summary>
    /// Removes a sample by id; Single throws when the id is absent. The sample's image files stay
    /// on disk.
    /// </summary>
    public async Task RemoveAsync(ProjectDocument p,int actor,string id,CancellationToken token)
    {
        var collection=Current(p,actor);
        var samples=(JsonArray)collection["samples"]!;
        var target=samples.OfType<JsonObject>().Single(s=>JsonValues.Text(s,"id")==id);
        // If the removed sample was the primary or the last approved one, Sheet below picks a new
        // primary or disables the collection.
        samples.Remove(target);
        await Sheet(p,actor,collection,token);
        await Commit(p,actor,collection,token);
    }

    /// <summary>
    /// Turning the collection on requires the full validation in Current and at least one approved
    /// sample. Turning it off does not.
    /// </summary>
    public async Task EnableAsync(ProjectDocument p,int actor,bool enabled,CancellationToken token)
    {
        // Disabling reads the stored collection without Current, so it works even when the
        // original picture is missing. When there is no collection, there is nothing to disable.
        var collection=enabled?Current(p,actor):VideoRoleReferences.Collection(p,actor)?.DeepClone() as JsonObject;
        if(collection is null)return;
        if(enabled&&VideoRoleReferences.Approved(collection).Count==0)throw new InvalidDataException("Zuerst mindestens einen Kopfausschnitt prüfen und freigeben.");
        collection["enabled"]=enabled;await Commit(p,actor,collection,token);
    }

    /// <summary>Starts a new active reference library. The existing collection is archived as a JSON file.</summary>
    public async Task NewCollectionAsync(ProjectDocument p,int actor,CancellationToken token)
    {
        // The same slot and original-picture checks as in Current are done here directly, because
        // Current would fail on a collection that does not validate.
        if(actor!=1&&actor!=2)throw new ArgumentOutOfRangeException(nameof(actor));
        var original=p.Asset(actor==1?"hero":"hero2");
        if(!File.Exists(original))throw new FileNotFoundException("Zuerst das Originalbild laden.",original);
        // A stored collection is written to a uniquely named archive JSON file before the new
        // collection replaces it in the project.
        if(VideoRoleReferences.Collection(p,actor)is { } existing){
            var archive=Path.Combine(Folder(p,actor),"archive_"+Guid.NewGuid().ToString("N")+".json");
            await File.WriteAllTextAsync(archive,existing.ToJsonString(),token);
        }
        // The new collection matches the default built in Current: disabled, empty, and tied to
        // the current original picture.
        var fresh=new JsonObject{["format"]=1,["enabled"]=false,["source_sha256"]=VideoRoleReferences.Hash(original),["samples"]=new JsonArray()};
        await Commit(p,actor,fresh,token);
    }

    /// <summary>
    /// Writes approved heads, the sheet, detail images and the role.json manifest into a zip
    /// package for this actor.
    /// </summary>
    public async Task ExportAsync(ProjectDocument p,int actor,string output,CancellationToken token)
    {
        var collection=Current(p,actor);
        var approved=VideoRoleReferences.Approved(collection);
        var details=VideoRoleReferences.Details(collection);
        // A package needs at least one approved head or one detail.
        if(approved.Count==0&&details.Count==0)throw new InvalidDataException("Zuerst Referenzen freigeben.");
        // The zip is built under a temporary name next to the target. An existing output file is
        // replaced only after the archive is complete.
        var temp=output+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var archive=ZipFile.Open(temp,ZipArchiveMode.Create)){
                var views=new JsonArray();
                foreach(var sample in approved)
                {
                    token.ThrowIfCancellationRequested();
                    // Entries are numbered from one with two digits, so the first head is
                    // heads/head_01.png and the tenth is heads/head_10.png.
                    var entry=$"heads/head_{views.Count+1:00}.png";
                    archive.CreateEntryFromFile(p.Resolve(JsonValues.Text(sample,"image")),entry);
                    views.Add(new JsonObject{["image"]=entry,["view"]=JsonValues.Text(sample,"view"),["sha256"]=JsonValues.Text(sample,"image_sha256"),["primary"]=JsonValues.Text(sample,"id")==JsonValues.Text(collection,"primary_id")});
                }
                // A sheet exists only when heads are approved, so a package with details only has
                // no views.png.
                if(approved.Count>0)
                {
                    var sheetPath=p.Resolve(JsonValues.Text(collection,"sheet"));
                    // The sheet must still match the hash recorded by Sheet; a missing or changed
                    // sheet aborts the export.
                    if(!File.Exists(sheetPath)||VideoRoleReferences.Hash(sheetPath)!=JsonValues.Text(collection,"sheet_sha256"))throw new InvalidDataException("Ansichtenbogen fehlt oder ist verändert.");
                    archive.CreateEntryFromFile(sheetPath,"views.png");
                }
                var detailValues=new JsonArray();
                foreach(var detail in details)
                {
                    token.ThrowIfCancellationRequested();
                    var entry=$"details/detail_{detailValues.Count+1:00}.png";
                    archive.CreateEntryFromFile(p.Resolve(JsonValues.Text(detail,"image")),entry);
                    detailValues.Add(new JsonObject{["image"]=entry,["purpose"]=JsonValues.Text(detail,"purpose"),["view"]=JsonValues.Text(detail,"view"),["expression"]=JsonValues.Text(detail,"expression"),["sha256"]=JsonValues.Text(detail,"image_sha256")});
                }
                // Format /2 adds the details array. ImportRoleAsync accepts both /1 and /2.
                var package=new JsonObject{["format"]="DravaFen.RoleReferences/2",
                    ["actor"]=actor,["type"]="approved_role_images",["is_3d_model"]=false,
                    ["source_sha256"]=JsonValues.Text(collection,"source_sha256"),["views"]=views,["details"]=detailValues};
                // The writer is declared inside the archive block, so it is disposed and flushed
                // before the archive itself is disposed and the zip is finalized.
                using var writer=new StreamWriter(archive.CreateEntry("role.json").Open());await writer.WriteAsync(package.ToJsonString().AsMemory(),token);
            }
            // Moving with overwrite replaces an older file at the target. If any earlier step
            // fails, the finally block removes the temporary file.
            File.Move(temp,output,true);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>
    /// Reads a package written by ExportAsync. Every head and detail in it is added as an
    /// unapproved candidate, so each must be approved again in this project.
    /// </summary>
    public async Task ImportRoleAsync(ProjectDocument p,int actor,string zip,CancellationToken token)
    {
        var collection=Current(p,actor);
        using var archive=ZipFile.OpenRead(zip);
        var roleEntry=archive.GetEntry("role.json")?? throw new InvalidDataException("Keine DravaFen-Rollensammlung im ZIP.");
        // The manifest size is checked before it is read into memory; the limit is 64 × 1024
        // bytes.
        if(roleEntry.Length>64*1024)throw new InvalidDataException("Rollenmanifest ist zu groß.");
        JsonObject metadata; using(var reader=new StreamReader(roleEntry.Open()))metadata=JsonNode.Parse(await reader.ReadToEndAsync(token))as JsonObject??throw new InvalidDataException("Ungültiges Rollenmanifest.");
        var format=JsonValues.Text(metadata,"format");
        // A package marked as a 3D model is rejected even when its format tag is known.
        if((format!="DravaFen.RoleReferences/1"&&format!="DravaFen.RoleReferences/2")||JsonValues.Flag(metadata,"is_3d_model"))throw new InvalidDataException("Unbekanntes Rollenformat.");
        var viewValues=metadata["views"] as JsonArray??new JsonArray();
        var imported=viewValues.OfType<JsonObject>().ToArray();
        var detailsRoot=metadata["details"] as JsonArray??new JsonArray();
        var importedDetails=detailsRoot.OfType<JsonObject>().ToArray();
        // At most 6 heads and 80 details are allowed, at least one entry in total, and the
        // collection must stay within 240 samples. For example, 230 existing samples plus 6 heads
        // and 5 details give 241 and are rejected.
        if(imported.Length>6||importedDetails.Length>80||imported.Length+importedDetails.Length==0||((JsonArray)collection["samples"]!).Count+imported.Length+importedDetails.Length>240)throw new InvalidDataException("Ungültige Anzahl an Rollenreferenzen.");
        var created=new List<string>();
        try{
            foreach(var view in imported)
            {
                token.ThrowIfCancellationRequested();
                var relative=JsonValues.Text(view,"image");
                // The path must be a single file directly under heads/ with a .png ending.
                // "heads/head_01.png" passes, while "heads/a/b.png" fails the slash count and
                // "heads/../x.png" fails the ".." check.
                if(!relative.StartsWith("heads/",StringComparison.Ordinal)||relative.Contains("..")||relative.Contains('\\')||relative.Count(c=>c=='/')!=1||!relative.EndsWith(".png",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ungültiger Bildpfad im Rollenpaket.");
                var entry=archive.GetEntry(relative)??throw new InvalidDataException("Eine Kopfansicht fehlt im ZIP.");
                // The uncompressed entry size must be between 1 byte and 15 × 1024 × 1024 bytes
                // before any bytes are copied.
                if(entry.Length<=0||entry.Length>15*1024*1024)throw new InvalidDataException("Kopfansicht ist leer oder zu groß.");
                var id=Guid.NewGuid().ToString("N");var image=Path.Combine(Folder(p,actor),id+"_candidate.png");created.Add(image);
                await using(var output=File.Create(image))await using(var input=entry.Open())await input.CopyToAsync(output,token);
                // The copied file must match the hash listed in the manifest. On a mismatch the
                // throw leaves the file in the created list, so finally deletes it.
                if(VideoRoleReferences.Hash(image)!=JsonValues.Text(view,"sha256"))throw new InvalidDataException("Eine importierte Kopfansicht stimmt nicht mit ihrem Prüfsummen-Eintrag überein.");
                // An imported head keeps its full image as its crop rectangle and records the
                // package's source hash. A view label outside Views falls back to Views[0].
                var size=await media.ImageSizeAsync(image,token);if(size.Width<64||size.Height<64)throw new InvalidDataException("Die Kopfansicht ist zu klein.");
                ((JsonArray)collection["samples"]!).Add(new JsonObject{["id"]=id,["candidate"]=image,["approved"]=false,["video_name"]="Importierte Rollenansicht",["seconds"]=0,["view"]=Views.Contains(JsonValues.Text(view,"view"))?JsonValues.Text(view,"view"):Views[0],["imported_source_sha256"]=JsonValues.Text(metadata,"source_sha256"),["crop"]=new JsonObject{["x"]=0,["y"]=0,["width"]=size.Width,["height"]=size.Height}});
            }
            foreach(var detail in importedDetails)
            {
                token.ThrowIfCancellationRequested();
                var relative=JsonValues.Text(detail,"image");
                // Detail paths follow the same single-level rule as head paths, but under
                // details/.
                if(!relative.StartsWith("details/",StringComparison.Ordinal)||relative.Contains("..")||relative.Contains('\\')||relative.Count(c=>c=='/')!=1||!relative.EndsWith(".png",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ungültiger Detailbildpfad im Rollenpaket.");
                var entry=archive.GetEntry(relative)??throw new InvalidDataException("Detailbild fehlt im ZIP.");
                // Detail entries may be up to 25 × 1024 × 1024 bytes, which is larger than the
                // limit for heads.
                if(entry.Length<=0||entry.Length>25*1024*1024)throw new InvalidDataException("Detailbild ist leer oder zu groß.");
                // The purpose is checked before the entry is copied, so an invalid category writes
                // no file.
                var purpose=JsonValues.Text(detail,"purpose");if(!Purposes.Contains(purpose)||purpose=="identity_head")throw new InvalidDataException("Ungültige Detailkategorie.");
                var id=Guid.NewGuid().ToString("N");var image=Path.Combine(Folder(p,actor),id+"_candidate.png");created.Add(image);
                await using(var output=File.Create(image))await using(var input=entry.Open())await input.CopyToAsync(output,token);
                if(VideoRoleReferences.Hash(image)!=JsonValues.Text(detail,"sha256"))throw new InvalidDataException("Detailbild-Prüfsumme ist falsch.");
                // Unlike heads, detail images are also limited to 8192 pixels on each side.
                var size=await media.ImageSizeAsync(image,token);if(size.Width<64||size.Width>8192||size.Height<64||size.Height>8192)throw new InvalidDataException("Detailbild hat ungültige Abmessungen.");
                ((JsonArray)collection["samples"]!).Add(new JsonObject{["id"]=id,["candidate"]=image,["approved"]=false,["video_name"]="Importierte Detailreferenz",["seconds"]=0,
                    ["purpose"]=purpose,["view"]=BodyViews.Contains(JsonValues.Text(detail,"view"))?JsonValues.Text(detail,"view"):BodyViews[0],["expression"]=Expressions.Contains(JsonValues.Text(detail,"expression"))?JsonValues.Text(detail,"expression"):Expressions[0]});
            }
            // All heads and details are saved in one Commit. After it succeeds, the list is
            // cleared so their files are kept.
            await Commit(p,actor,collection,token);created.Clear();
        }finally{foreach(var f in created)if(File.Exists(f))File.Delete(f);}
    }
}
