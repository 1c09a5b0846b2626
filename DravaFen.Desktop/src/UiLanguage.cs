/*
 * Switches the desktop interface between German and English by rewriting the literal strings
 * already placed in each window's controls, using one German-to-English table. The table is filled
 * in stages while the type initializes: the field initializer first, then a supplemental merge
 * that only adds missing keys, then direct assignments in the static constructor that override.
 * Initialize registers class handlers so every loaded element gets longer tooltip timing and every
 * window is translated on its first load. Set changes the active language, persists it and
 * translates all open windows again. Display maps one string in either direction, and the
 * recursive tree walk feeds it titles, content, headers, text, tooltips and runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using System.Text.Json;

namespace DravaFen.Desktop;

// Presentation-only localization layer shared by all desktop windows.
internal static class UiLanguage
{
    /// <summary>
    /// Name of the default language, which is also the value stored and compared. Nothing ever
    /// tests for this value directly: every input other than the English name is treated as German.
    /// </summary>
    private const string German = "Deutsch";
    /// <summary>
    /// The only language name that is tested for explicitly, both in Set and in LoadLanguage, so
    /// this exact spelling decides whether English is active.
    /// </summary>
    private const string English = "English";
    /// <summary>
    /// Filled from the saved setting the first time the class is touched. Static field initializers
    /// run in textual order before the static constructor, so this read happens before EnglishText
    /// exists. LoadLanguage needs only the English constant and the file path, so it does not
    /// depend on the table. An exception escaping here would surface as a failed type
    /// initialization, which is why LoadLanguage catches the expected read and parse errors.
    /// </summary>
    private static string current = LoadLanguage();

    /// <summary>
    /// Read-only view of the active language; it is always one of the two constants, because Set
    /// normalizes its input and LoadLanguage returns only these values.
    /// </summary>
    public static string Current => current;

    /// <summary>
    /// Keys are German interface strings exactly as they appear in the windows, and values are
    /// their English text. Ordinal comparison means a key matches only the identical character
    /// sequence, so a label that differs by case, by one space or by the ellipsis character stays
    /// untranslated. The initializer uses indexer assignments, so a key listed twice, such as
    /// "Speichern", "Übernehmen" or "Video", does not throw; the later assignment replaces the
    /// earlier one. Entries made here take precedence over the supplemental tables, which only add
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishText = new(StringComparer.Ordinal)
    {
        ["Unterstützt mich"] = "Support me",
        ["Informationen zu DravaFen"] = "About DravaFen",
        ["Freiwillig per PayPal spenden"] = "Voluntary PayPal donation",
            ["KI-Musikstudio · ACE-Step 1.5"] = "AI Music Studio · ACE-Step 1.5",
            ["Musikrenderer"] = "Music renderer",
        ["Schnell · Turbo"] = "Fast · Turbo",
        ["Qualität · XL SFT"] = "Quality · XL SFT",
        ["Musikalische Referenz (optional)"] = "Music reference (optional)",
        ["Stil / Klangfarbe"] = "Style / timbre",
        ["Melodie / Arrangement"] = "Melody / arrangement",
        ["Melodie-Einfluss"] = "Melody influence",
        ["Stil nutzt bis zu 30 s als Klangreferenz; Melodie nutzt eine auf die Titellänge angepasste Audio-Vorlage."] =
            "Style uses up to 30 s as a timbre reference; melody uses an audio reference adapted to song length.",
        ["Zwischenstück-Füller"] = "Musical bridge filler",
        ["Titel A · Ende"] = "Track A · end",
        ["Titel B · Anfang"] = "Track B · beginning",
        ["Titel analysieren"] = "Analyze tracks",
        ["Repaint-Knoten prüfen"] = "Check repaint node",
        ["Zwischenstück (s)"] = "Bridge (s)",
        ["Optionale musikalische Vorgaben"] = "Optional musical instructions",
            ["Zwischenstück komponieren"] = "Compose musical bridge",
            ["Erzeugt einen neuen Instrumentalübergang in der gewünschten Länge und zusätzlich die verbundenen Titel. Repaint-Erweiterung erforderlich."] =
                "Creates a new instrumental transition of the requested length and also the combined tracks. Repaint extension required.",
            ["Titel zum Vorhören auswählen"] = "Select a track to preview",
                    ["Auf die Wellenform klicken oder ziehen, um die Abspielposition zu ändern."] = "Click or drag on the waveform to change playback position.",
            ["Originaltitel"] = "Original tracks",
            ["KI-Zwischenstück"] = "AI musical bridge",
            ["Abspielposition"] = "Playhead",
        ["7 · KI-Musikstudio"] = "7 · AI Music Studio",
        ["KI-Musikstudio · ACE-Step 1.5 Turbo"] = "AI Music Studio · ACE-Step 1.5 Turbo",
        ["Lokale Musikerstellung über ComfyUI. Die Videorenderer bleiben unverändert."] = "Local music generation through ComfyUI. Video renderers remain unchanged.",
        ["ACE-Step prüfen"] = "Check ACE-Step",
        ["Liedtitel"] = "Song title",
        ["Musikstil"] = "Music style",
        ["Dauer (s)"] = "Duration (s)",
        ["BPM"] = "BPM",
        ["Tonart"] = "Musical key",
        ["Gesang"] = "Vocals",
        ["Männlich"] = "Male",
        ["Weiblich"] = "Female",
        ["Duett"] = "Duet",
        ["Chor"] = "Choir",
        ["Varianten"] = "Variants",
        ["Instrumental"] = "Instrumental",
        ["Liedtext aus Projekt übernehmen"] = "Copy project lyrics",
        ["Liedtext"] = "Lyrics",
        ["Musik generieren"] = "Generate music",
        ["WAV laden …"] = "Load WAV…",
        ["Erstellte Titel"] = "Generated tracks",
        ["Abspielen"] = "Play",
        ["Pause"] = "Pause",
        ["WAV / MP3 exportieren …"] = "Export WAV / MP3…",
        ["Als Projektmusik übernehmen …"] = "Use as project music…",
        ["ACE-Step erzeugt einen Gesamtmix. Separate Gesangs- und Instrumentalspuren sind für die spätere Synchronisation weiterhin erforderlich."] = "ACE-Step generates a full mix. Separate vocal and instrumental tracks remain necessary for synchronization.",
        ["FingerSync · Figur 2"] = "Finger Sync · Character 2",
        ["FingerSync"] = "Finger Sync",
        ["Vocal Figur 2 steuert die Klavieranschläge. Zusammen mit LipSync Figur 1: zuerst Klavier, dann maskierte Gesangsanimation mit LTX 2.3 (experimentell). Das übrige Ausgangsvideo bleibt erhalten."] =
            "Vocal character 2 controls the piano attacks. Together with lip sync character 1: piano first, then masked singing animation with LTX 2.3 (experimental). The rest of the original video is preserved.",
        ["Vocal Figur 2 als Klavier für Figur 1 verwenden"] = "Use Vocal Character 2 as piano for Character 1",
        ["Neues Projekt"] = "New Project",
        ["Projekt öffnen"] = "Open Project",
        ["Speichern"] = "Save",
        ["Rollen importieren (ZIP) …"] = "Import Roles (ZIP)…",
        ["Comfy prüfen"] = "Check Comfy",
        ["Sicherung …"] = "Backup…",
        ["Gesamtvideo erstellen"] = "Create Full Video",
        ["Abbrechen"] = "Cancel",
        ["1 · Quellen"] = "1 · Sources",
        ["2 · Audio / Zeitlinie"] = "2 · Audio / Timeline",
        ["3 · Drehbuch"] = "3 · Screenplay",
        ["4 · Location"] = "4 · Locations",
        ["5 · Produktion"] = "5 · Production",
        ["6 · Postproduktion"] = "6 · Post-production",
        ["Audio · separate Stimmen"] = "Audio · Separate Voices",
        ["Song / Gesamtmix"] = "Song / Full Mix",
        ["Globale Handlung"] = "Overall Story",
        ["Liedtext mit Abschnittsnamen"] = "Lyrics with Section Names",
        ["Vermeiden · für alle Projekte"] = "Avoid · All Projects",
        ["Vermeiden · nur dieses Projekt"] = "Avoid · This Project Only",
        ["Comfy / Produktion"] = "Comfy / Production",
        ["Aktive Renderplätze"] = "Active Render Slots",
        ["Auflösung"] = "Resolution",
        ["FPS-Ausgabe"] = "Output FPS",
        ["Referenztreue"] = "Reference Fidelity",
        ["Separater Rollenanker (LTX / Ingredients)"] = "Separate Character Anchor (LTX / Ingredients)",
        ["Szenenbild auch bei einfachem Rollenporträt vorbereiten"] = "Prepare Scene Image from a Single Character Portrait",
        ["KI-Autor: erst Handlung, dann Segmente"] = "AI Writer: Story First, Then Segments",
        ["Handlungsbogen ansehen"] = "View Story Arc",
        ["Szenenbeschreibung"] = "Scene Description",
        ["Szenenbild"] = "Scene Image",
        ["Bilder des Segments"] = "Segment Images",
        ["Video"] = "Video",
        ["Postproduktion bestehender Segmentvideos"] = "Post-production for Existing Segment Videos",
        ["Sicherung und Wiederherstellung"] = "Backup and Restore",
        ["Sicherung …"] = "Backup…",
        ["Sichern"] = "Back Up",
        ["Jetzt sichern"] = "Back Up Now",
        ["Sicherung prüfen"] = "Verify Backup",
        ["Sicherungsart"] = "Backup Type",
        ["Sicherungsordner"] = "Backup Folder",
        ["Sicherungsstand"] = "Backup Status",
        ["Drehbuch + alle Segmente zurücksetzen …"] = "Reset Screenplay and All Segments…",
        ["Nur Entwurf verwerfen"] = "Discard Draft Only",
        ["Segment hinzufügen"] = "Add Segment",
        ["Segment löschen"] = "Delete Segment",
        ["Segment rendern"] = "Render Segment",
        ["Alle pending rendern"] = "Render All Pending",
        ["Segmentlänge ändern …"] = "Change Segment Length …",
        ["Nur Längen in Produktion übernehmen"] = "Apply Lengths Only to Production",
        ["Länge des ausgewählten Produktionssegments ändern, ohne nachfolgende Audiopositionen zu verschieben."] = "Change the selected production segment length without shifting later audio positions.",
        ["Übernimmt nur die Dauer identischer Szenen; vorhandene Startzeiten und Videodateien bleiben erhalten."] = "Applies only durations of identical scenes; existing start times and video files remain intact.",
        ["Audio-Reorganisation …"] = "Audio Reorganization …",
        ["Audio-Reorganisation"] = "Audio Reorganization",
        ["Audio reorganisieren"] = "Reorganize Audio",
        ["Originalmusik und vorhandene Clips abgleichen, Lücken mit neuen Segmenten füllen und Überdeckungen kürzen. Vor der Übernahme wird eine Vorschau angezeigt."] =
            "Align existing clips with the original music, fill gaps with new segments and trim overlaps. Preview changes before applying.",
        ["Nach Segment stoppen"] = "Stop After Segment",
        ["Als raw_ok markieren"] = "Mark as raw_ok",
        ["Auf pending setzen"] = "Set to Pending",
        ["Szenenton"] = "Scene Audio",
        ["Szenenton · Details"] = "Scene Audio · Details",
        ["Szenenton aktivieren"] = "Enable Scene Audio",
        ["Szenenton ins Video einbetten"] = "Embed Scene Audio in Video",
        ["Szenenton in extra WAV speichern"] = "Save Scene Audio as Separate WAV",
        ["Renderer"] = "Renderer",
        ["Kamera"] = "Camera",
        ["Kameraregisseur"] = "Camera Director",
        ["Kamerafahrt planen"] = "Plan Camera Move",
        ["Kameraplan aktiv"] = "Camera Plan Active",
        ["Kamera fortsetzen"] = "Continue Camera",
        ["Blickrichtung"] = "Look Direction",
        ["Abstand"] = "Distance",
        ["Position"] = "Position",
        ["Perspektive"] = "Perspective",
        ["Richtung"] = "Direction",
        ["Auto-Rollen"] = "Automatic Roles",
        ["Alle benötigten Rollen"] = "All Required Roles",
        ["Rollenbibliothek"] = "Character Library",
        ["Gespeicherte Rollen"] = "Saved Characters",
        ["Neue Rolle aus Bild …"] = "New Character from Image…",
        ["Rolle importieren …"] = "Import Character…",
        ["Rolle exportieren …"] = "Export Character…",
        ["Rolle entfernen"] = "Remove Character",
        ["Rolle freigeben"] = "Approve Character",
        ["Freigabe zurücknehmen"] = "Revoke Approval",
        ["Hauptbild ersetzen …"] = "Replace Main Image…",
        ["Hauptbild aus Zwischenablage"] = "Main Image from Clipboard",
        ["Zusatzbilder hinzufügen …"] = "Add Additional Images…",
        ["Bild auswählen …"] = "Choose Image…",
        ["Körpergröße (cm) · optional"] = "Height (cm) · Optional",
        ["Gesichtsausdruck"] = "Facial Expression",
        ["Mimik (optional)"] = "Expression (Optional)",
        ["Mikrofon erlauben"] = "Allow Microphone",
        ["Requisiten für diese Rolle"] = "Props for This Character",
        ["Feste Identitäts- und Kostümregeln"] = "Fixed Identity and Costume Rules",
        ["Rollenregeln speichern"] = "Save Character Rules",
        ["Architektur / konstante Merkmale"] = "Architecture / Fixed Features",
        ["Ortsgedächtnis / verbindliche Kulissenvorlagen"] = "Location Memory / Approved Sets",
        ["Ort"] = "Location",
        ["Ort freigeben"] = "Approve Location",
        ["Orte aus Drehbuch erkennen"] = "Detect Locations from Screenplay",
        ["Ortsdefinition speichern"] = "Save Location Definition",
        ["Zonen für Rollen und Kamera"] = "Zones for Characters and Camera",
        ["Verbotene Ortsfehler"] = "Forbidden Location Errors",
        ["Kulisse"] = "Set",
        ["Kulisse generieren …"] = "Generate Set…",
        ["Fast H3 API"] = "Fast H3 API",
        ["LTX API"] = "LTX API",
        ["LTX 2.5 API"] = "LTX 2.5 API",
        ["Ref2VA API"] = "Ref2VA API",
        ["Fast H3: Start-/Endbild direkt"] = "Fast H3: Direct Start/End Images",
        ["H3-Gesichtsqualität"] = "H3 Face Quality",
        ["H3-Rollenanker"] = "H3 Character Anchor",
        ["Feste Farbpalette …"] = "Fixed Color Palette…",
        ["LipSync"] = "Lip Sync",
        ["LipSync nachträglich …"] = "Apply Lip Sync Afterwards…",
        ["Szenenton ins Video"] = "Scene Audio in Video",
        ["Szenenton als WAV"] = "Scene Audio as WAV",
        ["Vorhandene Szenenton-WAV:"] = "Existing Scene Audio WAV:",
        ["WAV wählen …"] = "Choose WAV…",
        ["Szenenton · Details"] = "Scene Audio · Details",
        ["Audio analysieren"] = "Analyze Audio",
        ["Speichern"] = "Save",
        ["Exportieren"] = "Export",
        ["Übernehmen"] = "Apply",
        ["Fortsetzen"] = "Continue",
        ["Schließen"] = "Close",
        ["Löschen …"] = "Delete…",
        ["Auswahl leeren"] = "Clear Selection",
        ["Ausblenden"] = "Fade Out",
        ["Einblenden"] = "Fade In",
        ["Ein- und Ausblenden"] = "Fade In and Out",
        ["Ausblendungen prüfen"] = "Review Fades",
        ["Ausgewählte Version übernehmen"] = "Use Selected Version",
        ["Übernehmen"] = "Apply",
        ["Endbild"] = "End Image",
        ["Startbild"] = "Start Image",
        ["ENDE-1/3"] = "END-1/3",
        ["Schlüsselbilder"] = "Keyframes",
        ["Neue Sequenz beginnen"] = "Start New Sequence",
        ["Neue Rolle"] = "New Character",
        ["Name der Rolle:"] = "Character name:",
        ["Rollenkostüm · Figur 1"] = "Character Costume · Character 1",
        ["Rollenkostüm · Figur 2"] = "Character Costume · Character 2",
        ["Kameraziel"] = "Camera Target",
        ["Kamerahöhe"] = "Camera Height",
        ["Motivausrichtung"] = "Subject Facing",
        ["Freie Motivausrichtung"] = "Free Subject Facing",
        ["Fahrdynamik"] = "Move Dynamics",
        ["Höchstgeschwindigkeit (%)"] = "Peak Speed (%)",
        ["Schemaform"] = "Schematic Shape",
        ["Motivdurchmesser (m)"] = "Subject Diameter (m)",
        ["Horizontaler Bildwinkel (°)"] = "Horizontal Field of View (°)",
        ["Neigung"] = "Tilt",
        ["Bilddrehung"] = "Image Rotation",
        ["Zoom (%)"] = "Zoom (%)",
        ["Zurücksetzen"] = "Reset",
        ["Vorder- und Rückseite vertauschen"] = "Swap Front and Back",
        ["Freigabepflicht"] = "Require Approval",
        ["Harte Zwischenbildanker"] = "Hard Intermediate Anchors",
        ["Bild korrigieren"] = "Correct Image",
        ["Nur Motiv skalieren"] = "Scale Subject Only",
        ["Ausschnitt anpassen"] = "Adjust Framing",
        ["Begin"] = "Start",
        ["Beginn"] = "Start",
        ["Beginn (s)"] = "Start (s)",
        ["Ende"] = "End",
        ["Ende (s)"] = "End (s)",
        ["Dauer"] = "Duration",
        ["Länge"] = "Length",
        ["Länge übernehmen"] = "Apply Length",
        ["Tempo"] = "Speed",
        ["Schnitttempo"] = "Edit Pace",
        ["Abschnitt"] = "Section",
        ["Typ (verse/chorus/bridge)"] = "Type (verse/chorus/bridge)",
        ["Quelle"] = "Source",
        ["Quelle entfernen"] = "Remove Source",
        ["Bild"] = "Image",
        ["Text"] = "Text",
        ["Video"] = "Video",
        ["Status"] = "Status",
        ["Verlauf / Log"] = "History / Log",
        ["Weitere Aktionen"] = "More Actions",
        ["Optionen des gewählten Drehbuchsegments:"] = "Options for Selected Screenplay Segment:",
        ["Auswahl bearbeiten / Video exportieren …"] = "Edit Selection / Export Video…",
        ["Extern abspielen"] = "Play Externally",
        ["Externes Video laden und bearbeiten …"] = "Load and Edit External Video…",
        ["Videos hinzufügen …"] = "Add Videos…",
        ["Timeline vorschlagen"] = "Suggest Timeline",
        ["KI-Zielbild"] = "AI Target Image",
        ["Neues Szenenbild"] = "New Scene Image",
        ["Bild untersuchen"] = "Inspect Image",
        ["Ausschnitt neu markieren"] = "Redraw Selection",
        ["Rahmen löschen"] = "Clear Frame",
        ["Anwenden · Face-Switch"] = "Apply · Face Switch",
        ["Face-Switch …"] = "Face Switch…",
        ["Face-Switch einrichten · einmalig"] = "Set Up Face Switch · One Time",
        ["Face-Switch · fertiges Segment korrigieren"] = "Face Switch · Correct Finished Segment",
        ["Python 3.12"] = "Python 3.12",
        ["Backend einrichten"] = "Set Up Backend",
        ["Backend-Ordner"] = "Backend Folder",
        ["Ähnlichkeitstoleranz"] = "Similarity Tolerance",
        ["Auf Grenzen setzen"] = "Set to Limits",
        ["Alle auswählen"] = "Select All",
        ["Alle Bilder dieser Rolle ansehen …"] = "View All Images for This Character…",
        ["Alle Rollen als ZIP exportieren …"] = "Export All Characters as ZIP…",
        ["Gewählte Rolle als ZIP exportieren …"] = "Export Selected Character as ZIP…",
        ["Ansicht entfernen"] = "Remove View",
        ["Ansicht freigeben"] = "Approve View",
        ["Als Hauptansicht"] = "Set as Main View",
        ["Blickrichtung der Ansicht"] = "View Direction",
        ["Referenzkategorie"] = "Reference Category",
        ["Original der Rolle"] = "Character Original",
        ["Hauptansicht und optionale Details"] = "Main View and Optional Details",
        ["Vorschau der ausgewählten Zusatzansicht"] = "Preview Selected Additional View",
        ["Hauptbild aus Zwischenablage einsetzen"] = "Set Main Image from Clipboard",
        ["Rollen und Referenzen zentral in der Rollenbibliothek verwalten"] = "Manage Characters and References in the Character Library",
        ["Auf alle Entwurfssegmente anwenden"] = "Apply to All Draft Segments",
        ["Alle freigegebenen Kopfansichten"] = "All Approved Head Views",
        ["Standardrenderer"] = "Default Renderer",
        ["Standard wiederherstellen"] = "Restore Defaults",
        ["Verbindlicher Bildstil"] = "Required Visual Style",
        ["Regel-Autor"] = "Rule Author",
        ["Globale Handlung"] = "Overall Story",
        ["Szenenbeschreibung"] = "Scene Description",
        ["Comfy"] = "Comfy",
        ["MoGe"] = "MoGe",
        ["Modelle aus Comfy lesen"] = "Read Models from Comfy",
        ["CrossView-Modelle aus Comfy"] = "CrossView Models from Comfy",
        ["Mit der linken Maustaste einen Rahmen um den Kopf oder die Person ziehen. Bereits erkannte Gesichter können auch angeklickt werden."] =
            "Drag a box around the head or person with the left mouse button. You can also click a detected face.",
        ["Zeitversatz in Sekunden"] = "Offset in Seconds",
        ["Vorschau-Lautstärke"] = "Preview Volume",
        ["Quellen und Zielordner prüfen. Das erste vollständige Backup kann bei 300 GB lange dauern."] =
            "Check sources and destination. The first full backup can take a long time for 300 GB.",
        ["Sicherungsordner"] = "Backup Folder",
        ["In neuen Ordner wiederherstellen …"] = "Restore to New Folder…",
        ["Ein- und Ausblenden"] = "Fade In and Out",
        ["Blenden: pro Segment · Dauer: 0,25–2 s"] = "Fades: per segment · Duration: 0.25–2 s",
        ["Der gerade laufende Renderauftrag wird vollständig abgeschlossen und gespeichert. Danach startet DravaFen keine weiteren Segmente aus der aktuellen Warteschlange."] =
            "The current render will finish and be saved. DravaFen will then stop processing the remaining queued segments.",
        ["Nur den aktuellen Drehbuch-Entwurf leeren. Vorhandene Produktionssegmente bleiben erhalten."] =
            "Clear only the current screenplay draft. Existing production segments are kept.",
        ["Nach ausgewählter Stelle, oder am Ende. Ohne Musikdatei möglich."] =
            "After the selected position, or at the end. Works without a music file.",
        ["Die Einstellung für dieses Segment wird in die Produktion übernommen."] =
            "Use this segment's setting in production.",
        ["Wird nur ausgeführt, wenn Vocaldaten vorhanden und zugewiesen sind."] =
            "Runs only when vocal data is available and assigned.",
        ["Standard ein"] = "On by default",
        ["Standard aus."] = "Off by default.",
        ["Aktiv"] = "Enabled",
        ["Aus"] = "Off",
        ["Keine"] = "None",
        ["Stopp"] = "Stop",
        ["Neu …"] = "New…",
        ["Wählen …"] = "Choose…",
        ["Aktualisieren"] = "Refresh",
        ["Automatisch ergänzen"] = "Add Automatically",
        ["Auf pending setzen"] = "Set to Pending",
        ["Übernehmen"] = "Apply",
        ["Größe speichern"] = "Save Size",
        ["Ankerstärke"] = "Anchor Strength",
        ["Detailgrad"] = "Detail Level",
        ["Abstand"] = "Distance",
        ["Richtung"] = "Direction",
        ["Position"] = "Position",
        ["Perspektive"] = "Perspective",
        ["Verarbeitung"] = "Processing",
        ["Renderer für dieses Segment."] = "Renderer for this segment.",
        ["Status des laufenden Renderauftrags. Diese Hinweiszeile bleibt immer an derselben Position."] =
            "Status of the active render job. This message stays in a fixed position.",
        ["Steuert Abstand, Richtung, Tempo und Perspektive. Bei Aktivierung ersetzen diese Angaben den REGIE-Abschnitt des Drehbuchs."] =
            "Controls distance, direction, speed, and perspective. When enabled, these settings replace the screenplay's CAMERA section.",
        ["Bei Aktivierung werden die Kameraangaben ausschliesslich über die Felder hier gesteuert."] =
            "When enabled, camera instructions are controlled only by these fields.",
        ["Bei verbundenen Segmenten die vorherige Kameraposition und Fahrtrichtung als Anfangszustand übernehmen."] =
            "For linked segments, use the previous camera position and direction as the starting state.",
        ["1. Zeitpunkt mit sichtbarem Gesicht wählen. 2. Mit gedrückter Maustaste einen Rahmen um Kopf oder Zielperson ziehen. 3. Anwenden klicken. Die Gesichtserkennung läuft automatisch."] =
            "1. Choose a time where the face is visible. 2. Drag a box around the head or target person. 3. Click Apply. Face detection runs automatically.",
        ["0: schemenhafte Andeutungen. 100: maximale Detaildichte."] =
            "0: rough outlines. 100: maximum detail.",
        ["Weitere verbotene Gegenstände (Englisch, kommagetrennt)"] = "Additional Forbidden Props (English, comma-separated)",
        ["Max. Segment (s)"] = "Max Segment (s)",
        ["Gewähltes Segment – Länge (s):"] = "Selected Segment – Length (s):",
        ["Vocal Figur 1"] = "Vocal Character 1",
        ["Vocal Figur 2 (optional)"] = "Vocal Character 2 (Optional)",
        ["Chor (optional)"] = "Choir (Optional)",
        ["Videozeit"] = "Video Time",
        ["Ereignis hinzufügen"] = "Add Event",
        ["Ereignis entfernen"] = "Remove Event",
        ["Mittelalterlicher Dorfplatz"] = "Medieval Village Square"
    };

    /// <summary>
    /// Windows that were already translated on load. Loaded can be raised more than once for the
    /// same element, and this set makes every repeat for a tracked window a no-op. Each entry holds
    /// a strong reference to its window until that window's Closed event removes it.
    /// </summary>
    private static readonly HashSet<Window> HookedWindows = new();

    /// <summary>
    /// Completes the table after the field initializer has run. The order matters: the supplemental
    /// entries go in first with add-only semantics, so they never replace an entry from the
    /// initializer, and the assignments below use the indexer, so they replace entries from both.
    /// For example, "Ortsgedächtnis / verbindliche Kulissenvorlagen" keeps "Location Memory /
    /// Approved Sets" from the initializer, even though both supplemental tables give "Approved Set
    /// Templates".
    /// </summary>
    static UiLanguage()
    {
        // Runs before the assignments below. If they share a key, the indexer assignment that
        // follows still wins, whichever value the merge added.
        AddSupplementalTranslations();
        // From here on the indexer is used, so each of these strings replaces any earlier
        // translation for the same German key instead of being skipped the way TryAdd would skip
        // it.
        EnglishText["Rollentyp"] = "Role type";
        EnglishText["Rollentyp speichern"] = "Save role type";
        EnglishText["Fahrzeuge und Gegenstände liefern Sachreferenzen, keine Personen oder Gesangsstimmen."] = "Vehicles and objects provide visual references, not characters or vocal targets.";
        EnglishText["Blende / Übergang"] = "Fade / Transition";
        EnglishText["Weiche Überblendung"] = "Crossfade";
        EnglishText["Schwarzblende"] = "Fade through Black";
        EnglishText["Weißblende"] = "Fade through White";
        EnglishText["Wischen nach links"] = "Wipe Left";
        EnglishText["Wischen nach rechts"] = "Wipe Right";
        // This is a separate key from "Blenden: pro Segment · Dauer: 0,25–2 s". Every label
        // variant shown in a window needs its own exact entry, because Display matches whole
        // strings only.
        EnglishText["Blenden und Übergänge: pro Segment · Dauer: 0,25–2 s"] = "Fades and transitions: per segment · Duration: 0.25–2 s";
        EnglishText["Segmente für den Export anhaken. Pro Segment gilt die in Produktion gewählte Videoversion. Blenden rechts einstellen: Überblendungen wirken zum nächsten Segment, nur bei einem Schnitt."] = "Check segments for export. The video version selected in Production is used. Set fades on the right: transitions apply to the next segment only at a cut.";
        EnglishText["Bildstile exportieren …"] = "Export Visual Styles…";
        EnglishText["Bildstile importieren …"] = "Import Visual Styles…";
        EnglishText["Bildstil-Sicherung"] = "Visual Style Backup";
        EnglishText["Sichert alle eigenen Bildstile, Stil-Prompts und die Stilbilder und Farbpalette dieses Projekts."] = "Backs up all custom styles, style prompts and this project's style images and color palette.";
        EnglishText["Stellt eine Bildstil-Sicherung wieder her."] = "Restores a visual style backup.";
        EnglishText["Bitte zuerst ein Projekt öffnen oder anlegen."] = "Please open or create a project first.";
        EnglishText["Bildstil-Sicherung wurde gespeichert."] = "Visual style backup saved.";
        EnglishText["Bildstile wurden importiert und gespeichert."] = "Visual styles imported and saved.";
        EnglishText["Die Sicherung ergänzt die eigenen Stile. Gleichnamige Stile und die Bildstil-Einstellungen des geöffneten Projekts werden durch die Sicherung ersetzt; andere eigene Stile bleiben erhalten. Fortfahren?"] = "The backup adds custom styles. Styles with matching names and the open project's style settings will be replaced; other custom styles are retained. Continue?";
        // Face-marker strings. The slot labels "Rahmen 1 · frei" to "Rahmen 3 · frei" are stored
        // whole, because Display looks up complete strings and never combines "Rahmen" and "frei"
        // into a composed label.
        EnglishText["Gesichtsrahmen"] = "Face markers";
        EnglishText["Gesichtsrahmen: 0/3"] = "Face markers: 0/3";
        EnglishText["Alle Rahmen löschen"] = "Clear all markers";
        EnglishText["Gespeicherten Rahmen auswählen und zum entsprechenden Videobild springen."] = "Select a saved marker to jump to its video frame.";
        EnglishText["Zeitpunkt wählen und Kopf umrahmen. Rahmen werden automatisch gespeichert. Bis zu drei Zeitpunkte derselben Person markieren; danach Anwenden klicken."] = "Choose a frame and mark the head. Markers are saved automatically. Mark up to three times for the same person, then click Apply.";
        EnglishText["Drei Rahmen gespeichert. Anwenden oder gespeicherten Rahmen auswählen und ändern/löschen."] = "Three markers saved. Apply, or select a saved marker to edit or delete it.";
        EnglishText["Kopf umrahmen, dann einen anderen Zeitpunkt wählen. Gespeicherte Rahmen bleiben erhalten."] = "Mark the head, then choose another frame. Saved markers are retained.";
        EnglishText["Rahmen"] = "Marker";
        // Lowercase single word. It is translated only where an element's entire text, or an
        // entire Run, is exactly "frei".
        EnglishText["frei"] = "empty";
        EnglishText["Rahmen 1 · frei"] = "Marker 1 · empty";
        EnglishText["Rahmen 2 · frei"] = "Marker 2 · empty";
        EnglishText["Rahmen 3 · frei"] = "Marker 3 · empty";
        EnglishText["Rahmen 1, 2 oder 3 auswählen, Zeitpunkt einstellen und den Kopf umrahmen. Jeder Rahmen wird separat gespeichert. Dann Anwenden klicken."] = "Select marker 1, 2 or 3, choose a time and mark the head. Each marker is stored separately. Then click Apply.";
        EnglishText["Rahmen 1, 2 oder 3 auswählen und am gewünschten Zeitpunkt den Kopf umrahmen. Ein neuer Rahmen ersetzt nur den gewählten Platz."] = "Select marker 1, 2 or 3 and outline the head at the desired time. A new marker replaces only the selected slot.";
        EnglishText["Dieser Zeitpunkt ist bereits markiert. Bitte einen anderen Zeitpunkt wählen."] = "This frame already has a marker. Choose another time.";
        EnglishText["Alle Rahmen prüfen"] = "Check all markers";
        EnglishText["Nicht belegt"] = "Empty";
        EnglishText["Gesicht erkannt"] = "Face detected";
        EnglishText["Gesicht nicht erkannt / nicht eindeutig"] = "Face not detected / ambiguous";
        EnglishText["Prüfung fehlgeschlagen"] = "Check failed";
        EnglishText["Gesicht wird geprüft …"] = "Checking face…";
        EnglishText["Noch nicht geprüft"] = "Not checked";
        EnglishText["Genau ein Gesicht im Rahmen erkannt."] = "Exactly one face detected in the marker.";
        // Lowercase fragment that starts mid-sentence. It is translated only when a whole element
        // text or a whole Run equals this string. Display never searches inside longer text, so a
        // sentence that merely contains it keeps the German wording.
        EnglishText["Gesichter in den Rahmen erkannt"] = "faces detected in the markers";
        EnglishText["Rahmen gespeichert. Backend einrichten und danach Alle Rahmen prüfen."] = "Marker saved. Set up the backend, then click Check all markers.";
        EnglishText["Rahmen 1, 2 oder 3 auswählen und am gewünschten Zeitpunkt den Kopf umrahmen. Jeder Rahmen wird angezeigt und geprüft."] = "Select marker 1, 2 or 3 and outline the head at the desired time. Each marker is displayed and checked.";
        EnglishText["Rahmen auswählen, Zeitpunkt einstellen und Kopf umrahmen. Die drei Vorschaubilder zeigen die gespeicherten Rahmen und ihre Gesichtserkennung."] = "Choose a marker and a time, then outline the head. All three previews display their saved markers and face detection status.";
        EnglishText["Kopf umrahmen, Zeitpunkt wechseln und nächsten Rahmen ziehen. Freie Plätze werden automatisch belegt. Einen gespeicherten Rahmen anklicken, um ihn zu ändern."] = "Mark the head, choose another time and draw again. Empty marker slots are filled automatically. Click a saved marker to edit it.";
        EnglishText["Alle drei Rahmen sind belegt. Zum Ersetzen einen gespeicherten Rahmen auswählen."] = "All three marker slots are filled. Select a saved marker to replace it.";
        EnglishText["Kopf umrahmen, Zeitpunkt wechseln und weiter markieren. Drei Vorschaubilder zeigen die gespeicherten Rahmen und ihre Gesichtserkennung."] = "Mark the head, change the time and mark again. Three previews show saved markers and their face detection status.";
    }

    /// <summary>
    /// Adds further translations without overwriting existing entries.
    /// </summary>
    private static void AddSupplementalTranslations()
    {
        // Second-tier catalog. It is merged last, so it supplies only keys that neither the field
        // initializer nor the inline table below provided. For example, for "Vorauswahl für neue
        // Entwurfssegmente." this catalog's "Default for New Draft Segments." loses to the inline
        // table's "Default for new draft segments.". Keys repeated inside this initializer are
        // allowed, because the indexer syntax overwrites rather than throws.
        var catalog = new Dictionary<string, string>(StringComparer.Ordinal)
        {
        ["Aktualisieren"] = "Refresh",
        ["Alle auswählen"] = "Select All",
        ["Alle benötigten Rollen"] = "All Required Roles",
        ["Alle freigegebenen Kopfansichten"] = "All Approved Head Views",
        ["Alle pending rendern"] = "Render All Pending",
        ["Als Hauptansicht"] = "Set as Main View",
        ["Als raw_ok markieren"] = "Mark as raw_ok",
        ["Ankerstärke"] = "Anchor Strength",
        ["Anschlussbilder übernehmen"] = "Use Connection Images",
        ["Ansicht freigeben"] = "Approve View",
        ["Auf pending setzen"] = "Set to Pending",
        ["Auf alle Entwurfssegmente anwenden"] = "Apply to All Draft Segments",
        ["Auflösung"] = "Resolution",
        ["Ausblenden"] = "Fade Out",
        ["Ausblendungen prüfen"] = "Review Fades",
        ["Auswahl leeren"] = "Clear Selection",
        ["Automatisch ergänzen"] = "Add Automatically",
        ["Backend-Ordner"] = "Backend Folder",
        ["Beginn"] = "Start",
        ["Beginn (s)"] = "Start (s)",
        ["Bild aus Zwischenablage unter der ausgewählten Kategorie, Ansicht und Mimik speichern"] = "Save the clipboard image under the selected category, view, and expression.",
        ["Bild auswählen …"] = "Choose Image…",
        ["Bilder des Segments"] = "Segment Images",
        ["Bilder hinzufügen …"] = "Add Images…",
        ["Blickrichtung"] = "Look Direction",
        ["Chor (optional)"] = "Choir (Optional)",
        ["Comfy prüfen"] = "Check Comfy",
        ["Datei hinzufügen …"] = "Add File…",
        ["Detailgrad"] = "Detail Level",
        ["Endbild"] = "End Image",
        ["Ende"] = "End",
        ["Ende (s)"] = "End (s)",
        ["Drehbuch importieren"] = "Import Screenplay",
        ["Ein-/Ausblenden"] = "Fade In/Out",
        ["Einblenden"] = "Fade In",
        ["Entwurf in Produktion übernehmen"] = "Move Draft to Production",
        ["Ereignis entfernen"] = "Remove Event",
        ["Ereignis hinzufügen"] = "Add Event",
        ["Ergebnis übernehmen und Endbild weitergeben"] = "Use Result and Pass Along End Image",
        ["Exportieren"] = "Export",
        ["Extern abspielen"] = "Play Externally",
        ["FFmpeg"] = "FFmpeg",
        ["FFprobe"] = "FFprobe",
        ["FLUX.2"] = "FLUX.2",
        ["FPS-Ausgabe"] = "Output FPS",
        ["Face-Switch einrichten · einmalig"] = "Set Up Face Switch · One Time",
        ["Face-Switch …"] = "Face Switch…",
        ["Fans, Kleidung, Statisten, Teamfarben"] = "Fans, Clothing, Extras, Team Colors",
        ["Fortsetzen"] = "Continue",
        ["Freigabe zurücknehmen"] = "Revoke Approval",
        ["Freigegebene Hauptansicht für neue Szenen verwenden"] = "Use Approved Main View for New Scenes",
        ["Freigegebenes Referenzbild (optional)"] = "Approved Reference Image (Optional)",
        ["Gemeinsame Figuren-, Kostüm- und Kulissendetails für verbundene Fortsetzungssegmente."] = "Shared character, costume, and set details for linked continuation segments.",
        ["Geometrische Umrundung mit CrossView"] = "Geometric Orbit with CrossView",
        ["Gesamtvideo erstellen"] = "Create Full Video",
        ["Gesicht im Bild korrigieren …"] = "Correct Face in Image…",
        ["Gesichtsausdruck"] = "Facial Expression",
        ["Gewählte Ansicht entfernen"] = "Remove Selected View",
        ["Gewählte Rolle als ZIP exportieren …"] = "Export Selected Character as ZIP…",
        ["Gewähltes Segment – Länge (s):"] = "Selected Segment – Length (s):",
        ["Größe speichern"] = "Save Size",
        ["Hauptbild aus Zwischenablage"] = "Main Image from Clipboard",
        ["Hauptbild ersetzen …"] = "Replace Main Image…",
        ["Hinweis: Die aktuelle Audiokette erzeugt nicht in jedem Renderer eigenen Szenenton. Wenn kein Geräuschsignal verfügbar ist, wird keine leere WAV vorgetäuscht. Die Musik bleibt getrennt."] = "Note: Not every renderer in the current audio chain creates scene audio. If no sound signal is available, no empty WAV is created. Music remains separate.",
        ["Hinweis: Fast H3 interpretiert Abstände und Fahrten als Bildregie, nicht als präzise 3D-Messwerte. Geometrische Fahrten weiterhin über Kamerafahrt …"] = "Note: Fast H3 interprets distances and moves as visual direction, not precise 3D measurements. Use Camera Move for geometric paths…",
        ["In neuen Ordner wiederherstellen …"] = "Restore to New Folder…",
        ["Internet für Laufzeit- und Modelldownloads; Videos bleiben lokal."] = "Internet is required for runtime and model downloads. Videos stay local.",
        ["KI-Zielbild"] = "AI Target Image",
        ["Kamera-LoRA"] = "Camera LoRA",
        ["Kamerafahrt planen"] = "Plan Camera Move",
        ["Kameraplan aktiv"] = "Camera Plan Active",
        ["Kameraregisseur"] = "Camera Director",
        ["Keine"] = "None",
        ["Komprimierung"] = "Compression",
        ["Kulisse generieren …"] = "Generate Set…",
        ["LTX API"] = "LTX API",
        ["LTX 2.5 API"] = "LTX 2.5 API",
        ["Liedtext mit Abschnittsnamen"] = "Lyrics with Section Names",
        ["LipSync nachträglich …"] = "Apply Lip Sync Afterwards…",
        ["Länge übernehmen"] = "Apply Length",
        ["Länge"] = "Length",
        ["Löschen …"] = "Delete…",
        ["Max. Segment (s)"] = "Max Segment (s)",
        ["DravaFen + Comfy sichern"] = "Back Up DravaFen + Comfy",
        ["Mikrofon erlauben"] = "Allow Microphone",
        ["Mit der linken Maustaste einen Rahmen um den Kopf oder die Person ziehen. Bereits erkannte Gesichter können auch angeklickt werden."] = "Drag a box around the head or person with the left mouse button. You can also click a detected face.",
        ["Modelle aus Comfy lesen"] = "Read Models from Comfy",
        ["Nach Segment stoppen"] = "Stop After Segment",
        ["Neu …"] = "New…",
        ["Neue Sammlung …"] = "New Collection…",
        ["Neues Szenenbild"] = "New Scene Image",
        ["Nur Entwurf verwerfen"] = "Discard Draft Only",
        ["Optionen des gewählten Drehbuchsegments:"] = "Options for Selected Screenplay Segment:",
        ["Ordner hinzufügen …"] = "Add Folder…",
        ["Original der Rolle"] = "Character Original",
        ["Ort freigeben"] = "Approve Location",
        ["Orte aus Drehbuch erkennen"] = "Detect Locations from Screenplay",
        ["Ortsdefinition speichern"] = "Save Location Definition",
        ["Ortsgedächtnis / verbindliche Kulissenvorlagen"] = "Location Memory / Approved Set Templates",
        ["Perspektive"] = "Perspective",
        ["Pfad"] = "Path",
        ["Position"] = "Position",
        ["Protagonisten"] = "Protagonists",
        ["Python 3.12"] = "Python 3.12",
        ["Quelle"] = "Source",
        ["Quelle entfernen"] = "Remove Source",
        ["Rahmen löschen"] = "Clear Frame",
        ["Ref2VA"] = "Ref2VA",
        ["Ref2VA + FLUX.2"] = "Ref2VA + FLUX.2",
        ["Ref2VA API"] = "Ref2VA API",
        ["Ref2VA Turbo-LoRA"] = "Ref2VA Turbo LoRA",
        ["Referenzkategorie"] = "Reference Category",
        ["Referenztreue"] = "Reference Fidelity",
        ["Requisiten für diese Rolle"] = "Props for This Character",
        ["Requisitenregeln speichern"] = "Save Prop Rules",
        ["Richtung"] = "Direction",
        ["Rolle"] = "Character",
        ["Rolle als Figur 1 verwenden"] = "Use Character as Figure 1",
            ["Rolle als Figur 2 verwenden"] = "Use Character as Figure 2",
            ["Rolle entfernen"] = "Remove Character",
            ["Rolle exportieren …"] = "Export Character…",
            ["Rolle freigeben"] = "Approve Character",
            ["Rolle importieren …"] = "Import Character…",
            ["Rollenbibliothek · DravaFen"] = "Character Library · DravaFen",
            ["Rollenbibliothek …"] = "Character Library…",
            ["Rollenpaket (ZIP) importieren …"] = "Import Character Pack (ZIP)…",
        ["Rollenreferenzen aus Bildern und Videos"] = "Character References from Images and Videos",
        ["Rollenregeln speichern"] = "Save Character Rules",
        ["Sanft"] = "Soft",
        ["Schließen"] = "Close",
        ["Schnitttempo"] = "Edit Pace",
        ["Seed halten"] = "Keep Seed",
        ["Segment"] = "Segment",
        ["Segmente"] = "Segments",
        ["Separat von Comfy"] = "Separate from Comfy",
        ["Sequenzvorlage erstellen …"] = "Create Sequence Template…",
        ["Sequenzvorlage:"] = "Sequence Template:",
        ["Sicherungsstand"] = "Backup Status",
        ["Song / Gesamtmix"] = "Song / Full Mix",
        ["Standardrenderer"] = "Default Renderer",
        ["Standard wiederherstellen"] = "Restore Defaults",
        ["Start"] = "Start",
        ["Startbild"] = "Start Image",
        ["Status"] = "Status",
        ["Stilbilder …"] = "Style Images…",
        ["Stimmziel für dieses Segment. Chor verwendet die separate Chor-Audiospur."] = "Vocal target for this segment. Choir uses the separate choir audio track.",
        ["Stopp"] = "Stop",
        ["Streng"] = "Strict",
        ["Stumme Lippenbewegung der Zusatzfiguren"] = "Silent Lip Movement for Extras",
        ["Stumme Lippenbewegung erlauben:"] = "Allow Silent Lip Movement:",
        ["Szenenbeschreibung"] = "Scene Description",
        ["Szenenton aktivieren"] = "Enable Scene Audio",
        ["Szenenton als WAV"] = "Scene Audio as WAV",
        ["Szenenton in extra WAV speichern"] = "Save Scene Audio as Separate WAV",
        ["Szenenton · Details"] = "Scene Audio · Details",
        ["Tempo"] = "Speed",
        ["Test"] = "Test",
        ["Text"] = "Text",
        ["Tools / API-Vorlagen"] = "Tools / API Templates",
        ["Typ (verse/chorus/bridge)"] = "Type (verse/chorus/bridge)",
        ["Verbindlicher Bildstil"] = "Required Visual Style",
        ["Verlauf / Log"] = "History / Log",
        ["Video"] = "Video",
        ["Videoversion"] = "Video Version",
        ["Vocal Figur 1"] = "Vocal Character 1",
        ["Vocal Figur 2 (optional)"] = "Vocal Character 2 (Optional)",
        ["Vorauswahl für neue Entwurfssegmente."] = "Default for New Draft Segments.",
        ["Vorhandene Szenenton-WAV:"] = "Existing Scene Audio WAV:",
        ["WAV wählen …"] = "Choose WAV…",
        ["Weitere Aktionen"] = "More Actions",
        ["Weitere verbotene Gegenstände (Englisch, kommagetrennt)"] = "Additional Forbidden Props (English, comma-separated)",
        ["Wählen …"] = "Choose…",
        ["Zonen für Rollen und Kamera"] = "Zones for Characters and Camera",
        ["Zusatzfiguren"] = "Extras",
        ["Ähnlichkeitstoleranz"] = "Similarity Tolerance",
        ["Übergang"] = "Transition",
        ["Übernehmen"] = "Apply",
        ["✓"] = "✓",
        ["×"] = "×",
        };
        // The inline table is enumerated before the catalog, so where the two share a key, the
        // inline value is kept. TryAdd returns false instead of throwing for a key that is already
        // present, which is also what leaves entries from the field initializer untouched. For
        // example, "Verbindlicher Bildstil" stays "Required Visual Style" from the initializer
        // rather than this table's "Required Image Style". The selector label "Sprache" and its
        // tooltip come only from here.
        foreach (var translationPair in new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Blenden: pro Segment · Dauer: 0,25–2 s"] = "Fades: per segment · Duration: 0.25–2 s",
            ["2 · Audio / Zeitlinie"] = "2 · Audio / Timeline",
            ["3 · Drehbuch"] = "3 · Screenplay",
            ["5 · Produktion"] = "5 · Production",
            ["6 · Postproduktion"] = "6 · Post-production",
            ["24 FPS original; 60 FPS mit optischer Zwischenbildberechnung nach dem Rendern. Modellinterne Bildrate bleibt 24 FPS. Keine zusätzliche Segmentlängengrenze."] = "24 FPS original; 60 FPS with optical frame interpolation after rendering. Model frame rate remains 24 FPS. No additional segment length limit.",
            ["Aktiv"] = "Enabled",
            ["Aktive Renderplätze"] = "Active Render Slots",
            ["Alle Bilder dieser Rolle ansehen …"] = "View All Images for This Character…",
            ["Alle Rollen mit Hauptbildern, Zusatzansichten und Identitätsregeln ins neue Projekt übernehmen"] = "Import all characters, additional views, and identity rules into the new project",
            ["Alle pending rendern"] = "Render All Pending",
            ["Ankerstärke"] = "Anchor Strength",
            ["Ansicht freigeben"] = "Approve View",
            ["Architektur, Figurenbereiche und Blickachsen pro Ort festlegen. Ort freigeben, bevor neue Szenen gerendert werden. Ohne Bestätigung bleiben die Vorgaben Entwurf."] = "Define architecture, character zones, and sightlines for each location. Approve a location before rendering new scenes. Unapproved settings remain drafts.",
            ["Archivdatei öffnen …"] = "Open Archive…",
            ["Art der neuen Zusatzbilder"] = "Type of New Additional Images",
            ["Audio analysieren"] = "Analyze Audio",
            ["Aus"] = "Off",
            ["Ausgewähltes Segment für einen späteren Neurender markieren. Vorhandenes Video bleibt erhalten."] = "Mark the selected segment for a later rerender. The existing video is kept.",
            ["Ausschnitt neu markieren"] = "Redraw Selection",
            ["Beim Rendern wird eine einzelne Hauptansicht verwendet, keine Tafel mit mehreren Köpfen. Der Ansichtenbogen dient der Kontrolle und dem Export. Face-Switch nutzt die freigegebenen Einzelbilder separat. Vorhandene Startbilder bleiben maßgeblich."] = "Rendering uses one main view, not a sheet with multiple heads. The view sheet is for review and export. Face Switch uses approved individual images separately. Existing start images remain authoritative.",
            ["Beispiel: Wichtel 50, Lilli 130. Leer oder 0 = keine feste Körpergröße."] = "Example: elf 50, Lilli 130. Blank or 0 = no fixed height.",
            ["Beliebig viele Figuren im Projekt speichern. Je Rolle ein Pflichtbild; zusätzliche Ansichten und Mimik sind optional. Die automatische Szenenbildvorbereitung nutzt jetzt ausgewählte Kopf-, Ganzkörper- und Detailbilder. Manuelle Figurenplätze bleiben erhalten."] = "Store any number of characters in the project. Each character needs one main image. Additional views and expressions are optional. Automatic scene-image preparation can use selected head, full-body, and detail images. Manual character slots remain available.",
            ["Bestehende Python-Projekte werden in eine separate project.csharp.json gespeichert. Medien und handgeschriebene Szenen bleiben beim Öffnen erhalten."] = "Existing Python projects are saved to a separate project.csharp.json. Media and manually written scenes are preserved when opened.",
            ["Bild aus Zwischenablage unter der ausgewählten Kategorie, Ansicht und Mimik speichern"] = "Save the clipboard image under the selected category, view, and expression",
            ["Bilder des Segments"] = "Segment Images",
            ["Bilder hinzufügen …"] = "Add Images…",
            ["Blenden wirken nur auf das Videobild des Gesamtexports; Ton und Original-Segmentvideos bleiben unverändert. Die Segmentreihenfolge wird beibehalten."] = "Fades affect only the full-video export. Audio and original segment videos remain unchanged. Segment order is preserved.",
            ["Chor (optional)"] = "Choir (Optional)",
            ["Comfy prüfen"] = "Check Comfy",
            ["Comfy vor der Sicherung schließen. Standard: Installation und technische Einstellungen ohne Projekte, Rollenbilder und Ein-/Ausgaben. Technische Pfade können weiterhin Benutzernamen enthalten; dies ist keine Anonymisierung."] = "Close Comfy before backing up. Default includes installation and technical settings, but not projects, character images, or inputs/outputs. Technical paths may still contain usernames. This is not anonymization.",
            ["CrossView-Modelle aus Comfy"] = "CrossView Models from Comfy",
            ["Das korrigierte Video wird aktiv. Bei Fortsetzung wird sein Endbild an das nächste Segment übergeben. Aus: nur eine zusätzliche Version zur Vorschau erstellen."] = "The corrected video becomes active. For continuations, its last frame is passed to the next segment. Off: create an additional preview version only.",
            ["Die Einstellung wird aus ORT im Szenenprompt und der freigegebenen Architektur im Reiter Location aufgebaut. Das Kulissenfoto wird für das Startbild nicht geladen."] = "The scene image is built from LOCATION in the scene prompt and approved architecture in the Location tab. The set photo is not loaded for the start image.",
            ["Die Listen stammen von der oben eingetragenen Comfy-Adresse. Bei mehreren Kopien den vollständigen Modellpfad wählen."] = "Lists come from the Comfy address above. If there are multiple copies, choose the full model path.",
            ["Ein-/Ausblenden"] = "Fade In/Out",
            ["Endbild"] = "End Image",
            ["Ende"] = "End",
            ["Ende (s)"] = "End (s)",
            ["Entwickelt aus Liedtext und globaler Handlung einen Handlungsbogen und plant daraus die Segmente."] = "Builds a story arc from the lyrics and overall story, then plans the segments.",
            ["Entwurf UND Produktionsliste leeren. Projektdatei vorher sichern; Rollen, Musik und bereits gerenderte Dateien bleiben auf der Festplatte."] = "Clear both the draft and production list. Back up the project first. Characters, music, and rendered files remain on disk.",
            ["Ereignis entfernen"] = "Remove Event",
            ["Ereignis hinzufügen"] = "Add Event",
            ["Erzeugt ein Z-Image-Turbo-Testbild mit dem aktuellen Stil und Detailgrad."] = "Creates a Z-Image Turbo test image with the current style and detail level.",
            ["Exportieren"] = "Export",
            ["Extern abspielen"] = "Play Externally",
            ["FFprobe"] = "FFprobe",
            ["FLUX.2"] = "FLUX.2",
            ["FPS-Ausgabe"] = "Output FPS",
            ["Face-Switch …"] = "Face Switch…",
            ["Fast H3 führt Start- und Endbild über die nativen Eingänge. Rollen und Stil folgen den Anschlussbildern und dem Szenentext. Separate Rollen-, Stil- und Chor-Bildreferenzen werden im Videorender für diesen Modus übersprungen. Eine einzelne LipSync-Spur und die Exportpalette sind weiterhin möglich."] = "Fast H3 uses native start and end image inputs. Characters and style follow the connection images and scene text. Separate character, style, and choir references are skipped for video rendering in this mode. One lip-sync track and the export palette remain available.",
            ["Fast H3 rendert dieses Segment direkt mit mindestens 1080p und erhält zusätzliche Vorgaben für natürliche Gesichter. Benötigt mehr Grafikspeicher und Renderzeit."] = "Fast H3 renders this segment directly at 1080p or higher with extra guidance for natural faces. Requires more graphics memory and render time.",
            ["Figuren- und Kamerabereich fixieren"] = "Lock Character and Camera Zones",
            ["Filmaufnahme: bewegtes Quellvideo für die Umrundung (2 Videoläufe, längere Renderzeit)"] = "Film footage: use a moving source video for the orbit (2 video runs, longer render time)",
            ["Fortsetzen"] = "Continue",
            ["Fotos und Videos als Rollenreferenzen importieren. Kopfansichten, Mimik, Ganzkörper und Kostüm einzeln freigeben. Detailansichten dienen der Kontrolle und sind keine zusätzlichen Modellanker."] = "Import photos and videos as character references. Approve head views, expressions, full-body views, and costumes individually. Detail views are for review and do not add model anchors.",
            ["Freigegebene Hauptansicht für neue Szenen verwenden"] = "Use Approved Main View for New Scenes",
            ["Freigegebenes Referenzbild (optional)"] = "Approved Reference Image (Optional)",
            ["Für Kopfansichten mit der Maus den gesamten Kopf markieren (Haare, Ohren, Brille, Kinn). Für Ganzkörper, Mimik, Kostüm oder Requisiten bleibt das vollständige Bild erhalten."] = "For head views, mark the entire head with the mouse (hair, ears, glasses, chin). Keep the full image for full-body, expression, costume, or prop references.",
            ["Gemeinsame Figuren-, Kostüm- und Kulissendetails für verbundene Fortsetzungssegmente."] = "Shared character, costume, and set details for linked continuation segments.",
            ["Geräuschspur je Szene aktivieren, in WAV speichern oder separat in den Export einbetten. Klicken zum Aufklappen."] = "Enable scene audio, save it as WAV, or embed it separately in the export. Click to expand.",
            ["Gesamtvideo erstellen"] = "Create Full Video",
            ["Gesichtsausdruck"] = "Facial Expression",
            ["Gewählte Ansicht entfernen"] = "Remove Selected View",
            ["Gewähltes Segment – Länge (s):"] = "Selected Segment – Length (s):",
            ["H3-Gesichtsqualität"] = "H3 Face Quality",
            ["H3-Rollenanker"] = "H3 Character Anchor",
            ["Hauptbild aus Zwischenablage"] = "Main Image from Clipboard",
            ["Hintergrund und PNG-Ebenen als festes Startbild einer neuen Einstellung übernehmen."] = "Use a background and PNG layers as a fixed start image for a new shot.",
            ["Importdialog für Rollenpakete direkt öffnen"] = "Open the character pack import dialog",
            ["Installation und Alles werden in getrennten Sicherungsordnern gespeichert. Nur Projekte erzeugt eine einzelne komprimierte .mvfbackup-Datei. Ordner und Archivdateien können geprüft und wiederhergestellt werden."] = "Installation and Everything are saved in separate backup folders. Projects Only creates one compressed .mvfbackup file. Folders and archives can be inspected and restored.",
            ["Internet für Laufzeit- und Modelldownloads; Videos bleiben lokal."] = "Internet is required for runtime and model downloads. Videos stay local.",
            ["Jetzt sichern"] = "Back Up Now",
            ["Kamera"] = "Camera",
            ["Kamera fortsetzen"] = "Continue Camera",
            ["Kamera-LoRA"] = "Camera LoRA",
            ["Kamerafahrt planen"] = "Plan Camera Move",
            ["Kameraregisseur"] = "Camera Director",
            ["Komprimierung"] = "Compression",
            ["Kopiertes Bild als neues Hauptbild einsetzen; Rolle danach erneut freigeben"] = "Set the copied image as the new main image, then approve the character again",
            ["Kulisse"] = "Set",
            ["Kulisse generieren …"] = "Generate Set…",
            ["LTX 2.5 API"] = "LTX 2.5 API",
            ["LTX API"] = "LTX API",
            ["Sprache"] = "Language",
            ["Anzeigesprache wählen. Diese Einstellung bleibt beim nächsten Start erhalten."] = "Choose the display language. This setting is saved for the next launch.",
            ["Leer: Windows-Python-Launcher py -3.12. Alternativ vorhandene Python-3.12-python.exe auswählen."] = "Blank: use the Windows Python launcher py -3.12. Alternatively, select an existing Python 3.12 executable.",
            ["Letztes Bild des vorherigen Videos und erstes Bild des nächsten Videos übernehmen. Ist kein Video verfügbar, wird die Bildvorgabe des Nachbarsegments verwendet."] = "Use the last frame of the previous video and the first frame of the next. If no video is available, use the neighboring segment's image reference.",
            ["LipSync"] = "Lip Sync",
            ["LipSync nachträglich …"] = "Apply Lip Sync Afterwards…",
            ["Länge"] = "Length",
            ["Länge übernehmen"] = "Apply Length",
            ["Längen von 0,5 bis 60 Sekunden (abhängig von Renderer und Auflösung). Bei 720p derzeit höchstens 10 Sekunden empfohlen, keine Programmgrenze."] = "Lengths from 0.5 to 60 seconds depending on renderer and resolution. At 720p, up to 10 seconds is currently recommended. This is not a software limit.",
            ["Markierte Person eines bestehenden Segmentvideos zur isolierten Vocalspur synchronisieren. Neue Videoversion, kein Comfy-Szenenrender."] = "Synchronize a selected person in an existing segment video to the isolated vocal track. Creates a new video version without a Comfy scene render.",
            ["Maximal sechs freigegebene Kopfansichten; zusätzliche Detailreferenzen sind optional. Die KI erhält weiterhin höchstens die einzelne Hauptansicht. Gesichter, Bart, Monokel und Kleidung selbst kontrollieren."] = "Up to six approved head views. Additional detail references are optional. The AI still receives at most one main view. Check faces, beard, monocle, and clothing yourself.",
            ["DravaFen + Comfy sichern"] = "Back Up DravaFen + Comfy",
            ["Mimik (optional)"] = "Expression (Optional)",
            ["MoGe"] = "MoGe",
            ["Neu …"] = "New…",
            ["Neue Rolle aus Bild …"] = "New Character from Image…",
            ["Neue Sammlung …"] = "New Collection…",
            ["Niedrig: strengere Zuordnung, eher ausgelassene Bilder. Hoch: mehr Treffer, aber erhöhtes Risiko anderer Personen."] = "Low: stricter matching, with more skipped frames. High: more matches, but a greater risk of including other people.",
            ["Nur aus Drehbuch-Entwurf entfernen; Produktionsdateien bleiben erhalten."] = "Remove from the screenplay draft only. Production files are kept.",
            ["Nur für Fast H3 + automatische Rollen + fortgesetzte Segmente. Übergibt Originalrollenbilder zusätzlich direkt an den Video-Workflow. Kann spürbar langsamer sein; garantiert keine identischen Gesichter in jedem Frame."] = "Only for Fast H3, automatic roles, and continued segments. Passes original character images directly to the video workflow. Can be noticeably slower and does not guarantee identical faces in every frame.",
            ["Ohne Startbild werden Charakterbögen, gelernte Kopfansichten, mehrere Figuren und getrennte Kulissenvorlagen bei LTX/Fast H3 automatisch zu einem Szenenbild zusammengesetzt. Dieser Haken aktiviert die zusätzliche Vorbereitung auch sonst sowie gegebenenfalls ein Kamera-Zielbild. Vorhandene Startbilder und Fortsetzungen haben Vorrang."] = "Without a start image, character sheets, learned head views, multiple characters, and separate set references are composed into a scene image for LTX/Fast H3. This option enables the extra preparation in other cases and may also create a camera target image. Existing start images and continuations take priority.",
            ["Optionale Farbbegrenzung nach der Erzeugung von Szenenbildern, beim Stiltest und beim Videoexport."] = "Optional color limiting after scene image generation, during style tests, and on video export.",
            ["Optionaler Pfad zu einer echten WAV-Datei mit Szenengeräuschen. Ohne diese Datei wird keine leere WAV als Szenenton exportiert."] = "Optional path to a real WAV file with scene sounds. Without it, no empty scene-audio WAV is exported.",
            ["Optionen des gewählten Drehbuchsegments:"] = "Options for the Selected Screenplay Segment:",
            ["Original der Rolle"] = "Character Original",
            ["Ort freigeben"] = "Approve Location",
            ["Orte aus Drehbuch erkennen"] = "Detect Locations from Screenplay",
            ["Ortsgedächtnis / verbindliche Kulissenvorlagen"] = "Location Memory / Approved Set Templates",
            ["Pfad"] = "Path",
            ["Position"] = "Position",
            ["Pro Segment alle im Feld rollen_namen genannten freigegebenen Rollen referenzieren. Unbekannte Nebenfiguren nach Szenentext generieren. Die ersten Bilder werden als gemeinsames Szenenbild für Fast H3/LTX vorbereitet; keine Garantie bei vielen Personen."] = "Reference all approved characters listed in rollen_namen for each segment. Generate unknown extras from the scene text. Initial images are prepared as a shared scene image for Fast H3/LTX. Results are not guaranteed with many people.",
            ["Projekt öffnen"] = "Open Project",
            ["Projektweite Bildreferenzen für die künstlerische Technik."] = "Project-wide image references for the chosen art style.",
            ["Prompt für den ausgewählten Bildstil. Änderungen gelten für dieses Projekt. Ein leeres Feld verwendet bei einer Stilvorgabe deren Standard."] = "Prompt for the selected image style. Changes apply to this project. A blank field uses the style's default prompt.",
            ["Protagonisten"] = "Protagonists",
            ["Python 3.12"] = "Python 3.12",
            ["Quelle entfernen"] = "Remove Source",
            ["Rahmen löschen"] = "Clear Frame",
            ["Ref2VA"] = "Ref2VA",
            ["Ref2VA + FLUX.2"] = "Ref2VA + FLUX.2",
            ["Ref2VA API"] = "Ref2VA API",
            ["Ref2VA Turbo-LoRA"] = "Ref2VA Turbo LoRA",
            ["Ref2VA erzeugt den Szenenaufbau, FLUX.2 setzt den gewählten Bildstil um."] = "Ref2VA creates the scene composition. FLUX.2 applies the selected visual style.",
            ["Referenztreue"] = "Reference Fidelity",
            ["Renderer für Video und LipSync gemeinsam: LTX 2.3, LTX 2.5, Fast H3 oder Ref2VA. Mehrere getrennte Stimmen benötigen Ref2VA; geometrische CrossView-Kamerafahrten benötigen LTX 2.3."] = "Renderer for video and lip sync: LTX 2.3, LTX 2.5, Fast H3, or Ref2VA. Multiple separate voices require Ref2VA. Geometric CrossView camera moves require LTX 2.3.",
            ["Renderer für das Szenenbild dieses Segments. FLUX.2 unterstützt mehrere Rollen und Bildreferenzen. Bei fehlender FLUX.2-Vorlage oder fehlenden ComfyUI-Modellen wird der Ersatzworkflow gemeldet."] = "Renderer for this segment's scene image. FLUX.2 supports multiple characters and image references. If the FLUX.2 template or ComfyUI models are missing, the fallback workflow is reported.",
            ["Renderer für dieses Segment."] = "Renderer for this segment.",
            ["Requisiten für diese Rolle"] = "Props for This Character",
            ["Requisitenregeln speichern"] = "Save Prop Rules",
            ["Richtung"] = "Direction",
            ["Rolle"] = "Character",
            ["Rolle als Figur 2 verwenden"] = "Use Character as Figure 2",
            ["Rolle entfernen"] = "Remove Character",
            ["Rolle exportieren …"] = "Export Character…",
            ["Rollen und Referenzen zentral in der Rollenbibliothek verwalten"] = "Manage characters and references in the Character Library",
            ["Rollenbibliothek"] = "Character Library",
            ["Rollenbibliothek …"] = "Character Library…",
            ["Rollenpaket (ZIP) importieren …"] = "Import Character Pack (ZIP)…",
            ["Rollenpakete direkt in das geöffnete Projekt importieren"] = "Import character packs directly into the open project",
            ["Rollenreferenzen aus Bildern und Videos"] = "Character References from Images and Videos",
            ["Rollenregeln speichern"] = "Save Character Rules",
            ["Schnitttempo"] = "Edit Pace",
            ["Seed halten"] = "Keep Seed",
            ["Segment"] = "Segment",
            ["Segment hinzufügen"] = "Add Segment",
            ["Segment löschen"] = "Delete Segment",
            ["Segmente"] = "Segments",
            ["Segmente für den Export anhaken. Pro Segment gilt die in Produktion gewählte Videoversion. Die Blenden lassen sich rechts einstellen."] = "Check segments for export. Each segment uses the video version selected in Production. Set fades on the right.",
            ["Separat von Comfy"] = "Separate from Comfy",
            ["Sequenzvorlage erstellen …"] = "Create Sequence Template…",
            ["Sequenzvorlage:"] = "Sequence Template:",
            ["Setzt den Prompt des ausgewählten Bildstils in diesem Projekt auf den Standard zurück."] = "Resets this project's prompt for the selected image style to its default.",
            ["Sicherung prüfen"] = "Verify Backup",
            ["Song / Gesamtmix"] = "Song / Full Mix",
            ["Standard aus."] = "Off by default.",
            ["Standard aus; erfordert eine vorhandene Geräuschspur"] = "Off by default; requires an existing sound track",
            ["Standard aus; nur wenn tatsächlich separate Geräusche vorliegen"] = "Off by default; only when separate sounds are available",
            ["Standard ein; bindet die im Segment zugeordneten Rollen."] = "On by default; binds the characters assigned to the segment.",
            ["Standard ein; erzeugt eine WAV-Datei, wenn das Modell Szenenton geliefert hat"] = "On by default; creates a WAV file if the model provided scene audio",
            ["Standard ein; vorhandene Szenentonspur separat ausgeben"] = "On by default; export the existing scene-audio track separately",
            ["Standard für ZalroNex_trans: deaktiviert. Diese Regel gilt für Startbild UND Video."] = "Default for ZalroNex_trans: disabled. This rule applies to both the start image and video.",
            ["Standard wiederherstellen"] = "Restore Defaults",
            ["Standardmäßig aktiv. Bewahrt die räumliche Trennung von Figuren, Kamera und Hindernissen (z. B. Sänger hinter Schutzglas, Spieler auf dem Eis). Kann pro Segment ausgeschaltet werden."] = "Enabled by default. Keeps characters, camera, and obstacles spatially separated (e.g. singer behind protective glass, players on ice). Can be disabled per segment.",
            ["Start"] = "Start",
            ["Startbild"] = "Start Image",
            ["Startbild aus Ortsbeschreibung"] = "Start Image from Location Description",
            ["Startbild danach visuell prüfen. Eine automatische Objekterkennung ist noch nicht eingebaut."] = "Review the start image visually afterwards. Automatic object detection is not yet available.",
            ["Vorhandenes Startbild unten zuweisen oder über „Neues Szenenbild“ vorbereiten."] = "Assign an existing start image below or prepare one using “New Scene Image.”",
            ["Startbild zusammensetzen …"] = "Compose Start Image…",
            ["Status"] = "Status",
            ["Steuert Schnittabstände und Segmentlängen beim KI-Autor."] = "Controls edit pace and segment lengths in the AI writer.",
            ["Lorveza´s DravaFen v1.6.58"] = "Lorveza's DravaFen v1.6.58",
            ["Stimmziel für dieses Segment. Chor verwendet die separate Chor-Audiospur."] = "Vocal target for this segment. Choir uses the separate choir audio track.",
            ["Streng"] = "Strict",
            ["Stumme Lippenbewegung erlauben:"] = "Allow Silent Lip Movement:",
            ["Szenenbeschreibung"] = "Scene Description",
            ["Szenenton aktivieren"] = "Enable Scene Audio",
            ["Szenenton als WAV"] = "Scene Audio as WAV",
            ["Szenenton in extra WAV speichern"] = "Save Scene Audio as Separate WAV",
            ["Szenenton · Details"] = "Scene Audio · Details",
            ["Tempo"] = "Speed",
            ["Test"] = "Test",
            ["Text"] = "Text",
            ["Tipp: Ein Orts-Referenzbild kannst du zunächst über 'Neues Szenenbild' eines zugehörigen Segments erzeugen und anschließend hier als dauerhafte Kulissenvorlage zuweisen. Die Location-Freigabe ändert bereits gerenderte Videos nicht."] = "Tip: Create a location reference image using “New Scene Image” in a related segment, then assign it here as a permanent set template. Approving a location does not change videos already rendered.",
            ["Tonspur, Bildgröße und Länge werden erhalten. Kopfkontur, Frisur und Brille werden mit diesem Gesichtsaustausch nicht zuverlässig ersetzt. Vor der Übernahme das ganze Segment prüfen."] = "Audio, image size, and duration are preserved. This face replacement does not reliably change the head shape, hairstyle, or glasses. Review the entire segment before applying.",
            ["Typ (verse/chorus/bridge)"] = "Type (verse/chorus/bridge)",
            ["Verbindliche Rollen dieser Produktionseinstellung. Bei einer Änderung des Szenenprompts werden vollständig erkannte Rollennamen nachgeführt."] = "Required characters for this production shot. Fully recognized character names are updated when the scene prompt changes.",
            ["Verbindlicher Bildstil"] = "Required Image Style",
            ["Verlauf / Log"] = "History / Log",
            ["Vermeiden · nur dieses Projekt"] = "Avoid · This Project Only",
            ["Version für die Vorschau auswählen; ✓ übernimmt sie"] = "Choose a version to preview; ✓ applies it",
            ["Video"] = "Video",
            ["Videos hinzufügen …"] = "Add Videos…",
            ["Videoversion"] = "Video Version",
            ["Vocal Figur 2 (optional)"] = "Vocal Character 2 (Optional)",
            ["Vorauswahl für neue Entwurfssegmente."] = "Default for new draft segments.",
            ["Vorhandene WAV als Geräuschquelle für das ausgewählte Segment wählen"] = "Choose an existing WAV as the sound source for the selected segment",
            ["Vorhandenes aktives Video manuell als fertig akzeptieren und Status speichern. Kein Neurender."] = "Manually accept the active video as complete and save its status. No rerender.",
            ["Vorlage auswählen und rendern. Keine Vorlage schaltet das Sequenzgedächtnis aus. Ein Schnitt beendet die Übernahme."] = "Select a template and render. No template disables sequence memory. A cut ends the carry-over.",
            ["Vorschau als Startbild"] = "Use Preview as Start Image",
            ["Vorschau der ausgewählten Zusatzansicht"] = "Preview Selected Additional View",
            ["Vorschau-Lautstärke"] = "Preview Volume",
            ["Wählen …"] = "Choose…",
            ["Zeigt Hauptbild und alle importierten Mimik-, Ganzkörper- und Kostümreferenzen."] = "Shows the main image and all imported expression, full-body, and costume references.",
            ["Zeigt den vor der Segmentplanung angelegten Handlungsbogen."] = "Shows the story arc created before segment planning.",
            ["Ziehen: Umrundung und Neigung · Mausrad: Abstand · Rechtsziehen: Figur im Bild verschieben"] = "Drag: orbit and tilt · Mouse wheel: distance · Right-drag: move character in frame",
            ["Zielgesicht im vorhandenen Szenenbild durch Figur 1 oder 2 ersetzen. Neuer Bildentwurf; Szene wird nicht neu generiert."] = "Replace the target face in the existing scene image with Figure 1 or 2. Creates a new image draft; does not regenerate the scene.",
            ["Zonen für Rollen und Kamera"] = "Zones for Characters and Camera",
            ["Zuordnung ersetzt das Originalbild des gewählten Figurenplatzes und setzt dessen bisherige Freigaben zurück. Alte erzeugte Dateien bleiben erhalten. Mehr als zwei gleichzeitige KI-Rollenanker werden hier nicht behauptet."] = "Assignment replaces the original image in the selected character slot and resets its approvals. Existing generated files are kept. This does not claim more than two simultaneous AI character anchors.",
            ["Zusatzbild aus Zwischenablage (Strg+V)"] = "Additional Image from Clipboard (Ctrl+V)",
            ["Zusatzfiguren"] = "Extras",
            ["Zusätzliche Originalbild-Referenz in beiden LTX-Pässen. Ingredients-LoRA erforderlich; eine Figur, ohne CrossView. Mehr Speicherbedarf; keine Identitätsgarantie."] = "Additional original image reference in both LTX passes. Requires Ingredients LoRA, one character, and no CrossView. Uses more memory and does not guarantee identity.",
            ["max verarbeitet größere Referenzen und kann mehrfach langsamer sein."] = "Max processes larger references and can be several times slower.",
            ["Ähnlichkeitstoleranz"] = "Similarity Tolerance",
            ["Übergang"] = "Transition",
            ["Übernehmen"] = "Apply",
            ["×"] = "×",
            ["✓"] = "✓",
        })
            EnglishText.TryAdd(translationPair.Key, translationPair.Value);
        // Runs after the inline table, so the catalog fills only the gaps left by both earlier
        // sources. For example, "Rolle als Figur 1 verwenden" gets its English text from this
        // catalog alone.
        foreach (var translation in catalog)
            EnglishText.TryAdd(translation.Key, translation.Value);
    }

    /// <summary>
    /// Must be called before the first window loads. A window whose Loaded event fires before
    /// registration is neither translated nor tracked until Set is called. Class handlers apply to
    /// every instance of the given type and its subclasses, and passing true for handledEventsToo
    /// keeps them running even when another handler has already marked Loaded as handled. Window
    /// derives from FrameworkElement, so each window receives both handlers.
    /// </summary>
    public static void Initialize()
    {
        // Tooltip timing for every element; translation for every window once it is loaded.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded), true);
        // Translation is triggered once per window on load, not once per element. Controls created
        // later inside a window that is already loaded, such as items generated afterwards, are
        // translated only on the next Set, because Apply has no other caller.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded), true);
    }

    /// <summary>
    /// Runs for every FrameworkElement on each of its Loaded events. The timing values are written
    /// as local values, so they replace any delay or duration that XAML set on the same element.
    /// </summary>
    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        // The type test guards the cast; the class handler is registered for FrameworkElement, so
        // the sender normally matches.
        if (sender is FrameworkElement element)
        {
            // Show help after 3 seconds and keep it visible for 20 seconds.
            ToolTipService.SetInitialShowDelay(element, 3000);
            // Applied to every element, whether or not it has a tooltip. The values only take
            // effect once a tooltip is shown, and replacing the tooltip content later in Visit
            // leaves them unchanged.
            ToolTipService.SetShowDuration(element, 20000);
        }
    }

    /// <summary>
    /// Translates a window on its first Loaded event and forgets it when it closes. Later language
    /// changes reach the window through Set, not through this handler.
    /// </summary>
    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // HashSet.Add returns false for a window that is already tracked, which turns a repeated
        // Loaded event into an early return, so the window is not walked a second time.
        if (sender is not Window window || !HookedWindows.Add(window))
            return;
        // Removing the window on Closed releases the reference kept in HookedWindows. A closed
        // window cannot be shown again, so nothing further needs to be tracked for it.
        window.Closed += (_, _) => HookedWindows.Remove(window);
        // Runs after the element tree is built, because Loaded is raised once the window is laid
        // out. At this point template-generated parts already exist and the visual walk in Visit
        // can reach them.
        Apply(window);
    }

    /// <summary>
    /// Switches the active language, saves it for the next launch and translates every open window
    /// of the application again.
    /// </summary>
    public static void Set(string language)
    {
        // Only the exact English constant selects English. Any other string, including null or a
        // lowercase "english", falls back to German. For example, Set("Deutsch") and Set("French")
        // both end in German.
        current = language == English ? English : German;
        // Saved before the windows are updated. SaveLanguage swallows write failures, so after a
        // failed save the new language still applies for this session, but the next launch reads
        // the old file.
        SaveLanguage(current);
        // Null when no WPF Application object exists. In that case only the field and the file
        // change.
        var app = System.Windows.Application.Current;
        // Covers all open windows, including any that never went through OnWindowLoaded, and
        // converts their current text into the new language. Repeated calls are harmless: text
        // already in the target language normally matches no entry in that direction and is
        // returned unchanged.
        if (app is not null)
            foreach (Window window in app.Windows)
                Apply(window);
    }

    /// <summary>
    /// Maps one string into the active language: German keys to English values, or English values
    /// back to German keys. Text that matches no entry is returned as it is, so user data, file
    /// names and labels without an entry pass through untouched.
    /// </summary>
    public static string Display(string value)
    {
        // German direction. The text on screen may already be German (first load) or English
        // (switching back from English), so both cases are handled here.
        if (current != English)
        {
            // Text that is already a German key is returned as it is. The null test comes first
            // because ContainsKey throws for a null key.
            if (value is not null && EnglishText.ContainsKey(value))
                return value;
            // Reverse lookup by linear scan, one pass over the whole table for each string. When
            // nothing matches, FirstOrDefault yields the default pair, whose Key is null, and the
            // ?? operator returns the input. When several German keys share one English value, the
            // first pair the enumeration yields decides, so the German text restored can differ
            // from the one the window showed originally. Example: "Save" maps back to "Speichern".
            return EnglishText.FirstOrDefault(pair => pair.Value == value).Key ?? value;
        }
        // English direction: a direct hash lookup that falls back to the input itself when the
        // German key is absent. For example, "Speichern" becomes "Save", while a song title typed
        // by the user stays unchanged.
        return EnglishText.GetValueOrDefault(value, value);
    }

    /// <summary>
    /// Translates one window in place: its title, then every node reachable from it, then it sets
    /// the language selector, if the window has one, to index 0 for German or 1 for English.
    /// </summary>
    private static void Apply(Window window)
    {
        // The title is a property of the window, not one of its children, so the tree walk never
        // reaches it and it is translated separately.
        window.Title = Display(window.Title);
        // One visited set per Apply call, shared by the logical walk, the visual walk and any
        // tooltip subtrees, so a node reachable through several paths is handled only once per
        // pass.
        var visited = new HashSet<DependencyObject>();
        // Starts at the window itself. A window is a ContentControl, so a window whose Content is
        // a plain string is translated by the first test in Visit.
        Visit(window, visited);
        // Keep the selector in sync with the current language.
        if (window.FindName("LanguageSelector") is ComboBox selector)
            selector.SelectedIndex = current == English ? 1 : 0;
    }

    /// <summary>
    /// Recursive depth-first walk over the logical and the visual tree. Each kind of node that
    /// carries text has its own test, and one node can match several. For example, a
    /// HeaderedContentControl is also a ContentControl and a FrameworkElement, so its content,
    /// header and tooltip are all converted in the same visit. Recursion uses one stack frame per
    /// tree level.
    /// </summary>
    private static void Visit(DependencyObject node, HashSet<DependencyObject> visited)
    {
        // Add returns false for a node seen before. This stops a node that is both a logical and a
        // visual child from being handled twice, and it ends the walk if a tooltip object leads
        // back to a visited node.
        if (!visited.Add(node))
            return;

        // Only string content is changed. Controls whose Content is an element, such as a panel or
        // an image, are reached through their children instead. Bound content is skipped, because
        // assigning a local value to a data-bound property replaces its binding.
        if (node is ContentControl content && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty)
            && content.Content is string text)
            content.Content = Display(text);
        // Same rule for headers, for example on tab items, group boxes and expanders. A header
        // that is itself an element is reached as a child of the control.
        if (node is HeaderedContentControl headered && !BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty)
            && headered.Header is string header)
            headered.Header = Display(header);
        // Covers plain-text TextBlocks only. A block that holds inlines has each Run converted
        // separately further down, so runs with different formatting are not flattened into one
        // string.
        if (node is TextBlock textBlock && textBlock.Inlines.Count == 0 && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
            textBlock.Text = Display(textBlock.Text);
        // Unbound text boxes are converted too. A text box whose current text exactly equals a
        // table entry is rewritten, whether the text came from XAML or from typing.
        if (node is TextBox textBox && !BindingOperations.IsDataBound(textBox, TextBox.TextProperty))
            textBox.Text = Display(textBox.Text);

        // Tooltips are checked on every framework element, including the controls already handled
        // above.
        if (node is FrameworkElement frameworkElement)
        {
            // Returns whatever object was assigned as the tooltip: a string, a ToolTip control or
            // other content.
            var tooltip = ToolTipService.GetToolTip(frameworkElement);
            // A plain unbound string tooltip is replaced with its translation. A tooltip given as
            // an element, such as a ToolTip holding a TextBlock, is not part of the window's
            // trees, so it is walked separately with the same visited set. A bound string tooltip
            // matches neither branch, because a string is not a DependencyObject, and is left
            // alone.
            if (!BindingOperations.IsDataBound(frameworkElement, ToolTipService.ToolTipProperty)
                && tooltip is string tooltipText)
                ToolTipService.SetToolTip(frameworkElement, Display(tooltipText));
            else if (tooltip is DependencyObject tooltipObject)
                Visit(tooltipObject, visited);
        }

        // Each top-level Run is converted as a standalone string. A sentence split across runs is
        // converted only where a single run matches a key exactly. Runs nested inside Bold,
        // Italic, Hyperlink or another Span are not top-level inlines, so OfType<Run>() skips
        // them, and the tree walk does not change them either, because a Run is not one of the
        // node kinds handled above.
        if (node is TextBlock richText)
        {
            // ToArray takes a snapshot, so the loop does not enumerate the live inline collection
            // while runs are being assigned.
            foreach (var inline in richText.Inlines.OfType<Run>().ToArray())
                inline.Text = Display(inline.Text);
        }

        // Logical children can include non-element content such as strings, which OfType filters
        // out. Elements held as content, inline elements and headers are reached this way even
        // when they have no visual counterpart yet.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            Visit(child, visited);
        // VisualTreeHelper accepts only Visual and Visual3D nodes and throws for others, such as a
        // Run, hence the type test. The visual walk reaches template-generated parts, such as text
        // inside a control template or items in an ItemsControl's panel, that the logical tree
        // does not list.
        if (node is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            // Children are visited by index in the order the visual tree reports them. The visited
            // set skips those already reached through the logical tree.
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Visit(VisualTreeHelper.GetChild(node, index), visited);
        }
    }

    /// <summary>
    /// Per-user settings file in the roaming application-data folder, inside a DravaFen.CSharp
    /// subfolder. The path is built again on each access.
    /// </summary>
    private static string LanguagePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DravaFen.CSharp", "ui-language.json");

    /// <summary>
    /// Reads the saved language once, from the field initializer of current. The file holds a JSON
    /// object such as {"language":"English"}, and only that exact string value yields English.
    /// </summary>
    private static string LoadLanguage()
    {
        try
        {
            // When the file does not exist, for example on the first launch, German is returned
            // without any read attempt.
            if (File.Exists(LanguagePath))
            {
                // Reads and parses the whole file. The expected root is the object that
                // SaveLanguage writes.
                var values = JsonDocument.Parse(File.ReadAllText(LanguagePath)).RootElement;
                // Any other value, including "Deutsch", a differently cased "english" or a missing
                // property, falls through to German.
                if (values.TryGetProperty("language", out var language) && language.GetString() == English)
                    return English;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // Default for the first launch and for files that cannot be read or parsed. The listed
        // I/O, access and JSON errors are caught, so these failures lead to German instead of
        // stopping the class from initializing.
        return German;
    }

    /// <summary>
    /// Writes to a temporary file first and then moves it over the target. An interrupted write
    /// therefore leaves the previous settings file in place, not a truncated JSON document that
    /// LoadLanguage would reject.
    /// </summary>
    private static void SaveLanguage(string language)
    {
        // I/O and access failures, such as a read-only folder or a full disk, are ignored. The
        // language in memory stays changed for this session, and only persistence is lost.
        try
        {
            // Read once, so the directory, the temporary name and the final name all come from the
            // same path.
            var path = LanguagePath;
            // Creates the DravaFen.CSharp folder on the first save and does nothing if it
            // already exists. The null-forgiving operator holds because the combined path always
            // has a parent folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits in the same folder as the target, so the move that follows
            // stays within one directory.
            var temp = path + ".tmp";
            // The anonymous object serializes to {"language":"English"} or {"language":"Deutsch"}.
            // The JSON property name comes from the parameter name and has to stay "language" to
            // match what LoadLanguage reads.
            File.WriteAllText(temp, JsonSerializer.Serialize(new { language }));
            // Overwrite is true, so an existing settings file is replaced. Without it the move
            // would throw an IOException once the file exists, and the catch would drop every
            // later save without notice.
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
