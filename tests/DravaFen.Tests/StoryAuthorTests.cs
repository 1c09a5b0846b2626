using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class StoryAuthorTests(OllamaStandIn ollama) : IClassFixture<OllamaStandIn>
{
    const string Plot = "Anna wacht im Waisenhaus auf. Sie schleicht in den Wald. Auf der Lichtung findet Anna eine Laterne. Anna singt vor der Hütte. Am Morgen kehrt sie zurück.";
    /// <summary>
    /// The sections are listed out of order (the verse before the intro), and every use sorts them
    /// by Start. Intro and outro have no lyrics.
    /// </summary>
    static readonly SongSection[] Sections =
    [
        new(8, 24, "Strophe 1", "verse", "Nacht, komm zu mir\nDer Wald ruft leise"),
        new(0, 8, "Intro", "intro", ""),
        new(24, 40, "Refrain", "chorus", "Ich laufe, ich laufe\nbis das Licht mich findet"),
        new(40, 52, "Strophe 2", "verse", "Die Tür steht offen\nAnna singt allein"),
        new(52, 60, "Outro", "outro", ""),
    ];

    static ProjectDocument Project(TestFiles files, string ollamaUrl, string comfyUrl, string model) => files.Project(change: d =>
    {
        d["story_plot"] = Plot;
        // Lyrics are joined in start order with empty entries dropped, giving four lines: two from
        // each verse and chorus section.
        d["story_lyrics"] = string.Join("\n", Sections.OrderBy(s => s.Start).Select(s => s.Lyrics).Where(s => s.Length > 0));
        d["character_library"] = new JsonArray(new JsonObject { ["name"] = "Anna" });
        d["author_ollama_url"] = ollamaUrl;
        d["author_ollama_model"] = model;
        d["comfy"] = comfyUrl;
    });

    // As MainViewModel.AiAsync calls it: its workflow builder, a Comfy client per address, sections sorted by start.
    static Task<StoryFirstResult> CreateAsync(TestFiles files, ProjectDocument project) =>
        new StoryFirstAuthor(new WorkflowBuilder(ComfyStandIn.Templates), url => new ComfyClient(url, null, true))
            .CreateAsync(project, 60, 5, Sections.OrderBy(s => s.Start).ToArray(), new Progress<RenderProgress>(), CancellationToken.None);

    [Fact]
    public async Task StoryAuthorWithLocalModelPlansGaplessScenesOverTheSong()
    {
        using var files = new TestFiles();
        // The configured name matches the listed one case-insensitively; the listed name is sent.
        var result = await CreateAsync(files, Project(files, ollama.Url, "http://127.0.0.1:1", "Qwen2.5:7B-Instruct"));
        Assert.True(result.UsedLocalAi, result.Notice);
        // The notice names the model in the server's lowercase spelling, which is the one sent.
        Assert.Contains("lokaler Text-KI qwen2.5:7b-instruct", result.Notice);
        Assert.Equal(5, result.Beats.Count);
        // Sections without lyrics get "instrumental"; the others get their first five words, with
        // the line break read as a space, e.g. "Nacht, komm zu mir\nDer Wald…" becomes "Nacht,
        // komm zu mir Der".
        Assert.Equal(["instrumental", "Nacht, komm zu mir Der", "Ich laufe, ich laufe bis", "Die Tür steht offen Anna", "instrumental"],
            result.Beats.Select(b => JsonValues.Text(b, "lyric_focus")));
        // frames is the running total of frames. Each segment must start exactly there and last 1
        // to 120 frames, which is up to 5 s at 24 fps.
        var frames = 0;
        foreach (var segment in result.Segments)
        {
            Assert.Equal(frames, (int)Math.Round(JsonValues.Number(segment, "start") * 24));
            var length = (int)Math.Round(JsonValues.Number(segment, "duration") * 24);
            Assert.InRange(length, 1, 120);
            frames += length;
        }
        // 60 s × 24 = 1440 frames, so the segments cover the whole song with no gap or overlap.
        Assert.Equal(60 * 24, frames);
        Assert.Contains(result.Segments, s => JsonValues.Text(s, "song_part") == "Refrain" && JsonValues.Text(s, "lyrics").Contains("Ich laufe"));
    }

    [Fact]
    public async Task StoryAuthorRejectsAConfiguredModelTheServerLacks()
    {
        using var files = new TestFiles();
        var result = await CreateAsync(files, Project(files, ollama.Url, "http://127.0.0.1:1", "llama3"));
        Assert.False(result.UsedLocalAi);
        Assert.Empty(result.Segments);
        Assert.Contains("'llama3' ist nicht installiert", result.Notice);
    }

    [Fact]
    public async Task StoryAuthorWithNothingReachableKeepsTheOutlineOnly()
    {
        using var files = new TestFiles();
        // FreePort yields a port with no listener; both the Ollama and Comfy addresses point at
        // it, so neither can be reached.
        var closed = $"http://127.0.0.1:{OllamaStandIn.FreePort()}";
        var result = await CreateAsync(files, Project(files, closed, closed, ""));
        Assert.False(result.UsedLocalAi);
        Assert.Empty(result.Segments);
        // Without any model, only a three-beat outline is returned.
        Assert.Equal(3, result.Beats.Count);
        Assert.StartsWith("KI-Handlungsbogen nicht verfügbar (", result.Notice);
        Assert.Contains("Nur ein Gliederungsentwurf wurde erstellt.", result.Notice);
        // The error detail is written to letzter_fehler.txt in the author output folder.
        Assert.True(File.Exists(Path.Combine(files.Root, "csharp_output", "author", "letzter_fehler.txt")));
    }

    [Fact]
    public async Task StoryAuthorWithoutLocalModelUsesComfyTextGenerateForScenesOverTheSong()
    {
        using var files = new TestFiles();
        using var comfy = await ComfyStandIn.StartAsync();
        var result = await CreateAsync(files, Project(files, $"http://127.0.0.1:{OllamaStandIn.FreePort()}", comfy.Url, ""));
        Assert.True(result.UsedLocalAi, result.Notice);
        Assert.StartsWith("Lokaler Comfy-Handlungsbogen erfolgreich erstellt", result.Notice);
        Assert.Equal(5, result.Beats.Count);
        // The first answer had the requested count, so no repair round was sent.
        Assert.True(File.Exists(Path.Combine(files.Root, "csharp_output", "author", "comfy_antwort.txt")));
        // The repair file must be absent, since a repair round would write it.
        Assert.False(File.Exists(Path.Combine(files.Root, "csharp_output", "author", "comfy_antwort_reparatur.txt")));
        Assert.Equal(60 * 24, result.Segments.Sum(s => (int)Math.Round(JsonValues.Number(s, "duration") * 24)));
        // The last segment must end at 60 s to within three decimal places.
        Assert.Equal(60, JsonValues.Number(result.Segments[^1], "start") + JsonValues.Number(result.Segments[^1], "duration"), 3);
    }

    [Fact]
    public void StoryAuthorTimelineCutsShorterInChorusBridgeAndLoudPartsThenRulesFillScenes()
    {
        using var files = new TestFiles();
        var planning = new PlanningService(new WorkflowBuilder(files.Path("Templates")), url => new ComfyClient(url));
        SongSection[] sections = [new(0, 10, "Strophe", "verse", "Nacht"), new(10, 20, "Refrain", "chorus", ""), new(20, 25, "Bridge", "bridge", ""), new(25, 30, "Strophe 2", "verse", "")];
        // Ten loudness samples per second: quiet until 25 s, loud afterwards.
        var envelope = Enumerable.Range(0, 300).Select(i => i < 250 ? 0.1f : 0.5f).ToArray();
        var timeline = planning.Timeline(30, 5, sections, envelope);
        // Worked cuts: the quiet verse 0–10 s becomes 5+5, the chorus 10–20 s becomes 3+3+3+1, the
        // bridge 20–25 s becomes 4.25+0.75, and the loud verse 25–30 s becomes 3.75+1.25. Each
        // section's durations sum to its length.
        Assert.Equal([5, 5, 3, 3, 3, 1, 4.25, 0.75, 3.75, 1.25], timeline.Select(s => Math.Round(JsonValues.Number(s, "duration"), 4)));
        var project = files.Project(change: d => d["story_plot"] = "Anna wacht auf.\nSie läuft los.");
        var scenes = planning.Rules(project, timeline);
        // The two plot lines open the scene prompts of the fifth and sixth segments.
        Assert.StartsWith("HANDLUNG: Anna wacht auf.\n", JsonValues.Text(scenes[4], "scene_prompt"));
        Assert.StartsWith("HANDLUNG: Sie läuft los.\n", JsonValues.Text(scenes[5], "scene_prompt"));
        Assert.Contains("LYRIK / STIMMUNG: Nacht", JsonValues.Text(scenes[0], "scene_prompt"));
    }
}
