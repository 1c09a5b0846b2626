/*
 * Manages a per-project character library kept as a JSON array under "character_library" in the
 * project data, with every role image converted to PNG in a folder named by the role id. Each
 * mutating method follows one pattern: change the in-memory JSON, save through the repository, and
 * on failure restore the previous values and delete any newly copied file before rethrowing.
 * Validate recomputes image hashes, so approval, export and slot assignment refuse roles whose
 * files are missing or altered. Package import reads a ZIP manifest and rebuilds each role through
 * the same public add and update methods. Export writes the same format to a temporary ZIP and
 * then moves it into place.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class CharacterLibraryService
{
    private readonly MediaService _media; private readonly IProjectRepository _repository;
    public CharacterLibraryService(MediaService media,IProjectRepository repository){_media=media;_repository=repository;}
    /// <summary>
    /// Creates and attaches an empty array when none is stored, so writers always change the array
    /// that gets saved; Roles instead reads a throwaway empty array and never alters project data.
    /// </summary>
    private static JsonArray Library(ProjectDocument project)=>project.Data["character_library"] as JsonArray ?? CreateLibrary(project);
    private static JsonArray CreateLibrary(ProjectDocument project){JsonArray library=new();project.Data["character_library"]=library;return library;}
    public static IReadOnlyList<JsonObject> Roles(ProjectDocument project)=>(project.Data["character_library"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToArray();
    public static IReadOnlyList<JsonObject> Details(JsonObject role)=>role["details"] as JsonArray is {} details ? details.OfType<JsonObject>().ToArray() : [];
    /// <summary>
    /// Single throws when no role, or more than one role, has the id, so every caller that starts
    /// with Find fails before changing anything.
    /// </summary>
    private static JsonObject Find(ProjectDocument project,string? id)=>Roles(project).Single(r=>JsonValues.Text(r,"id")==id);
    /// <summary>
    /// Creates the folder as a side effect, so CopyImage can write into it at once.
    /// </summary>
    private static string Folder(ProjectDocument project,string id){string folder=Path.Combine(project.WorkDirectory("roles"),"library",id);Directory.CreateDirectory(folder);return folder;}
    private async Task<string> CopyImage(ProjectDocument project,string roleId,string source,CancellationToken token)
    {
        // Checks run from cheapest to costliest: cancellation, existence, extension, byte size,
        // and only then pixel size through the media service.
        token.ThrowIfCancellationRequested();
        if(!File.Exists(source))throw new FileNotFoundException("Bild nicht gefunden.",source);
        if(!new[]{".png",".jpg",".jpeg",".webp",".bmp"}.Contains(Path.GetExtension(source).ToLowerInvariant()))throw new InvalidDataException("Nur PNG, JPG, WEBP oder BMP verwenden.");
        // Accepts 1 byte up to 25 MiB, which is 26,214,400 bytes.
        long bytes=new FileInfo(source).Length; if(bytes<=0||bytes>25L*1024*1024)throw new InvalidDataException("Bild ist leer oder zu groß (max. 25 MB).");
        var (width,height)=await _media.ImageSizeAsync(source,token);
        // Both sides must lie in 64..8192, so a 50×1000 image fails on its width alone.
        if(width<64||width>8192||height<64||height>8192)throw new InvalidDataException("Bildauflösung außerhalb 64–8192 Pixel.");
        // The output is always .png with a fresh GUID name, so copying the same source twice never
        // overwrites an earlier copy.
        string output=Path.Combine(Folder(project,roleId),Guid.NewGuid().ToString("N")+".png");
        // If conversion fails, any partly written PNG is deleted before rethrowing.
        try{await _media.ImageToPngAsync(source,output,token);return output;}catch{if(File.Exists(output))File.Delete(output);throw;}
    }
    public async Task<JsonObject> AddRoleAsync(ProjectDocument project,string name,string primary,CancellationToken token)
    {
        // Trimming comes before the length and duplicate checks, so " Anna " and "anna" collide
        // under the case-insensitive name comparison.
        name=name.Trim();
        if(name.Length is < 1 or > 100)throw new InvalidDataException("Rollenname muss 1 bis 100 Zeichen lang sein.");
        if(Roles(project).Any(r=>string.Equals(JsonValues.Text(r,"name"),name,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Eine Rolle mit diesem Namen gibt es bereits.");
        // The id is made before copying because CopyImage stores the file in a folder named by it.
        string id=Guid.NewGuid().ToString("N");
        string image=await CopyImage(project,id,primary,token);
        // New roles start as "freigegeben" with type "person" and default identity rules; the hash
        // is taken of the converted copy, not of the source.
        var role=new JsonObject{["id"]=id,["name"]=name,["primary"]=image,["primary_sha256"]=VideoRoleReferences.Hash(image),["review_status"]="freigegeben",["details"]=new JsonArray(),["role_type"]="person",["identity_rules"]="Gesichtsform, Proportionen, Kleidung und individuelle Merkmale unverändert lassen."};
        var library=Library(project);
        // On a failed save, the role leaves the array and its copied image is deleted, so the
        // library matches its state before the call.
        try{library.Add(role);await _repository.SaveAsync(project,token);return role;}catch{library.Remove(role);if(File.Exists(image))File.Delete(image);throw;}
    }
    public async Task AddDetailAsync(ProjectDocument project,string id,string imageSource,string purpose,string view,string expression,CancellationToken token)
    {
        // A purpose is valid either as "style_variant:" with a non-blank suffix or as a member of
        // RoleLearningService.Purposes; "style_variant:" alone is rejected.
        if(!(purpose.StartsWith("style_variant:",StringComparison.Ordinal)&&!string.IsNullOrWhiteSpace(purpose["style_variant:".Length..]))&&!RoleLearningService.Purposes.Contains(purpose))throw new InvalidDataException("Ungültige Referenzkategorie.");
        if(!RoleLearningService.BodyViews.Contains(view)&&!RoleLearningService.Views.Contains(view))throw new InvalidDataException("Ungültige Ansicht.");
        if(!RoleLearningService.Expressions.Contains(expression))throw new InvalidDataException("Ungültige Mimik.");
        // The limit of 80 is checked before any copying, so a full role costs no file work.
        var role=Find(project,id);var list=(JsonArray)role["details"]!;if(list.Count>=80)throw new InvalidDataException("Maximal 80 Zusatzbilder je Rolle.");
        // Duplicates are found by hashing the source file and storing that as source_sha256,
        // because image_sha256 holds the hash of the converted copy.
        string hash=VideoRoleReferences.Hash(imageSource);if(Details(role).Any(d=>JsonValues.Text(d,"source_sha256")==hash))throw new InvalidDataException("Dieses Bild ist bereits enthalten.");
        string copy=await CopyImage(project,id,imageSource,token);var detail=new JsonObject{["id"]=Guid.NewGuid().ToString("N"),["image"]=copy,["image_sha256"]=VideoRoleReferences.Hash(copy),["source_sha256"]=hash,["purpose"]=purpose,["view"]=view,["expression"]=expression};
        try{list.Add(detail);await _repository.SaveAsync(project,token);}catch{list.Remove(detail);if(File.Exists(copy))File.Delete(copy);throw;}
    }
    public async Task UpdateHeightAsync(ProjectDocument project,string id,double centimeters,CancellationToken token)
    {
        // 0 clears the height; any other value must be finite and within 10..250, so NaN, 5 or 300
        // are rejected.
        if(!double.IsFinite(centimeters)||(centimeters!=0&&(centimeters<10||centimeters>250)))throw new InvalidDataException("Körpergröße: bitte 10 bis 250 cm angeben oder 0 zum Löschen.");
        // DeepClone gives a detached copy that can be reattached on rollback; null means the key
        // was absent, so rollback removes the key again. The other update methods use the same
        // scheme.
        var role=Find(project,id);var old=role["height_cm"]?.DeepClone();
        // Rounded to one decimal, so 172.46 is stored as 172.5.
        if(centimeters==0)role.Remove("height_cm");else role["height_cm"]=Math.Round(centimeters,1);
        try{await _repository.SaveAsync(project,token);}catch{if(old==null)role.Remove("height_cm");else role["height_cm"]=old;throw;}
    }
    public async Task UpdatePropsAsync(ProjectDocument project,string id,bool microphoneAllowed,string forbiddenProps,CancellationToken token)
    {
        // The length is checked before trimming, so surrounding whitespace counts toward the 1500
        // limit.
        if(forbiddenProps.Length>1500)throw new InvalidDataException("Requisitenliste ist zu lang.");
        var role=Find(project,id);var oldAllowed=role["microphone_allowed"]?.DeepClone();var oldForbidden=role["forbidden_props"]?.DeepClone();
        role["microphone_allowed"]=microphoneAllowed;role["forbidden_props"]=forbiddenProps.Trim();
        try{await _repository.SaveAsync(project,token);}catch{if(oldAllowed==null)role.Remove("microphone_allowed");else role["microphone_allowed"]=oldAllowed;if(oldForbidden==null)role.Remove("forbidden_props");else role["forbidden_props"]=oldForbidden;throw;}
    }
    public async Task UpdateTypeAsync(ProjectDocument project,string id,string type,CancellationToken token)
    {
        if(!RoleKind.Values.Contains(type))throw new InvalidDataException("Ungültiger Rollentyp.");
        JsonObject role=Find(project,id);
        // A vehicle or object type is refused while performer slot 1 or 2 still points at this
        // role through role_profiles/<n>/library_role_id, in line with AssignSlotAsync refusing
        // such roles.
        if(type is "vehicle" or "object")
            for(int actor=1;actor<=2;actor++)
                if(project.Data["role_profiles"]?[actor.ToString()]?["library_role_id"]?.ToString()==id)
                    throw new InvalidDataException($"Diese Rolle ist noch Figur {actor} zugewiesen. Bitte zuerst eine lebende Rolle auf diesen Figurenplatz legen.");
        var old=role["role_type"]?.DeepClone();role["role_type"]=type;
        try{await _repository.SaveAsync(project,token);}catch{if(old==null)role.Remove("role_type");else role["role_type"]=old;throw;}
    }
    public async Task UpdateRulesAsync(ProjectDocument project,string id,string rules,CancellationToken token)
    {
        // As with the props list, the 5000 limit counts whitespace that is trimmed afterwards.
        if(rules.Length>5000)throw new InvalidDataException("Rollenbeschreibung ist zu lang (maximal 5000 Zeichen).");
        var role=Find(project,id);var old=role["identity_rules"]?.DeepClone();role["identity_rules"]=rules.Trim();
        try{await _repository.SaveAsync(project,token);}catch{if(old==null)role.Remove("identity_rules");else role["identity_rules"]=old;throw;}
    }
    public async Task ReplacePrimaryAsync(ProjectDocument project,string id,string imageSource,CancellationToken token)
    {
        // The old primary, hash and status are saved first so that a failed save can restore them.
        var role=Find(project,id);var oldPrimary=role["primary"]?.DeepClone();var oldHash=role["primary_sha256"]?.DeepClone();var oldStatus=role["review_status"]?.DeepClone();
        // The new image is copied before any JSON change; if the copy fails, the role stays
        // untouched.
        string copy=await CopyImage(project,id,imageSource,token);
        try
        {
            // The status drops to "entwurf", so the role needs approval again after its main image
            // changes.
            role["primary"]=copy;role["primary_sha256"]=VideoRoleReferences.Hash(copy);role["review_status"]="entwurf";
            await _repository.SaveAsync(project,token);
        }
        catch
        {
            if(oldPrimary!=null)role["primary"]=oldPrimary;if(oldHash!=null)role["primary_sha256"]=oldHash;
            if(oldStatus==null)role.Remove("review_status");else role["review_status"]=oldStatus;
            // The new copy is deleted on failure; the previous primary file was never touched.
            if(File.Exists(copy))File.Delete(copy);throw;
        }
    }
    public async Task ApproveAsync(ProjectDocument project,string id,CancellationToken token)
    {
        // Validate runs before any change, so approval throws and leaves the status as it was when
        // an image is missing or its hash differs.
        var role=Find(project,id);Validate(project,role);var old=role["review_status"]?.DeepClone();role["review_status"]="freigegeben";
        try{await _repository.SaveAsync(project,token);}catch{if(old==null)role.Remove("review_status");else role["review_status"]=old;throw;}
    }
    public async Task RemoveDetailAsync(ProjectDocument project,string id,string detailId,CancellationToken token)
    {
        // The index is kept so a failed save puts the detail back at its old position.
        var list=(JsonArray)Find(project,id)["details"]!;var item=list.OfType<JsonObject>().Single(d=>JsonValues.Text(d,"id")==detailId);int index=list.IndexOf(item);list.RemoveAt(index);
        try{await _repository.SaveAsync(project,token);}catch{list.Insert(index,item);throw;}
    }
    public async Task RemoveRoleAsync(ProjectDocument project,string id,CancellationToken token)
    {
        // The role is reinserted at its original index if saving fails, keeping the library's
        // order.
        var library=Library(project);var role=Find(project,id);int index=library.IndexOf(role);library.RemoveAt(index);
        try{await _repository.SaveAsync(project,token);}catch{library.Insert(index,role);throw;}
    }
    /// <summary>
    /// Static and read-only: it resolves each stored path through the project, checks the primary
    /// first and then every detail, and throws on the first missing file or hash mismatch, naming
    /// the role.
    /// </summary>
    public static void Validate(ProjectDocument project,JsonObject role)
    {
        string primary=project.Resolve(JsonValues.Text(role,"primary"));
        if(!File.Exists(primary)||VideoRoleReferences.Hash(primary)!=JsonValues.Text(role,"primary_sha256"))throw new InvalidDataException("Das Hauptbild fehlt oder wurde geändert: "+JsonValues.Text(role,"name"));
        foreach(var detail in Details(role))
        {string file=project.Resolve(JsonValues.Text(detail,"image"));if(!File.Exists(file)||VideoRoleReferences.Hash(file)!=JsonValues.Text(detail,"image_sha256"))throw new InvalidDataException("Eine freigegebene Zusatzansicht fehlt oder wurde geändert: "+JsonValues.Text(role,"name"));}
    }

    /// <summary>
    /// Manifest-level problems and cancellation abort the whole import, while a failure within one
    /// role is recorded in notes, counted as skipped, and the partly built role is removed.
    /// </summary>
    public async Task<RolePackageImportResult> ImportRolePackageAsync(ProjectDocument project,string zipPath,CancellationToken token)
    {
        if(!File.Exists(zipPath))throw new FileNotFoundException("Rollenpaket nicht gefunden.",zipPath);
        var notes=new List<string>();int imported=0,skipped=0;
        using var archive=System.IO.Compression.ZipFile.OpenRead(zipPath);
        // The limit of 500 entries matches the file count that export enforces.
        if(archive.Entries.Count>500)throw new InvalidDataException("Rollenpaket enthält zu viele Dateien.");
        var manifestEntry=archive.GetEntry("rollen.json")??throw new InvalidDataException("rollen.json fehlt im Stammverzeichnis des ZIP-Pakets.");
        // Length is the uncompressed size; 2 bytes is the smallest useful JSON, such as "{}", and
        // the cap is 2 MiB.
        if(manifestEntry.Length is < 2 or > 2*1024*1024)throw new InvalidDataException("rollen.json ist leer oder zu groß.");
        JsonNode manifestNode;using(var reader=new StreamReader(manifestEntry.Open()))manifestNode=JsonNode.Parse(await reader.ReadToEndAsync(token))??throw new InvalidDataException("rollen.json ist ungültig.");
        // Only this exact schema string is accepted.
        if(manifestNode["schema"]?.ToString()!="dravafen-rollenpaket-v1")throw new InvalidDataException("Nicht unterstütztes Rollenpaket-Schema.");
        if(manifestNode["rollen"] is not JsonArray rollen||rollen.Count>100)throw new InvalidDataException("rollen.json enthält keine gültige Rollenliste (max. 100). ");
        // Extracted images go to a unique temporary folder that the finally block deletes,
        // ignoring IO and access errors during cleanup.
        string work=Path.Combine(Path.GetTempPath(),"DravaFen_Rollenimport_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
        try
        {
            foreach(var roleNode in rollen)
            {
                token.ThrowIfCancellationRequested();
                // Entries that are not objects are counted as skipped without a note.
                if(roleNode is not JsonObject entry){skipped++;continue;}
                string name=entry["name"]?.ToString().Trim()??""; string externalId=entry["id"]?.ToString().Trim()??"";
                string state=entry["status"]?.ToString().Trim()??"";
                // Only "freigegeben" and "entwurf" are accepted; any other status skips the role.
                if(state is not ("freigegeben" or "entwurf")){skipped++;notes.Add(externalId+": kein unterstützter Status");continue;}
                if(name.Length is < 1 or > 100 || externalId.Length is < 1 or > 32){skipped++;notes.Add("Ungültiger Rollenname oder Rollen-ID");continue;}
                // The check runs against the live library, which includes roles imported earlier
                // in this loop, so of two manifest entries with the same name or id only the first
                // is imported.
                if(Roles(project).Any(r=>string.Equals(JsonValues.Text(r,"name"),name,StringComparison.OrdinalIgnoreCase)||string.Equals(JsonValues.Text(r,"external_role_id"),externalId,StringComparison.OrdinalIgnoreCase))){skipped++;notes.Add(externalId+": bereits vorhanden");continue;}
                JsonObject? inserted=null;
                try
                {
                    // The image is first extracted to the temporary folder; AddRoleAsync then
                    // checks it and converts it again into the role's own folder.
                    string primary=ExtractPackageImage(entry["hauptbild"]?.ToString()??"",work,archive);
                    inserted=await AddRoleAsync(project,name,primary,token);
                    // These fields, and the role type below, are set after AddRoleAsync has saved;
                    // they reach storage with the UpdateRulesAsync save, which always runs.
                    inserted["external_role_id"]=externalId;inserted["review_status"]=state;
                    inserted["role_type"]=RoleKind.Normalize(JsonValues.Text(entry,"rollentyp"));
                    // 0 means no height; an out-of-range value such as 300 makes UpdateHeightAsync
                    // throw, and the whole role is rolled back.
                    double height=JsonValues.Number(entry,"koerpergroesse_cm");if(height!=0)await UpdateHeightAsync(project,JsonValues.Text(inserted,"id"),height,token);
                    string rules=entry["identitaetsregeln"]?.ToString()??"";await UpdateRulesAsync(project,JsonValues.Text(inserted,"id"),rules,token);
                    if(entry["details"] is JsonArray details)
                    {
                        // Rejected here before any detail is copied; AddDetailAsync would only
                        // stop at the 81st image.
                        if(details.Count>80)throw new InvalidDataException("Zu viele Zusatzbilder.");
                        foreach(var detailNode in details.OfType<JsonObject>())
                        {
                            string source=ExtractPackageImage(detailNode["bild"]?.ToString()??"",work,archive);
                            // Missing fields fall back to "full_body", "Vorne" and "Neutral", the
                            // same defaults export uses.
                            await AddDetailAsync(project,JsonValues.Text(inserted,"id"),source,detailNode["kategorie"]?.ToString()??"full_body",detailNode["ansicht"]?.ToString()??"Vorne",detailNode["mimik"]?.ToString()??"Neutral",token);
                        }
                    }
                    imported++;
                }
                catch(OperationCanceledException){if(inserted!=null)await RemoveRoleAsync(project,JsonValues.Text(inserted,"id"),CancellationToken.None);throw;}
                catch(Exception ex)
                {
                    skipped++;notes.Add(externalId+": "+ex.Message);
                    // Removal uses a non-cancellable token so the rollback save always runs to its
                    // end.
                    if(inserted!=null)await RemoveRoleAsync(project,JsonValues.Text(inserted,"id"),CancellationToken.None);
                }
            }
        }
        finally{try{Directory.Delete(work,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
        return new RolePackageImportResult(imported,skipped,notes);
    }
    /// <summary>
    /// The summary shows only the first four notes.
    /// </summary>
    public sealed record RolePackageImportResult(int Imported,int Skipped,IReadOnlyList<string> Notes){public string Summary=>$"{Imported} Rollen importiert, {Skipped} übersprungen. "+string.Join(" | ",Notes.Take(4));}
    public async Task<int> ExportRolePackageAsync(ProjectDocument project,string zipPath,string? selectedRoleId,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A null selectedRoleId exports every role; otherwise the export holds at most the one
        // role with that id.
        JsonObject[] roles=Roles(project).Where(r=>selectedRoleId==null||JsonValues.Text(r,"id")==selectedRoleId).ToArray();
        if(roles.Length==0)throw new InvalidDataException(selectedRoleId==null?"Keine Rollen zum Exportieren vorhanden.":"Die ausgewählte Rolle wurde nicht gefunden.");
        if(roles.Length>100)throw new InvalidDataException("Maximal 100 Rollen pro Paket. Bitte einzeln exportieren.");
        // The file count is one manifest plus, per role, one primary and its details: three roles
        // with 2, 0 and 5 details give 1+3+7=11.
        if(1+roles.Sum(r=>1+Details(r).Count)>500)throw new InvalidDataException("Das Importformat unterstützt maximal 500 Dateien pro Paket. Bitte die Rollen auf mehrere ZIP-Pakete aufteilen.");
        foreach(JsonObject role in roles)
        {
            // Every role is validated before anything is written, so a missing or changed image
            // fails before a ZIP is created.
            Validate(project,role);int nameLen=JsonValues.Text(role,"name").Length;if(nameLen is < 1 or > 100)throw new InvalidDataException("Ungültiger Rollenname im Projekt.");
            if(JsonValues.Text(role,"identity_rules").Length>5000)throw new InvalidDataException("Identitätsregeln sind zu lang: "+JsonValues.Text(role,"name"));
        }
        var usedIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonArray exportedRoles=new();
        var files=new List<(string Source,string Target)>();
        int fileIndex=0;
        foreach(JsonObject role in roles)
        {
            token.ThrowIfCancellationRequested();
            string id=JsonValues.Text(role,"external_role_id");
            int idLength=id.Length;
            // The external id is used when it is 1..32 characters long and still unused, compared
            // case-insensitively as import does; otherwise the internal id, a 32-character GUID in
            // "N" form, takes its place.
            if(idLength is <1 or >32 || !usedIds.Add(id))
            {
                id=JsonValues.Text(role,"id");
                idLength=id.Length;
                if(idLength is <1 or >32||!usedIds.Add(id))throw new InvalidDataException("Rollen-IDs sind nicht eindeutig.");
            }
            // Folders are numbered by role position, so the first role's images go under
            // "bilder/rolle_001".
            string folder=$"bilder/rolle_{++fileIndex:D3}";string primaryTarget=folder+"/hauptbild.png";files.Add((project.Resolve(JsonValues.Text(role,"primary")),primaryTarget));
            var details=new JsonArray();int detailIndex=0;
            foreach(JsonObject detail in Details(role))
            {string target=folder+$"/zusatz_{++detailIndex:D3}.png";files.Add((project.Resolve(JsonValues.Text(detail,"image")),target));
                details.Add(new JsonObject{["bild"]=target,["kategorie"]=JsonValues.Text(detail,"purpose","full_body"),["ansicht"]=JsonValues.Text(detail,"view","Vorne"),["mimik"]=JsonValues.Text(detail,"expression","Neutral")});
            }
            // Any status other than "freigegeben" is exported as "entwurf", and a height of 0 or
            // less becomes null, which import reads as no height.
            exportedRoles.Add(new JsonObject{["id"]=id,["name"]=JsonValues.Text(role,"name"),["status"]=JsonValues.Text(role,"review_status")=="freigegeben"?"freigegeben":"entwurf",["hauptbild"]=primaryTarget,["identitaetsregeln"]=JsonValues.Text(role,"identity_rules"),["rollentyp"]=RoleKind.Of(role),["koerpergroesse_cm"]=JsonValues.Number(role,"height_cm")>0?JsonValues.Number(role,"height_cm"):null,["details"]=details});
        }
        var manifest=new JsonObject{["schema"]="dravafen-rollenpaket-v1",["rollen"]=exportedRoles};
        // The extension check comes after the manifest is built but before any file is touched.
        string finalPath=Path.GetFullPath(zipPath);if(!string.Equals(Path.GetExtension(finalPath),".zip",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Rollenpakete müssen als ZIP gespeichert werden.");
        string directory=Path.GetDirectoryName(finalPath)!;Directory.CreateDirectory(directory);
        // The temporary ZIP sits in the target directory, so File.Move stays on one volume and
        // overwrites the target only once the archive is complete; the finally block deletes it if
        // the move never happened.
        string temporary=Path.Combine(directory,".rollen_export_"+Guid.NewGuid().ToString("N")+".zip");
        try
        {
            using(var archive=System.IO.Compression.ZipFile.Open(temporary,System.IO.Compression.ZipArchiveMode.Create))
            {
                var manifestEntry=archive.CreateEntry("rollen.json",System.IO.Compression.CompressionLevel.Optimal);
                // The manifest is written as UTF-8 without a byte order mark.
                using(var writer=new StreamWriter(manifestEntry.Open(),new UTF8Encoding(false)))
                    await writer.WriteAsync(manifest.ToJsonString(new JsonSerializerOptions{WriteIndented=true}).AsMemory(),token);
                foreach(var (source,target) in files)
                {
                    token.ThrowIfCancellationRequested();
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive,source,target,System.IO.Compression.CompressionLevel.Optimal);
                }
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary,finalPath,true);
            return roles.Length;
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public async Task AssignSlotAsync(ProjectDocument project,string id,int slot,CancellationToken token)
    {
        // Slot 1 writes the project's "hero" field and slot 2 writes "hero2"; both write
        // role_profiles under the slot number.
        if(slot is <1 or >2)throw new ArgumentOutOfRangeException(nameof(slot));
        JsonObject role=Find(project,id);
        // Vehicles and objects are refused before validation, in line with UpdateTypeAsync.
        if(RoleKind.IsObject(role))throw new InvalidDataException("Fahrzeuge und Gegenstände können nicht als singende Figur 1/2 zugewiesen werden.");
        Validate(project,role);string field=slot==1?"hero":"hero2";
        JsonObject profile=JsonValues.Object(JsonValues.Object(project.Data,"role_profiles"),slot.ToString());
        var oldHero=project.Data[field]?.DeepClone();
        // A clone of the whole profile lets rollback replace the profile object at once.
        var oldProfile=(profile.DeepClone() as JsonObject)??new JsonObject();
        // When the slot already holds this role and its asset resolves to the same primary file,
        // nothing is changed or saved, so existing video_references stay in place.
        if(JsonValues.Text(profile,"library_role_id")==id&&project.Asset(field)==project.Resolve(JsonValues.Text(role,"primary")))return;
        try
        {
            // Old video_references, approved and candidate entries are cleared, so the slot keeps
            // nothing from a previous role.
            project.Data[field]=JsonValues.Text(role,"primary");profile.Remove("video_references");profile.Remove("approved");profile.Remove("candidate");
            // source_sha256 is set to the primary hash too, since the library image is itself the
            // approved source.
            profile["approved"]=new JsonObject{["kind"]="portrait",["actor"]=slot,["image"]=JsonValues.Text(role,"primary"),["image_sha256"]=JsonValues.Text(role,"primary_sha256"),["source_sha256"]=JsonValues.Text(role,"primary_sha256"),["identity_rules"]=JsonValues.Text(role,"identity_rules")};
            profile["library_role_id"]=id;profile["library_role_name"]=JsonValues.Text(role,"name");
            await _repository.SaveAsync(project,token);
        }
        catch{if(oldHero==null)project.Data.Remove(field);else project.Data[field]=oldHero;JsonValues.Object(project.Data,"role_profiles")[slot.ToString()]=oldProfile;throw;}
    }

    private static string ExtractPackageImage(string relativePath,string folder,System.IO.Compression.ZipArchive archive)
    {
        string normalized=relativePath.Replace('\\','/');
        // Backslashes are first turned into slashes; leading slashes, colons and empty, "." or
        // ".." segments are rejected, so "a//b.png" and "../x.png" both fail.
        if(string.IsNullOrWhiteSpace(normalized)||normalized.StartsWith('/')||normalized.Contains(':')||normalized.Split('/').Any(part=>part is "."or".."or""))
            throw new InvalidDataException("Unsicherer Bildpfad im Rollenpaket.");
        string extension=Path.GetExtension(normalized).ToLowerInvariant();
        if(!new[]{".png",".jpg",".jpeg",".webp",".bmp"}.Contains(extension))throw new InvalidDataException("Unzulässige Bildendung im Rollenpaket: "+normalized);
        var entry=archive.GetEntry(normalized)??throw new InvalidDataException("Bild fehlt: "+normalized);
        // The entry length checked here is the declared uncompressed size.
        if(entry.Length is < 1 or > 25L*1024*1024)throw new InvalidDataException("Bild ist leer oder zu groß: "+normalized);
        // A GUID name with the original extension keeps each extracted file unique within the
        // temporary folder.
        string output=Path.Combine(folder,Guid.NewGuid().ToString("N")+Path.GetExtension(normalized));
        using(var stream=File.Create(output)) using(var packageStream=entry.Open())packageStream.CopyTo(stream);
        return output;
    }
}
