/*
 * Keeps costume, set, lighting and prop details consistent across each run of linked segments,
 * where a segment whose ContinueNext is true joins the one after it. Details are normally stored
 * once on the run's first segment and shared by the whole run; a later segment keeps its own only
 * when it has them. Read merges in a saved template, and Prompt turns the result into binding
 * German text. SequenceDetailTransfer lists other runs that have details and copies their field
 * values into a target.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using DravaFen.Domain;
namespace DravaFen.Application;
/// <summary>
/// Root steps back while the previous segment continues into this one, so with 2 and 3 linked
/// forward, Root(4) is 2. DetailsOwner gives the root unless the segment has its own object or the
/// root's details set template_id or local_template_choice. In that case the segment answers for
/// itself, and Read returns an empty object if it has none. Read works on a deep copy and merges
/// the template only when details are enabled. Save writes to that same owner. ReferenceImages
/// drops paths that are not strings or resolve to empty, and removes duplicates ignoring case.
/// </summary>
public static class SequenceContinuity{public static int Root(ProjectDocument project,int index){var segments=project.Segments;if(index<0||index>=segments.Count)throw new ArgumentOutOfRangeException(nameof(index));while(index>0&&segments[index-1].ContinueNext)index--;return index;}public static int DetailsOwner(ProjectDocument project,int index){var root=Root(project,index);if(root==index||project.Segments[index].Data["sequence_continuity"] is JsonObject)return index;var inherited=project.Segments[root].Data["sequence_continuity"];return JsonValues.Text(inherited,"template_id")=="" && !JsonValues.Flag(inherited,"local_template_choice")?root:index;}public static JsonObject Read(ProjectDocument project,int index){var own=project.Segments[DetailsOwner(project,index)].Data["sequence_continuity"] as JsonObject;if(own is null)return new JsonObject();var details=(JsonObject)own.DeepClone();var templateId=JsonValues.Text(details,"template_id");if(!IsEnabled(details)||templateId.Length==0)return details;var template=SequenceTemplateLibrary.Find(project,templateId);if(template is not null)SequenceTemplateLibrary.ApplyDetails(details,template,JsonValues.Text(details,"template_scope")=="costumes");return details;}public static void Save(ProjectDocument project,int index,JsonObject details)=>project.Segments[DetailsOwner(project,index)].Data["sequence_continuity"]=details.DeepClone();public static IReadOnlyList<string> ReferenceImages(ProjectDocument project,int index){var details=Read(project,index);if(!IsEnabled(details)||details["reference_images"] is not JsonArray images)return Array.Empty<string>();return images.OfType<JsonValue>().Select(image=>image.TryGetValue<string>(out var path)?project.Resolve(path):"").Where(path=>path.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();}public static bool IsEnabled(JsonObject details)=>JsonValues.Flag(details,"enabled")&&JsonValues.Flag(details,"explicit_use");
/// <summary>
/// explicit_use is always set together with enabled, so IsEnabled follows this switch. The first
/// explicit choice also turns auto_capture off.
/// </summary>
public static void SetEnabled(ProjectDocument project,int index,bool enabled){var details=Read(project,index);if(!JsonValues.Flag(details,"explicit_use"))details["auto_capture"]=false;details["enabled"]=enabled;details["explicit_use"]=enabled;Save(project,index,details);}
/// <summary>
/// Runs only when the segment ends its run, so the next one starts a run of its own. Own details
/// without a template or local choice are kept as a disabled, template-free copy, so the new run
/// does not use them until it is switched on again.
/// </summary>
public static void EndAtCut(ProjectDocument project,int index){if(index<0||index+1>=project.Segments.Count||project.Segments[index].ContinueNext)return;var row=project.Segments[index+1];ClearInheritedStart(row);if(row.Data["sequence_continuity"] is not JsonObject details||JsonValues.Flag(details,"local_template_choice")||JsonValues.Text(details,"template_id").Length>0)return;var copy=(JsonObject)details.DeepClone();copy["enabled"]=false;copy["explicit_use"]=false;copy["auto_capture"]=false;copy.Remove("template_id");copy.Remove("template_name");row.Data["sequence_continuity"]=copy;}
/// <summary>
/// The start image is cleared only when auto_start_image marks it as filled in automatically.
/// </summary>
public static void ClearInheritedStart(Segment row){if(!JsonValues.Flag(row.Data,"auto_start_image"))return;row.StartImage="";}
    /// <summary>
    /// The array order sets the order of prompt lines and of copied fields, and the keys are the
    /// JSON keys in the details.
    /// </summary>
    public static readonly (string Key,string Label)[] Fields={("actor1","Kostüm Figur 1 (Identität ausschließlich aus Rolle)"),("actor2","Kostüm Figur 2 (Identität ausschließlich aus Rolle)"),("extras","Weitere Personen: Anzahl, Aussehen und Kleidung"),("setting","Kulisse und räumliche Anordnung"),("lighting","Licht, Wetter und Tageszeit"),("props","Gegenstände und ihr Zustand")};
    /// <summary>
    /// Case-insensitive, whole-word match on naming and resemblance phrases. Prompt and Copy drop
    /// any value that matches.
    /// </summary>
    public static bool HasIdentityClaim(string text)=>Regex.IsMatch(text,@"(?i)\b(?:Chris\s+Hemsworth|Hemsworth|Thor|Schauspieler\w*|celebrity|portrayed|played\s+by|looks?\s+like|lookalike|ähnelt|aussehen\s+wie|Gesicht\s+von|gespielt\s+von)\b");
    /// <summary>
    /// The segment is found by its Index value, not by reference, so an unknown segment yields an
    /// empty string. Person fields are dropped when the scene is explicitly empty, and actor fields
    /// when automatic cast is on. If no rows remain, no header is written at all.
    /// </summary>
    public static string Prompt(ProjectDocument project,Segment segment){var index=project.Segments.ToList().FindIndex(s=>s.Index==segment.Index);if(index<0)return"";var details=Read(project,index);if(!IsEnabled(details))return"";var automaticCast=AutomaticSceneRoles.Enabled(project,segment);var emptyScene=LocationMemory.ExplicitlyNoPeople(segment.Scene);var rows=Fields.Where(f=>!string.IsNullOrWhiteSpace(JsonValues.Text(details,f.Key))&&!(emptyScene&&f.Key is"actor1"or"actor2"or"extras")&&!(automaticCast&&f.Key is"actor1"or"actor2")).ToArray();if(rows.Length==0)return"";
        var text=new StringBuilder();text.AppendLine("VERBINDLICHER SEQUENZZUSTAND: Die folgenden Angaben gelten für diese Einstellung. Neue Handlung verändert weder Identität, Kostüm noch Kulisse. Bewegungen und ausdrücklich beschriebene physische Handlungsfolgen sind erlaubt; danach bleibt der erreichte Zustand erhalten. Keine zusätzlichen Darsteller oder ersetzten Gesichter erfinden. Die zugewiesenen Rollenbilder bestimmen weiterhin Gesicht, Kopf und Körperform. Die ausgewählte Figurenbesetzung bleibt maßgeblich; Angaben zu abwesenden Figuren erzeugen keine zusätzlichen Personen.");
        // The extras line appears only when extras are allowed or the choir is visible. A value
        // with an identity claim is skipped silently while the header stays.
        foreach(var (key,label)in rows)if(key!="extras"||JsonValues.Flag(details,"allow_extras")||JsonValues.Flag(segment.Data,"choir_visible")){var value=JsonValues.Text(details,key).Trim();if(!HasIdentityClaim(value))text.AppendLine($"{label}: {value}");}
        // Without either flag, the cast lock line is added to every scene that is not empty.
        if(!emptyScene&&!JsonValues.Flag(details,"allow_extras")&&!JsonValues.Flag(segment.Data,"choir_visible"))text.AppendLine("BESETZUNG GESPERRT: Nur die ausgewählten Hauptfiguren erscheinen, jeweils genau einmal. Keine Statisten, Begleiter, Doppelgänger, Menschen im Hintergrund oder zusätzlichen Gesichter; auch keine weiteren Personen aus Referenzbildern übernehmen.");
        // With automatic cast, the current role references rule and visibility follows the action;
        // otherwise both figures are bound to their assigned roles.
        text.AppendLine(automaticCast?"IDENTITÄT HAT VORRANG: Die aktuellen Originalreferenzen der benannten Rollen bestimmen Gesicht, Körper und Kostüm auch bei Wiedereintritt. Sequenzdetails erzwingen keine dauernde Sichtbarkeit; Auftritt, Abgang und Verdeckung folgen der aktuellen Handlung.":"IDENTITÄT HAT VORRANG: Figur 1 und Figur 2 bleiben ausschließlich die Personen ihrer zugewiesenen Rollenreferenzen. Kostümdetails ändern keine Gesichter, Kopfkonturen, Körperformen oder Identitäten. Keine Ähnlichkeit zu Schauspielern oder bekannten Filmfiguren herstellen. Kleidung exakt nach Schnitt, Silhouette, Grundfarben und abgegrenzten Farbfeldern übernehmen; Lichtreflexe verändern nicht die Grundfarbe.");text.AppendLine("Bei Widersprüchen zur Szenenbeschreibung haben diese eingetragenen Sequenzdetails für Aussehen, Kleidung und Umgebung Vorrang. Das Startbild bleibt der visuelle Anschlussanker; kein Rückwechsel zu einer anderen Kulisse oder zum Rollenkostüm. Nicht eingetragene Merkmale werden durch Rolle, Szene und Startbild bestimmt.");return text.ToString();}}
public sealed record SequenceDetailSource(int RootIndex,string Label);
/// <summary>
/// Skips the target's own run. Values come from Read, so template values count. The label spans the
/// run with three-digit Index values, for example "Segment 003–005", and the scene has its
/// whitespace collapsed and is cut to 65 characters plus an ellipsis.
/// </summary>
public static class SequenceDetailTransfer{public static IReadOnlyList<SequenceDetailSource> Sources(ProjectDocument project,int target){var segments=project.Segments;var targetRoot=SequenceContinuity.Root(project,target);var result=new List<SequenceDetailSource>();for(int i=0;i<segments.Count;i++)if(SequenceContinuity.Root(project,i)==i&&i!=targetRoot){var details=SequenceContinuity.Read(project,i);if(SequenceContinuity.Fields.Any(f=>!string.IsNullOrWhiteSpace(JsonValues.Text(details,f.Key)))){int end=i;while(end+1<segments.Count&&segments[end].ContinueNext)end++;var scene=string.Join(" ",segments[i].Scene.Split((char[])null!,StringSplitOptions.RemoveEmptyEntries));if(scene.Length>65)scene=scene[..65]+"…";result.Add(new(i,$"Segment {segments[i].Index:000}{(end>i?$"–{segments[end].Index:000}":"")} · {scene}"));}}return result;}
    /// <summary>
    /// Works on a clone and leaves target unchanged. Unless replace is set, only blank fields are
    /// filled. A log entry with source, fields and a round-trip UTC timestamp is appended only when
    /// at least one field was copied.
    /// </summary>
    public static JsonObject Copy(JsonObject target,JsonObject source,bool costumesOnly,bool replace,int sourceSegment){var result=(JsonObject)target.DeepClone();var fields=SequenceContinuity.Fields.Where(f=>!costumesOnly||f.Key is"actor1"or"actor2").ToArray();var copied=new JsonArray();foreach(var f in fields){var value=JsonValues.Text(source,f.Key).Trim();if(value.Length>0&&!SequenceContinuity.HasIdentityClaim(value)&&(replace||string.IsNullOrWhiteSpace(JsonValues.Text(result,f.Key)))){result[f.Key]=value;copied.Add(f.Key);}}if(copied.Count>0){if(result["copied_details"] is not JsonArray log){log=new JsonArray();result["copied_details"]=log;}log.Add(new JsonObject{["source_segment"]=sourceSegment,["fields"]=copied,["copied_utc"]=DateTime.UtcNow.ToString("O")});}return result;}}
public sealed record SequenceTemplate(string Id,string Name,JsonObject Details);
