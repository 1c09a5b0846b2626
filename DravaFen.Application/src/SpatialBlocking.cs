/*
 * Builds a German rule block for scene prompts that pins every figure and the camera to the places
 * the scene describes. Describe always emits the base rule and picks its camera sentence by
 * whether a camera director is active. It then adds clauses only when the scene text itself has
 * matching cues: an ice-hockey barrier clause that uses CameraOnIce, and a no-microphone clause
 * that uses IsSingingWithoutMicrophone.
 */
using System.Text.RegularExpressions;

namespace DravaFen.Application;

/// <summary>
/// Generic scene-geography guard. It deliberately works from the human-written
/// scene text itself, without hard-coding a performer, object, or rink style.
/// </summary>
public static class SpatialBlocking
{
    /// <summary>
    /// Returns true only when singing or performing is mentioned and a microphone is either never
    /// named or named right after a negation. For example, "Sie singt ohne Mikrofon" matches
    /// singer, micWord and explicitNone, so the result is true. "singer holds a mic" has micWord
    /// but no negation, so the result is false.
    /// </summary>
    public static bool IsSingingWithoutMicrophone(string scene)
    {
        if (string.IsNullOrWhiteSpace(scene)) return false;
        bool singer = Regex.IsMatch(scene, @"\b(sing(?:t|en|end|er)?|gesang|sänger|singer|singing|perform(?:s|ing)?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool micWord = Regex.IsMatch(scene, @"\b(mikrofon(?:s|ständer)?|mic(?:rophone)?|mikro|headset)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Require a nearby negation rather than looking at an entire unrelated
        // script. Phrases such as "kein Mikrofon", "ohne Mikrofon",
        // "no microphone" and "without micro" are common in German/English.
        bool explicitNone = Regex.IsMatch(scene,
            @"\b(?:kein(?:e|en|em|er|es)?|ohne|no|without)\s+(?:(?:sichtbar(?:es|en)?|handheld)\s+)?(?:mikrofon|mikro|microphone|mic|mikrofonständer)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return singer && (explicitNone || !micWord);
    }

    public static bool CameraOnIce(string scene)
    {
        // Takes only the text after a line starting with REGIE: up to the next ORT, ROLLEN,
        // HANDLUNG or KONTINUITÄT heading line, or to the end. Camera wording elsewhere in the
        // scene never counts, and a null scene is read as empty.
        Match director = Regex.Match(scene ?? "", @"(?ims)^\s*REGIE\s*:\s*(.*?)(?=^\s*(?:ORT|ROLLEN|HANDLUNG|KONTINUITÄT|KONTINUITAET)\s*:|\z)");
        string authored = director.Success ? director.Groups[1].Value : "";
        // The camera counts as on the ice when kamera is followed within 125 characters by an
        // on-ice phrase, or when eis or eisfläche is followed within 75 characters by kamera.
        // These gaps may cross line breaks.
        return Regex.IsMatch(authored, @"(?:kamera.{0,125}(?:auf der eisfläche|auf dem eis|vom eis aus)|(?:eisfläche|eis).{0,75}kamera)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// The base rule is returned for every scene, including blank ones. With directorActive set,
    /// the camera director decides side and framing instead of the camera keeping a fixed side.
    /// </summary>
    public static string Describe(string scene, bool directorActive = false)
    {
        string text = "RAUMSPERRE (verbindliche Szenen-Geografie): Die in ORT, HANDLUNG und " +
            "KONTINUITÄT beschriebenen Standorte gelten für die gesamte Aufnahme. Jede Figur bleibt in " +
            "ihrem ausdrücklich festgelegten Bereich, bis die Handlung einen realen Ortswechsel " +
            "ausdrücklich beschreibt. Keine Teleportation, kein Gleiten durch Wände oder Absperrungen, " +
            "kein plötzliches Versetzen des Motivs auf die andere Seite. " +
            (directorActive
                ? "Die räumliche Anordnung der Szene bleibt erhalten. Der Kameraregisseur bestimmt " +
                  "Kameraseite, Blickachse und Einstellungsgröße während der gesamten Fahrt. Die reale " +
                  "Größe der Motive bleibt gleich; ihre projizierte Bildgröße und ihre sichtbaren Seiten " +
                  "ändern sich mit dem Kamerastandort."
                : "Die Kamera bleibt auf ihrer vorgegebenen Seite und führt nur die ausdrücklich geplante Bewegung aus. " +
                  "Raumaufteilung und Blickachsen bei der vorgegebenen Einstellungsgröße beibehalten.");
        if (string.IsNullOrWhiteSpace(scene)) return text;
        // Every clause is anchored to an actual object/action in the current
        // prose, so unrelated shots and stories do not inherit it.
        bool iceScene = Regex.IsMatch(scene, @"eis(?:hockey|fläche|bahn)|\beis\b|\bice (?:rink|hockey)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool barrier = Regex.IsMatch(scene, @"schutzglas|glasschutz|schutzscheibe|glasscheibe|\bglas\b|sicherheitsbande|\bbande\b|protective glass", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool audienceSide = Regex.IsMatch(scene, @"hinter|zuschauer(?:bereich|seite)?|behind|stands", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool singer = Regex.IsMatch(scene, @"sänger|singer|hauptfigur|vocal", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // All four cues are required, for example Eishockey, Schutzscheibe, Zuschauer and Sänger.
        // If any one is missing, the barrier clause is left out.
        if (iceScene && barrier && audienceSide && singer)
        {
            bool cameraOnIce = CameraOnIce(scene);
            text += " SPEZIELL FÜR DIE EISHOCKEYSZENE: Sänger und Zuschauer bleiben auf der Zuschauerseite " +
                "hinter der Schutzscheibe; Eishockeyspieler nur auf dem Eis. Der Sänger betritt das Eis nicht " +
                "und trägt keine Schlittschuhe. Die Trennscheibe bleibt räumlich nachvollziehbar. " +
                (cameraOnIce
                    ? "Die Kamera steht AUSSCHLIESSLICH auf der Eisfläche vor dem Glas, blickt auf den Sänger " +
                      "durch das Glas und bleibt auf der Eisfläche. Eine Viertelkreisfahrt ist nur vor dem Glas erlaubt. "
                    : "Die Kamera folgt der ausdrücklich in REGIE genannten Seite der Schutzscheibe; fehlt sie, "
                      + "bleibt sie im Zuschauerbereich. ");
        }
        // Skipped when LocationMemory.ExplicitlyNoPeople returns true, even if singing is
        // mentioned.
        if (!LocationMemory.ExplicitlyNoPeople(scene) && IsSingingWithoutMicrophone(scene))
        {
            text += " Gesangsperformance ohne Requisiten: Kein Mikrofon und kein Mikrofonständer " +
                "hinzufügen, solange beides im Szenentext nicht ausdrücklich verlangt ist. Mund bei " +
                "Singer-Lipsync gut sichtbar halten.";
        }
        return text;
    }
}
