/*
 * Builds the German prompt text for camera-anchor images and for retries after review. Composition
 * states the target share of the frame. Build adds, in order, size feedback based on
 * CameraAnchorReview.SizeMatches, every Criteria entry not confirmed in passed at the same index,
 * the user notes rewritten by DesiredState, and a closing instruction. CameraAnchorPreview bundles
 * an approval with its prompt and target fractions.
 */
using System.Text.RegularExpressions;
using DravaFen.Domain;
namespace DravaFen.Application;

/// <summary>
/// Image and Schema are read through from Approval and are not stored separately.
/// </summary>
public sealed record CameraAnchorPreview(Domain.CameraAnchorApproval Approval, string Prompt, double WidthFraction, double HeightFraction)
{ public string Image => Approval.Image; public string Schema => Approval.Schema; }

public static class CameraAnchorReview
{
    /// <summary>
    /// The measured share of the frame matches when width and height each lie within 15 % of the
    /// target (capped at 1); a missing or non-finite measurement never matches.
    /// </summary>
    public static bool SizeMatches(double actualWidth, double actualHeight, double targetWidth, double targetHeight)
    {
        static bool Near(double actual, double target) => double.IsFinite(actual) && actual > 0 && Math.Abs(actual - Math.Min(1, target)) <= .15 * Math.Min(1, target);
        return Near(actualWidth, targetWidth) && Near(actualHeight, targetHeight);
    }
}

public static class CameraAnchorRetry
{
    /// <summary>Prüfkriterien für das erzeugte Kameraziel-Bild.</summary>
    public static IReadOnlyList<string> Criteria { get; } = Array.AsReadOnly(
    [
        "Identität, Form, Proportionen, Perspektive und Bilddrehung entsprechen Referenz und Schema.",
        "Sichtbare und verdeckte Merkmale stimmen; keine zusätzlichen, fehlenden oder falsch platzierten Bestandteile.",
        "Zustand, Pose, Ausstattung und Handlung entsprechen dem vorgesehenen Zeitpunkt der Szene.",
        "Schauplatz, Umgebung, Bildstil und Szenenausschlüsse stimmen."
    ]);
    /// <summary>
    /// The fractions are shares of 1 and are capped at 1 but not bounded below. With invariant
    /// "0.#", 0.456 gives "45.6" and 1.3 gives "100".
    /// </summary>
    public static string Composition(double width, double height) => FormattableString.Invariant($"BILDAUSSCHNITT: Das gesamte sichtbare Kameraziel nimmt {Math.Min(1, width) * 100:0.#} Prozent der BildBREITE und {Math.Min(1, height) * 100:0.#} Prozent der BildHÖHE ein. Perspektive, Maßstab und Position folgen dem Schema, nicht der Referenzaufnahme. Die übrige Bildfläche zeigt die vorgesehene Umgebung. Keine automatische Vergrößerung oder neue Nahaufnahme. Die Schemaform ist nur eine grobe geometrische Vorlage, keine neue Motividentität.");

    /// <summary>Formuliert Nutzerkorrekturen satzweise als Sollzustand des fertigen Bildes; Entfernungswünsche werden als unsichtbare Merkmale beschrieben.</summary>
    public static string DesiredState(string notes)
    {
        // Splits on line breaks, semicolons, or whitespace after . ! ?, so "Logo entfernen. Farbe
        // heller" gives two statements.
        var parts = Regex.Split(notes.Trim(), @"[\r\n;]+|(?<=[.!?])\s+").Where(s => !string.IsNullOrWhiteSpace(s)).Select(s =>
        {
            // A comma-free phrase that ends in entfernen/ausblenden/weglassen is rewritten, so
            // "Das Logo entfernen." becomes "Im fertigen Bild unsichtbar: Das Logo.". Phrases
            // containing nicht, kein…, nur or außer are kept verbatim, because the rewrite would
            // otherwise invert "nicht entfernen".
            var t = s.Trim(); var removal = Regex.Match(t, @"^(?<part>[^.!?,]+?)\s+(?:entfernen|ausblenden|weglassen)[.!]?$", RegexOptions.IgnoreCase);
            return removal.Success && !Regex.IsMatch(removal.Groups["part"].Value, @"\b(?:nicht|kein\w*|nur|außer)\b", RegexOptions.IgnoreCase)
                ? "Im fertigen Bild unsichtbar: " + removal.Groups["part"].Value.Trim() + ". Die betroffene Fläche oder Verdeckung entspricht der Szene und Perspektive."
                : "Im fertigen Bild gilt: " + t;
        });
        return string.Join("\n", parts);
    }

