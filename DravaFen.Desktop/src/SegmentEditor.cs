/*
 * Wraps one Segment as a bindable WPF view model. Properties read the segment's fields or its JSON
 * Data bag, and write back only when the value actually changes. Most writes go through Dirty to
 * set the segment back to pending, then raise change notifications for the property and every
 * label derived from it. Scene text is split into known labelled sections that can be edited as
 * separate fields and reassembled into one text, with a per-section cache that holds the latest
 * typed text until the scene changes. Once a production project is attached, role lists, post-cut
 * transitions, review state and several defaults are resolved against it; until then those
 * features fall back to segment-only values.
 */
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DravaFen.Desktop;

public sealed class SegmentEditor(Segment model, string directory = "") : Observable
{
    /// <summary>
    /// Base directory for resolving relative image paths in Thumbnail; when empty, relative paths
    /// go to Path.GetFullPath unchanged and resolve against the process working directory.
    /// </summary>
    string baseDirectory = directory;

    /// <summary>
    /// Until this is called productionProject stays null, which disables automatic roles, post-cut
    /// transitions, audio-timing memory and the unplayed-render flag; no notifications are raised
    /// here, so bound labels pick up the change only on a later Refresh or property change.
    /// </summary>
    public void EnableProductionPromptRoleSync(ProjectDocument project) => productionProject = project;

    public string ActiveRolesSummary
    {
        get
        {
            // Stored names come from rollen_namen; non-string and blank entries are skipped, and a
            // missing or non-array node yields an empty list.
            var names = (Model.Data["rollen_namen"] as JsonArray ?? new())
                .OfType<JsonValue>().Select(n => n.TryGetValue<string>(out var value) ? value : "")
                .Where(n => !string.IsNullOrWhiteSpace(n));
            // Derived chips never overwrite the stored cast when automatic
            // role selection is off; a manual role-name list must stay intact.
            if (productionProject is not null && AutoAllRoles)
                names = AutomaticSceneRoles.Names(productionProject, Model);
            return "Segmentrollen: " + (names.Any() ? string.Join(", ", names) : "keine fest zugewiesen (Prompt-Erkennung)");
        }
    }

    public ObservableCollection<SegmentVideoVersion> Versions { get; } = [];
    SegmentVideoVersion? selectedVersion;
    /// <summary>
    /// Transient UI state only: it is never written to Model.Data and does not mark the segment
    /// dirty.
    /// </summary>
    bool isRenderingNow;
    ProjectDocument? productionProject;

    public SegmentVideoVersion? SelectedVersion
    {
        get => selectedVersion;
        set => Set(ref selectedVersion, value);
    }

    /// <summary>
    /// A selected version's path wins; with nothing selected the segment's stored Video path is
    /// resolved against the project.
    /// </summary>
    public string SelectedVideoPath(ProjectDocument project) =>
        SelectedVersion?.Path ?? project.Resolve(Video);

    /// <summary>
    /// Rebuilds the version list and picks a selection in this order: the previously selected path
    /// (only when preserveSelection is true), then the segment's current Video, then the first
    /// version, or null when the list is empty; path matches ignore case.
    /// </summary>
    public void LoadVersions(ProjectDocument project, bool preserveSelection = false)
    {
        var previous = preserveSelection ? SelectedVersion?.Path : null;
        // Clearing first means SelectedVersion may briefly point at an item no longer in the list
        // until it is reassigned below.
        Versions.Clear();
        foreach (var version in SegmentVersions.List(project, Model))
            Versions.Add(version);
        SelectedVersion = Versions.FirstOrDefault(v => string.Equals(v.Path, previous, StringComparison.OrdinalIgnoreCase))
            ?? Versions.FirstOrDefault(v => string.Equals(v.Path, project.Resolve(Video), StringComparison.OrdinalIgnoreCase))
            ?? Versions.FirstOrDefault();
    }

    // Fallback chain: thumb → scene_reference_result → start_image.
    public string Thumbnail
    {
        get
        {
            var relative = JsonValues.Text(Model.Data, "thumb",
                JsonValues.Text(Model.Data, "scene_reference_result", Model.StartImage));
            // Rooted paths, and all paths when no directory was given, are used as they are;
            // otherwise they are combined with baseDirectory, e.g. baseDirectory "C:\proj" and "img\a.png" give
            // "C:\proj\img\a.png"; an empty value stays empty.
            return relative.Length is 0 ? ""
                : Path.GetFullPath(Path.IsPathRooted(relative) || baseDirectory.Length is 0 ? relative : Path.Combine(baseDirectory, relative));
        }
    }

    public string TransitionLabel => ContinueNext ? "Fortsetzung" : "Schnitt";

    // Planned renderer may differ from the historical/effective renderer written
    // at render time. Keep the panel's "Geplant:" line driven by the planned
    // value; this only normalises display aliases of the same plan.
    string PlannedRendererLabel => Renderer is "LTX 2.3" or "LTX 2.3 IA2V" ? "LTX 2.3" : Renderer;

