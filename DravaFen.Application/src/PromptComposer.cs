/*
 * Turns a project document, one segment and its render plan into the German instruction text and
 * negative term lists for an image or video generator. Build is the central path: it appends
 * style, role sizes, cast and identity rules, scene text, camera and lip-sync rules, continuity
 * and start-frame rules in a fixed order, then strips the working labels. MotionSource,
 * ZImageScene and ZImageStill reuse the same scene helpers for still-camera source renders and
 * start images. Avoid terms come from AvoidTerms, which filters them by the scene's subjects.
 * Build turns some of them into positive sentences, and StartImageAvoid, VideoAvoid,
 * WithVideoAvoid and Negative turn them into exclusion lists. The class holds no mutable state;
 * the static rule tables are only read.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>
/// The class has no instance fields, and its instance methods only call static helpers, so one
/// instance can compose prompts for any number of segments in any order.
/// </summary>
public sealed class PromptComposer
{
    /// <summary>
    /// Alternation of German and English section labels. Larger patterns use it in two ways: to
    /// find a label at the start of a line so it can be stripped, and as the boundary where a
    /// camera block or an action section ends. Adding a label here moves those boundaries in
    /// SceneForModel and StartFrameScene.
    /// </summary>
    private const string SceneField = "ORT|ROLLEN|HANDLUNG(?:SABLAUF)?|KONTINUITÄT|KONTINUITAET|REGIE|LOCATION|ROLES|ACTION|VISIBLE ACTION|CONTINUITY|DARSTELLUNG|PERFORMANCE|STIMMUNG|MOOD";
    /// <summary>
    /// Matches ball words with an optional sport prefix, such as "Ball", "Handball" or "Bälle". The
    /// lookahead after "ball" rejects "ett", so "Ballett" and "Balletttänzerin" never count.
    /// AvoidTerms uses it to drop ball-related avoid terms from scenes that have no ball.
    /// </summary>
    private const string BallAvoidTerm = "\\b(?:spiel|fuß|fuss|hand|basket|volley|tennis|soccer|foot|beachvolley)?(?:ball(?!ett)\\p{L}*|bälle\\p{L}*)\\b";
    /// <summary>
    /// Venue, jersey and fan words. An avoid term containing one of them survives AvoidTerms only
    /// when the scene matches this pattern or one of SportTopics.
    /// </summary>
    private const string SportSetting = "\\b(?:sport|stadion|stadium|arena|tribüne|tribuene|zuschauerrang|zuschauerräng|zuschauerbereich|spielfläche|spielfeld|trikot|jersey|teamfarben|team\\s+colors|supporters|fans|players)\\p{L}*\\b";
    /// <summary>
    /// Anchored at the start of an avoid term, so it only recognises terms that begin with these
    /// prompt-text phrases. StartImageAvoid always keeps such terms, and Build then adds a sentence
    /// allowing lettering only where it is requested.
    /// </summary>
    private const string StartImagePromptText = "^(?:sichtbarer\\s+Prompttext|Szenenüberschriften\\s+im\\s+Bild|Trikotaufdrucke\\s+aus\\s+dem\\s+Prompt|(?:visible|copied)\\s+prompt\\s+text)\\b";
    /// <summary>
    /// One pattern per sport. In AvoidTerms an avoid term that names a sport is kept only if the
    /// scene matches that same pattern. For example, a hockey avoid term stays in a hockey scene,
    /// but a tennis avoid term is removed there.
    /// </summary>
    private static readonly string[] SportTopics =
    [
        "\\b(?:eishoc?key|hockey|ice[ -]?rink|eisfläche|eisbahn|schlittschuh|schutzscheib)\\p{L}*\\b",
        "\\b(?:fußball|fussball|soccer|football|goalkeeper)\\p{L}*\\b", "\\bhandball\\p{L}*\\b",
        "\\bbasketball\\p{L}*\\b", "\\bvolleyball\\p{L}*\\b", "\\btennis\\p{L}*\\b"
    ];
    /// <summary>
    /// Each pair holds an anchored pattern, tested against a single avoid term, and a positive
    /// German sentence. Build appends the sentence when some avoid term matches and
    /// VisualRuleSubjectPresent finds the subject in the scene. WithVideoAvoid removes matching
    /// terms from the negative list so they are not stated twice. VisualRuleSubjectPresent and
    /// IsHumanAnatomyRule choose their check by words inside the pattern text (Füße, feet,
    /// Schuhwerk, footwear, Gitarren, guitars, Poster), so rewording a pattern changes which check
    /// applies.
    /// </summary>
    private static readonly (string Pattern, string Replacement)[] VisualAvoidRules =
    [
        ("^(?:(?:überproportionale|übergroße|unproportionierte|verformte)\\s+Füße|(?:oversized|disproportionate|deformed)\\s+feet)\\b", "Beide Beine sind anatomisch plausibel mit Hüfte und Knien verbunden. Knöchel und Füße folgen der Stellung der Beine und haben stimmige Größenverhältnisse in der Perspektive."),
        ("^(?:(?:ungleiches|unpassendes|nicht\\s+zusammenpassendes)\\s+Schuhwerk|mismatched\\s+(?:shoes|footwear))\\b", "Getragenes Schuhwerk besteht aus einem zusammenpassenden Paar."),
        ("^(?:(?:verformte|deformierte|unplausible)\\s+Gitarren|(?:distorted|deformed)\\s+guitars)\\b", "Jede sichtbare Gitarre, auch auf Postern, hat einen plausiblen Korpus und einen durchgehenden Hals."),
        ("^(?:Poster\\s+(?:im|in\\s+(?:den|der)|vor\\s+(?:dem|den|der)|auf\\s+(?:dem|den|der))\\s+Fenster(?:n|scheiben)?|posters\\s+(?:in|on|over|covering)\\s+(?:the\\s+)?windows?)\\b", "Fenster sind eigenständige Öffnungen mit sichtbaren Rahmen und durchsichtigen Scheiben. In den Glasflächen sieht man ausschließlich die Außenwelt. Poster befinden sich vollständig auf festen Wandflächen mit sichtbarem Abstand zum Fensterrahmen.")
    ];
    /// <summary>
    /// Each pattern is a '|' separated list of exact avoid terms, not a regex as WithVideoAvoid
    /// uses it: the terms are compared whole and case-insensitively. WithVideoAvoid also picks out
    /// some entries by their exact text (StartsWith "mehrere Türen", "Identitätswechsel" or
    /// "Mikrofone", and equality for the basket and jersey entries). Editing those strings silently
    /// disables the matching scene checks.
    /// </summary>
    private static readonly (string Pattern, string Instruction)[] H3ContinuityRules =
    [
        ("Identitätswechsel|doppelte Personen|doppelte Figuren|zusätzliche oder doppelte Personen|zwei Köpfe|2 Köpfe|zusätzliche Gliedmaßen|deformierte Gesichter und Hände", "Jede beschriebene Figur erscheint genau einmal und behält dieselbe Identität und Anatomie. Jeder Körper hat genau einen Kopf. Gesichter und Hände bleiben natürlich geformt und eindeutig zugeordnet."),
        ("unnatürliche Bewegungen|Figuren die durch Wände gehen|Figuren durchdringen Wände", "Bewegungen folgen körperlich möglichen, im Bild nachvollziehbaren Wegen. Geschlossene Wände bleiben undurchdringlich."),
        ("verschwindende Requisiten|verschwinden von schnellbewegten Objekten|Gegenstand verschwindet", "Jeder Gegenstand bleibt während der Bewegung auf einer nachvollziehbaren Bahn und an seinem räumlich passenden Ort, auch bei schneller Bewegung oder kurzer Verdeckung."),
        ("Gegenstand wechselt die Hand|unnatürlicher Griff|unnatürliches Tragen von Gegenständen|Gegenstand schwebt oder pendelt unnatürlich", "Nur ausdrücklich beschriebene Bewegungen und Kontakte ausführen. Vorhandene Gegenstände behalten ihren Ort, ihre Form und ihren Kontaktpunkt; keine nicht genannten Requisiten ergänzen."),
        ("Gegenstände durchdringen andere Gegenstände", "Gegenstände bleiben räumlich getrennt und bewegen sich nur durch sichtbaren, plausiblen Kontakt. Nichts durchdringt Möbel, Wände oder andere Gegenstände."),
        ("unbeabsichtigte Schnitte|Szenenwechsel|Kamerasprünge", "Die Einstellung bleibt am selben Schauplatz und läuft ohne unbeabsichtigten Schnitt weiter. Die Kamera folgt ausschließlich der beschriebenen Regie."),
        ("mehrere Türen für einen Türrahmen|Türblatt ohne Türrahmen|Scharniere auf der Schließseite", "Eine Tür besteht aus genau einem Türblatt in genau einem fest in der Wand sitzenden Rahmen. Die Scharnierbänder verbinden das Türblatt mit der Bandseite des Rahmens. Die Schließkante liegt gegenüber. Das Türblatt dreht sich nur um die fest verbundenen Scharniere."),
        ("schwebender Korbgriff", "Die Finger der tragenden Hand schließen sich um den Korbbügel. Der Korb hängt senkrecht unter der Hand und wird am Bügel getragen."),
        ("Trikotwechsel|wechselnde Teamfarben", "Kleidung und Teamfarben bleiben über die gesamte Einstellung unverändert."),
        ("sichtbarer Prompttext|Untertitel|Wasserzeichen|Szenenüberschriften im Bild|Trikotaufdrucke aus dem Prompt", "Das Bild enthält keine Einblendungen, Untertitel oder Wasserzeichen. Schrift erscheint nur, wenn sie als sichtbarer Gegenstand ausdrücklich beschrieben ist."),
        ("Mikrofone|microphone|microphones", "Die Szene fügt keine unbeschriebenen Gegenstände hinzu. Mund und Gesicht des Sängers bleiben frei sichtbar."),
        ("Flimmern", "Licht, Oberflächen, Figuren und Gegenstände bleiben von Bild zu Bild stabil.")
    ];
    /// <summary>
    /// Returns the role objects whose forbidden props apply to this segment. With automatic roles
    /// it returns the resolved roles directly. Otherwise it maps each cast number to
    /// role_profiles[number].library_role_id and then to the character_library entry with that id.
    /// Actors without a profile or matching entry yield null, which OfType removes. Build and
    /// Negative both read this, so the positive and negative prop lists stay in step.
    /// </summary>
    private static IEnumerable<JsonObject> ActiveRoleRules(ProjectDocument project, Segment row, RenderPlan plan)
    {
        if (AutomaticSceneRoles.Enabled(project, row)) return AutomaticSceneRoles.Resolve(project, row);
        // A missing or non-array library becomes an empty array, so the lookup below yields
        // nothing instead of failing on a cast.
        JsonArray library = project.Data["character_library"] as JsonArray ?? new JsonArray();
        return plan.Cast.Select(actor =>
        {
            // Each null-conditional step turns a missing profile or key into a null id instead of
            // throwing.
            string? id = project.Data["role_profiles"]?[actor.ToString()]?["library_role_id"]?.ToString();
            return library.OfType<JsonObject>().FirstOrDefault(r => JsonValues.Text(r, "id") == id);
        }).OfType<JsonObject>();
    }

    /// <summary>
    /// Compares the role name case-insensitively with one fixed name. Its only use is to choose the
    /// microphone default in ForbiddenProps.
    /// </summary>
    private static bool IsLeadSinger(JsonObject role) =>
        JsonValues.Text(role, "name").Equals("JonasKeller_trans", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the prop ban for one role. An explicit microphone_allowed flag wins. When the key is
    /// absent, every role may use a microphone except the one matched by IsLeadSinger.
    /// </summary>
    private static IReadOnlyList<string> ForbiddenProps(JsonObject role)
    {
        bool microphoneAllowed = role["microphone_allowed"] is null
            ? !IsLeadSinger(role)
            : JsonValues.Flag(role, "microphone_allowed");
        // The text is split on commas, semicolons and line breaks, and entries over 100 characters
        // are dropped. Example: "Hut; hut, Schirm" with microphones disallowed gives Hut, Schirm
        // and the four microphone terms. The second "hut" is removed below because Distinct
        // ignores case and keeps the first spelling.
        var forbidden = JsonValues.Text(role, "forbidden_props").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => x.Length <= 100).ToList();
        if (!microphoneAllowed) forbidden.AddRange(new[] { "microphone", "handheld microphone", "microphone stand", "headset microphone" });
        return forbidden.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Motion source for a later camera move: the same scene rendered with a still camera.</summary>
    public string MotionSource(ProjectDocument project, Segment row, RenderPlan plan, bool continuation)
    {
        // A deep clone lets the scene edits below leave the project's own segment data untouched.
        var s = new Segment((JsonObject)row.Data.DeepClone());
        // Removes a KAMERA or CAMERA block from its label up to the next line starting with one of
        // the listed labels, or to the end of the text. (?s) lets the lazy match span lines, and
        // (?m) anchors ^ at each line. A section whose label is not in this list stays inside the
        // removed block.
        s.Scene = Regex.Replace(s.Scene, @"(?ims)^\s*(?:KAMERA|CAMERA)\s*:.*?(?=^\s*(?:ORT|LOCATION|HANDLUNG(?:SABLAUF)?|VISIBLE ACTION|DARSTELLUNG|PERFORMANCE|STIMMUNG|MOOD)\s*:|\z)", "");
        // Disables every camera mode and sets End to Start, so Build emits neither the numeric
        // KAMERA start line nor the orbit sentence. The render becomes a fixed-view motion source
        // that a later camera move is applied to.
        RenderPlan sourcePlan = plan with { Camera = plan.Camera with { Enabled = false, Geometric = false, AnimatedSource = false, End = plan.Camera.Start } };
        // The positional arguments are still=false, videoReferences=true and startImage=false, so
        // Build takes its video branch with lip-sync and motion rules. Only the continuation flag
        // is passed through.
        return Build(project, s, sourcePlan, false, continuation, true, false) +
            "\nBEWEGUNGSQUELLE: Die Kamera bleibt während dieser Aufnahme unbewegt. Die Figuren führen die beschriebene Handlung in normaler Geschwindigkeit aus. Keine eingefrorene Pose, kein Bullet-Time-Effekt. Die spätere Kamerafahrt wird erst auf das fertige bewegte Video angewendet.";
    }

    /// <summary>
    /// Prepares the scene text for the generator in three passes. If a director camera is active,
    /// REGIE/KAMERA/CAMERA blocks are removed, including their continuation lines, up to the next
    /// line starting with a section label, KAMERA/CAMERA or LIPSYNC. Next, every section label is
    /// stripped and its content kept. Then LIPSYNC on/off switch lines are removed. Example with
    /// the director on: "ORT: Küche\nKAMERA: Schwenk\nHANDLUNG: Sie kocht." becomes "Küche\n\nSie
    /// kocht.".
    /// </summary>
    internal static string SceneForModel(string scene, bool directorActive)
    {
        if (directorActive)
            scene = Regex.Replace(
                scene,
                @"(?im)^[ \t]*(?:REGIE|KAMERA|CAMERA)[ \t]*(?::[^\r\n]*|(?=\r?$))(?:\r?\n(?![ \t]*(?:" + SceneField + @"|KAMERA|CAMERA|LIPSYNC)\b)[^\r\n]*)*",
                "");
        // (?=\r?$) also strips a label that stands alone on its line. Its content on the following
        // lines stays.
        scene = Regex.Replace(
            scene,
            @"(?im)^[ \t]*(?:" + SceneField + @")[ \t]*(?::[ \t]*|(?=\r?$))",
            "");
        scene = Regex.Replace(
            scene,
            @"(?im)^[ \t]*LIPSYNC[ \t]*(?::[ \t]*)?(?:AN|AUS|ON|OFF)\b[^\r\n]*",
            "");
        // Without a director the camera sentences stay in the action, because no separate camera
        // text would replace them.
        if (!directorActive) return scene.Trim();
        // Keep the original paragraph order and spacing intact. Removing only
        // explicit camera clauses protects the rest of the action description.
        string[] lines = scene.Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // The lookbehind splits only after . ! or ? and keeps the punctuation with its
            // sentence. Sentences that WithoutCameraDirective empties are dropped. A line that
            // becomes empty stays as an empty line, so paragraph breaks survive.
            string[] parts = Regex.Split(lines[lineIndex].TrimEnd('\r'), @"(?<=[.!?])[ \t]+");
            lines[lineIndex] = string.Join(" ", parts.Select(WithoutCameraDirective)
                .Where(part => part.Length > 0));
        }
        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Shortens each action section (HANDLUNG, HANDLUNGSABLAUF, ACTION, VISIBLE ACTION) for a start
    /// frame. A section's body runs to the next section label or the end of the text. If the body
    /// contains "Zu Beginn", "Am Anfang", "Im ersten Bild", "At the start" or "In the first frame",
    /// the section becomes its label plus the text from that phrase up to the next . ! or ?,
    /// followed by a blank line. Otherwise the section is unchanged. Example: "HANDLUNG: Er läuft
    /// los. Zu Beginn sitzt er am Tisch." becomes "HANDLUNG: Zu Beginn sitzt er am Tisch.\n\n".
    /// </summary>
    internal static string StartFrameScene(string scene)
    {
        // This boundary takes its multiline anchoring from the (?ims) options of the outer pattern
        // it is embedded in.
        string sectionPattern = @"^[ \t]*(?:" + SceneField + @"|KAMERA|CAMERA|LIPSYNC)[ \t]*(?::|\r?$)";
        return Regex.Replace(
            scene,
            @"(?ims)(^[ \t]*(?:HANDLUNG(?:SABLAUF)?|ACTION|VISIBLE ACTION)[ \t]*(?::[ \t]*|(?=\r?$))(?:\r?\n)?)(.*?)(?=" + sectionPattern + @"|\z)",
            match =>
            {
                // Only the opening sentence of the action is kept. A later
                // clause would otherwise overshadow the actual opening scene.
                Match opening = Regex.Match(
                    match.Groups[2].Value,
                    @"(?im)(?:Zu Beginn|Am Anfang|Im ersten Bild|At the start|In the first frame)\b[^.!?]*(?:[.!?]|\z)");
                return opening.Success ? match.Groups[1].Value + opening.Value.Trim() + "\n\n" : match.Value;
            });
    }

    /// <summary>Complete positive text for the Z-Image-Turbo model. No Flux
    /// label, metadata, camera design workflow or seed suffix is included.</summary>
    public static string ZImageStill(ProjectDocument project, string subject)
    {
        string look = JsonValues.Text(project.Data, "look_mode");
        string styleText = VisualStyle.EditPrompt(project, look).Trim();
        // The look mode is compared ordinally with one exact label. Any other spelling gets no
        // pencil treatment.
        if (look == "Kunstmodus / Bleistiftzeichnung")
        {
            styleText = "Hand-drawn graphite pencil drawing on pale paper. Every face, hand, object and background surface is rendered in graphite lines and cross-hatching. " +
                styleText;
            // Removes photographic wording such as "fotorealistisch", "photographic" or
            // "live-action" case-insensitively, so the subject does not contradict the pencil
            // medium set above.
            subject = Regex.Replace(subject, @"\b(?:foto(?:realistisch|grafisch)\w*|photorealistic|photographic|live[ -]action|realfilm)\b", "", RegexOptions.IgnoreCase);
        }
        return string.Join("\n", new[] { styleText, VisualStyle.DetailInstruction(project), subject }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Builds a start-image prompt separately from Build, in this order: the start-frame scene,
    /// camera (director text or numeric start view), roles, location, spatial zones, sequence
    /// continuity, a fixed still-image sentence and start-image avoid terms. The whole is then
    /// wrapped by ZImageStill. index is the segment's position in project.Segments, passed to
    /// CameraDirector.Describe with the start-image flag set.
    /// </summary>
    public static string ZImageScene(ProjectDocument project, Segment row, RenderPlan plan, int index)
    {
        bool director = JsonValues.Flag(row.Data["camera_director"], "enabled");
        // The scene is cut to its opening moment first, and that shortened text feeds
        // SceneForModel, SpatialBlocking and StartImageAvoid below. Later actions therefore do not
        // influence the still.
        string startScene = StartFrameScene(row.Scene);
        var scene = new StringBuilder(SceneForModel(startScene, director));
        if (director)
            scene.AppendLine().Append(CameraDirector.Describe(project.Segments, index, true));
        else if (plan.Camera.Enabled)
        {
            CameraView starting = plan.Camera.Start;
            // X and Y are offsets from the image centre. Example: X = 0.1 and Y = -0.2 give (0.5 +
            // 0.1) * 100 = 60% horizontal and (0.5 - 0.2) * 100 = 30% vertical.
            scene.AppendLine().Append($"Kamera: Startwinkel {starting.Yaw:0.#}°, Neigung {starting.Pitch:0.#}°, Abstand {starting.Distance:0.##}m; " +
                $"Bildposition {(0.5 + starting.X) * 100:0.#}% horizontal, {(0.5 + starting.Y) * 100:0.#}% vertikal.");
        }
        // Role lines are written unless the scene explicitly has no people. Automatic roles are
        // written even then, because they may be vehicles or objects, which the text below says do
        // not count as persons.
        if (!LocationMemory.ExplicitlyNoPeople(row.Scene) || AutomaticSceneRoles.Enabled(project, row))
        {
            if (AutomaticSceneRoles.Enabled(project, row))
            {
                var roles = AutomaticSceneRoles.Resolve(project, row);
                if (roles.Count > 0)
                    scene.AppendLine().Append("Besetzte Rollen: " + string.Join(", ", roles.Select(role => $"{JsonValues.Text(role, "name")} ({RoleKind.Label(role)})")) +
                                    ". Jede Rolle erscheint genau einmal, falls zu Beginn sichtbar. Fahrzeuge und Gegenstände zählen nicht als Personen.");
                foreach (var role in roles)
                    scene.AppendLine().Append(RoleKind.Label(role)).Append(' ')
                         .Append(JsonValues.Text(role, "name")).Append(": ").Append(RoleKind.Rules(role));
            }
            else foreach (int actor in plan.Cast)
                scene.AppendLine().Append("Figur ").Append(actor).Append(": ")
                     .Append(project.Data["role_profiles"]?[actor.ToString()]?["approved"]?["identity_rules"]?.ToString());
        }
        // When flux_scene_reframe is set and the resolved location is approved, its architecture
        // text is used. In every other case, including reframe set on a missing or unapproved
        // location, the generic location prompt is used if location_text_prompt_enabled is set.
        bool reframe = JsonValues.Flag(row.Data, "flux_scene_reframe", false);
        var location = reframe ? LocationMemory.ResolveForSegment(project, row) : null;
        if (reframe && location != null && JsonValues.Flag(location, "approved", false))
        {
            string architecture = JsonValues.Text(location, "architecture", "").Trim();
            if (architecture is { Length: > 0 })
                scene.AppendLine().Append(architecture);
        }
        else if (JsonValues.Flag(row.Data, "location_text_prompt_enabled", false))
            scene.AppendLine().Append(LocationMemory.Prompt(project, row));
        // lock_spatial_zones defaults to true. Blocking is described from the start-frame scene,
        // and false tells SpatialBlocking there is no machine camera move.
        if (JsonValues.Flag(row.Data, "lock_spatial_zones", true))
            scene.AppendLine().Append(SpatialBlocking.Describe(startScene, false));
        scene.AppendLine().Append(SequenceContinuity.Prompt(project, row));
        scene.AppendLine().Append("One single still image showing the exact opening moment of the described scene. The requested subject, action, pose, setting, composition and lighting take priority over generic embellishments. Each visible character has correct anatomy and appears only once unless the scene explicitly requests multiples. All surfaces use the chosen visual medium. No overlay, no collage, no extra props.");
        // Ball and sport filtering in AvoidTerms sees only the start-frame text, so terms for
        // subjects that appear later are dropped from the still.
        string[] avoid = StartImageAvoid(project, startScene);
        if (avoid.Length > 0) scene.AppendLine().Append("Im Szenenbild vermeiden: ").Append(string.Join(", ", avoid));
        return ZImageStill(project, scene.ToString());
    }

    /// <summary>Removes only explicit camera instructions. The director panel
    /// generates its own independent camera service prompt.</summary>
    private static string WithoutCameraDirective(string sentence)
    {
        // Tests whether a sentence begins with a camera move. This covers German or English camera
        // verbs and noun phrases such as "langsame Kamerafahrt" or "dolly in", optionally preceded
        // by adjectives. (?x) makes the whitespace inside the pattern insignificant. A sentence
        // that does not match is returned unchanged.
        var wholeSentence = new Regex(@"(?ix)^\s*(?:
            (?:die\s+)?kamera\s+(?:fährt|faehrt|gleitet|schwenkt|folgt|kreist|umrundet|steigt|sinkt|zoomt|bewegt\s+sich|bleibt|steht)\b
            |(?:the\s+)?camera\s+(?:moves|tracks|pans|orbits|zooms|dollies|glides|rises|descends|stays|remains)\b
            |(?:(?:ein(?:e|en)?|sanfte[rn]?|langsame[rn]?|leichte[rn]?|ruhige[rn]?|seitliche[rn]?|schnelle[rn]?|kontinuierliche[rn]?)\s+)*
                (?:kamerafahrt|kameraschwenk|kreisfahrt|kranfahrt|umrundung|zoom|seitlicher\s+bogen|seitlichen\s+bogen)\b
            |(?:slow\s+|gentle\s+)?(?:dolly\s+(?:in|out|shot)|tracking\s+shot|camera\s+(?:orbit|move|pan))\b
        )");
        if (!wholeSentence.IsMatch(sentence)) return sentence;

        // Looks for the first comma or semicolon clause, optionally introduced by während, wobei,
        // while or as, that starts with an article not followed by kamera/camera. Example: "Die
        // Kamera folgt langsam, während die Sängerin zur Tür geht." becomes "Die Sängerin zur Tür
        // geht.". A camera sentence without such a clause is removed entirely.
        var match = Regex.Match(
            sentence,
            @"(?i)[,;][ \t]*(?:(?:während|wobei|while|as)[ \t]+)?(?<action>(?:der|die|das|ein|eine|the)[ \t]+(?!kamera\b|camera\b).+)$");
        if (!match.Success) return "";
        string action = match.Groups["action"].Value.Trim();
        // The captured clause always begins with an article, so it has at least one character to
        // capitalise.
        return char.ToUpperInvariant(action[0]) + action[1..];
    }

    /// <summary>
    /// Composes the main prompt. still selects an image, and still together with startImage a start
    /// frame. continuation ties people, clothing and place to the incoming start image.
    /// videoReferences marks reference images as supplied. directorOverride replaces the
    /// CameraDirector text. The order matters: a named style goes first and any other style after
    /// the scene rules, and the compact cast reminder is repeated near the timed action. All
    /// section labels listed at the end are stripped only after everything has been appended.
    /// </summary>
    public string Build(
        ProjectDocument project, Segment s, RenderPlan plan,
        bool still = false, bool continuation = false, bool videoReferences = true,
        bool startImage = false, bool includeVisualStyle = true, string? directorOverride = null)
    {
        var sb = new StringBuilder();
        bool namedStyle = VisualStyle.HasNamedStyle(project, JsonValues.Text(project.Data, "look_mode"));
        // The "is ... or ..." pattern binds to Renderer alone, so this is true for any still and
        // for video only when references are used with one of the two renderer names.
        bool preferStyleImages = still || (videoReferences && plan.Renderer is "Fast H3" or "Ref2VA");
        if (includeVisualStyle && namedStyle)
            sb.AppendLine("BILDSTIL: " + VisualStyle.Compose(project, preferStyleImages));
        // Avoid terms are taken from the full scene, not the start-frame cut. Build's visual rules
        // therefore react to every subject in the segment.
        string[] avoid = AvoidTerms(project, s.Scene).ToArray();
        bool automaticRoles = AutomaticSceneRoles.Enabled(project, s);
        IReadOnlyList<JsonObject> referenced = automaticRoles
            ? AutomaticSceneRoles.Resolve(project, s)
            : Array.Empty<JsonObject>();
        // Writes height sentences only for automatic roles. In manual mode referenced is empty and
        // AppendRoleScale returns at once.
        AppendRoleScale(sb, referenced);
        IReadOnlyList<int> castActors = automaticRoles ? Array.Empty<int>() : plan.Cast;
        // The segment's position in the project list. It is -1 if the segment is not part of the
        // project, and then no director camera text is produced.
        int rowIndex = Array.FindIndex(project.Segments.ToArray(), row => row.Index == s.Index);
        string? cameraScene = rowIndex >= 0 && JsonValues.Flag(s.Data["camera_director"], "enabled", false)
            ? directorOverride ?? CameraDirector.Describe(project.Segments, rowIndex, still && startImage)
            : "";
        // Only a video with a director text counts as a machine camera. For stills the director
        // text is still written, but the camera-priority sentences are skipped.
        bool machineCamera = !still && !string.IsNullOrWhiteSpace(cameraScene);
        // A lip-synced segment never counts as static, even if the scene says there are no people.
        bool staticScene = !plan.LipSync && LocationMemory.ExplicitlyNoPeople(s.Scene);
        if (automaticRoles)
        {
            IReadOnlyList<string> requestedRoles = AutomaticSceneRoles.Names(project, s);
            // Names that RoleKind does not classify as objects are listed as living cast. Object
            // names get their own line, which states that they are not persons.
            string[] livingRoles = requestedRoles
                .Where(name => !RoleKind.IsObject(project, name)).ToArray();
            string[] objectSubjects = requestedRoles
                .Where(name => RoleKind.IsObject(project, name)).ToArray();
            if (livingRoles.Length > 0)
                sb.AppendLine(
                    $"Besetzung dieser Szene: {string.Join(", ", livingRoles)}. " +
                    "Jede genannte lebende Rolle bezeichnet genau ein Individuum. " +
                    "Kleidung, Handlung, Blickrichtung und Requisiten gehören zur jeweiligen Figur. " +
                    "Nur ausdrücklich vorgesehene Personen oder Tiere zeigen.");
            if (objectSubjects.Length > 0)
                sb.AppendLine(
                    $"Sachreferenzen dieser Szene: {string.Join(", ", objectSubjects)}. " +
                    "Fahrzeuge und Gegenstände sind keine Personen, haben keine menschliche Identität und " +
                    "zählen nicht zur Besetzung. Nur jeweils einmal gemäß Handlung darstellen.");
        }
        if (!string.IsNullOrWhiteSpace(cameraScene))
        {
            sb.AppendLine(cameraScene);
            if (!still)
                sb.AppendLine("KAMERASCHNITT: Eine durchgehende Einstellung. Schnitte ausschließlich zwischen Videosegmenten.");
        }
        // Only a still start image uses the opening-moment cut. Videos and other stills keep the
        // whole scene.
        string scene = still && startImage ? StartFrameScene(s.Scene) : s.Scene;
        const RegexOptions catOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // The cat check also reads project_avoid, so a cat word in the project avoid list alone
        // makes this a cat scene.
        bool catScene = Regex.IsMatch(scene + "\n" + JsonValues.Text(project.Data, "project_avoid"),
            @"\b(?:katze|katzen|kater|kätzchen|cat|cats|kitten|feline)\b", catOptions);
        bool catSinging = plan.LipSync && catScene;
        if (catSinging)
        {
            // These rewrites apply only when a cat sings. For example "katzenuntypische" becomes
            // "katzentypische", and "menschlichen Lippenbewegungen" becomes the cat muzzle
            // wording.
            scene = Regex.Replace(scene, @"\bkatzenuntypisch(?<ending>\w*)\b", m => "katzentypisch" + m.Groups["ending"].Value, catOptions);
            scene = Regex.Replace(scene, @"\bmenschlich\w*\s+Lippenbewegungen\b",
                "katzentypischen, musikalisch-rhythmischen Maul- und Kieferbewegungen synchron zur Gesangsspur", catOptions);
            // The lazy group stops at the first " singt,". Example: "Falls die Katze singt, öffnet
            // sie das Maul." becomes "die Katze singt sichtbar mit …". The rest of that line is
            // replaced.
            scene = Regex.Replace(scene, @"\bFalls\s+(.+?)\s+singt,[^\r\n]*",
                "$1 singt sichtbar mit deutlich erkennbaren, katzentypischen, rhythmischen Maul- und Kieferbewegungen synchron zu den gesungenen Silben.", catOptions);
        }
        // The ball check runs on the text after the start-frame cut and the cat rewrites, so it
        // matches what the model will actually read.
        bool sceneHasBall = SceneHasBall(scene);
        sb.AppendLine(SceneForModel(scene, !string.IsNullOrWhiteSpace(cameraScene)));
        if (catSinging)
            sb.AppendLine("KATZENGESANG: Die Katze singt sichtbar zur Gesangsspur. Ihre natürliche Schnauze und ihr Unterkiefer formen die gesungenen Silben rhythmisch und musikalisch; abwechslungsreiche Maulformen folgen Vokalen und Konsonanten. Gesichtsform, Zähne, Fell und Proportionen bleiben katzentypisch und unverändert.");
        // For cat scenes the feet and footwear rules are replaced by one paw sentence, so human
        // foot wording is not applied to cat roles.
        foreach (var rule in VisualAvoidRules)
            if (avoid.Any(term => MatchesVisualRule(term, rule.Pattern)) && VisualRuleSubjectPresent(scene, rule.Pattern))
                sb.AppendLine(catScene && IsHumanAnatomyRule(rule.Pattern)
                    ? "Katzenrollen behalten ihre natürlichen Pfoten und katzentypischen Proportionen. Menschliche Rollen behalten ihre eigenen natürlichen Hände, Beine und Füße; Körperteile werden nicht zwischen Rollen übertragen."
                    : rule.Replacement);
        // Without a director camera, a video gets an explicit instruction to hold framing so the
        // model does not invent zooms or pushes.
        if (!still && !machineCamera)
            sb.AppendLine("Nur die ausdrücklich angegebene Kamerabewegung ausführen. Ohne Anweisung Position, Brennweite und Bildausschnitt beibehalten. Keine zusätzlichen Annäherungen, Rückfahrten oder Ausschnittwechsel.");
        // Face detail rules are added only for the one renderer name checked here, only when the
        // segment enables h3_face_quality, and only for scenes that are not explicitly empty of
        // people.
        if (plan.Renderer == "Fast H3" && JsonValues.Flag(s.Data, "h3_face_quality") && !LocationMemory.ExplicitlyNoPeople(s.Scene))
            sb.AppendLine("Wenn Gesichter sichtbar sind, bleiben ihre Proportionen natürlich und die Gesichtszüge eindeutig derselben Person zugeordnet. Bei nahen Personen bleiben Augen, Nase und Mund klar getrennt, auch bei Mimik, Gesang und Kopfdrehungen. Weiter entfernte Gesichter bleiben entsprechend ihrer Entfernung und der Schärfeebene natürlich weich. In einer Menge bleiben überlappende Kopfkonturen getrennt. Hinter Glas bleiben Reflexe optisch von den Gesichtszügen getrennt. Bildausschnitt, Kamerafahrt und vorgegebene Blickrichtungen beibehalten.");
        if (!still)
        {
            if (!staticScene)
            {
                sb.AppendLine("Personen bleiben über die Einstellung dieselben. " +
                    "Eine benannte oder referenzierte Rolle bleibt exakt dieselbe Person wie im Startbild und im freigegebenen Rollenbild. " +
                    "Jede beschriebene Person erscheint genau einmal, außer die Handlung verlangt ausdrücklich mehrere. " +
                    "Eintritt und Abgang folgen der Handlung. " +
                    (catScene
                        ? "Katzenrollen behalten den natürlichen Katzenkörper mit Pfoten, Schnauze und katzentypischen Proportionen. Jede andere Rolle behält ausschließlich ihren eigenen Körperbau. Körperteile werden nie zwischen Rollen oder Tierarten übertragen. "
                        : "Körperbau und Gliedmaßen jeder Rolle entsprechen der freigegebenen Rollenreferenz; zusätzliche oder vermischte Körperteile erscheinen nicht. ") +
                    "Körperteile und Figuren bleiben voneinander getrennt, auch bei Bewegung und Überlappungen. Räumliche Anordnung und Anzahl vorhandener Bauteile und Einrichtungsgegenstände bleiben wie beschrieben und ändern sich nicht innerhalb der Einstellung. Gegenstände berühren und bewegen sich nur durch plausiblen Kontakt. Sie durchdringen weder einander noch Wände, Möbel oder den Boden.");
            }
            if (staticScene)
                sb.AppendLine("Nur die vorgesehenen Sachmotive zeigen. Form, Anzahl und physische Größe bleiben konstant; räumliche Bewegung folgt der Handlung.");
            // Ball continuity is written only for video. Stills handle ball count in the
            // start-image branch further down.
            if (sceneHasBall)
                sb.AppendLine("Der Spielball ist ein durchgehend verfolgbarer Gegenstand. Bei jedem Pass und Wurf bleibt es derselbe Ball. Er fliegt auf einer zusammenhängenden Bahn. Seine Richtung ändert sich plausibel durch Kontakt mit einer Hand, einem Fuß, dem Boden oder einem Hindernis. Bei Verdeckung setzt sich seine Bahn dahinter fort. Er erscheint an der dazu passenden Stelle wieder. Es gibt genau einen aktiven Spielball.");
        }
        // Scenes with a ball skip this limit on moving props so it does not compete with the ball
        // trajectory rules.
        if (!sceneHasBall)
            sb.AppendLine("Sichtbare bewegte Requisiten beschränken sich auf die im Szenentext vorgesehenen Gegenstände.");
        sb.AppendLine("Der Szenentext beschreibt ausschließlich das Geschehen. Die Beschreibung und Rollennamen erscheinen nie als eingeblendeter Text, Untertitel oder Beschriftung in der Szene.");
        // The full scene is used here, unlike ZImageScene. machineCamera tells SpatialBlocking
        // whether a planned camera move is present.
        if (JsonValues.Flag(s.Data, "lock_spatial_zones", true))
            sb.AppendLine(SpatialBlocking.Describe(s.Scene, machineCamera));
        // Approved location architecture is included only for start images with reframing. Every
        // other case may fall back to the generic location prompt when it is enabled.
        if (still && startImage && JsonValues.Flag(s.Data, "flux_scene_reframe", false))
        {
            var locationJson = LocationMemory.ResolveForSegment(project, s);
            if (locationJson != null && JsonValues.Flag(locationJson, "approved", false))
            {
                string arch = JsonValues.Text(locationJson, "architecture", "").Trim();
                if (arch is { Length: > 0 })
                    sb.AppendLine("Architektur und Ausstattung der Kulisse: " + arch +
                        ". Kamera, Besetzung, Größenverhältnisse und Requisiten folgen der aktuellen Szene.");
            }
        }
        else if (JsonValues.Flag(s.Data, "location_text_prompt_enabled", false))
        {
            string location = LocationMemory.Prompt(project, s);
            if (location.Length > 0) sb.AppendLine(location);
        }
        // A still names the banned props inline. A video only points to the negative prompt, where
        // Negative appends the same ForbiddenProps list for the same roles.
        foreach (var role in ActiveRoleRules(project, s, plan))
        {
            var forbidden = ForbiddenProps(role);
            if (forbidden.Count == 0) continue;
            string suffix = still ? "In diesem Szenenbild bleiben folgende Gegenstände außerhalb des Bildes: " + string.Join(", ", forbidden) + "."
                : "Die konkreten Ausschlüsse stehen im negativen Prompt.";
            sb.AppendLine($"ROLLEN-REQUISITEN '{JsonValues.Text(role, "name")}': Diese Figur performt mit freien, gut sichtbaren Händen und frei sichtbarem Mund. Die Figur trägt oder hält keine zusätzlichen Bühnenrequisiten. {suffix}");
        }
        // A named style is placed first; any other style follows the scene rules.
        if (includeVisualStyle && !namedStyle)
            sb.AppendLine("BILDSTIL: " + VisualStyle.Compose(project, preferStyleImages));
        if (automaticRoles)
        {
            var names = AutomaticSceneRoles.Names(project, s);
            if (names.Count == 0) sb.AppendLine("BESETZUNG: Keine benannte Hauptrolle in dieser Einstellung. Nur ausdrücklich verlangte Statisten zeigen.");
            foreach (var role in referenced)
            {
                if (RoleKind.IsObject(role))
                    sb.AppendLine($"FESTE SACHREFERENZ '{JsonValues.Text(role, "name")}' ({RoleKind.Label(role)}): {RoleKind.Rules(role)} " +
                        "Form, Bauweise, Material, Farbe und Maßstab aus der Referenz erhalten. Kein Mensch, keine Gesichts- oder Kostümvorgabe; keine zusätzliche Figur.");
                else
                {
                    // A height of zero or less adds no sentence, which matches the positive-height
                    // filter in AppendRoleScale.
                    double cm = JsonValues.Number(role, "height_cm");
                    string scaleText = cm > 0
                        ? $" Festgelegte Körperhöhe: {cm:0.#} Zentimeter."
                        : "";
                    // With reference images the face comes from the approved reference. Otherwise
                    // it is carried over from the start image.
                    bool identityFromReference = still || videoReferences;
                    string[] roleParts = ["FESTE ROLLE '", JsonValues.Text(role, "name"), "': ",
                        RoleKind.Rules(role), scaleText,
                        identityFromReference ? " Gesicht und Identitätsmerkmale aus der freigegebenen Referenz übernehmen. "
                            : " Gesicht und Identitätsmerkmale aus dem Startbild beibehalten. ",
                        "Kleidung und Requisiten nach der Szenenbeschreibung gestalten. Die Referenzkleidung dient als Vorgabe, wenn der Szenentext keine Kleidung festlegt."];
                    sb.AppendLine(string.Concat(roleParts));
                }
            }
            // Requested names that have no resolved reference, compared case-insensitively, are
            // drawn from the scene text alone, and the line forbids reusing another stored role
            // for them.
            foreach (string roleName in names.Where(n => !referenced.Any(r => string.Equals(JsonValues.Text(r, "name"), n, StringComparison.OrdinalIgnoreCase))))
                sb.AppendLine($"NEBENFIGUR '{roleName}': Keine freigegebene Bildreferenz vorhanden. Nur entsprechend der Szenenbeschreibung darstellen; keine gespeicherte andere Rolle dafür verwenden.");
            if (referenced.Count > 0) sb.AppendLine("Jede lebende Rolle bezeichnet ein einziges Individuum; jede Sachreferenz bezeichnet ein Fahrzeug oder Objekt. Sichtbarkeit, Eintritt, Abgang und Verdeckung richten sich nach der Handlung. Referenzfotos liefern keine zusätzlichen Figuren oder Hintergrundkulissen.");
        }
        // Runs only in manual cast mode. With automatic roles castActors is empty, so neither this
        // loop nor the head-view loop below produces output.
        foreach (int actor in castActors)
        {
            var profile = project.Data["role_profiles"]?[actor.ToString()];
            // When the profile has no approved identity rules, actor 1 falls back to the project's
            // identity_lock. Other actors fall back to nothing.
            string actorRules = JsonValues.Text(profile?["approved"], "identity_rules", actor == 1 ? JsonValues.Text(project.Data, "identity_lock") : "");
            // Splits the rules into clauses at commas, semicolons, line breaks and after sentence
            // punctuation. Clauses about clothing or closed lips are dropped, so they cannot
            // override scene costumes or singing, and the rest is joined with "; ". Example:
            // "Brille, rotes Hemd. Kurze Haare" becomes "Brille; Kurze Haare".
            actorRules = string.Join("; ", Regex.Split(actorRules, @"[,;\n]+|(?<=[.!?])\s+").Where(c => !Regex.IsMatch(c, @"\b(?:cloth\w*|garment\w*|outfit\w*|costume\w*|shirt\w*|trouser\w*|jacket\w*|coat\w*|sleeve\w*|dress|uniform\w*|kleidung\w*|kostüm\w*|hemd\w*|hose\w*|jacke\w*|mantel\w*|lips remain still|mouth closed|lippen geschlossen)\b", RegexOptions.IgnoreCase)));
            // Without a role costume, and outside a continuation, body and build clauses are
            // dropped too, so the scene text can set the physique.
            if (!s.Costume(actor) && !continuation)
                actorRules = string.Join("; ", Regex.Split(actorRules, @"[,;\n]+|(?<=[.!?])\s+").Where(c => !Regex.IsMatch(c, @"\b(?:body\w*|physique|proportion\w*|build|muscl\w*|körper\w*|statur|musk\w*)\b", RegexOptions.IgnoreCase)));
            sb.AppendLine($"Figur {actor}: dieselbe Person aus der zugewiesenen Referenz. Gesicht, Kopf, Haar, Brille sofern vorhanden, Alter und Hautfarbe bleiben erkennbar. Die Szenenrolle ändert Tätigkeit und Inszenierung, nicht die Gesichtsidentität. {actorRules}");
            // Three mutually exclusive stature rules. A continuation keeps the start-image build,
            // no costume lets explicit scene wording win, and a costume keeps the role's body
            // form. The clothing line below follows the same three cases.
            sb.AppendLine(continuation ? $"Figur {actor} behält die im Startbild sichtbare Statur."
                : !s.Costume(actor)
                    ? $"Figur {actor}: Ausdrückliche Szenenvorgaben zu Muskeln und Statur haben Vorrang vor der Körperform des Rollenfotos. Ohne solche Vorgaben bleibt die gewohnte Statur erhalten. Eine benannte Filmrolle bestimmt Kostüm, Ausstattung und körperliche Inszenierung; das Gesicht bleibt Figur {actor}."
                    : $"Figur {actor} behält die Körperform ihrer Rolle.");
            string? libraryId = project.Data["role_profiles"] is null ? null : JsonValues.Text(profile, "library_role_id");
            var profiledRole = (project.Data["character_library"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(r => JsonValues.Text(r, "id") == libraryId);
            // The profile's library role adds its name and identity rules, bound across all shots,
            // whenever the profile links to an existing library entry.
            if (profiledRole != null) sb.AppendLine($"VERBINDLICHE FIGURENROLLE {actor}: {JsonValues.Text(profiledRole, "name")}. {JsonValues.Text(profiledRole, "identity_rules")} Gesicht, Körpergröße, Bart, Frisur, Brille/Monokel sowie Kleidung und charakteristische Details bleiben über alle Aufnahmen konsistent; Ausnahmen nur bei ausdrücklich beschriebenen Zustandsänderungen der Handlung.");
            // Sheet-type references are framed for stills only. With video references they count
            // as a single identity view, otherwise as a multi-view sheet that must not be
            // reproduced as panels.
            if (still && JsonValues.Text(profile?["approved"], "kind") == "sheet")
                sb.AppendLine(videoReferences
                    ? "Die einzelne Referenzansicht dient ausschließlich der Identität. Zeige Figur " + actor + " genau einmal als handelnde Person in der gemeinsamen Szene. Eine einzige durchgehende Bildfläche."
                    : "Der Charakterbogen zeigt mehrere Ansichten derselben einzelnen Person. Verwende ihn als Identitätshilfe; zeige in der Szene keine Bildtafel, Panels, Collage oder vervielfachte Personen.");
            sb.AppendLine(continuation ? $"Figur {actor} behält exakt die im Startbild sichtbare Kleidung; weder Rolle noch neue Kostümvorschläge ändern sie."
                : !s.Costume(actor) ? $"Figur {actor} trägt die in der Szene bestimmte Kleidung; das Referenzkostüm ist nicht verbindlich."
                : $"Figur {actor} trägt das Kostüm ihrer freigegebenen Rolle.");
        }
        // Repeat the automatic role assignment in compact form near the timed
        // action. Long service instructions can otherwise be compressed away
        // by local text prompt encoders, allowing a neighbouring segment's
        // previous role to leak into this shot.
        if (automaticRoles)
        {
            var cast = AutomaticSceneRoles.Names(project, s);
            sb.AppendLine(cast.Count > 0
                ? "FESTE IDENTITÄTSROLLEN DIESES SEGMENTS: " + string.Join(", ", cast) +
                    ". Jede lebende Rolle ist genau eine Figur, jede Sachreferenz genau ein Objekt; keine Doppelgänger. " +
                    "Zusätzlich dürfen ausdrücklich im Szenentext genannte Nebenfiguren auftreten, ohne die Identität der Referenzrolle zu übernehmen. " +
                    "Keine zusätzlichen gespeicherten Rollen automatisch einsetzen."
                : "VERBINDLICHE BESETZUNG DIESES SEGMENTS: Keine gespeicherte Hauptrolle. Frühere und manuell ausgewählte Figuren nicht automatisch hinzufügen.");
        }
        else
            sb.AppendLine("Die ausgewählten Figuren erscheinen jeweils genau einmal. Zusätzliche Personen nur, wenn sie in der Szene ausdrücklich verlangt werden.");
        if (JsonValues.Flag(s.Data, "choir_visible")) sb.AppendLine("Ein eigener Hintergrundchor steht räumlich hinter den Protagonisten. Die Hauptfigur wird nicht als weitere Chormitglieder vervielfältigt.");
        // A still start image gets frozen-moment, person-count and detail rules plus its avoid
        // list. An ordinary still gets only the short opening-moment sentence. A video goes on to
        // the mouth rules.
        if (still && startImage)
        {
            sb.AppendLine("STARTBILD: Zeige ausschließlich den ersten Moment unmittelbar vor der beschriebenen Bewegung. Eine scharf eingefrorene Aufnahme: Kamera und Personen bleiben für diese Bildvorbereitung unverändert, keine Bewegungsunschärfe und keine Doppelkonturen. Die am Beginn handelnden Personen und die für ihre erste Aktion benötigten Gegenstände sind bereits sichtbar und räumlich zugeordnet. Ein späterer Wurf, Pass, Sprung oder Kontakt wird in diesem Startbild noch nicht ausgeführt. Erzeuge eine einzige filmische Momentaufnahme am Anfang der Handlung. Später eintretende oder zunächst verborgene Rollen noch nicht zeigen; ihre Referenzen legen nur ihre Identität fest. Eine gemeinsame Kulisse, keine Bildtafel oder Collage. Lippen entspannt geschlossen; die spätere Gesangsbewegung wird erst im Video erzeugt.");
            sb.AppendLine("Die ausdrücklich vorgegebene Personenzahl und die Zuordnung von Rollen, Kleidung und Requisiten gelten exakt. Jede Person erscheint einmal und hat einen Kopf sowie anatomisch stimmige Gliedmaßen. Sichtbare Köpfe und Hände sind eindeutig ihren Körpern zugeordnet. Die scheinbare Größe jeder Person passt zu ihrem Abstand zur Kamera und ihrer Position im Raum.");
            // Matches phrases like "genau einen roten Ball" or "einen einzigen Basketball", with
            // up to two words between the count and the ball word.
            if (Regex.IsMatch(s.Scene, @"\b(?:ein(?:en|em)?\s+einzig(?:er|en|em|es)?|genau\s+ein(?:en|em)?)\s+(?:[\p{L}-]+\s+){0,2}(?:Handball|Fußball|Fussball|Basketball|Volleyball|Tennisball|Ball)\b", RegexOptions.IgnoreCase))
                sb.AppendLine("Für den beschriebenen Spielball gilt die Stückzahl eins. Wenn er im ersten Moment sichtbar ist, erscheint er genau einmal an der im Szenentext beschriebenen Stelle.");
            // Detail levels of 50 and above ask for sharp separated detail, lower levels for
            // simplified surfaces.
            sb.AppendLine(VisualStyle.DetailLevel(project) >= 50
                ? "Die Hauptmotive in der beschriebenen Schärfeebene sind klar fokussiert. Gesichtszüge, Stoffkanten, Hände und sichtbare Requisiten sind klar getrennt und detailreich."
                : "Die Hauptmotive sind klar lesbar. Kleine Falten und Oberflächendetails bleiben vereinfacht.");
            // Uses the same possibly cut and rewritten scene as the prompt text, so the avoid list
            // matches the start frame that is being described.
            string[] imageAvoid = StartImageAvoid(project, scene);
            if (imageAvoid.Any(term => Regex.IsMatch(term, StartImagePromptText, RegexOptions.IgnoreCase)))
                sb.AppendLine(
                    (namedStyle
                        ? "Sichtbare Oberflächen behalten ihre grafischen Muster. Farben und Tonwerte folgen dem gewählten Bildmedium. "
                        : "Sichtbare Oberflächen behalten die vorgesehenen Farben und grafischen Muster. ") +
                    "Schrift erscheint nur, wenn sie ausdrücklich als Motiv im Bild verlangt wird.");
            if (imageAvoid.Length > 0)
                sb.AppendLine("Visuelle Fehler, die im Startbild vermieden werden sollen: " + string.Join(", ", imageAvoid));
        }
        else if (still)
            sb.AppendLine("Erzeuge eine einzige filmische Momentaufnahme am Anfang der Handlung. Später eintretende oder zunächst verborgene Rollen noch nicht zeigen; ihre Referenzen legen nur ihre Identität fest. Eine gemeinsame Kulisse, keine Bildtafel oder Collage. Lippen entspannt geschlossen; die spätere Gesangsbewegung wird erst im Video erzeugt.");
        else
        {
            if (plan.LipSync)
            {
                // The role singing voice target "1" is looked up once so that the role can be told
                // to listen when no voice is assigned to it.
                string? singer = automaticRoles ? AutomaticSceneRoles.SingerName(project, s, "1") : null;
                foreach (var voice in plan.Voices)
                {
                    string? target = automaticRoles ? AutomaticSceneRoles.SingerName(project, s, voice.Target) : null;
                    // The target "choir" means the background choir. Any other target is named by
                    // its resolved role name in automatic mode, or as a figure number.
                    string subject = voice.Target == "choir" ? "der Hintergrundchor" : target != null ? $"die Rolle '{target}'" : $"Figur {voice.Target}";
                    sb.AppendLine(catSinging
                        ? $"GESANG: Nur {subject} singt zur zugewiesenen Vocalspur. Deutliche, rhythmische, katzentypische Maul- und Unterkieferbewegungen formen die hörbaren Silben und Vokale musikalisch; die Schnauze bleibt natürlich und unverändert. Sichtbar als Gesang zur Melodie, nicht als tierischer Laut. In Vocalpausen ruht das Maul. Eine neutrale Anfangspose darf das Maul für die Aufnahme nicht einfrieren."
                        : $"GESANG: Nur {subject} artikuliert die zugewiesene isolierte Vocalspur exakt zu deren hörbaren Wörtern und Silben. Klare natürliche Lippen- und Kieferbewegung. In Vocalpausen ruht der Mund. Eine neutrale Anfangspose darf den Mund nicht für die Aufnahme einfrieren.");
                }
                if (singer != null && plan.Voices.All(v => v.Target != "1")) sb.AppendLine($"Die Rolle '{singer}' hört dem Chor zu und hält ihre Lippen ruhig.");
                if (JsonValues.Flag(s.Data, "choir_visible") && plan.Voices.All(v => v.Target != "choir")) sb.AppendLine("Der Chor im Hintergrund atmet ruhig und bleibt mit entspannten Lippen aufmerksam.");
                // Cast numbers are compared with voice targets as strings. Example: cast 1 and 2
                // with one voice on "2" gives figure 1 the closed-lips line.
                foreach (int actor in plan.Cast.Where(a => plan.Voices.All(v => v.Target != a.ToString())))
                    sb.AppendLine($"Figur {actor} hört zu; ihre Lippen bleiben geschlossen und ruhig.");
            }
            else if (staticScene)
                sb.AppendLine("Menschenleere Einstellung; keine sichtbare Gesangsperformance.");
            else if (SceneAudio.Enabled(s))
                sb.AppendLine("Mimik, Atem und Mundbewegungen dürfen den erlaubten menschlichen Lauten bzw. dem ausdrücklich vorgegebenen Dialog folgen.");
            else sb.AppendLine(JsonValues.Flag(s.Data, "silent_mouth_protagonists")
                ? "Die Protagonisten dürfen stumm artikulieren; keine hörbare Stimme erzeugen."
                : "Die Protagonisten halten Lippen und Kiefer ruhig, den Mund entspannt geschlossen. Keine Sprech- oder Singbewegungen.");
        }
        // The extras' mouth rule is skipped for static scenes and when silent_mouth_extras is set.
        // For video it is also skipped when scene audio is enabled, so named speakers are not
        // muted.
        if (!staticScene && !JsonValues.Flag(s.Data, "silent_mouth_extras"))
        {
            // Dialogue does not imply a mouth motion for every extra. Vague crowd
            // chatter must remain distant and naturally unreadable; an explicitly
            // named actor can still speak through normal facial articulation.
            if (!SceneAudio.Enabled(s) || still)
                sb.AppendLine("Zusatzfiguren halten den Mund geschlossen und ruhig, außer ein explizit zugewiesener Chor singt.");
        }
        if (plan.Camera.Enabled)
        {
            var cam = plan.Camera;
            sb.AppendLine($"KAMERA: Startwinkel {cam.Start.Yaw:0.#}°, Neigung {cam.Start.Pitch:0.#}°, Abstand {cam.Start.Distance:0.##}m; Figur bei {(0.5 + cam.Start.X) * 100:0.#}% horizontal und {(0.5 + cam.Start.Y) * 100:0.#}% vertikal.");
            // The format "+0.#;-0.#;0" always shows a sign. Example: 30 gives "+30", -12.5 gives
            // "-12.5", and 0 gives "0".
            if (!still)
                sb.AppendLine($"Die Kamera fährt sanft auf einem Kreisbogen von {cam.Orbit:+0.#;-0.#;0}° um die Figur als Drehpunkt, bis Winkel {cam.End.Yaw:0.#}°, Neigung {cam.End.Pitch:0.#}°, Abstand {cam.End.Distance:0.##}m. Die Figur dreht sich nicht als Ersatz für die Kamerafahrt. Die zugewiesene Vocalspur bleibt aktiv; eine Rückenansicht verbirgt den Mund.");
        }
        // The separate identity reference line requires manual cast, one renderer name, the
        // project and segment reference flags (the segment flag defaults to true), and exactly one
        // cast member, whose number is named.
        if (!automaticRoles && plan.Renderer == "LTX 2.3 IA2V" && JsonValues.Flag(project.Data, "csharp_identity_reference")
            && JsonValues.Flag(s.Data, "identity_reference", true) && plan.Cast.Count == 1)
            sb.AppendLine($"SEPARATE ROLLENREFERENZ: Das zusätzliche Referenzbild zeigt ausschließlich die Identität von Figur {plan.Cast[0]}: Gesicht, Kopf, Haar, Brille sofern vorhanden und Alter. Es ist keine Zielansicht und kein sichtbarer Bestandteil der Szene. Nach Abwenden, Verdeckung oder Unschärfe erscheint dieselbe Person wieder. Startbild und Szenenanweisung bestimmen Kulisse, Perspektive, Beleuchtung und Kleidung; kein Wechsel zur Referenzkulisse, keine Bildtafel oder Collage.");
        if (continuation)
            sb.AppendLine(automaticRoles
                ? "FORTSETZUNG: Das Startbild ist der räumliche Anschlussanker. Ort, Licht und Gegenstandszustand fortführen, soweit die Handlung sie nicht ausdrücklich ändert. Personen dürfen das Bild verlassen und neu oder erneut eintreten. Die aktuellen Originalrollenreferenzen bestimmen die Identität auch nach Abwesenheit. Keine Gesichtsverwandlung, kein Kameraschnitt."
                : "FORTSETZUNG: Startbild und Szenenzustand sind verbindlich: dieselben Personen, Kleidung, Ort, Gegenstände, Wetter, Materialien, Belichtung und Lichtquellen. Die körperliche Handlung geht ohne neue Einstellung weiter.");
        if (!still)
            sb.AppendLine("Eine durchgehende Aufnahme mit fortlaufender natürlicher Handlung. Die Kulisse füllt alle Bildränder, Format und Belichtung bleiben bis zum tatsächlichen letzten Bild konstant. Kein Einblenden, Ausblenden, Überblenden, eingefrorenes Schlussbild oder schrumpfendes Bildfenster innerhalb des Segments.");
        // Head views are added only when references are supplied and the actor has no role
        // costume. A video additionally needs the Ref2VA renderer or the project
        // identity-reference flag, and the actor's reference collection must be enabled.
        foreach (int actor in castActors)
        {
            if (!videoReferences || s.Costume(actor)) continue;
            if (!still && plan.Renderer != "Ref2VA" && !JsonValues.Flag(project.Data, "csharp_identity_reference")) continue;
            if (!JsonValues.Flag(VideoRoleReferences.Collection(project, actor), "enabled")) continue;
            sb.AppendLine($"HAUPTANSICHT FIGUR {actor}: Die einzelne freigegebene Kopfansicht ist die Identitätsreferenz. Brille, Haaransatz, Bart und Kopfkontur beachten. Figur {actor} erscheint genau einmal in der Szene. Die oben festgelegten Kleidungs- und Fortsetzungsregeln bleiben verbindlich.");
        }
        sb.Append(SequenceContinuity.Prompt(project, s));
        if (machineCamera)
            sb.AppendLine("Die ausdrücklich geplante Kamerafahrt hat Vorrang vor allgemeinen Regeln zu gleichbleibender Blickachse, Kameraseite und Einstellungsgröße. Die Kulisse bleibt am selben realen Ort; Perspektive, Verdeckung, Parallaxe und projizierte Motivgröße ändern sich entsprechend der Fahrt. Das Startbild bestimmt nur den Anfangsblick, nicht den Bildausschnitt der folgenden Frames.");
        // Strips the listed working labels, including any RAUMSPERRE label with a parenthesised
        // suffix, from the start of every output line, including lines produced by other helpers.
        // Labels not listed, such as KAMERA, FESTE ROLLE or STARTBILD, remain visible to the
        // model.
        return Regex.Replace(
            sb.ToString(),
            @"(?im)^[ \t]*(?:KAMERAREGISSEUR|KAMERASCHNITT|BILDSTIL|BESETZUNG|FESTE IDENTITÄTSROLLEN DIESES SEGMENTS|VERBINDLICHE BESETZUNG DIESES SEGMENTS|GESANG|RAUMSPERRE(?:[ \t]*\([^\r\n)]*\))?)[ \t]*:[ \t]*",
            "");
    }

    /// <summary>
    /// Writes height rules for living roles with a positive height, sorted from small to large,
    /// then one sentence for every pair with the smaller role first. n roles give n(n-1)/2 pair
    /// sentences.
    /// </summary>
    private static void AppendRoleScale(StringBuilder prompt, IReadOnlyList<JsonObject> roles)
    {
        var sized = roles.Where(role => !RoleKind.IsObject(role))
            .Select(role => (Name: JsonValues.Text(role, "name"), Height: JsonValues.Number(role, "height_cm")))
            .Where(role => role.Height > 0).OrderBy(role => role.Height).ToArray();
        if (sized.Length == 0) return;
        prompt.AppendLine("Verbindliche Körpergrößen von Fußsohle bis Scheitel: " +
            string.Join(", ", sized.Select(role => $"„{role.Name}“ {role.Height:0.#} cm")) + ".");
        for (int left = 0; left < sized.Length; left++)
            foreach (var right in sized.Skip(left + 1))
            {
                if (sized[left].Height == right.Height)
                    prompt.AppendLine($"„{sized[left].Name}“ und „{right.Name}“ sind gleich groß.");
                else
                {
                    // Heights are positive and ascending, so the ratio lies in (0, 1]. Example:
                    // 90/180 = 0.5 gives "etwa halb so groß" plus the hip sentence. 120/180 ≈
                    // 0.667 gives "rund 67 Prozent so groß".
                    double ratio = sized[left].Height / right.Height;
                    // Ratios from 0.47 to 0.53 are called half. The hip sentence below depends
                    // only on ratio ≤ 0.5, so 85/180 ≈ 0.472 gets both.
                    string scale = Math.Abs(ratio - 0.5) <= 0.03
                        ? "etwa halb so groß"
                        : $"rund {ratio * 100:0} Prozent so groß";
                    prompt.AppendLine($"„{sized[left].Name}“ ist {scale} wie „{right.Name}“. " +
                        (ratio <= 0.5
                            ? $"Wenn beide aufrecht nebeneinander auf gleicher Höhe stehen, reicht „{sized[left].Name}“ „{right.Name}“ höchstens ungefähr bis zur Hüfte. "
                            : "") +
                        "Körper und Kopf jeder Rolle folgen gemeinsam ihrem Maßstab. " +
                        "Die Größenunterschiede bleiben bei der Haltung und Perspektive der beschriebenen Szene erhalten.");
                }
            }
        // With several sized roles, a note states that the framing of each role reference does not
        // set its size in the scene.
        if (sized.Length > 1)
            prompt.AppendLine("Der Bildausschnitt in den einzelnen Rollenreferenzen gibt die gemeinsame Körpergröße im Szenenbild nicht vor.");
    }

    /// <summary>Matches explicit Spielball scenes without treating objects
    /// like "Ballett" or "Balletttänzerin" as a gameplay ball.</summary>
    private static bool SceneHasBall(string scene) =>
        Regex.IsMatch(scene,
            @"\b(?:ball|balles|balls|bälle\p{L}*|spielball\p{L}*|tennisball\p{L}*|ball(?:besitz|führung|verlust|annahme|flug|wurf|pass)|(?:ein(?:en|em)?|den|einen|der|dem|a|the|one)\s+(?:[\p{L}-]+\s+){0,2}(?:handball|basketball|volleyball|fußball|fussball|football))\b",
            RegexOptions.IgnoreCase);

    /// <summary>Segment, default and project-wide avoid terms. Ball and sport
    /// terms are kept only when the scene contains such a subject.</summary>
    private static IEnumerable<string> AvoidTerms(ProjectDocument project, string scene)
    {
        // Collects avoid terms from the project "avoid" value and a fixed default list. Ball terms
        // are kept only if the scene has a ball, sport-setting terms only if the scene has a sport
        // setting, and sport-specific terms only if the scene names that sport. Terms from
        // project_avoid are appended afterwards without any filtering, and duplicates are merged
        // case-insensitively with the first spelling kept.
        bool hasBall = SceneHasBall(scene);
        bool hasSport = Regex.IsMatch(scene, SportSetting, RegexOptions.IgnoreCase) ||
                        SportTopics.Any(topic => Regex.IsMatch(scene, topic, RegexOptions.IgnoreCase));
        return SplitAvoid(JsonValues.Text(project.Data, "avoid"))
            .Concat(SplitAvoid("unnatürliches Tragen von Gegenständen, unnatürlicher Griff, Gegenstand verschwindet, Gegenstand wechselt die Hand, Gegenstand schwebt oder pendelt unnatürlich, doppelte Personen, Identitätswechsel, Figuren durchdringen Wände, Gegenstände durchdringen andere Gegenstände, mehrere Türen für einen Türrahmen, Türblatt ohne Türrahmen, Scharniere auf der Schließseite, schwebender Korbgriff"))
            .Where(term => hasBall || !Regex.IsMatch(term, BallAvoidTerm, RegexOptions.IgnoreCase))
            .Select(term => term.Equals("Trikotaufdrucke aus dem Prompt", StringComparison.OrdinalIgnoreCase) ? "sichtbarer Prompttext" : term)
            .Where(term => (hasSport || !Regex.IsMatch(term, SportSetting, RegexOptions.IgnoreCase)) &&
                SportTopics.All(topic => !Regex.IsMatch(term, topic, RegexOptions.IgnoreCase) || Regex.IsMatch(scene, topic, RegexOptions.IgnoreCase)))
            .Concat(SplitAvoid(JsonValues.Text(project.Data, "project_avoid")))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a comma, semicolon or line-separated list and strips a leading "no", "kein", "keine"
    /// or "ohne". Example: "keine Untertitel; no watermark" gives "Untertitel" and "watermark". A
    /// bare "no" stays because the prefix needs trailing whitespace.
    /// </summary>
    private static IEnumerable<string> SplitAvoid(string value) =>
        value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(term => Regex.Replace(term, @"^(?:no|keine?|ohne)\s+", "", RegexOptions.IgnoreCase).Trim())
            .Where(term => term.Length > 0);

    private static bool MatchesVisualRule(string term, string pattern) =>
        Regex.IsMatch(term, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Chooses the subject check by words in the rule pattern. Feet rules need a foot or shoe word,
    /// footwear rules a shoe word, and guitar rules a guitar word. Poster rules need both a poster
    /// and a window word, and any other pattern always counts as present.
    /// </summary>
    private static bool VisualRuleSubjectPresent(string scene, string pattern)
    {
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        if (pattern.Contains("Füße", StringComparison.OrdinalIgnoreCase) || pattern.Contains("feet", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(scene, @"\b(?:Fuß|Füße|Fußsohle|feet|foot|shoes?|Schuh\w*|Stiefel\w*)\b", options);
        if (pattern.Contains("Schuhwerk", StringComparison.OrdinalIgnoreCase) || pattern.Contains("footwear", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(scene, @"\b(?:Schuh\w*|Stiefel\w*|shoes?|footwear|boots?)\b", options);
        if (pattern.Contains("Gitarren", StringComparison.OrdinalIgnoreCase) || pattern.Contains("guitars", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(scene, @"\b(?:Gitarren?|guitars?)\b", options);
        if (!pattern.Contains("Poster", StringComparison.OrdinalIgnoreCase) && !pattern.Contains("posters", StringComparison.OrdinalIgnoreCase))
            return true;
        return Regex.IsMatch(scene, @"\b(?:Poster|posters?)\b", options) &&
               Regex.IsMatch(scene, @"\b(?:Fenster\w*|windows?)\b", options);
    }

    /// <summary>
    /// True for the feet and footwear rules, which Build replaces with the paw sentence in cat
    /// scenes.
    /// </summary>
    private static bool IsHumanAnatomyRule(string pattern) =>
        pattern.Contains("Füße", StringComparison.OrdinalIgnoreCase) || pattern.Contains("feet", StringComparison.OrdinalIgnoreCase) ||
        pattern.Contains("Schuhwerk", StringComparison.OrdinalIgnoreCase) || pattern.Contains("footwear", StringComparison.OrdinalIgnoreCase);

    private static bool HasSubject(string scene, string pattern) =>
        Regex.IsMatch(scene, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps only avoid terms that describe prompt text or begin with one of the listed anatomy,
    /// duplicate, overlay, blur or scale phrases, then adds project_avoid unconditionally. Because
    /// SplitAvoid has already removed negation prefixes, "no extra fingers" arrives as "extra
    /// fingers" and matches.
    /// </summary>
    internal static string[] StartImageAvoid(ProjectDocument project, string scene) =>
        AvoidTerms(project, scene)
            .Where(term => Regex.IsMatch(term, StartImagePromptText, RegexOptions.IgnoreCase) || Regex.IsMatch(term, @"(?ix)^
            (?:
                (?:distorted|mutilated|melted|misplaced|fused|deformed|blurry)\s+
                    (?:distant\s+)?(?:faces?|facial\s+features|anatomy|eyes|mouths|bodies|hands)
                | (?:disproportionate|floating)\s+bodies
                | (?:incorrect|unnatural)\s+body\s+proportions
                | (?:oversized|undersized|duplicat(?:e|ed)|extra)\s+heads?
                | (?:extra|unnatural)\s+(?:limbs|fingers)
                | malformed\s+hands
                | (?:duplicat(?:e|ed)|unintended\s+extra|extra)\s+(?:people|person|characters?|balls?)
                | (?:(?:handheld|headset|wireless)\s+)?microphones?(?:\s+stands?)?
                | subtitles|captions|watermarks?|text\s+overlays|invented\s+glyphs|visual\s+artifacts
                | doppelte\s+(?:Bälle|Köpfe|Personen)|zusätzliche\s+(?:Gliedmaßen|Finger|Personen)
                | deformierte\s+(?:Gesichter|Hände|Körper)|Untertitel|Wasserzeichen
                | Textüberlagerungen|erfundene\s+Schriftzeichen|verzerrte\s+Trikotbeschriftung
                | Unschärfe|Bewegungsunschärfe|unscharfe\s+(?:Gesichter|Texturen|Bilder)
                | niedrige\s+Auflösung|verschmierte\s+Texturen|blurry\s+(?:images?|textures?)|motion\s+blur|low\s+resolution
                | falscher\s+Größenmaßstab\s+von\s+Personen|unrealistische\s+Körperproportionen
                | Personen\s+in\s+unrealistischen\s+Größen
            )\b"))
            .Concat(SplitAvoid(JsonValues.Text(project.Data, "project_avoid")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Looks up the plan's segment by Index, and First throws if none matches. With lip-sync,
    /// singing and mouth terms are dropped so they do not forbid the required mouth motion. With
    /// the director camera on, background-change terms become one location-replacement term, so the
    /// parallax the move causes is not excluded.
    /// </summary>
    public string VideoAvoid(ProjectDocument project, RenderPlan plan)
    {
        Segment segment = project.Segments.First(s => s.Index == plan.Index);
        IEnumerable<string> terms = AvoidTerms(project, segment.Scene).Where(term =>
            !plan.LipSync || !Regex.IsMatch(term,
                @"(?:\b(?:singing|sing|singen|singbewegungen|speaking|sprechen|lip.?sync|lippen(?:bewegungen|synchronisation)|moving lips|mouth movements?|closed mouth|still lips|geschlossener mund)\b)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        if (JsonValues.Flag(segment.Data["camera_director"], "enabled", false))
            terms = terms.Select(term => Regex.IsMatch(term.Trim(),
                "^(?:altered backgrounds or environments|changing backgrounds or environments|changing backgrounds|changing background|Hintergrund/Ort/Szene nicht ändern|Hintergrundwechsel)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                ? "unrequested replacement of the physical location or set"
                : term);
        return string.Join(", ", terms);
    }

    /// <summary>
    /// Turns a comma-separated avoid list into positive continuity sentences plus a remaining "In
    /// keinem Bild zeigen" list. Door, basket and jersey rules apply only when the scene mentions
    /// that subject. Identity and microphone rules are skipped for scenes without people. Example:
    /// "Flimmern, Untertitel, Hund" yields the stability sentence, the overlay sentence and "In
    /// keinem Bild zeigen: Hund".
    /// </summary>
    public static string WithVideoAvoid(string prompt, string avoid, string scene = "")
    {
        var terms = avoid.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        bool hasDoor = HasSubject(scene, @"\b(?:Tür\w*|door\w*|doorway)\b");
        bool hasBasket = HasSubject(scene, @"\b(?:Korb\w*|Korbbügel|Korbgriff|basket\w*)\b");
        bool hasJersey = HasSubject(scene, @"\b(?:Trikot\w*|Teamfarben|team\s+colou?rs?|uniform\w*)\b");
        var result = new StringBuilder(prompt);
        foreach (var (pattern, instruction) in H3ContinuityRules)
        {
            if (pattern.StartsWith("mehrere Türen", StringComparison.Ordinal) && !hasDoor) continue;
            if (pattern == "schwebender Korbgriff" && !hasBasket) continue;
            if (pattern == "Trikotwechsel|wechselnde Teamfarben" && !hasJersey) continue;
            string[] known = pattern.Split('|');
            if (LocationMemory.ExplicitlyNoPeople(scene) &&
                (pattern.StartsWith("Identitätswechsel", StringComparison.Ordinal) || pattern.StartsWith("Mikrofone", StringComparison.Ordinal)))
                continue;
            // Several matching terms still append their instruction only once, because RemoveAll
            // returns the count and removes all of them in one pass.
            if (terms.RemoveAll(term => known.Contains(term, StringComparer.OrdinalIgnoreCase)) > 0)
                result.AppendLine().Append(instruction);
        }
        // Terms for absent subjects are dropped next, and then terms covered by VisualAvoidRules,
        // because Build already states those positively.
        terms.RemoveAll(term => IsAbsentSubjectAvoid(term, scene));
        terms.RemoveAll(term => VisualAvoidRules.Any(rule => MatchesVisualRule(term, rule.Pattern)));
        if (terms.Count > 0)
            result.AppendLine().Append("In keinem Bild zeigen: ").Append(string.Join(", ", terms));
        return result.ToString();
    }

    /// <summary>
    /// Returns true when a term names a subject the scene lacks: basket, door or hinge, shoe or
    /// foot, jersey, guitar, or poster (which needs both a poster and a window in the scene). Terms
    /// about human anatomy or clothes on cats return true when the scene does mention a cat.
    /// </summary>
    private static bool IsAbsentSubjectAvoid(string term, string scene)
    {
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        bool Has(string pattern) => Regex.IsMatch(scene, pattern, options);

        if (Regex.IsMatch(term, @"\b(?:Korb\w*|Korbbügel|Korbgriff|basket\w*)\b", options) && !Has(@"\b(?:Korb\w*|Korbbügel|Korbgriff|basket\w*)\b"))
            return true;
        if (Regex.IsMatch(term, @"\b(?:Tür\w*|door\w*|doorway|Scharniere?)\b", options) && !Has(@"\b(?:Tür\w*|door\w*|doorway|Scharniere?)\b"))
            return true;
        if (Regex.IsMatch(term, @"\b(?:Schuh\w*|Stiefel\w*|Füße|Fuß|footwear|shoes?|boots?)\b", options) && !Has(@"\b(?:Schuh\w*|Stiefel\w*|Füße|Fuß|footwear|shoes?|boots?)\b"))
            return true;
        if (Regex.IsMatch(term, @"\b(?:Trikot\w*|Teamfarben|uniform\w*|team\s+colou?rs?)\b", options) && !Has(@"\b(?:Trikot\w*|Teamfarben|uniform\w*|team\s+colou?rs?)\b"))
            return true;
        if (Regex.IsMatch(term, @"\b(?:Gitarre\w*|guitars?)\b", options) && !Has(@"\b(?:Gitarre\w*|guitars?)\b"))
            return true;
        if (Regex.IsMatch(term, @"\b(?:Poster\w*|posters?)\b", options) &&
            (!Has(@"\b(?:Poster\w*|posters?)\b") || !Has(@"\b(?:Fenster\w*|windows?)\b")))
            return true;
        if (Has(@"\b(?:Katze\w*|Katzen\w*|Kater\w*|cat\w*|kitten|feline)\b") &&
            Regex.IsMatch(term, @"(?:menschliche\s+Anatomie.*Katz|Kleidung\s+bei\s+Katz|human\s+anatomy.*cat|clothes?\s+on\s+cats?)", options))
            return true;
        return false;
    }

    /// <summary>
    /// Starts from the given avoid list, or from VideoAvoid when it is null, and appends fixed
    /// groups: no-people terms, spatial terms when zones are locked (with microphone terms for
    /// singing without a microphone), extras terms when sequence continuity forbids them and no
    /// choir is visible, each active role's forbidden props, and a generic artefact list. Speech
    /// terms are appended only when there is no lip-sync, no silent-mouth flag and no scene audio.
    /// </summary>
    public string Negative(ProjectDocument p, RenderPlan plan, string? videoAvoid = null)
    {
        string negative = videoAvoid ?? VideoAvoid(p, plan);
        Segment segment = p.Segments.First(s => s.Index == plan.Index);
        if (LocationMemory.ExplicitlyNoPeople(segment.Scene))
            negative += ", people, person, bystanders, crowd, human faces";
        if (JsonValues.Flag(segment.Data, "lock_spatial_zones", true))
        {
            negative += ", unintended teleportation, characters crossing walls or safety barriers, camera jumping across boundaries, unmotivated location change";
            if (SpatialBlocking.IsSingingWithoutMicrophone(segment.Scene))
                negative += ", microphone, microphone stand, handheld microphone, headset microphone";
        }
        // Continuity is read by list position, not by Index, so a plan whose segment is missing
        // from the list skips the extras group.
        int rowIndex = p.Segments.ToList().FindIndex(s => s.Index == plan.Index);
        if (rowIndex >= 0)
        {
            JsonObject continuity = SequenceContinuity.Read(p, rowIndex);
            if (SequenceContinuity.IsEnabled(continuity) && !JsonValues.Flag(continuity, "allow_extras", false) && !JsonValues.Flag(segment.Data, "choir_visible", false))
                negative += ", extra people, background people, bystanders, crowd, additional faces, duplicate protagonist";
        }
        foreach (var role in ActiveRoleRules(p, segment, plan))
            foreach (string prop in ForbiddenProps(role))
                negative = negative + ", " + prop;
        bool silentMouth = JsonValues.Flag(segment.Data, "silent_mouth_protagonists", false) || JsonValues.Flag(segment.Data, "silent_mouth_extras", false);
        return negative + ", duplicate person, identity drift, deformed face, unwanted text, watermark, fade in, fade out, crossfade, freeze frame, letterbox, pillarbox, shrinking image window" +
            (!plan.LipSync && !silentMouth && !SceneAudio.Enabled(segment) ? ", singing, speaking, moving lips" : "");
    }
}
