/*
 * Assembles German instruction text for an image generator and picks how a continued shot is
 * rendered. CameraStillPrompt returns fixed prompt strings for editing an existing image, for
 * finishing a rescaled composition and for describing a distance framing. Its Build method joins
 * scene, camera, schema and reference rules into one line-per-section prompt in a fixed order.
 * ContinuationRolePolicy works separately on renderer name, scene text and cast lists to choose a
 * direct render or a fresh end anchor. The records at the end carry progress messages and per-shot
 * render settings between callers.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Prompts for a camera geometry control still.</summary>
public static class CameraStillPrompt
{
    /// <summary>
    /// Rejects null, empty or whitespace corrections with an ArgumentException, then appends the
    /// trimmed correction after a fixed header that always refers to the edited image as
    /// &lt;Picture 1&gt;.
    /// </summary>
    public static string EditCurrentImage(string correction)
    {
        if (string.IsNullOrWhiteSpace(correction)) throw new ArgumentException("Keine Bildkorrektur angegeben.", nameof(correction));
        return "<Picture 1> ist das bereits vorhandene vollständige Bild, das bearbeitet werden soll. Dies ist eine gezielte Bildbearbeitung, keine neue Szenenkomposition. "
            + "Ändere ausschließlich die nachfolgend genannten Details. Bewahre alle übrigen vorhandenen Bildmerkmale, Identität, Perspektive, Bildausschnitt, Maßstab, Hintergrund, Farben, Beleuchtung und Stil. "
            + "Kein Zoom, keine neue Kameraposition, keine zusätzlichen Änderungen. Gib genau ein vollständiges bearbeitetes Bild ohne Beschriftung zurück.\n\nGEWÜNSCHTE ÄNDERUNG:\n" + correction.Trim();
    }

    /// <summary>
    /// The correction must not be null because it is trimmed; it is appended directly after the
    /// fixed text with only a line break between them.
    /// </summary>
    public static string SizeOnlyCompletion(string scene, string correction) =>
        "<Picture 1> ist die vollständige neue Komposition mit bereits eingestelltem Maßstab. Bearbeite ausschließlich kleine sichtbare Übergänge zwischen Motiv und Umgebung. Gleiche Farbe, Licht und Kanten an. " +
        "Behalte den Bildausschnitt, die Perspektive, die genaue sichtbare Größe und Lage jedes vorhandenen Elements sowie die Umgebung unverändert. Erzeuge genau ein fertiges Bild auf Basis dieser Vorlage; " +
        "keine zusätzlichen Motive oder neue Komposition.\n" + correction.Trim();

    public static string DistanceComposition(double width, double height, int pixelsWide, int pixelsHigh)
    {
        // Both fractions must be under a threshold for a band. For example, 0.15×0.25 gives the
        // extreme long shot, 0.3×0.5 gives the wide shot, and 0.3×0.7 falls through to the schema
        // text because the height exceeds 0.6.
        var shot = width <= 0.18 && height <= 0.3
            ? "Extreme Totale: Die Umgebung dominiert das Bild; das klar erkennbare einzelne Motiv ist sehr weit entfernt."
            : width <= 0.4 && height <= 0.6
                ? "Weite Totale: viel freie Umgebung um das vollständige Motiv."
                : "Bildausschnitt exakt gemäß Schema.";
        // Invariant formatting keeps a decimal point regardless of culture. For example, width
        // 0.15 at 1920 pixels prints "15%" and "288", and height 0.25 at 1080 prints "25%" and
        // "270". The text starts with a space, so callers can append it to an existing sentence.
        return FormattableString.Invariant($" {shot} Gesamtes Motiv einschließlich aller sichtbaren Teile ungefähr {width*100d:0.#}% der Bildbreite und {height*100d:0.#}% der Bildhöhe (bei {pixelsWide}×{pixelsHigh} etwa {width*pixelsWide:0}×{height*pixelsHigh:0} Pixel). Position in der Bildmitte. Baue die vollständige Umgebung in ihrem eigenen Maßstab und die kleine Darstellung des Motivs direkt in dieser Aufnahme auf. Hintergrund nicht zusammen mit dem Motiv skalieren; kein ausgeschnittener Bildbereich, keine zusätzliche große Darstellung. Referenzfotos dienen nur der Identität, niemals dem Ausschnitt.");
    }

    /// <summary>
    /// Output order matters: the scene and framing rules come first, then the binding camera and
    /// schema picture, then medium, references and exclusions. Any correction and a repeated view
    /// requirement go last so they come after everything they override.
    /// </summary>
    public static string Build(string scene, string geometry, string medium, string target, int schemaNumber,
        IEnumerable<string> referenceRules, IEnumerable<string> avoid, bool opening, string compositionRule = "",
        string correction = "", bool keepDirection = false, bool photographicLayout = false, bool cleanLayout = false)
    {
        // Opening frames pass the scene through StartFrameScene before SceneForModel. Later frames
        // go to SceneForModel unchanged.
        var effectiveScene = PromptComposer.SceneForModel(opening ? PromptComposer.StartFrameScene(scene) : scene, true);
        // Drops blank entries and case-insensitive duplicates, keeping the first spelling. An
        // empty result suppresses the avoid line further down.
        var avoidList = avoid.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var sb = new StringBuilder();
        sb.AppendLine(opening
            ? "Erzeuge genau EIN fertiges Bild des ersten Augenblicks der aktuellen Einstellung."
            : "Erzeuge genau EIN fertiges Schlüsselbild der aktuellen Einstellung aus der unten angegebenen Kameraperspektive.");
        sb.AppendLine("VERBINDLICHE SZENE – Ort, Handlung, Besetzung und Kontinuität haben Vorrang vor allen Referenzfotos. Baue den beschriebenen Schauplatz neu auf. Übernimm niemals eine Kulisse aus einer Referenz, wenn sie nicht zur Szene passt. Beachte alle ausdrücklich ausgeschlossenen Motive und Orte.");
        if (compositionRule.Length > 0) sb.AppendLine("VERBINDLICHER BILDRAHMEN UND SICHTBARE BAUTEILE: " + compositionRule);
        sb.AppendLine(effectiveScene);
        // Reads the raw scene rather than effectiveScene. It takes the first REGIE/KAMERA/CAMERA
        // heading, followed by a colon or a line end, and lazily captures up to the next known
        // heading line or the end of the text. For example, "KAMERA: Nahaufnahme\nORT: Küche"
        // yields "Nahaufnahme".
        var camera = Regex.Match(scene,
            @"(?ims)^[ \t]*(?:REGIE|CAMERA|KAMERA)[ \t]*(?::[ \t]*|(?=\r?$))(?:\r?\n)?(?<text>.*?)(?=^[ \t]*(?:ORT|ROLLEN|HANDLUNG(?:SABLAUF)?|KONTINUITÄT|KONTINUITAET|REGIE|KAMERA|CAMERA|LIPSYNC|LOCATION|ROLES|ACTION|CONTINUITY|PERFORMANCE)[ \t]*(?::|\r?$)|\z)")
            .Groups["text"].Value.Trim();
        // A composition rule suppresses the direction text unless keepDirection is set, so the two
        // framing sources do not compete.
        if (camera.Length > 0 && (compositionRule.Length == 0 || keepDirection))
            sb.AppendLine("Regie nur für Licht, Stimmung und Inszenierung (Kamerawinkel, Abstand und Ausschnitt ausschließlich nach der verbindlichen Kamera unten): " + camera);
        if (opening)
        {
            sb.AppendLine("Zeige ausschließlich den Anfangszustand; spätere Ereignisse noch nicht vorwegnehmen. Die Orts- und Ausschlussvorgaben gelten auch für diesen Anfangszustand.");
            // Splits after sentence punctuation followed by whitespace, or at line breaks, then
            // keeps only pieces that start with a negation word. For example, "Ein Hof. Keine
            // Autos." keeps "Keine Autos.".
            var exclusions = Regex.Split(scene, @"(?<=[.!?])[ \t\r\n]+|\r?\n").Select(s => s.Trim())
                .Where(s => Regex.IsMatch(s, @"(?i)^(?:keine?\b|kein\b|ohne\b|no\b|without\b|never\b)")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (exclusions.Length != 0) sb.AppendLine("Ausdrückliche Szenenausschlüsse: " + string.Join(" ", exclusions));
        }
        sb.AppendLine("VERBINDLICHE KAMERA: " + geometry);
        sb.AppendLine(string.IsNullOrWhiteSpace(target)
            ? "Das Hauptmotiv befindet sich im Mittelpunkt."
            : "Kameraziel ist ausschließlich die vorhandene Rolle '" + target + "'.");
        // photographicLayout takes precedence over cleanLayout, and the default is the wireframe
        // schema. schemaNumber only sets the picture index inside the text.
        if (photographicLayout)
            sb.AppendLine($"<Picture {schemaNumber}> ist die fotografische Platzierungs- und Maßstabsvorlage des Nutzers. Übernimm den zentrierten Motivrahmen und dessen relative Größe im gesamten Bild, nicht den ursprünglichen Referenzbildausschnitt. " +
                "Behalte die verbindliche Kameraperspektive bei und korrigiere alle beanstandeten Motivmerkmale anhand der Identitätsreferenzen. Ersetze die neutrale Hilfsfläche und alle rechteckigen Crop-Kanten vollständig durch die aktuelle Szenenumgebung. " +
                "Kein sichtbarer Ausschnitt, keine Collage oder Prüfmarkierung im fertigen Bild.");
        else if (cleanLayout)
            sb.AppendLine($"<Picture {schemaNumber}> ist die korrigierte, rein geometrische Platzierungs- und Maßstabsvorlage. Übernimm deren relative Motivgröße, Lage und Perspektive. Sie enthält bewusst keine fotografischen Motivdetails des verworfenen Bildes. " +
                "Die grüne Markierung kennzeichnet die Vorderseite, soweit der Kamera zugewandt; orange markierte Heckteile kennzeichnen die Rückseite. Maßgeblich ist die ausdrücklich genannte Motivansicht, nicht die Transparenz des Drahtmodells. Rekonstruiere das fertige Motiv anhand der Identitätsreferenzen und des korrigierten Sollzustands, ohne Zeichnung, Markierungen oder Hilfsflächen.");
        else
            sb.AppendLine($"<Picture {schemaNumber}> ist NUR die schematische Kompositionsvorlage: übernimm exakt die relative Motivgröße, Lage, sichtbare Seite, Auf-/Untersicht und Bilddrehung. " +
                "Die grüne Markierung kennzeichnet die Vorderseite, soweit der Kamera zugewandt; orange markierte Heckteile kennzeichnen die Rückseite. Maßgeblich ist die ausdrücklich genannte Motivansicht, nicht die Transparenz des Drahtmodells. Rekonstruiere die reale Perspektive. Bei einer weiten Einstellung muss entsprechend mehr von der korrekten Umgebung sichtbar sein. Die Kamera darf nicht auf den Bildausschnitt eines Rollenfotos zurückspringen. Keine Gitterlinien, Pfeile, Würfel, Schrift, Diagramme oder Collagen im fertigen Bild.");
        sb.AppendLine("BILDMEDIUM: " + medium);
        sb.AppendLine("REFERENZEN: Rollenbilder bestimmen ausschließlich Identität, Bauform, Proportionen, Farbe und Material. Referenzbilder liefern weder zusätzliche Figuren noch einen verbindlichen Standort oder eine Kameraperspektive. Verwende jede vorgesehene Rolle genau einmal. Die sichtbare Bildgröße folgt dem Schema; die physische Motivgröße und Geometrie bleiben unverändert. Nicht das Objekt kippen oder drehen, um eine Kamerabewegung vorzutäuschen. Die Umgebung entspricht ausschließlich der aktuellen Szene.");
        // Reference rules are appended verbatim in order, one per line, without blank filtering.
        foreach (var rule in referenceRules) sb.AppendLine(rule);
        if (avoidList.Length != 0) sb.AppendLine("IM BILD VERMEIDEN: " + string.Join(", ", avoidList));
        if (compositionRule.Length > 0) sb.AppendLine("Vor der Ausgabe die verbindlichen Vorgaben für Bildrahmen, sichtbare Bauteile und Schauplatz abgleichen. Keine Abweichung zugunsten einer attraktiveren Nahaufnahme.");
        // The correction is appended untrimmed on its own line after its header.
        if (!string.IsNullOrWhiteSpace(correction)) { sb.AppendLine("LETZTE VERBINDLICHE KORREKTUR FÜR DIESE VARIANTE: Bei widersprüchlichen Motivdetails hat der korrigierte sichtbare Sollzustand Vorrang vor allen Fotovorlagen und früheren Beschreibungen dieser Details. Identität, Schauplatz und Kameraplan im Übrigen erhalten. Keine abgelehnten Bildmerkmale wiederholen."); sb.AppendLine(correction); }
        // The prefix check is case-sensitive and ordinal. Only geometry in that exact form is
        // repeated as the final camera requirement.
        if (geometry.StartsWith("Verbindliche Motivansicht:", StringComparison.Ordinal))
            sb.AppendLine("ABSCHLIESSENDE KAMERAVORGABE – keine Umkehr der Ansicht: " + geometry);
        sb.AppendLine("Endergebnis: genau ein stilgerechtes Bild der beschriebenen Szene mit der vorgegebenen Bildkomposition; keine Text- oder Schemaeinblendungen.");
        // Trim removes the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }
}
/// <summary>Chooses the safe direction once a previous continuation has already supplied an end anchor.
/// Any manual end image wins; otherwise Fast H3 remains direct for ordinary scenes and first entries
/// while only a detected re-entry into an existing continuation gets a fresh anchor.</summary>
public static class ContinuationRolePolicy
{
    /// <summary>
    /// Matches an arrival or gaze verb followed within 85 characters by a return or entry phrase,
    /// or a return word followed by such a verb. For example, "Anna kommt wieder ins Bild" matches.
    /// </summary>
    private static readonly Regex EntryCue = new(
        @"\b(?:kommt|erscheint|tritt|läuft|geht|schaut|blickt|taucht)\b.{0,85}\b(?:zurück|wieder|erneut|hinein|ins\s+Bild|in\s+das\s+Bild|von\s+(?:links|rechts))\b|" +
        @"\b(?:wieder|erneut|zurück)\b.{0,85}\b(?:kommt|erscheint|tritt|läuft|geht|schaut|blickt|taucht|ins\s+Bild)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public enum Mode { Direct, EndAnchor }

    /// <param name="preference">
    /// Optional scene-level continuation preference: "direct" or "end_anchor".
    /// </param>
    public static Mode Select(string renderer, string scene, IReadOnlyList<string> activeNames,
        IReadOnlyList<string> arrivingNames, string preference = "", bool hasManualEndImage = false)
    {
        // Checks run in a fixed order. A renderer other than exactly "Fast H3", an empty active
        // cast, or a manual end image always yields Direct, before any preference is read.
        if ((renderer != "Fast H3" || activeNames.Count == 0) || hasManualEndImage) return Mode.Direct;

        // Preferences compare case-insensitively. Any other value, including empty, falls through
        // to detection.
        if (string.Equals(preference, "direct", StringComparison.OrdinalIgnoreCase)) return Mode.Direct;
        if (string.Equals(preference, "end_anchor", StringComparison.OrdinalIgnoreCase)) return Mode.EndAnchor;

        // Any arriving name forces an end anchor without looking at the text.
        if (arrivingNames.Count > 0) return Mode.EndAnchor;
        // With no arrivals, only the EntryCue pattern in the scene text decides. No match means
        // Direct.
        return EntryCue.IsMatch(scene) ? Mode.EndAnchor : Mode.Direct;
    }
}
/// <summary>
/// Fraction defaults to null, so a progress record can carry only a stage and a message.
/// </summary>
public sealed record RenderProgress(string Stage, string Message, double? Fraction = null);
public sealed record VoiceGuide(string Target, string Source, double Offset);
/// <summary>
/// Positional record. Its generated equality compares the Voices and Cast lists by reference, not
/// by content.
/// </summary>
public sealed record RenderPlan(int Index, string Renderer, bool LipSync, IReadOnlyList<VoiceGuide> Voices, IReadOnlyList<int> Cast,
    int Width, int Height, double Start, double Duration, long Seed, string Attempt, CameraPlan Camera, bool Continuation);
