/*
 * Turns a project's plot, lyrics and analysed song sections into a chronological story outline,
 * and into timed render scenes when a text AI wrote that outline. CreateAsync first builds a
 * rule-based outline from the plot. It then asks a local story model or, failing that, ComfyUI's
 * TextGenerate node for JSON beats, which ParseBeats reads and the two Validate methods accept or
 * reject. Any failure other than cancellation falls back to the rule outline, which yields no
 * scenes. For AI beats, GetMusicWindows builds gap-free 24 fps frame windows, Singer picks the
 * singing role and its slot, and SplitAfterStory spreads the beats over the frames and emits one
 * JSON scene per shot.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;
namespace DravaFen.Application;

/// <summary>
/// Keeps the workflow builder and the factory that creates a Comfy client from the project's server
/// address; both are used only on the Comfy path of CreateAsync.
/// </summary>
public sealed class StoryFirstAuthor(IWorkflowBuilder workflows, Func<string, IComfyClient> clientFactory)
{
    readonly IWorkflowBuilder _workflows = workflows;
    readonly Func<string, IComfyClient> _clientFactory = clientFactory;

    /// <summary>
    /// Military terms with word boundaries and optional German inflections; ValidateGeneratedBeats
    /// uses it to reject AI beats that bring in such motifs when the source text has none.
    /// </summary>
    const string MilitaryMotifs = @"\b(?:nazi(?:s)?|hakenkreuz(?:e)?|wehrmacht|soldat(?:en)?|offizier(?:e)?|uniform(?:en|iert)?|gewehr(?:e)?|maschinenpistole(?:n)?|bewaffnet|militär(?:isch)?)\b";

    /// <summary>
    /// The only cut pace values CutPace accepts and CutTiming distinguishes.
    /// </summary>
    public static IReadOnlyList<string> CutPaces { get; } = Array.AsReadOnly(new[] { "Ruhig", "Mittel", "Schnell", "Sehr schnell" });
    public const string DefaultCutPace = "Mittel";
    /// <summary>
    /// Returns the stored pace only when it equals one of CutPaces exactly (ordinal,
    /// case-sensitive); a missing, misspelled or differently cased value gives DefaultCutPace.
    /// </summary>
    public static string CutPace(ProjectDocument project)
    {
        var value = JsonValues.Text(project.Data, "csharp_author_cut_pace");
        return CutPaces.Contains(value, StringComparer.Ordinal) ? value : DefaultCutPace;
    }

    /// <summary>
    /// The first value scales the maximum shot length into the target shot length. SplitAfterStory
    /// reads the second value as the number of consecutive shots that share one camera setup. Any
    /// unlisted pace, including "Mittel", gets (0.8, 3).
    /// </summary>
    static (double TargetScale, int ShotsPerSetup) CutTiming(string pace) => pace switch
    {
        "Ruhig" => (1.0, 4),
        "Schnell" => (0.6, 2),
        "Sehr schnell" => (0.4, 1),
        _ => (0.8, 3),
    };

    /// <summary>
    /// Validates input, plans the outline and returns scenes only when AI beats passed validation.
    /// The fallback result carries the outline in actsJson but an empty scene list and a false
    /// flag.
    /// </summary>
    public async Task<StoryFirstResult> CreateAsync(ProjectDocument project, double seconds, double maximum, IReadOnlyList<SongSection> sections,
        IProgress<RenderProgress>? progress, CancellationToken token)
    {
        var plot = JsonValues.Text(project.Data, "story_plot").Trim();
        var lyrics = JsonValues.Text(project.Data, "story_lyrics").Trim();
        // Sections with lyrics, sorted by start, one line each such as "12.5–30 s · Refrain:
        // text", so the model sees when each lyric is sung.
        var timedLyrics = string.Join("\n", sections.OrderBy(s => s.Start).Where(s => !string.IsNullOrWhiteSpace(s.Lyrics))
            .Select(s => $"{s.Start:0.##}–{s.End:0.##} s · {s.Label}: {s.Lyrics.Trim()}"));
        // Throws only when plot, lyrics and timed lyrics are all empty; any one of them is enough
        // to go on.
        if (plot.Length == 0 && lyrics.Length == 0 && timedLyrics.Length == 0) throw new InvalidOperationException("Bitte eine globale Handlung oder einen Liedtext für den Handlungsbogen eintragen.");
        var cutPace = CutPace(project);
        // Duration must be finite and positive and the maximum segment length at least 0.5 s; both
        // are checked before any progress is reported.
        if (!double.IsFinite(seconds) || seconds <= 0) throw new InvalidOperationException("Die Musikdauer ist noch nicht bekannt. Bitte zuerst die Musik analysieren, oder eine bestehende Timeline verwenden.");
        if (!double.IsFinite(maximum) || maximum < 0.5) throw new InvalidOperationException("Bitte eine gültige maximale Segmentlänge wählen.");
        progress?.Report(new RenderProgress("Drehbuch", "Handlungsbogen aus Liedtext, Musikabschnitten und globaler Handlung planen.", null));
        // The fallback outline is built before any AI call so every failure path can revert to it;
        // an empty plot is replaced by a placeholder sentence.
        var fallbackBeats = OutlineFromPlot(project, plot.Length > 0 ? plot : "Handlung zum Liedtext ausarbeiten.", seconds);
        var beats = fallbackBeats;
        var usedAi = false;
        var notice = "Regelbasierter Handlungsbogen: Comfy-Textgenerator nicht verfügbar.";
        try
        {
            var sungSections = sections.Count(section => !string.IsNullOrWhiteSpace(section.Lyrics));
            // One beat per roughly 32 s, but at least one per sung section, clamped to 5..12. For
            // example, 200 s with 8 sung sections gives max(6, 8) = 8, and 60 s with 1 sung
            // section gives 2, raised to 5.
            var desiredBeats = Math.Clamp(Math.Max((int)Math.Round(seconds / 32), sungSections), 5, 12);
            // A missing or non-array character library counts as empty, so the role list in the
            // prompt may be blank.
            var library = project.Data["character_library"] as JsonArray ?? [];
            var names = library.OfType<JsonObject>().Select(r => JsonValues.Text(r, "name")).Where(s => s.Length > 0).ToArray();
            var sectionNotes = sections.OrderBy(s => s.Start).Select(s => $"{s.Start:0.#}-{s.End:0.#} s: {s.Label} ({s.Kind})");
            // The prompt fixes the exact JSON shape and asks for exactly desiredBeats blocks with
            // literal, chronological lyric anchors. Each text input is capped by LimitText; timed
            // lyrics get 7000 characters when there is no plain lyric text, otherwise 4500.
            var request = "Schreibe einen zusammenhängenden Handlungsbogen für ein Musikvideo. Die globale Handlung bestimmt Ereignisse und Figuren. Wo sie offen bleibt, entwickle passende sichtbare Aktionen, Requisiten und Übergänge. Lies den Liedtext in seiner Reihenfolge und verwende seine konkreten Bilder und Wendepunkte für die Handlung. Erfinde keinen neuen Film, der nur lose zum Liedtext passt. Jeder Handlungsblock muss im Feld lyric_focus einen kurzen, WÖRTLICH aus dem Liedtext übernommenen Anker enthalten. Die Anker müssen chronologisch sein. Bei einer ausdrücklich als Sänger benannten Rolle muss genau diese Rolle in jedem Gesangsblock auftreten; keine andere Figur übernimmt ihren Gesang. Ein wiederkehrendes Motiv darf sich vom ersten bis zum letzten Refrain sichtbar verändern. Nutze Strophen für Entwicklung, Refrains für Wendepunkte oder Wiedererkennung und instrumentale Passagen für bildgetragene Handlung. Verwende freigegebene Rollen, wo die Handlung sie braucht. Lege Gesang nur in passende Performance-Momente. Pro Block: Ort, sichtbare Ausgangslage, konkrete körperliche Aktion, sichtbare Folge und Rollen. "
                + $"Gib genau {desiredBeats} Blöcke zurück, mit höchstens 25 Wörtern pro Feld. Bei Instrumentalblöcken lyric_focus='instrumental'. "
                + "NUR gültiges JSON ohne Markdown: {\"beats\":[{\"place\":\"Ort\",\"setup\":\"Ausgangslage\",\"action\":\"sichtbare Handlung\",\"consequence\":\"sichtbare Folge\",\"lyric_focus\":\"Wörtlicher Textanker\",\"roles\":[\"Rollenname\"]}]}. Keine weiteren Felder. Kontinuität zwischen Blöcken einhalten.\nSCHNITTEMPO: "
                + cutPace + ". Plane die Aktionen so, dass sie im gewählten Rhythmus erkennbar bleiben.\nGLOBALE HANDLUNG: " + LimitText(plot, 4500) + "\nLIEDTEXT: " + LimitText(lyrics, 7000) + "\nLIEDTEXT MIT ZEITMARKEN: " + LimitText(timedLyrics, lyrics.Length > 0 ? 4500 : 7000) + "\nMUSIKDAUER: " + seconds.ToString("0.##", CultureInfo.InvariantCulture)
                + "s\nMUSIKABSCHNITTE: " + string.Join("; ", sectionNotes)
                + "\nFREIGEGEBENE ROLLEN: " + string.Join("; ", names)
                + "\nSTIL: " + LimitText(VisualStyle.Compose(project, false), 400)
                + "\nAVOID: " + LimitText(JsonValues.Text(project.Data, "avoid"), 450)
                + "\nPROJEKTBEZOGENES AVOID: " + LimitText(JsonValues.Text(project.Data, "project_avoid"), 450);
            // The local story model is tried first; a null answer means it is unavailable, and
            // only then is Comfy used.
            LocalStoryModel.Answer? local = await LocalStoryModel.TryGenerateAsync(project, request, progress, token);
            if (local != null)
            {
                // The raw answer is saved before parsing so that an answer rejected below can
                // still be inspected.
                await SaveAuthorDiagnosticAsync(project, "ollama_antwort", local.Text, token);
                // Wrapping the text as a JSON string makes TextValues yield it as the single parse
                // candidate.
                var localBeats = ParseBeats(JsonValue.Create(local.Text), names);
                // Either validation throws on failure, which lands in the catch below and restores
                // the fallback beats. The military check sees plot and lyrics; anchors are checked
                // against lyrics only.
                ValidateGeneratedBeatSet(localBeats, desiredBeats);
                ValidateGeneratedBeats(localBeats, plot + "\n" + lyrics + "\n" + timedLyrics, lyrics + "\n" + timedLyrics);
                usedAi = true; beats = localBeats;
                notice = "Handlungsbogen mit lokaler Text-KI " + local.Model + " erstellt; Rendersegmente danach geplant.";
            }
            else
            {
                // Falls back to the local default address when the project has no "comfy" entry.
                var client = _clientFactory(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"));
                // Disposes the client only if it implements IDisposable; otherwise the cast yields
                // null, which using accepts.
                using (client as IDisposable)
                {
                    // Asks the server for its node catalogue; without a TextGenerate node no
                    // request is sent.
                    var canGenerate = (await client.ObjectInfoAsync(token)).ContainsKey("TextGenerate");
                    if (!canGenerate)
                    {
                        // This path does not throw: usedAi stays false, so the fallback beats are
                        // returned with this notice and no scenes.
                        notice = "Weder eine lokale Text-KI noch Comfys TextGenerate verfügbar. Es wurde nur ein Gliederungsentwurf erstellt; keine Rendersegmente.";
                    }
                    else
                    {
                        progress?.Report(new RenderProgress("Drehbuch", "Comfy TextGenerate über LTX-Textencoder (großes Modell) · alternativ kleinere lokale Text-KI verwenden.", null));
                        // A fresh random seed per request, so a rerun produces a different draft.
                        var authorWorkflow = _workflows.Author(request, 3800, Random.Shared.NextInt64(1, uint.MaxValue));
                        // Timeout comes from the project in minutes, default 15, clamped to 3..60.
                        var timeout = TimeSpan.FromMinutes(Math.Clamp(JsonValues.Number(project.Data, "author_timeout_minutes", 15), 3, 60));
                        var history = await client.ExecuteAsync(authorWorkflow, Guid.NewGuid().ToString(), timeout, progress, token);
                        // Diagnostic text is the indented outputs node, or the whole history with
                        // a prefix when outputs is missing.
                        var output = history["outputs"]?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? ("Keine outputs im Comfy-Verlauf. " + history.ToJsonString());
                        await SaveAuthorDiagnosticAsync(project, "comfy_antwort", output, token);
                        var generated = ParseBeats(history["outputs"], names);
                        // A wrong beat count, including zero when nothing parsed, triggers exactly
                        // one repair round. The longest string in the outputs, or the diagnostic
                        // text, is sent back for conversion to valid JSON.
                        if (generated.Count != desiredBeats)
                        {
                            var candidate = TextValues(history["outputs"]).OrderByDescending(s => s.Length).FirstOrDefault() ?? output;
                            progress?.Report(new RenderProgress("Drehbuch", "Comfy-Antwort hat ungültiges JSON · einmalige Formatkorrektur …", null));
                            var repair = BuildJsonRepairRequest(candidate, desiredBeats);
                            var repairWorkflow = _workflows.Author(repair, 3800, Random.Shared.NextInt64(1, uint.MaxValue));
                            var repaired = await client.ExecuteAsync(repairWorkflow, Guid.NewGuid().ToString(), timeout, progress, token);
                            var repairOutput = repaired["outputs"]?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? ("Keine outputs im Comfy-Reparaturverlauf. " + repaired.ToJsonString());
                            await SaveAuthorDiagnosticAsync(project, "comfy_antwort_reparatur", repairOutput, token);
                            generated = ParseBeats(repaired["outputs"], names);
                        }
                        // The count is checked again after the optional repair; a second mismatch
                        // throws and falls back.
                        ValidateGeneratedBeatSet(generated, desiredBeats);
                        ValidateGeneratedBeats(generated, plot + "\n" + lyrics + "\n" + timedLyrics, lyrics + "\n" + timedLyrics);
                        usedAi = true; beats = generated;
                        notice = "Lokaler Comfy-Handlungsbogen erfolgreich erstellt; Rendersegmente danach geplant.";
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            // The full exception is saved for diagnosis; saving is best effort and only rethrows
            // on cancellation.
            await SaveAuthorDiagnosticAsync(project, "letzter_fehler", exception.ToString(), token);
            notice = "KI-Handlungsbogen nicht verfügbar (" + exception.Message + "). Diagnose: Projekt-Arbeitsordner/author/. Regelbasierter Entwurf; keine KI-Erfindungen behauptet.";
            beats = fallbackBeats;
        }
        // Stops here if cancellation was requested while the fallback path was running.
        token.ThrowIfCancellationRequested();
        // Both paths return the outline as JSON with 1-based indexes, so it can be reviewed even
        // when no scenes are made.
        var actsJson = new JsonArray(beats.Select((b, i) => (JsonNode)new JsonObject
        {
            ["index"] = i + 1,
            ["place"] = b.Place,
            ["setup"] = b.Setup,
            ["action"] = b.Action,
            ["consequence"] = b.Consequence,
            ["lyric_focus"] = b.LyricFocus,
            ["roles"] = new JsonArray(b.Roles.Select(r => (JsonNode)JsonValue.Create(r)).ToArray())
        }).ToArray());
        // Rule-based beats never become scenes; the result carries only the outline and an
        // extended notice.
        if (!usedAi)
        {
            notice += " Nur ein Gliederungsentwurf wurde erstellt. Keine Rendersegmente erzeugt, weil ohne lokalen Textgenerator keine konkreten filmischen Handlungen zuverlässig aus Fließtext entwickelt werden können. Bitte Handlungsbogen prüfen und Szenen manuell ausarbeiten oder einen TextGenerate-Knoten einrichten.";
            return new StoryFirstResult([], actsJson, false, notice);
        }
        progress?.Report(new RenderProgress("Segmente", "KI-Handlungsbogen steht. Jetzt filmische Szenen entlang der Musik unterteilen.", null));
        // Scene planning runs only for validated AI beats; windows and singer must be ready before
        // splitting.
        var windows = GetMusicWindows(sections, seconds);
        var (singer, singerSlot) = Singer(project, plot);
        var scenes = SplitAfterStory(beats, windows, seconds, maximum, cutPace, singer, singerSlot, token);
        return new StoryFirstResult(scenes, actsJson, true, notice);
    }

    /// <summary>
    /// Trims, then cuts at maxChars and appends a marker, so a cut result is longer than maxChars
    /// by the marker's length.
    /// </summary>
    static string LimitText(string value, int maxChars)
    {
        value = value.Trim();
        return value.Length > maxChars ? value[..maxChars] + " [gekürzt]" : value;
    }

    /// <summary>
    /// Asks the model to reformat its earlier answer into the same JSON shape without adding
    /// events; the earlier text is capped at 12000 characters.
    /// </summary>
    static string BuildJsonRepairRequest(string malformedText, int expectedBeats) =>
        "Deine vorherige Antwort enthält bereits den angeforderten Handlungsbogen, ist aber kein gültiges JSON. Überführe sie ausschließlich in syntaktisch gültiges JSON. Erfinde keine neuen Handlungselemente und ändere keine vorhandenen Ereignisse oder Liedtextanker. Gib genau "
        + expectedBeats.ToString()
        + " Handlungsblöcke zurück. Antworte ohne Markdown und ohne Code-Zaun ausschließlich in diesem Format: {\"beats\":[{\"place\":\"Ort\",\"setup\":\"Ausgangslage\",\"action\":\"sichtbare Handlung\",\"consequence\":\"sichtbare Folge\",\"lyric_focus\":\"Wörtlicher Textanker oder instrumental\",\"roles\":[\"Rollenname\"]}]}\n\nFEHLERHAFT FORMATIERTE VORHERIGE ANTWORT:\n"
        + LimitText(malformedText, 12000);

    /// <summary>
    /// Best effort: writes to the project's "author" work folder under a fixed name, so each run
    /// overwrites the previous file. Text is capped at 300000 characters. Every error is swallowed
    /// except cancellation of this token.
    /// </summary>
    static async Task SaveAuthorDiagnosticAsync(ProjectDocument project, string filename, string contents, CancellationToken token)
    {
        try
        {
            var path = Path.Combine(project.WorkDirectory("author"), filename + ".txt");
            var text = contents.Length > 300000 ? contents[..300000] + "\n[gekürzt]" : contents;
            await File.WriteAllTextAsync(path, text, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    /// <summary>
    /// Any count other than the requested one rejects the whole set, even when the beats themselves
    /// parse.
    /// </summary>
    static void ValidateGeneratedBeatSet(IReadOnlyList<Beat> beats, int expected)
    {
        if (beats.Count != expected)
            throw new InvalidDataException($"Der KI-Handlungsbogen enthält {beats.Count} statt der angeforderten {expected} Handlungsblöcke. Es wurden daraus keine Rendersegmente erstellt.");
    }

    /// <summary>
    /// Lowercases and collapses every run of non-letters and non-digits to one space, so
    /// "Nacht,\nkomm!" becomes "nacht komm"; anchors then match regardless of case, punctuation and
    /// line breaks.
    /// </summary>
    static string NormalizeLyric(string text) => Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();

    /// <summary>
    /// Three rejection checks, each throwing InvalidDataException: military motifs absent from the
    /// source, lyric anchors that are missing or out of order, and narrative rather than visible
    /// actions.
    /// </summary>
    static void ValidateGeneratedBeats(IReadOnlyList<Beat> beats, string sourcePlot, string sourceLyrics)
    {
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // Only setup, action and consequence are scanned; place and lyric focus are not. Motifs
        // that already appear in the source text are allowed.
        if (!Regex.IsMatch(sourcePlot, MilitaryMotifs, options)
            && beats.Any(b => Regex.IsMatch(b.Setup + " " + b.Action + " " + b.Consequence, MilitaryMotifs, options)))
            throw new InvalidDataException("Der KI-Entwurf enthält nicht vorgegebene militärische Motive. Er wurde nicht in Rendersegmente übernommen.");
        var normalizedLyrics = NormalizeLyric(sourceLyrics);
        // Anchor checks apply only when lyrics exist; with no lyrics every beat passes this part.
        if (normalizedLyrics.Length > 0)
        {
            // Each search starts after the previous anchor, so anchors must appear in lyric order
            // without overlap. For lyrics "a b c d", anchors "c" then "b" fail because "b" is
            // searched from after "c". Instrumental beats do not move the position.
            var position = 0;
            foreach (var beat in beats)
            {
                var anchor = NormalizeLyric(beat.LyricFocus);
                if (anchor.Equals("instrumental", StringComparison.Ordinal)) continue;
                // An empty anchor short-circuits to the throw; otherwise position takes the match
                // index, and -1 also throws.
                if (anchor.Length == 0 || (position = normalizedLyrics.IndexOf(anchor, position, StringComparison.Ordinal)) < 0)
                    throw new InvalidDataException("Mindestens ein Handlungsblock enthält keinen chronologisch passenden, wörtlichen Liedtextanker. Der KI-Entwurf wurde nicht in Segmente übernommen.");
                position += anchor.Length;
            }
            // With lyrics present, an outline made only of instrumental beats is rejected.
            if (beats.All(b => NormalizeLyric(b.LyricFocus).Equals("instrumental", StringComparison.Ordinal)))
                throw new InvalidDataException("Der KI-Handlungsbogen ordnet keinen Handlungsblock dem vorhandenen Liedtext zu. Es wurden keine Rendersegmente erstellt.");
        }
        // Rejects empty actions, actions opening with "er/sie/es" plus a form of "sein"
        // (optionally after "aber", "und" or "doch"), and one fixed filler phrase.
        if (beats.Any(b => string.IsNullOrWhiteSpace(b.Action)
            || Regex.IsMatch(b.Action.Trim(), @"^(?:aber |und |doch )?(?:er|sie|es) (?:war|ist|wäre|sind|waren)\b", options)
            || b.Action.Trim().StartsWith("Die konkrete Handlung fortsetzen", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Der KI-Entwurf enthält rein erzählende Aussagen statt sichtbarer Handlungen. Drehbuch vor der Segmentplanung konkretisieren.");
    }

    /// <summary>
    /// Splits the plot into sentences after ., ! or ? followed by whitespace, or at newlines, and
    /// drops pieces of 3 characters or fewer. It makes one beat per roughly 22 s, clamped to 3..15
    /// and never more than the sentence count. Lyric focus stays empty, so these beats carry no
    /// anchors.
    /// </summary>
    static IReadOnlyList<Beat> OutlineFromPlot(ProjectDocument project, string plot, double seconds)
    {
        var sentences = Regex.Split(plot.Replace("\r", ""), @"(?<=[.!?])\s+|\n+").Select(s => s.Trim()).Where(s => s.Length > 3).ToArray();
        if (sentences.Length == 0) sentences = [plot];
        // For example, 10 sentences over 180 s give min(10, round(8.18)) = 8 beats.
        var count = Math.Min(sentences.Length, Math.Clamp((int)Math.Round(seconds / 22), 3, 15));
        var library = project.Data["character_library"] as JsonArray ?? [];
        var names = library.OfType<JsonObject>().Select(r => JsonValues.Text(r, "name")).Where(s => s.Length > 0).ToArray();
        var beats = new List<Beat>();
        for (var i = 0; i < count; i++)
        {
            // Integer slicing spreads sentences evenly. With 10 sentences and 8 beats the slices
            // start at 0, 1, 2, 3, 5, 6, 7, 8, so beats 3 and 7 get two sentences each. Because
            // count never exceeds the sentence count, no slice is empty.
            var part = sentences[(i * sentences.Length / count)..((i + 1) * sentences.Length / count)];
            var text = string.Join(" ", part);
            var roles = MatchRoles(names, text);
            // A beat with no recognised role inherits the previous beat's roles.
            if (roles.Length == 0 && beats.Count > 0) roles = beats[^1].Roles;
            // Setup is the first sentence, action the second (or the first again), consequence the
            // last.
            beats.Add(new Beat(GuessPlace(text, beats.LastOrDefault()?.Place ?? ""), part[0], part[Math.Min(1, part.Length - 1)], part[^1], "", roles));
        }
        return beats;
    }

    /// <summary>
    /// Keyword groups are checked in order and the first hit wins. Without a hit the previous place
    /// carries over, and the first beat gets a generic label.
    /// </summary>
    static string GuessPlace(string text, string previous)
    {
        if (Regex.IsMatch(text, "Waisenhaus|Schlafsaal|Bettdecke", RegexOptions.IgnoreCase)) return "Waisenhaus";
        if (Regex.IsMatch(text, "Waldhütte|Lichtung|im Wald|Waldhaus", RegexOptions.IgnoreCase)) return "Wald";
        if (Regex.IsMatch(text, "Wirtshaus|Gasthaus", RegexOptions.IgnoreCase)) return "Wirtshaus";
        if (Regex.IsMatch(text, "Apotheke|Apotheker", RegexOptions.IgnoreCase)) return "Apotheke";
        if (Regex.IsMatch(text, "Dorfplatz|Markt|Krämerstand", RegexOptions.IgnoreCase)) return "Dorfplatz";
        return previous.Length > 0 ? previous : "Ort gemäß globaler Handlung";
    }

    /// <summary>
    /// Known names found in the text, capped at six roles.
    /// </summary>
    static string[] MatchRoles(IReadOnlyList<string> names, string text) => AutomaticSceneRoles.MatchKnownNames(names, text).Take(6).ToArray();

    /// <summary>
    /// Finds the library name whose first occurrence in the plot lies closest to a singing word,
    /// within 120 characters. The distance runs from the name's middle to the word's start: a
    /// 4-letter name at 0 followed by a match at 5 gives |0 + 2 − 5| = 3. Returns slot 1 when
    /// nothing qualifies.
    /// </summary>
    static (string Name, int Slot) Singer(ProjectDocument project, string plot)
    {
        var library = (project.Data["character_library"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        var names = library.Select(r => JsonValues.Text(r, "name")).Where(n => n.Length > 0).ToArray();
        var singerName = "";
        var bestDistance = int.MaxValue;
        foreach (Match match in Regex.Matches(plot, @"\b(?:singt|singen|sang|gesungen|Sänger(?:in)?|performt|rappt)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            foreach (var name in names)
            {
                var position = plot.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                if (position < 0) continue;
                var distance = Math.Abs(position + name.Length / 2 - match.Index);
                if (distance < bestDistance && distance <= 120)
                {
                    bestDistance = distance;
                    singerName = name;
                }
            }
        }
        if (singerName.Length == 0) return ("", 1);
        // The singer's slot is 1 or 2, whichever role profile points to the library entry with the
        // singer's name; it defaults to 1.
        for (var slot = 1; slot <= 2; slot++)
        {
            // Without role_profiles the id is null, and no library id equals null, so no slot
            // matches.
            var id = project.Data["role_profiles"] is { } profiles ? JsonValues.Text(profiles[slot.ToString()], "library_role_id") : null;
            if (library.Any(r => JsonValues.Text(r, "id").Equals(id, StringComparison.OrdinalIgnoreCase)
                && JsonValues.Text(r, "name").Equals(singerName, StringComparison.OrdinalIgnoreCase)))
                return (singerName, slot);
        }
        return (singerName, 1);
    }

    /// <summary>
    /// Tries every string in the output, longest first, and returns the first that yields at least
    /// two beats; otherwise it returns an empty list. At most 18 items are read, and items whose
    /// action has fewer than 8 characters are skipped.
    /// </summary>
    static List<Beat> ParseBeats(JsonNode? output, IReadOnlyList<string> libraryNames)
    {
        foreach (var candidate in TextValues(output).OrderByDescending(s => s.Length))
        {
            var text = candidate.Trim();
            // Drops a leading code fence line (such as a language tag) and a trailing fence before
            // parsing.
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                var newline = text.IndexOf('\n');
                if (newline >= 0) text = text[(newline + 1)..];
                text = Regex.Replace(text, @"\s*```\s*$", "").Trim();
            }
            JsonNode? parsed = null;
            try { parsed = JsonNode.Parse(text); }
            catch (JsonException)
            {
                // If the whole text is not JSON, it retries on the span from the first "{" to the
                // last "}", then from the first "[" to the last "]".
                foreach (var (open, close) in new[] { ('{', '}'), ('[', ']') })
                {
                    var first = text.IndexOf(open);
                    var last = text.LastIndexOf(close);
                    if (first < 0 || last <= first) continue;
                    try
                    {
                        parsed = JsonNode.Parse(text[first..(last + 1)]);
                        break;
                    }
                    catch (JsonException) { }
                }
            }
            // Accepts either a top-level array or an object with a "beats" array.
            var array = parsed as JsonArray ?? (parsed as JsonObject)?["beats"] as JsonArray;
            if (array == null) continue;
            var beats = new List<Beat>();
            foreach (var item in array.OfType<JsonObject>().Take(18))
            {
                var action = JsonValues.Text(item, "action").Trim();
                if (action.Length < 8) continue;
                // Keeps given roles only if they are library names, adds names found in the beat
                // text, removes case-insensitive duplicates and caps at six.
                var roles = (item["roles"] as JsonArray ?? []).OfType<JsonValue>()
                    .Select(v => v.TryGetValue<string>(out var role) ? role : "")
                    .Where(n => libraryNames.Contains(n, StringComparer.OrdinalIgnoreCase))
                    .Concat(MatchRoles(libraryNames, JsonValues.Text(item, "setup") + " " + action + " " + JsonValues.Text(item, "consequence")))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(6)
                    .ToArray();
                beats.Add(new Beat(JsonValues.Text(item, "place"), JsonValues.Text(item, "setup"), action, JsonValues.Text(item, "consequence"), JsonValues.Text(item, "lyric_focus"), roles));
            }
            if (beats.Count >= 2) return beats;
        }
        return [];
    }

    /// <summary>
    /// Depth-first walk yielding every string leaf; numbers, booleans and nulls are skipped.
    /// </summary>
    static IEnumerable<string> TextValues(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            yield return text;
        }
        else if (node is JsonObject obj)
        {
            foreach (var (_, child) in obj)
                foreach (var nested in TextValues(child))
                    yield return nested;
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
                foreach (var nested in TextValues(child))
                    yield return nested;
        }
    }

    /// <summary>
    /// Converts sections to half-open frame ranges at 24 fps covering 0..totalFrames without gaps.
    /// Gaps become lyric-free "Musik" windows, and overlaps are clipped to start where the previous
    /// window ended. For a 10 s song with sections 2–5 s and 4–8 s: [0,48) Musik, [48,120),
    /// [120,192), [192,240) Musik.
    /// </summary>
    static List<MusicWindow> GetMusicWindows(IReadOnlyList<SongSection> sections, double seconds)
    {
        // The small epsilon keeps float noise from adding a frame, so 10.0 s stays 240 frames.
        var totalFrames = (int)Math.Ceiling(seconds * 24 - 1e-8);
        var windows = new List<MusicWindow>();
        var cursor = 0;
        foreach (var section in sections.OrderBy(x => x.Start))
        {
            var start = Math.Clamp((int)Math.Round(section.Start * 24), cursor, totalFrames);
            var end = Math.Clamp((int)Math.Round(section.End * 24), start, totalFrames);
            if (start > cursor) windows.Add(new MusicWindow(cursor, start, "Musik", "verse", ""));
            if (end > start) windows.Add(new MusicWindow(start, end, section.Label, section.Kind, section.Lyrics));
            cursor = end;
        }
        if (cursor < totalFrames) windows.Add(new MusicWindow(cursor, totalFrames, "Musik", "verse", ""));
        return windows;
    }

    /// <summary>
    /// Spreads the beats over the song by text-length weight, snaps beat boundaries to nearby
    /// section starts, cuts each beat into shots and writes one scene object per shot in time
    /// order.
    /// </summary>
    static IReadOnlyList<JsonObject> SplitAfterStory(IReadOnlyList<Beat> beats, IReadOnlyList<MusicWindow> windows, double seconds, double maximum,
        string cutPace, string singer, int singerSlot, CancellationToken token)
    {
        var totalFrames = Math.Max(1, (int)Math.Ceiling(seconds * 24 - 1e-8));
        var (targetScale, shotsPerSetup) = CutTiming(cutPace);
        // The maximum shot length is at most 12 s and at least 12 frames. For example, maximum 5 s
        // with "Schnell" gives maxFrames 120 and targetFrames max(24, 72) = 72.
        var maxFrames = Math.Max(12, (int)Math.Floor(Math.Min(maximum, 12) * 24));
        var targetFrames = Math.Max(Math.Min(24, maxFrames), (int)Math.Floor(maxFrames * targetScale));
        var scenes = new List<JsonObject>();
        if (beats.Count == 0) return scenes;
        // Weight is 1, plus up to 1.7 for longer text (190 characters per unit), plus 0.55 when
        // the beat contains a reaction word.
        var weights = beats.Select(beat => 1 + Math.Min(1.7, (beat.Setup.Length + beat.Action.Length + beat.Consequence.Length) / 190d) + (HasReactionDetail(beat) ? 0.55 : 0)).ToArray();
        var totalWeight = weights.Sum();
        var boundaries = new int[beats.Count + 1];
        var cumulative = 0d;
        // Start frames of all windows except the first, which is always 0.
        var sectionStarts = windows.Select(window => window.Start).Skip(1).ToArray();
        for (var i = 1; i < beats.Count; i++)
        {
            cumulative += weights[i - 1];
            var previous = boundaries[i - 1];
            // The estimate is the beat's proportional share of the song; the clamp keeps
            // boundaries non-decreasing.
            var estimated = Math.Clamp((int)Math.Round(totalFrames * cumulative / totalWeight), previous, totalFrames);
            var latest = (int)Math.Round(totalFrames * (cumulative + weights[i]) / totalWeight);
            // Snaps to the nearest section start within half a target shot of the estimate, at
            // least half a target after the previous boundary and half a target before this beat's
            // rough end; otherwise the estimate is used.
            boundaries[i] = sectionStarts
                .Where(frame => Math.Abs(frame - estimated) <= targetFrames / 2 && frame >= previous + targetFrames / 2 && frame <= latest - targetFrames / 2)
                .OrderBy(frame => Math.Abs(frame - estimated))
                .FirstOrDefault(estimated);
        }
        boundaries[beats.Count] = totalFrames;
        for (var beatIndex = 0; beatIndex < beats.Count; beatIndex++)
        {
            token.ThrowIfCancellationRequested();
            var beat = beats[beatIndex];
            var from = boundaries[beatIndex];
            var to = boundaries[beatIndex + 1];
            // A beat squeezed to zero frames gets no scenes.
            if (to <= from) continue;
            var shots = new List<(int Start, int End, MusicWindow Window)>();
            var cursor = from;
            // The beat index shifts the length pattern, so consecutive beats do not repeat the
            // same rhythm.
            foreach (var length in SceneShotLengths(to - from, targetFrames, maxFrames, beatIndex))
            {
                var shotEnd = cursor + length;
                var midpoint = cursor + (shotEnd - cursor) / 2;
                // A shot belongs to the window containing its middle frame; if none contains it, a
                // lyric-free window is used.
                var shotWindow = windows.FirstOrDefault(w => midpoint >= w.Start && midpoint < w.End) ?? new MusicWindow(cursor, shotEnd, "Musik", "verse", "");
                shots.Add((cursor, shotEnd, shotWindow));
                cursor = shotEnd;
            }
            for (var shot = 0; shot < shots.Count; shot++)
            {
                var (start, end, window) = shots[shot];
                var last = shot == shots.Count - 1;
                var progression = SceneProgression(beat, shot, shots.Count);
                var lyrics = LyricsForSpan(start, end, windows);
                // Lip-sync applies to any shot outside instrumental, intro or solo parts, even
                // without lyrics; "sung" additionally needs lyrics.
                var performed = !window.Kind.Equals("instrumental", StringComparison.OrdinalIgnoreCase)
                    && !window.Kind.Equals("intro", StringComparison.OrdinalIgnoreCase)
                    && !window.Label.Contains("solo", StringComparison.OrdinalIgnoreCase);
                var sung = performed && !string.IsNullOrWhiteSpace(window.Lyrics);
                var roles = beat.Roles.ToList();
                // In sung shots the singer is put first in the role list if the beat did not
                // already name them.
                if (sung && singer.Length > 0 && !roles.Contains(singer, StringComparer.OrdinalIgnoreCase)) roles.Insert(0, singer);
                var roleText = roles.Count > 0 ? string.Join(", ", roles) : "Nur Figuren, die für diese Handlung im geprüften Handlungsbogen genannt sind";
                // Continues the previous shot's camera when that shot chains into this one.
                // Otherwise four directions rotate per beat and per group of shotsPerSetup shots:
                // with 3, shots 0–2 of beat 1 get direction 1 and shots 3–5 get direction 2.
                var direction = shot > 0 && JsonValues.Flag(scenes[^1], "chain_next", false)
                    ? "Bildachse und laufende Handlung der vorigen Einstellung fließend fortführen."
                    : ((beatIndex + shot / shotsPerSetup) % 4) switch
                    {
                        0 => "Ruhige Halbtotale: Figur und Handlungsraum gleichzeitig zeigen.",
                        1 => "Seitliche Halbnahe: Hände, Körperbewegung und Reaktion im Zusammenhang zeigen.",
                        2 => "Bewegte Dreiviertelansicht: Kamera folgt der aktiven Bewegung.",
                        _ => "Reaktionsaufnahme mit erkennbarem Handlungsauslöser.",
                    };
                var prompt = "ORT: " + beat.Place + "\nROLLEN: " + roleText + "\nHANDLUNG: " + progression
                    + "\nLYRIKREGEL: Sichtbare Handlung am Sinn des Textankers ausrichten; Liedtext niemals als Schrift im Bild darstellen.\nREGIE: " + direction
                    + "\nKONTINUITÄT: Ein gemeinsamer Schauplatz und dieselben freigegebenen Rollen innerhalb dieser Szene.";
                // Chains only when the next shot is in the same music window and does not open a
                // new setup group; with 3 per group, shots 0→1 and 1→2 chain and 2→3 does not.
                var chainNext = !last && shots[shot + 1].Window == window && (shot + 1) % shotsPerSetup != 0;
                // Frame values become seconds. The index is 1-based across all beats, and
                // voice_targets always holds the singer's slot.
                scenes.Add(new JsonObject
                {
                    ["index"] = scenes.Count + 1,
                    ["start"] = start / 24d,
                    ["duration"] = (end - start) / 24d,
                    ["scene_prompt"] = prompt,
                    ["story_scene"] = beatIndex + 1,
                    ["story_beat"] = beatIndex + 1,
                    ["story_shot"] = "handlung",
                    ["story_goal"] = beat.Action,
                    ["story_consequence"] = beat.Consequence,
                    ["story_place"] = beat.Place,
                    ["music_kind"] = window.Kind,
                    ["song_part"] = window.Label,
                    ["lyrics"] = lyrics,
                    ["story_lyric_focus"] = beat.LyricFocus,
                    ["rollen_namen"] = new JsonArray(roles.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
                    ["cast"] = new JsonArray(),
                    ["voice_targets"] = new JsonArray(JsonValue.Create(singerSlot)),
                    ["chain_next"] = chainNext,
                    ["renderer"] = "Fast H3",
                    ["lipsync"] = performed,
                    ["scene_sound"] = true,
                    ["scene_sound_embed_video"] = false,
                    ["scene_sound_save_wav"] = true,
                    ["auto_all_roles"] = true,
                    ["silent_mouth_extras"] = false,
                    ["status"] = "pending",
                    ["auto_start_image"] = true,
                });
            }
        }
        return scenes;
    }

    /// <summary>
    /// True when action or consequence contains one of the listed reaction words; SplitAfterStory
    /// then gives the beat more time.
    /// </summary>
    static bool HasReactionDetail(Beat beat) =>
        Regex.IsMatch(beat.Consequence + " " + beat.Action,
            @"\b(?:entdeckt|erschrickt|zuckt|staunt|weint|Tränen|blickt|schaut|findet|fällt|stolpert|öffnet|verliert|kniet|reagiert|erkennt|plötzlich|hält inne)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Stages the beat across its shots. One shot gets everything, two shots split start and
    /// finish, and more shots map index onto stages 0..4 via round(index·4/(total−1)). With 3 shots
    /// that gives stages 0, 2, 4; with 4 shots, 0, 1, 3, 4.
    /// </summary>
    static string SceneProgression(Beat beat, int index, int total)
    {
        if (total <= 1) return "Ausgangslage: " + beat.Setup + " Handlung: " + beat.Action + " Sichtbare Folge: " + beat.Consequence;
        if (total == 2)
            return index == 0
                ? "Ausgangslage: " + beat.Setup + " Beginn der Handlung: " + beat.Action
                : "Die begonnene Handlung zu Ende führen: " + beat.Action + " Sichtbare Folge: " + beat.Consequence;
        return (int)Math.Round(index * 4d / (total - 1)) switch
        {
            0 => "Ausgangslage sichtbar zeigen: " + beat.Setup + " Die Figur nimmt den Schauplatz und ihr unmittelbares Ziel wahr.",
            1 => "Die Figur bereitet sich auf die folgende Handlung vor. Ihr Zögern, ihre Absicht und die räumliche Ausgangsposition sind erkennbar: " + beat.Setup,
            2 => "Jetzt beginnt die konkrete körperliche Aktion: " + beat.Action + " Zeige die Bewegung und den unmittelbaren Kontakt mit der Umgebung.",
            3 => "Führe die BEGONNENE Aktion zu einem nachvollziehbaren Abschluss, ohne sie erneut zu starten: " + beat.Action + " Die erste sichtbare Veränderung tritt ein.",
            _ => "Zeige die Konsequenz der abgeschlossenen Handlung und die echte Reaktion darauf: " + beat.Consequence + " Die Ausgangslage des nächsten Handlungsblocks wird vorbereitet.",
        };
    }

    /// <summary>
    /// Places each window's lyric lines evenly, each at the middle of its equal slice, and returns
    /// those whose frame falls in [start, end). A window of 0–96 with 4 lines puts them at 12, 36,
    /// 60 and 84, so a 0–48 shot gets the first two.
    /// </summary>
    static string LyricsForSpan(int start, int end, IReadOnlyList<MusicWindow> windows)
    {
        var lines = new List<(int Frame, string Line)>();
        foreach (var window in windows)
        {
            var windowLines = window.Lyrics.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.Length > 0).ToArray();
            if (windowLines.Length == 0 || window.End <= window.Start) continue;
            for (var i = 0; i < windowLines.Length; i++)
            {
                var frame = window.Start + (int)Math.Floor((i + 0.5) * (window.End - window.Start) / windowLines.Length);
                if (frame >= start && frame < end) lines.Add((frame, windowLines[i]));
            }
        }
        return string.Join("\n", lines.OrderBy(item => item.Frame).Select(item => item.Line));
    }

    /// <summary>
    /// Splits a beat's frames into ceil(frames/target) shots with lengths from a repeating
    /// irregular pattern, clamped between minimum and maxFrames. For example, 150 frames, target
    /// 72, max 120, phase 0: 3 shots with weights 0.58, 1.2, 0.78 round to 34, 70, 46, already
    /// summing to 150.
    /// </summary>
    static List<int> SceneShotLengths(int frames, int targetFrames, int maxFrames, int phase)
    {
        if (frames <= 0) return [];
        double[] pattern = [0.58, 1.2, 0.78, 1.34, 0.7, 1.12, 0.88, 1.28];
        var count = Math.Max(1, (int)Math.Ceiling((double)frames / targetFrames));
        // The minimum is 24 frames (or maxFrames if smaller), lowered to the even share when the
        // beat is short.
        var minimum = Math.Min(Math.Min(24, maxFrames), Math.Max(1, frames / count));
        var weights = Enumerable.Range(0, count).Select(i => pattern[(i + phase * 3) % pattern.Length]).ToArray();
        var totalWeight = weights.Sum();
        var result = weights.Select(weight => Math.Clamp((int)Math.Round(frames * weight / totalWeight), minimum, maxFrames)).ToArray();
        // Rounding and clamping can miss the total; the loop moves one frame at a time until it
        // matches or no shot can change.
        var difference = frames - result.Sum();
        while (difference != 0)
        {
            // To add frames it grows the shots shortest relative to their weight first; to remove
            // frames it shrinks the longest relative to their weight first.
            var order = Enumerable.Range(0, count).OrderBy(i => difference > 0 ? result[i] / weights[i] : -result[i] / weights[i]).ToArray();
            var changed = false;
            foreach (var i in order)
            {
                if (difference > 0 && result[i] < maxFrames)
                {
                    result[i]++;
                    difference--;
                    changed = true;
                }
                else if (difference < 0 && result[i] > minimum)
                {
                    result[i]--;
                    difference++;
                    changed = true;
                }
                if (difference == 0) break;
            }
            if (!changed) break;
        }
        return result.ToList();
    }

    /// <summary>
    /// One outline block. LyricFocus is empty for rule-based beats, and Roles holds library names.
    /// </summary>
    sealed record Beat(string Place, string Setup, string Action, string Consequence, string LyricFocus, string[] Roles);

    /// <summary>
    /// A half-open frame range [Start, End) at 24 fps with its section label, kind and lyrics.
    /// </summary>
    sealed record MusicWindow(int Start, int End, string Label, string Kind, string Lyrics);
}