    /// <summary>
    /// The is-pattern binds tighter than &amp;&amp;, so this reads FingerSync &amp;&amp; (Renderer
    /// is "Fast H3" or "Ref2VA"); with lip sync on, such a plan is labelled as a two-figure LTX 2.3
    /// run, and any other plan shows the planned renderer.
    /// </summary>
    public string LipSyncLabel => !LipSync ? "Aus"
        : FingerSync && Renderer is "Fast H3" or "Ref2VA" ? "LTX 2.3 (2/2)"
        : PlannedRendererLabel;

    public string CameraLabel => CameraDirectorEnabled ? "Aktiv" : "Aus";
    public static string[] CameraDistanceOptions => CameraDirector.Distances;
    public static string[] CameraMovementOptions => CameraDirector.Directions;
    public static string[] CameraSpeedOptions => CameraDirector.Speeds;
    public static string[] CameraPerspectiveOptions => CameraDirector.Perspectives;
    /// <summary>
    /// Setters write through this object, while getters read Model.Data["camera_director"] directly
    /// with their own defaults.
    /// </summary>
    JsonObject Director => JsonValues.Object(Model.Data, "camera_director");
    /// <summary>
    /// Re-read from JSON on every access, so it always reflects the last SetCameraPath or external
    /// change.
    /// </summary>
    public DrawnCameraPath CameraPath => DrawnCameraPath.Read(Model.Data["camera_director"]?["drawn_path"]);
    public bool HasActiveCameraPath => CameraDirectorEnabled && CameraPath.HasRoute;
    public string CameraPathLabel => CameraPath.HasRoute ? "Fahrtlinie bearbeiten …" : "Fahrtlinie zeichnen …";
    /// <summary>
    /// Without a project, or with automatic roles disabled for this segment, the routing dialog
    /// offers generic "Figur n" labels built from the cast slots; otherwise it offers the resolved
    /// scene role names.
    /// </summary>
    public IReadOnlyList<string> CameraPathRoles => productionProject is null || !AutomaticSceneRoles.Enabled(productionProject, Model)
        ? [.. Model.Cast.Select(slot => $"Figur {slot}")]
        : [.. AutomaticSceneRoles.Names(productionProject, Model)];
    public bool SetCameraPath(DrawnCameraPath path)
    {
        var value = path.Json();
        var director = Director;
        // Returns false when nothing would change: the path JSON is identical, and either it has
        // no route or the director is already enabled.
        if (JsonNode.DeepEquals(director["drawn_path"], value) && (!path.HasRoute || JsonValues.Flag(director, "enabled", false))) return false;
        director["drawn_path"] = value;
        // Drawing a route switches the director on; clearing the route leaves the enabled flag as
        // it was.
        if (path.HasRoute) director["enabled"] = true;
        Dirty();
        Changed(nameof(CameraPath)); Changed(nameof(CameraPathLabel)); Changed(nameof(HasActiveCameraPath));
        Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(CanEditRegie));
        return true;
    }

    public bool LockSpatialZones
    {
        get => JsonValues.Flag(Model.Data, "lock_spatial_zones", true);
        set
        {
            if (LockSpatialZones == value) return;
            Model.Data["lock_spatial_zones"] = value;
            Dirty(); Changed(nameof(LockSpatialZones));
        }
    }

    public bool CameraDirectorEnabled
    {
        get => JsonValues.Flag(Model.Data["camera_director"], "enabled", false);
        set
        {
            if (CameraDirectorEnabled == value) return;
            Director["enabled"] = value;
            Dirty();
            // CanEditRegie is notified because an enabled director locks the REGIE scene section.
            Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie));
        }
    }

    public bool CameraInherit
    {
        get => JsonValues.Flag(Model.Data["camera_director"], "inherit", true);
        set
        {
            if (CameraInherit == value) return;
            Director["inherit"] = value;
            // Changing inheritance in either direction switches the director on, so an explicit
            // camera choice always takes effect.
            Director["enabled"] = true;
            Dirty();
            Changed(nameof(CameraInherit)); Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie));
        }
    }

    /// <summary>
    /// Each camera choice setter stores its key and enables the director; the getters fall back to
    /// the shown defaults when the key is absent.
    /// </summary>
    public string CameraDistanceChoice
    {
        get => JsonValues.Text(Model.Data["camera_director"], "distance", "Automatisch");
        set { if (CameraDistanceChoice == value) return; Director["distance"] = value; Director["enabled"] = true; Dirty(); Changed(nameof(CameraDistanceChoice)); Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie)); }
    }

    public string CameraMovementChoice
    {
        get => JsonValues.Text(Model.Data["camera_director"], "direction", "Stillstand");
        set { if (CameraMovementChoice == value) return; Director["direction"] = value; Director["enabled"] = true; Dirty(); Changed(nameof(CameraMovementChoice)); Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie)); }
    }

    public string CameraSpeedChoice
    {
        get => JsonValues.Text(Model.Data["camera_director"], "speed", "Stillstand");
        set { if (CameraSpeedChoice == value) return; Director["speed"] = value; Director["enabled"] = true; Dirty(); Changed(nameof(CameraSpeedChoice)); Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie)); }
    }

    public string CameraPerspectiveChoice
    {
        get => JsonValues.Text(Model.Data["camera_director"], "perspective", "Augenhöhe");
        set { if (CameraPerspectiveChoice == value) return; Director["perspective"] = value; Director["enabled"] = true; Dirty(); Changed(nameof(CameraPerspectiveChoice)); Changed(nameof(CameraDirectorEnabled)); Changed(nameof(CameraLabel)); Changed(nameof(HasActiveCameraPath)); Changed(nameof(CanEditRegie)); }
    }

    public bool IsRenderingNow => isRenderingNow;
    public void SetRenderingNow(bool value)
    {
        // Rendering hides HasUnplayedRender, so both properties are notified together.
        if (isRenderingNow == value) return;
        isRenderingNow = value;
        Changed(nameof(IsRenderingNow));
        Changed(nameof(HasUnplayedRender));
    }

    public Segment Model { get; } = model;
    public int Index => Model.Index;

    public bool CanPostCutTransition {
        get {
            if (productionProject is null || ContinueNext) return false;
            var rows = productionProject.Segments;
            // A cut transition needs a hard cut, an attached project, and a following segment:
            // with five rows, Take(4) covers only the first four, so the last segment gets false,
            // and a single segment always gets false.
            return rows.Take(Math.Max(0, rows.Count - 1)).Any(row => row.Index == Index);
        }
    }

    public string PostFadeMode {
        get {
            var value = JsonValues.Text(Model.Data, "post_fade_mode", "Keine");
            // A stored fade mode takes priority over any project-level cut transition.
            if (value is "Einblenden" or "Ausblenden" or "Ein- und Ausblenden") return value;
            // Otherwise the project's transition for this segment is shown, but only where a cut
            // transition is allowed; anything unrecognised shows as "Keine".
            if (CanPostCutTransition && productionProject is not null) {
                var transition = PostProductionCutTransitions.Mode(productionProject, Model);
                if (PostProductionCutTransitions.IsTransitionMode(transition)) return transition;
            }
            return "Keine";
        }
        set {
            if (string.IsNullOrEmpty(value) || PostFadeMode == value) return;
            bool transition = PostProductionCutTransitions.IsTransitionMode(value);
            // A transition mode is refused for a segment that cannot take one, such as the last
            // segment or one that continues into the next.
            if (transition && !CanPostCutTransition) return;
            // Both keys are written so only one effect is active: a fade resets the transition to
            // Modes[0], and a transition stores "Keine" as the fade.
            Model.Data["post_fade_mode"] = value is "Einblenden" or "Ausblenden" or "Ein- und Ausblenden" ? value : "Keine";
            Model.Data["post_cut_transition"] = transition ? value : PostProductionCutTransitions.Modes[0];
            Changed(nameof(PostFadeMode));
            Changed(nameof(PostFadeDuration));
        }
    }

    bool IsPostCutEffect => PostProductionCutTransitions.IsTransitionMode(PostFadeMode);

    public string PostFadeDuration {
        get {
            var value = IsPostCutEffect && productionProject is not null
                ? PostProductionCutTransitions.Seconds(productionProject, Model)
                : JsonValues.Number(Model.Data, "post_fade_seconds", 0.75);
            // Snaps any stored seconds to the nearest of six labels using midpoints as thresholds,
            // e.g. 0.8 gives "0,75 s", 1.3 gives "1,5 s", and anything above 1.75 gives "2 s".
            return value <= 0.375 ? "0,25 s" : value <= 0.625 ? "0,5 s" : value <= .875 ? "0,75 s" : value <= 1.25 ? "1 s" : value <= 1.75 ? "1,5 s" : "2 s";
        }
        set {
            if (string.IsNullOrEmpty(value)) return;
            // Unknown labels fall back to 0.75 seconds, matching the getter's default.
            double seconds = value switch { "0,25 s" => .25, "0,5 s" => .5, "0,75 s" => .75, "1 s" => 1, "1,5 s" => 1.5, "2 s" => 2, _ => .75 };
            // The target key follows the current mode, so one dropdown edits either the fade
            // length or the cut-transition length.
            string key = IsPostCutEffect ? "post_cut_transition_seconds" : "post_fade_seconds";
            double current = IsPostCutEffect && productionProject is not null
                ? PostProductionCutTransitions.Seconds(productionProject, Model)
                : JsonValues.Number(Model.Data, key, .75);
            // A small tolerance avoids rewriting and notifying when the label maps to the value
            // already in effect.
            if (Math.Abs(current - seconds) < .001) return;
            Model.Data[key] = seconds; Changed(nameof(PostFadeDuration));
        }
    }

    public double Start
    {
        get => Model.Start;
        set
        {
            if (Model.Start == value) return;
            // Called before the change so the first remembered origin is the original Start, not
            // the new value.
            RememberAudioTiming();
            // Dirty(true) keeps csharp_audio_timing_only, so a pure timing edit stays marked as
            // timing-only.
            Model.Start = value; Dirty(true); Changed(nameof(Start));
        }
    }

    public double Duration
    {
        get => Model.Duration;
        set
        {
            if (Model.Duration == value) return;
            RememberAudioTiming();
            Model.Duration = value; Dirty(true); Changed(nameof(Duration));
        }
    }

    // Keep only the first manual audio-timing origin. Storing the intermediate
    // timing after an image/music adaptation would destroy the rollback value.
    void RememberAudioTiming() {
        // Runs only with a project and only once: any existing csharp_audio_edit_start node blocks
        // later edits from replacing it.
        if (productionProject is null || Model.Data["csharp_audio_edit_start"] is not null) return;
        Model.Data["csharp_audio_edit_start"] = Model.Start;
        // Records whether the segment was already raw_ok at the first timing edit.
        Model.Data["csharp_audio_timing_only"] = Model.Status is "raw_ok";
    }

    /// <summary>
    /// Scene text that the cached section edits belong to; a different Scene invalidates them.
    /// </summary>
    string? sceneFieldSource;
    /// <summary>
    /// Latest text typed into each section field, keyed by section name ignoring case, and returned
    /// in place of the parsed value.
    /// </summary>
    readonly Dictionary<string, string> sceneFieldEdits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only while a section editor writes Scene, so the Scene setter keeps the cache and skips
    /// re-notifying the section fields.
    /// </summary>
    bool writingSceneField;

    /// <summary>
    /// Drops the cache when Model.Scene was changed without going through the Scene setter.
    /// </summary>
    void SyncSceneFieldEdits() {
        if (string.Equals(sceneFieldSource, Model.Scene, StringComparison.Ordinal)) return;
        sceneFieldEdits.Clear();
        sceneFieldSource = Model.Scene;
    }

    public bool CanEditRegie => !CameraDirectorEnabled;

    public string SceneOrt { get => ReadSceneSection("ORT"); set => WriteSceneSection("ORT", value); }
    public string SceneRollen { get => ReadSceneSection("ROLLEN"); set => WriteSceneSection("ROLLEN", value); }
    public string SceneHandlung { get => ReadSceneSection("HANDLUNG"); set => WriteSceneSection("HANDLUNG", value); }
    /// <summary>
    /// Writes are ignored while the camera director is enabled, in step with CanEditRegie.
    /// </summary>
    public string SceneRegie { get => ReadSceneSection("REGIE"); set { if (!CameraDirectorEnabled) WriteSceneSection("REGIE", value); } }
    public string SceneKontinuitaet { get => ReadSceneSection("KONTINUITÄT"); set => WriteSceneSection("KONTINUITÄT", value); }

    string ReadSceneSection(string section) {
        SyncSceneFieldEdits();
        if (sceneFieldEdits.TryGetValue(section, out var edited)) return edited;
        var sections = ParseSceneSections(Model.Scene);
        // Scene text without any recognised header is shown entirely in the HANDLUNG field.
        if (sections.Count is 0 && section is "HANDLUNG") return Model.Scene.Trim();
        return sections.GetValueOrDefault(section, "");
    }

    void WriteSceneSection(string section, string value) {
        SyncSceneFieldEdits();
        // Record the latest text even when the reusable multi-field editor
        // replays the previously held value on a different segment.
        sceneFieldEdits[section] = value ?? "";
        var sections = ParseSceneSections(Model.Scene);
        // Unstructured text is promoted to HANDLUNG so it survives reassembly into labelled
        // sections.
        if (sections.Count is 0 && Model.Scene.Trim().Length > 0)
            sections["HANDLUNG"] = Model.Scene.Trim();
        var text = (value ?? "").Trim();
        // Comparison uses the trimmed value, so edits that differ only in surrounding whitespace
        // do not change Scene.
        if (string.Equals(sections.GetValueOrDefault(section, ""), text, StringComparison.Ordinal)) return;
        sections[section] = text;
        // Every parsed section name appears in this order list, so sections are rebuilt after any
        // leading free text in a fixed order, one "NAME: text" line each, with empty sections
        // dropped; e.g. ORT "Strand" and HANDLUNG "läuft" give "ORT: Strand\nHANDLUNG: läuft".
        string[] order = ["ORT", "ROLLEN", "HANDLUNG", "REGIE", "KONTINUITÄT", "LIPSYNC", "KAMERA", "CAMERA", "STIMMUNG", "MOOD", "DARSTELLUNG", "PERFORMANCE"];
        var scene = string.Join("\n", order.Where(name => sections.TryGetValue(name, out var content) && content.Length > 0)
            .Select(name => $"{name}: {sections[name]}"));
        if (sections.TryGetValue("", out var lead)) scene = scene.Length > 0 ? lead + "\n" + scene : lead;
        writingSceneField = true;
        // The flag is reset in finally so a failing Scene write cannot leave the section cache
        // permanently protected.
        try { Scene = scene; } finally { writingSceneField = false; }
    }

    // Public contract editor: only the explicitly known document sections are
    // promoted into fields. Everything else remains verbatim in Scene.
    static Dictionary<string, string> ParseSceneSections(string scene) {
        // Headers match case-insensitively at the start of any line, after optional whitespace and
        // before a colon; HANDLUNG(?:SABLAUF)? accepts both HANDLUNG and HANDLUNGSABLAUF.
        var matches = Regex.Matches(scene ?? "", @"(?im)^\s*(ORT|LOCATION|ROLLEN|ROLES|HANDLUNG(?:SABLAUF)?|ACTION|VISIBLE ACTION|REGIE|KONTINUITÄT|KONTINUITAET|LIPSYNC|KAMERA|CAMERA|STIMMUNG|MOOD|DARSTELLUNG|PERFORMANCE)\s*:");
        var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < matches.Count; index++)
        {
            // Names are upper-cased and aliases mapped to one canonical key, e.g. "Ort:
            // Wald\nAction: rennt" gives ORT "Wald" and HANDLUNG "rennt".
            var name = matches[index].Groups[1].Value.ToUpperInvariant();
            if (name is "HANDLUNGSABLAUF" or "ACTION" or "VISIBLE ACTION") name = "HANDLUNG";
            if (name is "LOCATION") name = "ORT";
            if (name is "ROLES") name = "ROLLEN";
            if (name is "KONTINUITAET") name = "KONTINUITÄT";
            var start = matches[index].Index + matches[index].Length;
            // A section's text runs up to the next header or the end of the scene; when a header
            // repeats, the later one overwrites the earlier.
            var end = index + 1 < matches.Count ? matches[index + 1].Index : scene.Length;
            sections[name] = scene[start..end].Trim();
        }
        if (matches.Count > 0 && scene[..matches[0].Index].Trim().Length > 0) sections[""] = scene[..matches[0].Index].TrimEnd();
        return sections;
    }

    public string Scene
    {
        get => Model.Scene;
        set
        {
            if (Model.Scene == value) return;
            Model.Scene = value;
            // Multi-field editors remain alive while selection changes. A
            // reused field (HANDLUNG) must not replay text cached from another
            // segment over the newly loaded Scene.
            if (!writingSceneField) sceneFieldEdits.Clear();
            // Re-binds the cache to the new text, so SyncSceneFieldEdits does not clear edits just
            // made through a section field.
            sceneFieldSource = Model.Scene;
            // Nur bei automatischer Rollenwahl wird die Rollenliste aus dem
            // Szenentext abgeleitet; eine manuell festgelegte Rollenliste
            // bleibt unveraendert.
            if (productionProject is not null && AutoAllRoles
                && LocationMemory.ExplicitlyNoPeople(value))
            {
                // A location/object shot written as no-people keeps only
                // mentioned roles that are objects.
                var names = AutomaticSceneRoles.MentionedNames(productionProject, value)
                    .Where(n => RoleKind.IsObject(productionProject, n)).ToArray();
                // The role list is replaced even when no object is mentioned, and rollen_anzahl is
                // kept equal to the number of names.
                Model.Data["rollen_namen"] = new JsonArray([.. names.Select(name => (JsonNode?)JsonValue.Create(name))]);
                Model.Data["rollen_anzahl"] = names.Length;
                Changed(nameof(ActiveRolesSummary));
            }
            if (productionProject is not null && AutoAllRoles && !LocationMemory.ExplicitlyNoPeople(value))
            {
                var auto = AutomaticSceneRoles.MentionedNames(productionProject, value);
                // When detection finds no names, the stored list is kept unchanged.
                if (auto.Count > 0)
                {
                    var stored = (Model.Data["rollen_namen"] as JsonArray ?? []).OfType<JsonValue>()
                        .Select(n => n.TryGetValue<string>(out var v) ? v : "")
                        .Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
                    // Names are compared as sets ignoring case, so a different order or letter
                    // case does not rewrite the list.
                    if (!stored.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(auto))
                    {
                        Model.Data["rollen_namen"] = new JsonArray([.. auto.Select(name => (JsonNode?)JsonValue.Create(name))]);
                        Model.Data["rollen_anzahl"] = auto.Count;
                        Changed(nameof(ActiveRolesSummary));
                    }
                }
            }
            // With an automatic start image the old image no longer matches
            // the new scene text: clear it until a new one is generated.
            if (JsonValues.Flag(Model.Data, "auto_start_image", false))
            {
                Model.Data["start_image"] = "";
                // The automatic flag stays set so a new start image is generated for the new text.
                Model.Data["auto_start_image"] = true;
                Changed(nameof(StartImage));
            }
            // Preview data derived from the previous scene text is stale.
            Model.Data.Remove("scene_reference_result"); Model.Data.Remove("csharp_preview_signature"); Model.Data.Remove("csharp_preview_sha256"); Model.Data.Remove("csharp_preview_pending"); Dirty();
            Changed(nameof(Scene));
            // During a section-field write the fields are not re-notified, so the field being
            // typed into is not re-read mid-edit.
            if (!writingSceneField) {
                Changed(nameof(SceneOrt)); Changed(nameof(SceneRollen));
                Changed(nameof(SceneHandlung)); Changed(nameof(SceneRegie)); Changed(nameof(SceneKontinuitaet));
            }
            Changed(nameof(Thumbnail));
        }
    }

    public string Lyrics
    {
        get => Model.Lyrics;
        set { if (Model.Lyrics == value) return; Model.Lyrics = value; Changed(nameof(Lyrics)); }
    }
    public string Status => Model.Status;
    public string Video => Model.Video;

    /// <summary>
    /// False while a render is running and always false without a project.
    /// </summary>
    public bool HasUnplayedRender => !IsRenderingNow && productionProject is not null
        && SegmentReviewState.IsUnplayed(productionProject, Model);

    public void RefreshReviewState() => Changed(nameof(HasUnplayedRender));

    /// <summary>
    /// Shows the renderer recorded at render time, not the planned one; with no video, or no
    /// recorded renderer, it shows "—", and both LTX 2.3 variants share one label.
    /// </summary>
    public string RenderedRenderer => Video.Length is 0 ? "—"
        : JsonValues.Text(Model.Data, "effective_renderer", "").Trim() switch
        {
            "LTX 2.3" or "LTX 2.3 IA2V" => "LTX 2.3",
            "" => "—",
            var renderer => renderer
        };
    public string StartImage
    {
        get => Model.StartImage;
        set
        {
            // Skips only when the path is unchanged, the image is not automatic, no preview is
            // pending, and start_image_source already matches ("manual" for a path, empty for
            // none); otherwise AssignManual runs even for the same path, e.g. to turn an automatic
            // image into a manual one.
            if (Model.StartImage == value && !JsonValues.Flag(Model.Data, "auto_start_image", false)
                && !JsonValues.Flag(Model.Data, "csharp_preview_pending", false)
                && JsonValues.Text(Model.Data, "start_image_source", "") == (value.Length > 0 ? "manual" : "")) return;
            StartImagePolicy.AssignManual(Model, value); Dirty(); Changed(nameof(StartImage));
        }
    }
    public string EndImage
    {
        get => Model.EndImage;
        set { if (Model.EndImage == value) return; Model.EndImage = value; Dirty(); Changed(nameof(EndImage)); }
    }
    public string SceneImageRenderer
    {
        // Priority is the Z-Image flag first, then the restyle flag, then the Ref2VA preference,
        // with FLUX.2 as default.
        get => JsonValues.Flag(Model.Data, "z_image_scene", false) ? "Z-Image Turbo"
            : Model.RestyleRef2VASceneImage ? "Ref2VA + FLUX.2"
            : Model.PreferRef2VASceneImage ? "Ref2VA" : "FLUX.2";
        set
        {
            // Unknown values are ignored; the three flags are then set so the getter returns
            // exactly the chosen value, e.g. "Ref2VA + FLUX.2" sets z_image_scene false and both
            // Ref2VA flags true.
            if (value is not ("FLUX.2" or "Z-Image Turbo" or "Ref2VA" or "Ref2VA + FLUX.2") || value == SceneImageRenderer) return;
            Model.Data["z_image_scene"] = value == "Z-Image Turbo";
            Model.PreferRef2VASceneImage = value.StartsWith("Ref2VA", StringComparison.Ordinal);
            Model.RestyleRef2VASceneImage = value == "Ref2VA + FLUX.2";
            Changed(nameof(SceneImageRenderer));
        }
    }

    public bool FluxSceneReframe
    {
        get => JsonValues.Flag(Model.Data, "flux_scene_reframe", false);
        set
        {
            if (FluxSceneReframe == value) return;
            Model.Data["flux_scene_reframe"] = value; Dirty(); Changed(nameof(FluxSceneReframe));
        }
    }

    public string SceneReference
    {
        get => Model.SceneReference;
        set { if (Model.SceneReference == value) return; Model.SceneReference = value; Dirty(); Changed(nameof(SceneReference)); }
    }
    public string Renderer
    {
        get => Model.Renderer;
        set { if (Model.Renderer == value) return; Model.Renderer = value; Dirty(); Changed(nameof(Renderer)); Changed(nameof(EffectiveRenderer)); Changed(nameof(LipSyncLabel)); Changed(nameof(IsFastH3)); }
    }

    /// <summary>
    /// A blank renderer counts as Fast H3.
    /// </summary>
    public bool IsFastH3 => string.IsNullOrWhiteSpace(Renderer) || Renderer is "Fast H3";

    public bool H3DirectEndpoints
    {
        get => JsonValues.Flag(Model.Data, "h3_direct_endpoints", false);
        set { if (H3DirectEndpoints == value) return; Model.Data["h3_direct_endpoints"] = value; Dirty(); Changed(nameof(H3DirectEndpoints)); }
    }

    public bool H3FaceQuality
    {
        get => JsonValues.Flag(Model.Data, "h3_face_quality", false);
        set { if (H3FaceQuality == value) return; Model.Data["h3_face_quality"] = value; Dirty(); Changed(nameof(H3FaceQuality)); }
    }

    public bool SceneSound
    {
        get => JsonValues.Flag(Model.Data, "scene_sound", true);
        set { if (SceneSound == value) return; Model.Data["scene_sound"] = value; Dirty(); Changed(nameof(SceneSound)); }
    }

    public string SceneSoundSource
    {
        get => JsonValues.Text(Model.Data, "scene_sound_source", "");
        set { if (SceneSoundSource == value) return; Model.Data["scene_sound_source"] = value ?? ""; Dirty(); Changed(nameof(SceneSoundSource)); }
    }

    public bool SceneSoundEmbedVideo
    {
        get => JsonValues.Flag(Model.Data, "scene_sound_embed_video", false);
        set { if (SceneSoundEmbedVideo == value) return; Model.Data["scene_sound_embed_video"] = value; Dirty(); Changed(nameof(SceneSoundEmbedVideo)); }
    }

    public bool SceneSoundSaveWav
    {
        get => JsonValues.Flag(Model.Data, "scene_sound_save_wav", true);
        set { if (SceneSoundSaveWav == value) return; Model.Data["scene_sound_save_wav"] = value; Dirty(); Changed(nameof(SceneSoundSaveWav)); }
    }

    public bool AutoAllRoles
    {
        // Defaults, when the segment has no flag of its own: the project's csharp_auto_all_roles
        // setting, or true when no project is attached.
        get => JsonValues.Flag(Model.Data, "auto_all_roles", productionProject is null || JsonValues.Flag(productionProject.Data, "csharp_auto_all_roles", true));
        set
        {
            if (AutoAllRoles == value) return;
            Model.Data["auto_all_roles"] = value;
            // Toggling automatic roles changes the resolved scene roles, so an
            // automatically chosen start image and its preview are discarded.
            if (JsonValues.Flag(Model.Data, "auto_start_image", false))
            {
                Model.Data["start_image"] = "";
                Model.Data.Remove("scene_reference_result"); Model.Data.Remove("csharp_preview_signature");
                Changed(nameof(StartImage));
                Changed(nameof(Thumbnail));
            }
            Dirty(); Changed(nameof(AutoAllRoles)); Changed(nameof(ActiveRolesSummary));
        }
    }

    public bool FingerSync
    {
        // Without a segment flag, the default follows the project's piano_from_vocal2 setting, and
        // is false without a project.
        get => JsonValues.Flag(Model.Data, "finger_sync", productionProject is not null && JsonValues.Flag(productionProject.Data, "piano_from_vocal2", false));
        set
        {
            if (value == FingerSync) return;
            Model.Data["finger_sync"] = value;
            Dirty(); Changed(nameof(FingerSync)); Changed(nameof(FingerSyncLabel)); Changed(nameof(LipSyncLabel)); Changed(nameof(EffectiveRenderer));
        }
    }

    public string FingerSyncLabel => FingerSync ? "Figur 2" : "Aus";

    /// <summary>
    /// Notifies only, for when the project-level default behind FingerSync may have changed.
    /// </summary>
    public void RefreshFingerSync()
    {
        Changed(nameof(FingerSync)); Changed(nameof(FingerSyncLabel));
        Changed(nameof(LipSyncLabel)); Changed(nameof(EffectiveRenderer));
    }

    public bool LipSync
    {
        get => Model.LipSync;
        set
        {
            if (Model.LipSync == value) return;
            Model.LipSync = value; Dirty();
            Changed(nameof(LipSync)); Changed(nameof(EffectiveRenderer)); Changed(nameof(LipSyncLabel));
        }
    }

    public bool ContinueNext
    {
        get => Model.ContinueNext;
        set
        {
            if (Model.ContinueNext == value) return;
            Model.ContinueNext = value;
            Changed(nameof(TransitionLabel));
            // A continuing segment cannot take a cut transition, so the post-fade properties are
            // re-read as well.
            Changed(nameof(CanPostCutTransition));
            Changed(nameof(PostFadeMode));
            Changed(nameof(PostFadeDuration));
            Dirty();
            Changed(nameof(ContinueNext));
        }
    }

    /// <summary>
    /// Costume flags are stored in the role_costume object under the slot numbers "1" and "2".
    /// </summary>
    public bool Costume1 { get => Model.Costume(1); set { if (Costume1 == value) return; JsonValues.Object(Model.Data, "role_costume")["1"] = value; Dirty(); Changed(nameof(Costume1)); } }
    public bool Costume2 { get => Model.Costume(2); set { if (Costume2 == value) return; JsonValues.Object(Model.Data, "role_costume")["2"] = value; Dirty(); Changed(nameof(Costume2)); } }
    public bool SilentMain { get => JsonValues.Flag(Model.Data, "silent_mouth_protagonists", false); set { if (SilentMain == value) return; Model.Data["silent_mouth_protagonists"] = value; Dirty(); Changed(nameof(SilentMain)); } }
    public bool SilentExtras { get => JsonValues.Flag(Model.Data, "silent_mouth_extras", false); set { if (SilentExtras == value) return; Model.Data["silent_mouth_extras"] = value; Dirty(); Changed(nameof(SilentExtras)); } }

    public string Cast
    {
        // Any two-entry cast shows as "Beide"; otherwise the first slot decides, and an empty or
        // unknown cast shows "Keine".
        get => Model.Cast.Count == 2 ? "Beide" : Model.Cast.FirstOrDefault() switch { 1 => "Figur 1", 2 => "Figur 2", _ => "Keine" };
        set
        {
            if (value is not ("Beide" or "Figur 1" or "Figur 2" or "Keine") || Cast == value) return;
            Model.Data["cast"] = value switch
            {
                "Beide" => new JsonArray(1, 2),
                "Figur 1" => new JsonArray(1),
                "Figur 2" => new JsonArray(2),
                _ => new JsonArray()
            };
            Dirty(); Changed(nameof(Cast));
        }
    }

    public static string[] VoiceOptions => ["Figur 1", "Figur 2", "Chor", "Figur 1 + Figur 2", "Figur 1 + Chor", "Figur 2 + Chor", "Alle Stimmen"];
    /// <summary>
    /// Index-aligned with VoiceOptions: entry n holds the voice targets for option n.
    /// </summary>
    static string[][] VoiceValues => [["1"], ["2"], ["choir"], ["1", "2"], ["1", "choir"], ["2", "choir"], ["1", "2", "choir"]];
    public string Voice
    {
        get
        {
            // Matching is order-sensitive; a voice set that matches no entry gives index -1, which
            // Math.Max turns into the first option, "Figur 1".
            var index = Array.FindIndex(VoiceValues, v => v.SequenceEqual(Model.Voices));
            return VoiceOptions[Math.Max(0, index)];
        }
        set
        {
            var index = Array.IndexOf(VoiceOptions, value);
            if (index < 0 || VoiceValues[index].SequenceEqual(Model.Voices)) return;
            // Figure targets are stored as JSON numbers and the choir as a string, e.g. "Figur 1 +
            // Chor" gives [1,"choir"] and sets choir_visible true.
            Model.Data["voice_targets"] = new JsonArray([.. VoiceValues[index].Select(v => (JsonNode?)(v == "choir" ? JsonValue.Create(v) : JsonValue.Create(int.Parse(v))))]);
            Model.Data["choir_visible"] = VoiceValues[index].Contains("choir");
            Dirty(); Changed(nameof(Voice)); Changed(nameof(EffectiveRenderer));
        }
    }

    /// <summary>
    /// Branches in order: finger sync with lip sync on a Fast H3 or Ref2VA plan, then lip sync off,
    /// then a single voice, then several voices, which need Ref2VA; e.g. lip sync on, two voices
    /// and Fast H3 ends in the "benötigen Ref2VA" text.
    /// </summary>
    public string EffectiveRenderer => "Geplant: " + PlannedRendererLabel + " · " + (FingerSync && LipSync && Renderer is "Fast H3" or "Ref2VA" ? "FingerSync Figur 2 → LTX 2.3 LipSync Figur 1"
        : !LipSync ? "LipSync aus · Stille zur Bewegungssteuerung"
        : Model.Voices.Count <= 1 ? "LipSync · isolierte Vocalspur"
        : Renderer == "Ref2VA" ? "LipSync · getrennte Vocalspuren" : "mehrere getrennte Stimmen benötigen Ref2VA");

    void Dirty(bool timingOnly = false)
    {
        // Any edit that is not a pure timing change removes the timing-only marker set by
        // RememberAudioTiming.
        if (!timingOnly) Model.Data.Remove("csharp_audio_timing_only");
        Model.Status = "pending"; Changed(nameof(Status));
    }
    /// <summary>
    /// Only re-raises notifications so the UI re-reads values after the Model was changed outside
    /// this editor; no data is written.
    /// </summary>
    public void Refresh()
    {
        Changed(nameof(Status)); Changed(nameof(Video)); RefreshReviewState(); Changed(nameof(RenderedRenderer)); Changed(nameof(IsFastH3)); Changed(nameof(H3FaceQuality)); Changed(nameof(StartImage));
        Changed(nameof(EndImage)); Changed(nameof(SceneReference));
        Changed(nameof(FluxSceneReframe)); Changed(nameof(SceneImageRenderer)); Changed(nameof(ContinueNext));
        Changed(nameof(CanPostCutTransition)); Changed(nameof(PostFadeMode)); Changed(nameof(PostFadeDuration));
        Changed(nameof(Thumbnail));
        RefreshFingerSync(); Changed(nameof(SceneSound));
        Changed(nameof(AutoAllRoles));
        Changed(nameof(SilentExtras)); Changed(nameof(CameraLabel)); Changed(nameof(TransitionLabel)); Changed(nameof(EffectiveRenderer));
    }
}
