/*
 * Builds the German style part of image and video prompts from the project JSON. A look mode
 * selects one of three sources: a built-in preset, a user-defined prompt stored under the custom
 * key, or the free "style" text. Edited preset prompts are kept in a per-project pool keyed by the
 * preset key, so ResetPrompt can fall back to the built-in text. The detail level, the medium
 * check and the avoid filter each work from the same look mode, and Compose joins the pieces. All
 * changing state lives in project.Data; the class itself holds only constant tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Application;

public static class VisualStyle
{
    /// <summary>
    /// Listed first in Choices and used as the fallback by RemoveCustom. It matches no preset, so
    /// Compose treats it like any unknown mode and uses the free "style" text.
    /// </summary>
    public const string Automatic = "Aus Style / Handlung";
    public const string Painted = "Kunstmodus / Gemalte Animation";
    public const string Pencil = "Kunstmodus / Bleistiftzeichnung";
    /// <summary>
    /// JSON key of an object that maps preset keys such as "anime" to edited prompts. The key is
    /// absent while no preset has been edited.
    /// </summary>
    private const string ProjectPrompts = "visual_style_prompts";
    /// <summary>
    /// JSON key of an object that maps user style names to prompt strings. Entries whose value is
    /// not a string are ignored by IsCustom.
    /// </summary>
    public const string CustomPrompts = "visual_style_custom";

    /// <summary>
    /// MediumPattern is a regex alternation that recognises the preset's medium. FilterMediumAvoid
    /// joins these patterns with "|" inside a larger pattern, so each must stay valid in that
    /// position.
    /// </summary>
    private sealed record Preset(string Name, string Key, string Prompt, string MediumPattern);
    private static readonly Preset[] Presets =
    {
        new("Fotorealistisch / Realfilm", "realfilm", "Fotorealistischer Realfilm. Personen, Requisiten und Kulissen wirken wie gemeinsam fotografiert. Natürliche Haut- und Haarstruktur, realistische Materialien und plausibles Licht. Farben und Schärfentiefe folgen der Regie.", @"photorealis\w*|fotorealis\w*|live[ -]action|realfilm|photographic|natural skin texture|fotograf\w*"),
        new("Anime", "anime", "Handgezeichneter japanischer 2D-Animefilm. Klare Außenkonturen, flächige Grundfarben und gezielte Cel-Shading-Schatten. Figuren behalten ihre Modellzeichnung und Proportionen. Hintergründe sind als Anime-Kulissen ausgearbeitet. Posen und Mimik wechseln entsprechend der Handlung.", "anime|cel[ -]shad\\w*"),
        new("Illustration / Comic", "comic", "Zweidimensional animierte Comic-Illustration. Gezeichnete Tuschelinien, lesbare Silhouetten und geschlossene Farbflächen. Figuren, Requisiten und Räume teilen dieselbe Linienführung und Flächengestaltung. Die Handlung bewegt sich in einer zusammenhängenden Einstellung.", "illustrat\\w*|comic\\w*|cartoon\\w*|line art|zeichentrick\\w*"),
        new("3D Animation", "animation_3d", "Stilisierter dreidimensionaler Animationsfilm. Durchgehend modellierte Figuren, Requisiten und räumliche Kulissen. Materialien reagieren auf das Szenenlicht, Schatten verankern die Figuren im Raum. Volumen und Oberflächen bleiben während der Bewegung konsistent.", "3d[ -]animat\\w*|cgi|computer[ -]generated"),
        new(Painted, "painted", "Handgemalter zweidimensionaler Animationsfilm mit sichtbaren Pinselstrichen, matten Pigmentflächen und fein abgestuften Tonwerten. Figuren, Requisiten und der gesamte Hintergrund sind bis an die Bildränder gemalt. Die Formen bewegen sich innerhalb derselben Maltechnik.", "hand[ -]painted|painterly|gemalt\\w*|ölmalerei|oil paint\\w*"),
        new(Pencil, "pencil", "Handgezeichnete zweidimensionale Bleistiftanimation. Ausschließlich monochromes Graphit auf mattem, hellem Zeichenpapier. Figuren, Requisiten und der gesamte Hintergrund bestehen aus sichtbaren Graphitkonturen, feinen Schraffuren und weichen grauen Tonwerten. Linienstärke und Schraffurdichte bilden Licht und Tiefe. Die Zeichnung bewegt sich Bild für Bild. Linienführung und Graphitstruktur bleiben in jeder Phase der Bewegung erkennbar.", "bleistift\\w*|graphit\\w*|pencil(?: drawing| sketch| animation)?"),
    };
    /// <summary>
    /// Automatic comes first, then the preset names in table order; ProjectChoices appends custom
    /// names after these.
    /// </summary>
    public static readonly string[] Choices = new[] { Automatic }
        .Concat(Presets.Select(preset => preset.Name)).ToArray();
    private const string ImageQuality = "Sichtbare Gesichter der Hauptmotive sind klar erkennbar, mit scharf gezeichneten Augen und natürlichen Gesichtszügen. In Gruppen bleiben benachbarte Gesichtskonturen sauber getrennt. Hände sind anatomisch stimmig, Körperproportionen und Größenverhältnisse passen zur Umgebung. Kleidung, Haare und Materialien behalten klare Konturen und feine Details. Plausible Beleuchtung, konsistente Farben und natürliche Tiefenstaffelung.";

    /// <summary>
    /// An explicit "look_detail_level" wins. Otherwise the text value "look_detail" maps
    /// "Reduziert" to 25, "Detailreich" to 100 and anything else to 50.
    /// </summary>
    public static int DetailLevel(ProjectDocument project)
    {
        var data = project?.Data;
        var fallback = JsonValues.Text(data, "look_detail", "") switch
        {
            "Reduziert" => 25,
            "Detailreich" => 100,
            _ => 50,
        };
        // The value is clamped to 0..100 and rounded with Math.Round's default to-even rule, so
        // 62.5 gives 62 and 63.5 gives 64.
        return (int)Math.Round(Math.Clamp(JsonValues.Number(data, "look_detail_level", fallback), 0, 100));
    }

    public static string DetailInstruction(ProjectDocument project)
    {
        var level = DetailLevel(project);
        // Arms are tested in order: 0, then 1–24, 25–49, exactly 50, 51–74, 75–99, and 100 last.
        // For example, 30 gives "Detailgrad 30/100. …Vereinfachte Formen…".
        var instruction = level switch
        {
            0 => "Nur schemenhafte Andeutungen. Personen und Gegenstände erscheinen als grobe Silhouetten und wenige große Tonflächen. Gesichtszüge, Falten und Oberflächentexturen bleiben angedeutet.",
            < 25 => "Sehr grobe, schemenhafte Darstellung mit klaren Silhouetten und großen, ruhigen Flächen. Nur wenige Linien oder Pinselspuren markieren die Hauptformen.",
            < 50 => "Vereinfachte Formen und breite Tonflächen. Kleine Falten, feine Texturen und Hintergrundornamente bleiben stark vereinfacht.",
            50 => "",
            < 75 => "Gezielt ausgearbeitete Hauptmotive mit sichtbaren Materialunterschieden. Der Hintergrund bleibt ruhiger als die Hauptmotive.",
            < 100 => "Fein ausgearbeitete Motive mit differenzierten Oberflächen, klaren Kanten und vielen kleinen Tonwertabstufungen.",
            _ => "Maximale Detaildichte im gewählten Bildmedium. Arbeite feine Linien, kleine Falten, Materialstrukturen, Oberflächen und Hintergrundelemente vollständig aus.",
        };
        // Level 50 yields an empty instruction, so callers add no detail text at all.
        return instruction.Length == 0 ? "" : $"Detailgrad {level}/100. Diese Abstufung hat Vorrang vor anderslautenden Detail- und Texturanweisungen im Stil- oder Szenentext. {instruction}";
    }

    /// <summary>
    /// Matches the display name exactly and case-sensitively, never the Key.
    /// </summary>
    private static Preset? Find(string mode) => Array.Find(Presets, preset => preset.Name == mode);
    public static bool HasPreset(string mode) => Find(mode) is not null;
    /// <summary>
    /// True only when the custom object exists and holds a string under mode.
    /// </summary>
    public static bool IsCustom(ProjectDocument project, string mode) =>
        project.Data[CustomPrompts] is JsonObject custom && custom[mode] is JsonValue value && value.TryGetValue<string>(out _);
    public static bool HasNamedStyle(ProjectDocument project, string mode) => HasPreset(mode) || IsCustom(project, mode);
    public static string[] ProjectChoices(ProjectDocument project)
    {
        // Returns the shared static Choices array itself, so callers must not modify the result.
        if (project.Data[CustomPrompts] is not JsonObject custom)
            return Choices;
        var list = new List<string>(Choices);
        // Custom names follow the JSON object's order and skip entries that are not strings.
        list.AddRange(custom.Select(entry => entry.Key).Where(mode => IsCustom(project, mode)));
        return list.ToArray();
    }
    /// <summary>
    /// The name is trimmed before any check. The duplicate test is case-insensitive against
    /// Automatic, the presets and existing custom names, so "anime" is rejected.
    /// </summary>
    public static string AddCustom(ProjectDocument project, string name, string prompt)
    {
        name = name.Trim();
        if (name.Length == 0 || string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("Bitte einen Namen und einen Bildstil-Prompt eingeben.");
        if (ProjectChoices(project).Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"Der Bildstil „{name}“ ist bereits vorhanden.");
        if (project.Data[CustomPrompts] is not JsonObject custom)
            project.Data[CustomPrompts] = custom = new JsonObject();
        custom[name] = prompt.Trim();
        return name;
    }
    /// <summary>
    /// An emptied custom object is removed entirely. If the removed style was the active look mode,
    /// the mode resets to Automatic so it never points at a missing style.
    /// </summary>
    public static bool RemoveCustom(ProjectDocument project, string mode)
    {
        if (project.Data[CustomPrompts] is not JsonObject custom || !IsCustom(project, mode))
            return false;
        custom.Remove(mode);
        if (custom.Count == 0)
            project.Data.Remove(CustomPrompts);
        if (JsonValues.Text(project.Data, "look_mode", "") == mode)
            project.Data["look_mode"] = Automatic;
        return true;
    }

    /// <summary>
    /// Only the two art presets count here; a custom pencil-like style does not, unlike in
    /// IsNonPhotographic.
    /// </summary>
    public static bool IsArtMode(ProjectDocument project) =>
        JsonValues.Text(project.Data, "look_mode", "") is Painted or Pencil;

    /// <summary>
    /// Lookup order is custom name first, then preset (its pooled edit, else the built-in Prompt),
    /// then the free "style" text for everything else, including Automatic and an empty mode.
    /// </summary>
    public static string EditPrompt(ProjectDocument project, string mode)
    {
        if (IsCustom(project, mode))
            return JsonValues.Text(project.Data[CustomPrompts], mode, "");
        var preset = Find(mode);
        return preset is null
            ? JsonValues.Text(project.Data, "style", "")
            : JsonValues.Text(project.Data[ProjectPrompts] as JsonObject, preset.Key, preset.Prompt);
    }

    /// <summary>
    /// Writes to the same place EditPrompt reads from for that mode, so a set-then-edit round trip
    /// shows the new text.
    /// </summary>
    public static void SetPrompt(ProjectDocument project, string mode, string text)
    {
        if (project.Data[CustomPrompts] is JsonObject custom && IsCustom(project, mode))
            custom[mode] = text;
        else if (Find(mode) is not { } preset)
            project.Data["style"] = text;
        else
            (project.Data[ProjectPrompts] as JsonObject
             ?? (JsonObject)(project.Data[ProjectPrompts] = new JsonObject()))[preset.Key] = text;
    }

    /// <summary>
    /// Affects presets only: it drops the pooled edit so EditPrompt returns the built-in text
    /// again, and removes the pool once it is empty.
    /// </summary>
    public static void ResetPrompt(ProjectDocument project, string mode)
    {
        if (Find(mode) is not { } preset) return;
        if (project.Data[ProjectPrompts] is not JsonObject pool) return;
        pool.Remove(preset.Key);
        if (pool.Count == 0) project.Data.Remove(ProjectPrompts);
    }

    /// <summary>
    /// A missing look mode reads as Automatic. Realfilm is always photographic and the other five
    /// presets never are. Any other mode is judged by a case-insensitive keyword search over the
    /// mode name plus its prompt, so a custom style named "Knetfigur Welt" counts as
    /// non-photographic.
    /// </summary>
    public static bool IsNonPhotographic(ProjectDocument project)
    {
        var mode = JsonValues.Text(project.Data, "look_mode", Automatic);
        if (mode == "Fotorealistisch / Realfilm") return false;
        if (mode is Pencil or Painted or "Anime" or "Illustration / Comic" or "3D Animation") return true;
        return Regex.IsMatch($"{mode} {EditPrompt(project, mode)}",
            "bleistift|graphit|pencil|graphite|hand[ -]drawn|hand[ -]painted|handgezeichnet|zeichentrick|comic|cartoon|anime|illustrat|gemalt|malerei|3d[ -]animat|marionetten|claymation|knetfigur|scherenschnitt|paper[ -]cut",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The still variant is for single images and the other for video. Photographic projects get an
    /// empty string, so callers can concatenate the result unconditionally.
    /// </summary>
    public static string AnchorMediumRule(ProjectDocument project, bool still = false)
        => IsNonPhotographic(project)
            ? (still
                ? "VISUAL MEDIUM LOCK: Keep the supplied composition in the chosen artistic medium. Preserve its materials, linework and shading throughout the image, including faces and hands. Photographic references supply identity only, not the photographic medium. No live-action or photographic restyling. "
                : "VISUAL MEDIUM LOCK: Animate the supplied scene image in its own artistic medium. Every frame keeps the same material, linework, shading and rendering technique, including all faces, hands, clothing, instruments and background. No cut or transition to live action or photographic people. Role references identify characters only; never reproduce their photographic medium. Camera movement, body motion and lip movement happen inside the original artistic medium. ")
            : "";

    /// <summary>
    /// Drops avoid terms that would forbid the chosen medium. For a mode that is neither preset nor
    /// custom and looks photographic, the input is returned unchanged.
    /// </summary>
    internal static string FilterMediumAvoid(ProjectDocument project, string avoid, string mode, bool separateNegative)
    {
        var preset = Find(mode);
        if (preset is null && !IsCustom(project, mode) && !IsNonPhotographic(project)) return avoid;
        // With separateNegative, only the selected preset's pattern is used. For other modes it
        // uses the patterns of every preset except realfilm whose pattern matches the mode plus
        // its prompt. Without separateNegative, all preset patterns apply.
        var patterns = separateNegative
            ? preset?.MediumPattern ?? string.Join("|", Presets.Where(item => Regex.IsMatch($"{mode} {EditPrompt(project, mode)}", item.MediumPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && item.Key != "realfilm").Select(item => item.MediumPattern))
            : string.Join("|", Presets.Select(item => item.MediumPattern));
        // Empty when a custom or free prompt matched no preset pattern; the filter then has
        // nothing to remove.
        if (patterns.Length == 0) return avoid;
        // Splits on commas, semicolons, line breaks or whitespace after sentence punctuation, then
        // rejoins with ", ". A term is dropped only when the whole term is a medium, optionally
        // negated and suffixed. With Pencil, "kein Bleistift-Look, blurry" becomes "blurry", while
        // "pencil shading on faces" stays.
        return string.Join(", ", Regex.Split(avoid, @"[,;\r\n]+|(?<=[.!?])\s+").Select(term => term.Trim()).Where(term =>
            term.Length > 0 && !Regex.IsMatch(term, $@"^(?:(?:no|kein(?:e[rsn]?)?|ohne)\s+)?(?:{patterns})(?:[ -]+(?:look|style|stil|optik|rendering))?[.!?]?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));
    }

    public static string Compose(ProjectDocument project, bool preferStyleImages = false)
    {
        // The style-image sentence is added only when it is requested and at least one style
        // reference exists.
        var useStyleImages = preferStyleImages && StyleReferences.Read(project).Count > 0;
        var mode = JsonValues.Text(project.Data, "look_mode", "");
        var edited = EditPrompt(project, mode);
        var preset = Find(mode);
        var detail = DetailInstruction(project);
        var detailPrefix = detail.Length == 0 ? "" : $"{detail} ";
        // Free-text branch: the user's style text is used as written, without the medium
        // sentences.
        if (preset is null && !IsCustom(project, mode))
        {
            // The quality block is added only at detail 50 or higher, so it does not work against
            // a coarse detail request.
            var detailQuality = DetailLevel(project) >= 50 ? ImageQuality + " " : "";
            return (useStyleImages
                ? $"{detailPrefix}{edited.Trim()} Die ausdrücklich als Stilbilder bezeichneten Referenzen geben die künstlerische Technik, Oberflächen, Farben und Tonwerte innerhalb des gewählten Mediums vor. {detailQuality}"
                : $"{detailPrefix}{detailQuality}{edited.Trim()}").Trim();
        }
        // If the text is blank, a preset falls back to its built-in prompt and a custom style to
        // its bare mode name.
        var selected = !string.IsNullOrWhiteSpace(edited) ? edited.Trim() : (preset?.Prompt ?? mode);
        return $"{detailPrefix}{selected} Das gewählte Bildmedium gilt durchgehend für alle Figuren, Requisiten und die gesamte Kulisse. Die Szenenbeschreibung bestimmt Motive und Handlung, die Regie bestimmt Kamera und Licht. Stilhinweise der Szene werden innerhalb des hier gewählten Mediums umgesetzt.{(useStyleImages ? " Die ausdrücklich als Stilbilder bezeichneten Referenzen geben die künstlerische Technik, Oberflächen, Farben und Tonwerte innerhalb des gewählten Mediums vor." : "")} Rollenbilder liefern die Identität; alle Rollen erscheinen im gewählten Bildmedium.";
    }
}
