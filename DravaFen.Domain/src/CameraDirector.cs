/*
 * Builds the binding German camera instruction for one segment from the settings stored under
 * camera_director in each segment's data. A drawn route enabled on the segment takes over the text
 * entirely. Otherwise Describe replays segments from the first one onward. The estimated end
 * distance of each joined segment becomes the starting distance of the next, and direction, speed
 * and perspective can carry over too. The first entry of each public array acts as the default.
 */
using System.Globalization;
using System.Text.Json.Nodes;
namespace DravaFen.Domain;
public static class CameraDirector
{
    public static readonly string[] Distances = "Automatisch|0,5 m|1 m|2 m|3 m|5 m|10 m|15 m|20 m|30 m|50 m|100 m".Split('|');
    public static readonly string[] Directions = "Stillstand|Vorwärts|Rückwärts|Links|Rechts|Kreisfahrt links|Kreisfahrt rechts|Kran aufwärts|Kran abwärts|Motiv verfolgen".Split('|');
    public static readonly string[] Speeds = "Stillstand|Sehr langsam|Langsam|Normal|Schnell|Sehr schnell".Split('|');
    public static readonly string[] Perspectives = "Augenhöhe|Untersicht|Aufsicht|Senkrecht von oben|Über die Schulter".Split('|');
    /// <summary>
    /// Yields null for the automatic entry or unparsable text. Otherwise it reads the number before
    /// the first space and accepts a decimal comma, so "0,5 m" gives 0.5.
    /// </summary>
    private static double? Distance(JsonNode? n)=>JsonValues.Text(n,"distance",Distances[0]) is var v && v!=Distances[0]&&
        double.TryParse(v.Split(' ')[0].Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var d)?d:null;
    private static double MetersPerSecond(string speed)=>speed switch
    {"Sehr langsam"=>.15,"Langsam"=>.4,"Normal"=>.8,"Schnell"=>1.5,"Sehr schnell"=>2.5,_=>0};
    /// <summary>
    /// Forward shrinks the distance, backward grows it, and every other direction keeps it. At most
    /// 60 s count, and the result stays within 0.5 to 150. Example: 10 m forward at Normal (0.8
    /// m/s) for 5 s ends at 6 m.
    /// </summary>
    private static double EstimateEnd(double start,string direction,string speed,double seconds)
    {
        var travel=MetersPerSecond(speed)*Math.Clamp(seconds,0,60);
        return Math.Clamp(start+(direction=="Vorwärts"?-travel:direction=="Rückwärts"?travel:0),.5,150);
    }
    public static string Describe(IReadOnlyList<Segment> segments,int index,bool still=false)
    {
        var node=segments[index].Data["camera_director"]; double? start=null; string? direction=null,speed=null,perspective=null;
        // A drawn route only counts when the requested segment itself enables the director, and it
        // bypasses the chain below completely.
        if (JsonValues.Flag(node,"enabled",false) && DrawnCameraPath.Read(node?["drawn_path"]) is {HasRoute:true} drawn)
            return drawn.Describe(still,segments[index].Duration);
        bool active=false; string result="";
        // The walk starts at segment 0 because the carried state depends on every earlier segment
        // of the chain.
        for (int i=0;i<=index;i++)
        {
            var s=segments[i]; var cfg=s.Data["camera_director"]; bool joined=i>0&&segments[i-1].ContinueNext,inherit=JsonValues.Flag(cfg,"inherit",true);
            // A segment starts fresh unless the previous one continues into it and this one
            // inherits; inherit defaults to true.
            if (!joined||!inherit) {start=null;direction=null;speed=null;perspective=null;active=false;}
            // Once enabled, the director stays active for later joined, inheriting segments even
            // if they do not enable it themselves.
            if (JsonValues.Flag(cfg,"enabled",false)) active=true;
            if (!active) continue;
            // An explicit distance wins, then the carried end distance, then 10 m.
            double prior=Distance(cfg)??start??10;
            direction=JsonValues.Text(cfg,"direction",joined&&inherit?direction??Directions[0]:Directions[0]);
            speed=JsonValues.Text(cfg,"speed",joined&&inherit?speed??Speeds[0]:Speeds[0]);
            perspective=JsonValues.Text(cfg,"perspective",joined&&inherit?perspective??Perspectives[0]:Perspectives[0]);
            // Unknown text falls back to the first entry, so the wording below only ever sees
            // listed values.
            if (!Directions.Contains(direction)) direction=Directions[0];
            if (!Speeds.Contains(speed)) speed=Speeds[0];
            if (!Perspectives.Contains(perspective)) perspective=Perspectives[0];
            start=EstimateEnd(prior,direction,speed,s.Duration);
            if (i==index)
            {
            // Thresholds apply to the starting distance: 30 m or more gives a landscape shot,
            // under 2 m a close shot.
            var closeness=prior>=30?"weite Landschaftstotale, Motiv klein im Bild":prior>=10?"weite Totale mit deutlich sichtbarer Umgebung und ganzer Figur":prior>=5?"Totale, Figur vollständig und viel Umgebung sichtbar":prior>=2?"Halbtotale oder Ganzkörperaufnahme":"nahe Einstellung";
            var move=direction switch{"Vorwärts"=>"Kamera fährt auf das Motiv zu","Rückwärts"=>"Kamera fährt vom Motiv fort","Links"=>"Kamera fährt seitlich nach links","Rechts"=>"Kamera fährt seitlich nach rechts","Kreisfahrt links"=>"Kamera umkreist das Motiv nach links","Kreisfahrt rechts"=>"Kamera umkreist das Motiv nach rechts","Kran aufwärts"=>"Kamera steigt nach oben","Kran abwärts"=>"Kamera sinkt nach unten","Motiv verfolgen"=>"Kamera begleitet das bewegte Motiv mit gleichem Abstand",_=>"Kamera steht still"};
            if (still) result=$"KAMERAREGISSEUR STARTBILD: Ungefähr {prior:0.#} Meter Abstand zum Hauptmotiv; {closeness}. Perspektive: {perspective}. Nur diesen Ausgangsstandort und Bildausschnitt darstellen, keine Kamerabewegung.";
            else result=$"KAMERAREGISSEUR (verbindliche Bildkomposition, nicht nur Stimmung): Zu Segmentbeginn ungefähr {prior:0.#} Meter Abstand zum Hauptmotiv; {closeness}. Perspektive: {perspective}. {move}; Geschwindigkeit: {speed}. "+
                (direction is "Vorwärts" or "Rückwärts" ? $"Angestrebter Endabstand ungefähr {start:0.#} Meter. " : "")+
                "Die Kamera bewegt sich, nicht die Kulisse oder das Motiv als Ersatz. "+
                (joined && inherit ? "Nahtlose Fortsetzung des vorherigen Kamerastandorts und der Blickachse. " : "Neue eigenständige Kameraposition. ")+
                "Die Meterangaben sind kompositorische Ziele; kein künstlicher Zoom als Ersatz für eine Kamerafahrt.";
            }
        }
        // Stays empty when the requested segment never became active.
        return result;
    }
}
