/*
 * Keeps a per-project library of reusable filming locations and turns it into scene prompt text.
 * Scan reads the "ORT" line of each segment's scene and reduces it to a location group and an id
 * slug. It adds any unknown group as an unapproved entry with default architecture, zones and
 * limits, then stamps the id, an inferred zone and the location prompt switch onto the segment.
 * At render time, ResolveForSegment and PrepareForRender refuse unapproved places and manage an
 * automatically set reference image. Prompt then assembles the place's architecture, zones,
 * extras and limits, with rewrites chosen by keywords in the scene.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Durable user-confirmed real locations. Stable floor, seating, barriers and allowed camera zones must not be rediscovered per clip.</summary>
public static class LocationMemory
{
    /// <summary>
    /// Shared zone text for every sports group except ice hockey, which has its own in
    /// DefaultZones. LocationField also compares stored values against it to blank a sports text
    /// left on a non-sports place.
    /// </summary>
    const string SportZones = "Spielfläche: nur aktive Sportler/Schiedsrichter. Zuschauertribünen: Fans und singender Chor. Sänger im Zuschauer- oder freigegebenen Performancebereich, niemals automatisch mitten im laufenden Spiel. Kameraposition innerhalb der ausdrücklich gewählten Zone.";
    /// <summary>
    /// Shared limits text, used the same way as SportZones by DefaultForbidden and LocationField.
    /// </summary>
    const string SportForbidden = "Keine Spieler im Fanblock; kein Sänger als Sportspieler. Keine Teleportation zwischen Spielfeld und Zuschauerraum, keine unerwartete Änderung der Tribünen oder Teamfarben.";
    /// <summary>
    /// Accepts "ORT: value", "ORT:" with the value on the next line, or "ORT" alone followed by the
    /// value on the next line, and captures that one value line without trailing blanks; for
    /// example "ORT: Eisbahn am See" yields "Eisbahn am See".
    /// </summary>
    static readonly Regex Ort = new(@"(?im)^[ \t]*ORT[ \t]*(?::[ \t]*(?:\r?\n[ \t]*)?|\r?\n[ \t]*)([^\r\n]+?)[ \t]*\r?$", RegexOptions.Compiled);

    public static JsonArray Entries(ProjectDocument project)
    {
        // The array is created and stored lazily, so entries added to the returned array are part
        // of the project data without a separate write back.
        if (project.Data["location_library"] is JsonArray existing) return existing;
        var created = new JsonArray();
        project.Data["location_library"] = created;
        return created;
    }

    /// <summary>
    /// Returns an empty string when the scene is null or has no ORT line, and callers treat an
    /// empty string as "no location".
    /// </summary>
    public static string LocationName(string? scene)
        => Ort.Match(scene ?? "") is { Success: true } m ? m.Groups[1].Value.Trim() : "";

    static string Group(string raw)
    {
        // The first matching keyword wins, so the order matters: "Eishockey-Halle" becomes
        // Eishockeyarena before the generic "halle" words can apply.
        var l = raw.ToLowerInvariant();
        if (Regex.IsMatch(l, "eishockey|eisbahn|eisfläche|eis-arena|ice rink|hockey")) return "Eishockeyarena";
        if (Regex.IsMatch(l, "fußball|fussball|football|rasen|fußballstadion")) return "Fußballstadion";
        if (Regex.IsMatch(l, "basketball")) return "Basketballhalle";
        if (Regex.IsMatch(l, "handball")) return "Handballhalle";
        if (Regex.IsMatch(l, "volleyball")) return "Volleyballhalle";
        if (Regex.IsMatch(l, "sporthalle|turnhalle|hallenboden|mehrzweck")) return "Sporthalle";
        // Non-sports names keep only the text before the first comma or semicolon, so "Altstadt,
        // Marktplatz bei Nacht" groups as "Altstadt".
        return raw.Split(',', ';')[0].Trim();
    }
    static string Slug(string name)
        => Regex.Replace(name.ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss"), "[^a-z0-9]+", "_").Trim('_');

    public static JsonObject? Find(ProjectDocument project, string id)
        => Entries(project).OfType<JsonObject>().FirstOrDefault(o => string.Equals(o.Text("id"), id, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<JsonObject> Scan(ProjectDocument project)
    {
        var arr = Entries(project);
        foreach (var segment in project.Segments)
        {
            var raw = LocationName(segment.Scene);
            if (raw.Length == 0) continue;
            var group = Group(raw);
            var id = Slug(group);
            // A name with no letters or digits gives an empty slug; such segments get no entry and
            // no location_id.
            if (id.Length == 0) continue;
            if (Find(project, id) is null)
                arr.Add(new JsonObject { ["id"] = id, ["name"] = group, ["architecture"] = DefaultArchitecture(group), ["zones"] = DefaultZones(group), ["extras"] = "", ["prohibited"] = DefaultForbidden(group), ["reference_image"] = "", ["approved"] = false });
            // The id is written on every scan even for known places, but a zone the user already
            // set is kept.
            segment.Data["location_id"] = id;
            if (segment.Data.Text("location_zone").Length == 0)
                segment.Data["location_zone"] = InferZone(segment.Scene);
            // The detected place's Prompt joins the segment's render prompt (PromptComposer);
            // a value the segment already stores is kept.
            segment.Data["location_text_prompt_enabled"] ??= true;
        }
        // Returns a snapshot copy; adding to it does not change the library.
        return arr.OfType<JsonObject>().ToArray();
    }

    public static JsonObject? ResolveForSegment(ProjectDocument project, Segment segment)
    {
        // The current ORT line takes precedence over the stored location_id, so an edited scene
        // resolves to its new place once that place exists; otherwise the id saved by an earlier
        // Scan is used.
        var name = LocationName(segment.Scene);
        if (name.Length > 0)
        {
            var place = Find(project, Slug(Group(name)));
            if (place is not null) return place;
        }
        return Find(project, segment.Data.Text("location_id"));
    }

    public static void PrepareForRender(ProjectDocument project, Segment segment)
    {
        var place = ResolveForSegment(project, segment);
        if (place is null) return;
        // Unapproved places stop the render with an exception instead of producing unconfirmed
        // location prompts.
        if (!place.Flag("approved")) throw new InvalidOperationException($"Location '{place.Text("name")}' ist noch nicht freigegeben. Bitte im Reiter Location Architektur, Zonen und Kulisse prüfen.");
        var id = place.Text("id");
        segment.Data["location_id"] = id;
        if (segment.Data.Text("location_zone").Length == 0)
            segment.Data["location_zone"] = InferZone(segment.Scene);
        // An image is cleared only when the scene asks for no people and the current reference is
        // exactly the one this location set automatically, so a reference chosen by hand survives.
        if (ExplicitlyNoPeople(segment.Scene) && segment.Data.Text("location_auto_reference") == id && segment.SceneReference == place.Text("reference_image"))
        {
            segment.SceneReference = ""; segment.Data["location_auto_reference"] = "";
        }
        var reference = place.Text("reference_image");
        // The reference is applied only when the segment opted in and the scene is not explicitly
        // empty of people.
        if (reference.Length > 0 && segment.Data.Flag("location_auto_image_enabled") && !ExplicitlyNoPeople(segment.Scene))
        {
            // A missing file throws before anything is assigned, so the segment never points at a
            // path that does not exist.
            if (!File.Exists(project.Resolve(reference))) throw new FileNotFoundException("Das bestätigte Ortsreferenzbild fehlt.", project.Resolve(reference));
            // A reference is only filled when the segment has none or when it was filled earlier
            // from this same location, which lets a changed place image propagate without
            // replacing a reference chosen by hand.
            if (segment.SceneReference.Length == 0 || segment.Data.Text("location_auto_reference") == id)
            {
                segment.SceneReference = reference;
                segment.Data["location_auto_reference"] = id;
            }
        }
    }

    public static bool ExplicitlyNoPeople(string? scene)
        => Regex.IsMatch(scene ?? "", @"(?im)\b(?:keine|ohne)[ \t]+(?:personen|menschen|figuren)(?:[ \t]+(?:im Bild|in der Szene|zu sehen|sichtbar))?[ \t]*(?=[.!?;]|$|(?:und|oder)\s+(?:kein\w*|ohne)\s)|\b(?:menschenleer(?:e[rsnm]?)?|unbesetztes[ \t]+stadion|leere[rs]?[ \t]+(?:fußball)?stadion)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Prompt(ProjectDocument project, Segment segment)
    {
        var place = ResolveForSegment(project, segment);
        // Unresolved or unapproved places add nothing to the prompt.
        if (place is null || !place.Flag("approved")) return "";
        var b = new StringBuilder();
        b.AppendLine("Gleicher realer Schauplatz bei wiederkehrenden Einstellungen: " + place.Text("name") + ". Architektur räumlich unverändert beibehalten.");
        var architecture = place.Text("architecture");
        // A scene ruling out seats swaps the seating phrase; only the ice hockey default contains
        // that phrase, so edited or other architectures stay unchanged.
        if (Regex.IsMatch(segment.Scene, "keine (?:sichtbaren? )?sitz(?:plätze|schalen)", RegexOptions.IgnoreCase))
            architecture = architecture.Replace("aufsteigenden Sitztribünen", "aufsteigenden Stehtribünen ohne Sitzschalen");
        b.AppendLine("Architektur des Schauplatzes: " + architecture);
        // An empty scene returns right after the architecture lines, so zones, extras, limits and
        // the actor zone never bring people back in.
        if (ExplicitlyNoPeople(segment.Scene)) { b.AppendLine("Der Ort ist vollständig menschenleer. Ausschließlich der im Szenenprompt beschriebene Raum und die Kamerabewegung sind sichtbar."); return b.ToString(); }
        var zones = Zones(place);
        if (SpatialBlocking.CameraOnIce(segment.Scene))
        {
            // Only the first "ZONE KAMERA:" sentence, up to its first period, is replaced, so the
            // other zones of the stored text stay as written.
            zones = Regex.Replace(zones, @"ZONE KAMERA\s*:[^.]*\.", "ZONE KAMERA: Kamera befindet sich auf der Eisfläche vor dem Schutzglas und filmt zum Zuschauerbereich. Sie bleibt auf dem Eis.", RegexOptions.IgnoreCase);
            b.AppendLine("Kamera: Eisfläche vor der Bande, auf die Fans hinter dem Glas gerichtet. Viertelkreis nur innerhalb der Eisfläche, keine Fahrt auf den Sänger zu.");
        }
        if (!string.IsNullOrWhiteSpace(zones)) b.AppendLine("Räumliche Anordnung: " + zones);
        var extras = place.Text("extras");
        // A blue and white scene replaces the stored extras completely instead of adding to them.
        if (Regex.IsMatch(segment.Scene, @"blau\s*[-–]\s*weiß|blauwei[ßs]|blue\s*[-–]\s*white", RegexOptions.IgnoreCase))
            extras = "Fans in Blau-Weiß wie in dieser Szene festgelegt; keine zusätzlichen erfundenen Fanlager oder dritten Mannschaften.";
        if (!string.IsNullOrWhiteSpace(extras)) b.AppendLine("Hintergrundbesetzung: " + extras);
        var forbidden = Prohibited(place);
        if (forbidden.Length > 0) b.AppendLine("Räumliche Grenzen: " + forbidden);
        // The segment's zone says where the performers stand; camera placement comes from the
        // direction text in the next line.
        if (!string.IsNullOrWhiteSpace(segment.Data.Text("location_zone"))) b.AppendLine("Aufenthaltsbereich der Darsteller (nicht Kameraposition): " + segment.Data.Text("location_zone"));
        b.AppendLine("Rollen- und Ortszonen bestimmen Aufenthaltsort der Figuren. Die ausdrücklich gewählte Regie bestimmt Kamerastandort und Fahrt. Keine räumliche Durchdringung von Barrieren.");
        return b.ToString();
    }

    public static string DefaultArchitecture(string group) => group switch
    {
        "Eishockeyarena" => "Durchgängige Eisfläche mit Markierungen, Toren und Spielerbänken; niedrige Bande, darüber transparentes Schutzglas; direkt dahinter Zuschauer- und Stehbereiche mit aufsteigenden Sitztribünen. Hallendach und Anzeigetafel. Glas niemals unmittelbar vor einer Betonwand.",
        "Fußballstadion" => "Durchgehender markierter Rasen, Tore, breite umlaufende Tribünen, Flutlicht und getrennte Innen- und Zuschauerbereiche.",
        "Sporthalle" => "Polierter Hallenboden mit konsistenten Spielfeldlinien, Sportgeräten und ringsum aufsteigenden Zuschauertribünen.",
        "Basketballhalle" => "Basketballfeld mit zwei Körben, Linien und Zuschauertribünen außerhalb des Spielfelds.",
        "Handballhalle" => "Handballspielfeld, zwei Tore, Bodenmarkierungen und Zuschauertribünen jenseits der Seitenlinien.",
        "Volleyballhalle" => "Volleyballfeld mit Netz, Linien und Zuschauertribünen außerhalb des Spielfelds.",
        _ => "Architektur, Eingänge, Fenster, Boden, Kulissen und Blickachsen bei jeder Wiederkehr unverändert behalten."
    };

    public static bool IsSportsLocation(string name)
    {
        var group = Group(name);
        return group is "Eishockeyarena" or "Fußballstadion" or "Sporthalle" or "Basketballhalle" or "Handballhalle" or "Volleyballhalle";
    }

    public static string Zones(JsonObject place) => LocationField(place, "zones", SportZones);
    public static string Prohibited(JsonObject place) => LocationField(place, "prohibited", SportForbidden);

    static string LocationField(JsonObject place, string key, string oldSportDefault)
    {
        var value = place.Text(key).Trim();
        return IsSportsLocation(place.Text("name")) || value != oldSportDefault ? value : "";
    }

    /// <summary>
    /// Ice hockey gets its own zones, including the camera zone that Prompt may rewrite; other
    /// sports share SportZones, and everything else starts empty.
    /// </summary>
    public static string DefaultZones(string group) => group == "Eishockeyarena"
        ? "ZONE EIS: nur Eishockeyspieler und Schiedsrichter. ZONE BANDE/GLAS: feste durchsichtige Trennung. ZONE ZUSCHAUER: Sänger und Fans stehen hinter dem Glas, vor bzw. in der Tribüne. ZONE KAMERA: Zuschauerbereich bei Sängeraufnahmen, Eisfläche nur bei ausdrücklich benannten reinen Sportaufnahmen."
        : IsSportsLocation(group) ? SportZones : "";

    public static string DefaultForbidden(string group) => group == "Eishockeyarena"
        ? "Keine Betonwand unmittelbar hinter der Schutzscheibe. Sänger und Fans dürfen nicht auf das Eis teleportieren oder dort stehen. Sänger trägt keine Eishockeyausrüstung. Kein automatisch erfundenes Mikrofon. Kamera durchdringt das Glas nicht."
        : IsSportsLocation(group) ? SportForbidden : "";

    static string InferZone(string? scene)
    {
        // Non-sports scenes get no inferred zone.
        if (!IsSportsLocation(LocationName(scene))) return "";
        var s = (scene ?? "").ToLowerInvariant();
        // Performer words are checked before player words, so a scene with both a "Sänger" and
        // "Spieler" is placed in the spectator area; the text is lower-cased first, so capitals in
        // the scene still match.
        if (s.Contains("sänger") || s.Contains("fans") || s.Contains("zuschauer") || s.Contains("chor")) return "Zuschauer-/Performancebereich, getrennt vom Spielfeld";
        if (s.Contains("spieler") || s.Contains("anbully") || s.Contains("puck")) return "Spielfeld; Kamera nach Sportregie";
        return "Aus ORT und REGIE abgeleitete Zone, feste Barrieren beachten";
    }
}