    /// <summary>Modus 2 nutzt immer das bereinigte Layout, Modus 0 nur, wenn Nutzerkorrekturen vorliegen.</summary>
    public static bool UseCleanLayout(int mode, string notes) => mode == 2 || (mode == 0 && !string.IsNullOrWhiteSpace(notes));

    /// <summary>Prompt für einen erneuten Versuch nach der Prüfung, mit Größenkorrektur, offenen Kriterien und Nutzerkorrekturen.</summary>
    public static string Build(double targetWidth, double targetHeight, double? actualWidth, double? actualHeight, IReadOnlyList<bool> passed, string notes)
    {
        var lines = new List<string> { "NEUER VERSUCH – behalte die ursprünglichen Referenzen, Szene, Bildstil, Kameraposition und Sollkomposition bei. Korrigiere folgende beanstandete oder noch nicht bestätigte Kriterien:" };
        // Size feedback needs both measurements. If either is null, the size counts as
        // unconfirmed.
        if (actualWidth is { } actualWidth0 && actualHeight is { } actualHeight0)
        {
            if (!CameraAnchorReview.SizeMatches(actualWidth0, actualHeight0, targetWidth, targetHeight))
            {
                lines.Add(FormattableString.Invariant($"Gemessener bisheriger Bildausschnitt: {actualWidth0 * 100:0.#} % Breite, {actualHeight0 * 100:0.#} % Höhe. Soll: {Math.Min(1, targetWidth) * 100:0.#} % Breite, {Math.Min(1, targetHeight) * 100:0.#} % Höhe."));
                // The ratio uses the capped target over the uncapped measurement: a target of 0.4
                // against a measured 0.8 asks for 50 % of the previous width. The guard skips
                // zero, NaN or infinite measurements and non-positive targets.
                if (double.IsFinite(actualWidth0) && actualWidth0 > 0 && targetWidth > 0) lines.Add(FormattableString.Invariant($"Passe die sichtbare Motivbreite auf etwa {Math.Min(1, targetWidth) / actualWidth0 * 100:0.#} % der bisherigen Bildbreite des Motivs an, durch den Bildausschnitt, nicht durch Veränderung seiner physischen Form."));
                lines.Add("Passe auch die sichtbare Höhe an die Sollkomposition an; keine Verzerrung des Motivs.");
            }
            else lines.Add("Die geprüfte Motivgröße war korrekt; behalte sie bei.");
        }
        else lines.Add("Die bisherige Motivgröße wurde nicht bestätigt; halte die Sollgröße aus dem Schema ein.");
        // Missing entries in passed count as failed and extra entries are ignored, so passed
        // [true, false] lists criteria 2 to 4.
        for (int i = 0; i < Criteria.Count; i++) if (i >= passed.Count || !passed[i]) lines.Add("Erneut prüfen und korrigieren: " + Criteria[i]);
        // Blank notes add nothing. Otherwise the raw notes go to DesiredState, which does its own
        // trimming and splitting.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            lines.Add("VERBINDLICHER SOLLZUSTAND DES FERTIGEN BILDES (Nutzerkorrektur, keine Aufzählung abzubildender Motive):");
            lines.Add(DesiredState(notes));
            lines.Add("Als zu entfernen oder auszublenden bezeichnete Merkmale dürfen im fertigen Bild nicht sichtbar sein. Rekonstruiere die passende Fläche bzw. Verdeckung aus der richtigen Perspektive. Verdeckte reale Bestandteile der Identität bleiben konstruktiv erhalten. Kopiere niemals den beanstandeten Zustand eines Fotos.");
        }
        lines.Add("Erzeuge das Bild neu und behebe die genannten Abweichungen. Keine Schrift, Prüfrahmen, Checkliste oder Schema im fertigen Bild.");
        return string.Join("\n", lines);
    }
}
