/*
 * Derives image checks for a spaceplane still from the scene text and camera pose, then joins them
 * into one German prompt. For matches scene words in German and English and reads the yaw once.
 * The properties and Prompt then read only the resulting flags.
 */
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed record SpaceplaneStillRules(bool Orbital, bool EarthRequired, bool RearHidden, bool LaterImpulse = false)
{
    public static SpaceplaneStillRules For(string scene, CameraKeyframePlan.Pose pose)
    {
        bool orbital = Regex.IsMatch(scene, @"\b(?:Erdorbit\w*|Umlaufbahn\w*|Orbit\w*|Weltraum\w*|Weltall\w*|Wiedereintritt\w*|re[- ]?entry)\b", RegexOptions.IgnoreCase);
        bool earth = orbital && Regex.IsMatch(scene, @"\b(?:Erdorbit\w*|Erde\w*|Erdkrümmung\w*|Atmosphär\w*|earth|atmospher\w*|Wiedereintritt\w*)\b", RegexOptions.IgnoreCase);
        // Folds yaw into [-180, 180) and takes its magnitude. A yaw of 270 gives |90 - 180| = 90,
        // so the rear counts as hidden. A yaw of -170 gives 170, so it does not.
        double yaw = Math.Abs(((pose.Yaw + 180d) % 360d + 360d) % 360d - 180d);
        // A later impulse needs a sequencing word and an engine-pulse word, and no phrase that
        // places an engine at the start within one sentence.
        bool impulse = Regex.IsMatch(scene, @"\b(?:danach|anschließend|then|afterwards)\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(scene, @"\b(?:Triebwerksimpuls\w*|engine pulse\w*)\b", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(scene, @"(?:zu Beginn|am Anfang|im ersten Bild|at the start)[^.!?]*(?:Triebwerk|engine)", RegexOptions.IgnoreCase);
        return new(orbital, earth, yaw <= 90d, impulse);
    }

    public string EngineCheck => RearHidden
        ? "Heckdüsen verdeckt: keine sichtbaren Düsenöffnungen, keine Lufteinlässe oder seitlichen Triebwerke." : "Nur die beiden originalen Heckdüsen, soweit sichtbar; keine Lufteinlässe oder Seitentriebwerke.";
    public string GearCheck => Orbital
        ? "Fahrwerk vollständig eingefahren, Fahrwerksklappen geschlossen; keine Räder oder Landebeine sichtbar." : "Fahrwerkszustand entspricht der Handlung; keine erfundenen Anbauteile.";
    public string EnvironmentCheck => EarthRequired
        ? "Schwarzer Weltraum, Erde und dünner leuchtender Atmosphärenrand sichtbar; kein Boden, keine Landebahn, keine Personen."
        : Orbital ? "Weltraum gemäß Szene; keine Landebahn oder Bodeninstallation."
            : "Schauplatz, Umgebung und Anfangszustand entsprechen der Szene.";
    /// <summary>
    /// The last part applies only to the opening image of an orbital scene with a later impulse.
    /// Otherwise an empty string is joined in its place.
    /// </summary>
    public string Prompt(bool opening) => string.Join(" ", [EngineCheck, GearCheck, EnvironmentCheck,
        "Raumfahrzeug, kein Verkehrsflugzeug und kein Businessjet. Keine Düseneinlässe, keine Turbofan-Gondeln, keine unter den Tragflächen montierten Triebwerke. Nur originale Raketentriebwerke im Heck.",
        opening && Orbital && LaterImpulse ? "Erster Augenblick vor späteren Triebwerksimpulsen: keine neu hinzugefügten Flammen, keine Landekonfiguration. Die spätere Handlung ist kein Motiv des Startbildes." : ""]);
}
