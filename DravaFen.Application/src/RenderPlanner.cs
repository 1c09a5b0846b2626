/*
 * Turns one segment of a project into a RenderPlan. It works out, in order, whether lip sync
 * applies, the cast of figures 1 and 2, the voice targets and their audio files, the renderer, the
 * camera, the resolution and the seed. Any conflicting setting stops planning with an
 * InvalidDataException carrying a German message; the setup is never quietly changed. The local
 * functions Audio and Offset read the song path from a variable that is only set partway through,
 * so they are called only after that point. With forImage set, the lip-sync, renderer,
 * continuation and CrossView checks are all skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed class RenderPlanner
{
    public RenderPlan Build(ProjectDocument project, int index, bool fresh,
        bool forImage = false)
    {
        var segments = project.Segments;
        // The index is used directly, so an index out of range throws before validation. Start
        // must be finite and non-negative, and duration must be finite and positive.
        var s = segments[index];
        if (!double.IsFinite(s.Start) || !double.IsFinite(s.Duration)
            || s.Start < 0 || s.Duration <= 0)
            throw new InvalidDataException("Ungültige Segmentzeiten.");
        var voices = new List<VoiceGuide>();
        string song = "";
        // Voice 1 uses its vocal file if it exists, otherwise the song. Voice 2 tries its own
        // file, then voice 1's, then the song. The choir path is returned without an existence
        // check, because that is checked later. Any other target gives an empty path.
        string Audio(string target) => target switch
        {
            "1" => project.Asset("vocal") is var vocal && File.Exists(vocal) ? vocal : song,
            "2" => project.Asset("vocal2") is var two && File.Exists(two)
                ? two
                : project.Asset("vocal") is var fallback && File.Exists(fallback)
                    ? fallback : song,
            "choir" => project.Asset("vocal_choir"),
            _ => ""
        };
        // The song is the time base, so it has no offset. Every other file reads the offset key
        // for its target, and unknown targets read the voice 1 key. Voice 2 keeps its own key even
        // when it has fallen back to voice 1's file.
        double Offset(string target, string selected) => selected == song ? 0 :
            JsonValues.Number(project.Data,
                target == "1" ? "vocal_offset"
                : target == "2" ? "vocal2_offset"
                : target == "choir" ? "vocal_choir_offset" : "vocal_offset", 0);
        bool explicitlyNoPeople = LocationMemory.ExplicitlyNoPeople(s.Scene);
        var automaticRoles = AutomaticSceneRoles.Enabled(project, s);
        var automaticCast = automaticRoles ? AutomaticSceneRoles.Names(project, s) : null;
        // Ein von Hand geleerter Hauptbesatz darf niemals als Altfall wieder
        // die ganze Bibliothek anfordern. Nur ein fehlender Rollensatz gilt als
        // Altprojekt.
        bool noCast = automaticCast is { Count: 0 };
        // Instrumentale Teile, Intros und Soli schalten LipSync ab, außer der
        // Nutzer hat es ausdrücklich aktiviert.
        bool musicOnlyPart = DravaFen.Domain.JsonValues.Text(s.Data, "music_kind", "")
            .Equals("instrumental", StringComparison.OrdinalIgnoreCase)
            || DravaFen.Domain.JsonValues.Text(s.Data, "music_kind", "")
                .Equals("intro", StringComparison.OrdinalIgnoreCase)
            || DravaFen.Domain.JsonValues.Text(s.Data, "song_part", "")
                .Contains("solo", StringComparison.OrdinalIgnoreCase)
            || DravaFen.Domain.JsonValues.Text(s.Data, "song_part", "")
                .Contains("instrumental", StringComparison.OrdinalIgnoreCase)
            || (s.Data["story_scene"] is not null
                && DravaFen.Domain.JsonValues.Text(s.Data, "song_part", "")
                    .Equals("Musik", StringComparison.OrdinalIgnoreCase));
        bool userOverride = DravaFen.Domain.JsonValues.Flag(
            s.Data, "lipsync_user_override", false);
        // Lip sync needs the segment flag. For instrumental, intro, solo or story music parts it
        // also needs the user override.
        bool effectiveLipSync = s.LipSync && (!musicOnlyPart || userOverride);
        // The cast starts empty when the scene explicitly has no people or the automatic roles
        // came out empty. Otherwise it is a new list copied from the segment, so adding figures
        // does not change s.Cast.
        var cast = explicitlyNoPeople || noCast
            ? new List<int>() : s.Cast.ToList();
        // Older projects only name persons in rollen_namen. Each distinct, non-blank name is
        // matched against the library, ignoring case, and is mapped back to figure 1 or 2 through
        // role_profiles.
        if (!explicitlyNoPeople && !noCast && cast.Count == 0
            && s.Data["rollen_namen"] is JsonArray scenePersons)
        {
            var library = (project.Data["character_library"] as JsonArray
                ?? new JsonArray()).OfType<JsonObject>();
            var requested = scenePersons.OfType<JsonValue>()
                .Select(n => n.TryGetValue<string>(out var value) ? value : "")
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var name in requested)
            {
                var role = library.FirstOrDefault(r =>
                    string.Equals(JsonValues.Text(r, "name", ""), name,
                        StringComparison.OrdinalIgnoreCase));
                if (role is null) continue;
                foreach (var target in new[] { 1, 2 })
                {
                    // A figure is added only if its profile's library_role_id equals the role id
                    // and its hero image exists. Without role_profiles the compared value is null,
                    // which never matches.
                    if (string.Equals(
                            project.Data["role_profiles"] is { } profiles
                                ? JsonValues.Text(profiles[target.ToString()],
                                    "library_role_id", "")
                                : null,
                            JsonValues.Text(role, "id", ""),
                            StringComparison.OrdinalIgnoreCase)
                        && File.Exists(project.Asset(target == 1 ? "hero" : "hero2")))
                    {
                        if (!cast.Contains(target)) cast.Add(target);
                    }
                }
            }
        }
        // Uses the automatic names when they are enabled, otherwise the distinct non-blank
        // rollen_namen entries, otherwise an empty set.
        var sceneCast = automaticCast ?? (s.Data["rollen_namen"] as JsonArray is { } legacyCast
            ? legacyCast.OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var name) ? name : "")
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : Array.Empty<string>());
        // A segment without voices defaults to voice 1.
        var voiceSource = s.Voices.Count > 0 ? s.Voices : new[] { "1" };
        // When the piano is reserved, voice 2 is folded into voice 1. For example, ["1","2"]
        // becomes ["1"].
        var targets = InstrumentSync.PianoReserved(project, s)
            ? voiceSource.Select(t => t == "2" ? "1" : t).Distinct().ToArray()
            : voiceSource;
        // With automatic roles, a singer name for voice 1 is enough. Otherwise it covers the older
        // case of an empty cast, exactly one scene name and only voice 1 as target.
        var namedLead = !explicitlyNoPeople && effectiveLipSync
            && (automaticRoles
                ? AutomaticSceneRoles.SingerName(project, s, "1") is not null
                : (cast.Count == 0 && sceneCast.Count == 1 && targets.SequenceEqual(new[] { "1" })))
            && (!musicOnlyPart || userOverride);
        // In this mode namedLead already requires an empty cast, so figure 1 cannot be added
        // twice. Any non-null approved entry counts.
        if (!automaticRoles && namedLead && File.Exists(project.Asset("hero"))
            && project.Data["role_profiles"]?["1"]?["approved"] is not null)
            cast.Add(1);
        // Audio falls back to this path, and Offset compares against it.
        song = project.Asset("song");
        // An emptied cast leaves only the choir or other targets.
        if (noCast)
            targets = targets.Where(target => target is not "1" and not "2").ToArray();
        // The choir is dropped when its file is missing, so it never causes an error by itself.
        if (!File.Exists(project.Asset("vocal_choir")))
            targets = targets.Where(target => target != "choir").ToArray();
        // Each target needs both an assigned or visible singer and an existing audio file; unknown
        // targets always fail. All on an empty list is true, so the guide below also checks that
        // the list is not empty.
        var hasAll = targets.All(target => target switch
        {
            "choir" => JsonValues.Flag(s.Data, "choir_visible", false)
                && File.Exists(Audio(target)),
            "1" => automaticRoles
                ? namedLead && File.Exists(Audio(target))
                : (cast.Contains(1) || namedLead) && File.Exists(Audio(target)),
            "2" => automaticRoles
                ? AutomaticSceneRoles.SingerName(project, s, "2") is not null
                    && File.Exists(Audio(target))
                : cast.Contains(2) && File.Exists(Audio(target)),
            _ => false
        });
        // With no targets left, hasAll is true, so nothing is thrown and the segment renders
        // without a voice guide.
        var guide = !explicitlyNoPeople && effectiveLipSync
            && !forImage && targets.Count > 0 && hasAll;
        // The message can list targets without a singer and targets without a file, or both. Each
        // part is left out when its list is empty.
        if (!explicitlyNoPeople && effectiveLipSync && !forImage && !hasAll)
        {
            var missingPerson = string.Join(", ",
                targets.Where(target => automaticRoles
                    ? target switch
                    {
                        "1" => !namedLead,
                        "2" => AutomaticSceneRoles.SingerName(project, s, "2") is null,
                        "choir" => !JsonValues.Flag(s.Data, "choir_visible", false),
                        _ => true
                    }
                    : target switch
                    {
                        "1" => !cast.Contains(1) && !namedLead,
                        "2" => !cast.Contains(2),
                        "choir" => !JsonValues.Flag(s.Data, "choir_visible", false),
                        _ => true
                    }));
            var missingFile = string.Join(", ", targets
                .Where(target => !File.Exists(Audio(target))));
            throw new InvalidDataException(
                "LipSync konnte nicht aktiviert werden. "
                + (missingPerson.Length > 0
                    ? $"Nicht zugewiesene Stimme(n): {missingPerson}. " : "")
                + (missingFile.Length > 0
                    ? $"Audiodatei fehlt für: {missingFile}. " : "")
                + "Die fest zugewiesene Sängerrolle muss in diesem Segment enthalten sein. "
                + "Für Sänger Figur 1 'Vocal – Figur 1' unter Quellen zuweisen; "
                + "nur wenn dort keine Datei vorhanden ist, wird der Song benutzt.");
        }
        // Adds one guide per target, with the file chosen by Audio and the offset that belongs to
        // it.
        if (guide)
            foreach (var target in targets)
            {
                var selected = Audio(target);
                voices.Add(new(target, selected, Offset(target, selected)));
            }
        // An empty renderer setting falls back to the default renderer name.
        var renderer = string.IsNullOrWhiteSpace(s.Renderer) ? "Fast H3" : s.Renderer;
        // Image renders skip these renderer limits.
        if (!forImage && renderer == "LTX 2.5")
        {
            if (s.EndImage.Length > 0)
                throw new InvalidDataException("LTX 2.5 unterstützt in dieser Vorlage ein Startbild. Für ein festes Endbild LTX 2.3 wählen oder das Endbild entfernen.");
            if (voices.Count > 1)
                throw new InvalidDataException("LTX 2.5 unterstützt eine LipSync-Stimme pro Segment. Für getrennte Stimmen Ref2VA wählen.");
        }
        // Several voices on the default renderer stop the render. There is no automatic switch to
        // another renderer.
        if (guide && voices.Count > 1 && renderer == "Fast H3")
            throw new InvalidDataException(
                "Fast H3: Der aktuelle Video-Workflow unterstützt nur eine LipSync-Stimme pro Segment. "
                + "Für Sänger und Chor gleichzeitig ist ein separater, geprüfter Mehrstimmen-Workflow nötig. "
                + "Es erfolgt KEIN automatischer Wechsel zu Ref2VA. Bis dahin die beiden Aufnahmen getrennt rendern "
                + "oder Ref2VA ausdrücklich selbst wählen.");
        // Eine Fortsetzung muss mit demselben Modell gerendert werden wie das
        // vorherige Segment.
        if (!forImage && index > 0 && segments[index - 1].ContinueNext)
        {
            var previousRenderer = DravaFen.Domain.JsonValues.Text(
                segments[index - 1].Data, "effective_renderer", "");
            // The check applies only when the previous segment recorded an effective renderer. The
            // comparison is case-sensitive.
            if (previousRenderer.Length > 0
                && !string.Equals(previousRenderer, renderer, StringComparison.Ordinal))
                throw new InvalidDataException(
                    $"Fortsetzung: Vorheriges Segment wurde mit '{previousRenderer}' gerendert, "
                    + $"dieses Segment ist auf '{renderer}' eingestellt. "
                    + "Vor dem Modellwechsel einen Schnitt setzen oder für die Fortsetzung "
                    + "dasselbe Modell wählen.");
        }
        var camera = CameraPlan.Effective(segments, index);
        // Ein gezeichneter Kamerapfad ersetzt den Kameramodus des Segments.
        var director = s.Data["camera_director"];
        // A drawn route switches off the segment's own, geometric and animated-source camera modes
        // on a copy of the plan.
        if (JsonValues.Flag(director, "enabled", false)
            && DrawnCameraPath.Read(director?["drawn_path"]).HasRoute)
            camera = camera with { Enabled = false, Geometric = false, AnimatedSource = false };
        if (!forImage && camera.CrossView && renderer != "LTX 2.3 IA2V")
            throw new InvalidDataException(
                "CrossView benötigt LTX 2.3. Mehrere Vocalspuren benötigen Ref2VA; Kameramodus für dieses Segment anpassen.");
        // Echte CrossView-Grenzen vor dem Rendern.
        if (!forImage && camera.CrossView && !camera.WithinBounds)
            throw new InvalidDataException(
                $"CrossView-Grenze überschritten: Umrundung ±45°, Neigung -20° bis +30°, Abstand 75–125% des Starts.");
        // A stored size that does not fit an int, or is NaN, throws an OverflowException here.
        var width = checked((int)JsonValues.Number(project.Data, "width", 1280));
        var height = checked((int)JsonValues.Number(project.Data, "height", 720));
        // For example, 1279×720 is rejected because the width is odd.
        if (width < 64 || height < 64 || width % 2 != 0 || height % 2 != 0)
            throw new InvalidDataException(
                "Auflösung muss gerade Pixelmaße ab 64 haben.");
        if (renderer == "Fast H3"
            && JsonValues.Flag(s.Data, "h3_face_quality", false)
            && height < 1080)
        {
            // Gesichtsqualität rendert mit 1080 Zeilen; die Breite folgt dem
            // Seitenverhältnis und bleibt gerade.
            width = checked((int)Math.Round(width / (double)height * 540) * 2);
            height = 1080;
        }
        // A fresh render always draws a new seed. Otherwise the stored seed is used, with any
        // fraction cut off, and a random one is taken only if none is stored.
        long seed = fresh
            ? Random.Shared.NextInt64(1, 4503599627370496L)
            : (long)JsonValues.Number(s.Data, "seed", Random.Shared.NextInt64(1, 4503599627370496L));
        // With automatic roles and no voice guide, the plan carries no cast. The last argument
        // marks a continuation of the previous segment.
        return new(s.Index, renderer, guide, voices,
            automaticRoles && !guide ? Array.Empty<int>() : cast.ToArray(), width, height,
            s.Start, s.Duration, seed, Guid.NewGuid().ToString("N"),
            camera, index > 0 && segments[index - 1].ContinueNext);
    }
}
