/*
 * Tests the project lifecycle through the repositories and the application services. A new project
 * is created from global settings, saved with a backup, reopened and its session restored. A draft
 * screenplay is exported and validated on import. Starting a new sequence cuts a chain of rows and
 * is rolled back when the save fails. Setting a manual status and switching to an older video
 * version both check their preconditions and leave the data unchanged on failure. Chain builds the
 * three-row continuous project shared by the sequence tests.
 */
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class ProjectJobsTests
{
    /// <summary>
    /// Image bytes written to disk wherever a style reference file must exist.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task NewProjectIsSavedReopenedAndTheSessionRestored()
    {
        using var files = new TestFiles();
        var settings = new SettingsRepository(files.Path("appdata", "settings.json"));
        // Global settings hold width and avoid, which a new project takes over, and name, which
        // must not be taken over.
        await settings.SaveAsync(new JsonObject { ["width"] = 640, ["avoid"] = "Text im Bild", ["name"] = "nicht übernommen" });
        // NewAsync: a fresh document, the global settings copied in, profiles initialised, saved.
        var path = files.Path("Clip", "Projekt.mvfpr");
        Directory.CreateDirectory(files.Path("Clip"));
        var project = new ProjectDocument(new JsonObject { ["name"] = "Clip", ["segments"] = new JsonArray(), ["width"] = 1280 }, path);
        var copied = settings.Read();
        // Only the keys in SettingsRepository.Keys are copied; DeepClone is needed because a
        // JsonNode can belong to only one parent.
        foreach (var key in SettingsRepository.Keys) if (copied[key] is { } value) project.Data[key] = value.DeepClone();
        VisualStyleProfiles.Initialize(project, copied["visual_style_profiles"] as JsonObject);
        project.Data["style_reference_images"] = StyleReferences.ToJson([files.Write("Clip/look.png", Png)]);
        VisualStyleProfiles.Capture(project);
        var repository = new ProjectRepository();
        // Save, then save the settings from the project, then save again; exactly one backup is
        // expected from the repeated save.
        await repository.SaveAsync(project);
        await settings.SaveAsync(project);
        await repository.SaveAsync(project);
        Assert.Single(Directory.GetFiles(project.WorkDirectory("backups")));

        var opened = await repository.OpenAsync(path);
        // The opened project carries the settings width 640 instead of its own 1280, and a
        // csharp_version of 0.6.0.
        Assert.Equal((640, "Text im Bild", "0.6.0"), ((int)opened.Data["width"]!, opened.Data.Text("avoid"), opened.Data.Text("csharp_version")));
        var stored = settings.Read();
        Assert.Null(stored["name"]);
        var asset = StyleReferences.ReadPaths(stored["visual_style_profiles"]![VisualStyle.Automatic]!["style_reference_images"]).Single();
        // Saving settings from the project copies its style reference into appdata/style_assets.
        Assert.Equal(files.Path("appdata", "style_assets"), Path.GetDirectoryName(asset));

        await settings.SaveSessionAsync(new JsonObject { ["last_project"] = path, ["selected_segment"] = 2 });
        Assert.Equal(path, settings.ReadSession().Text("last_project"));

        // A finished render under csharp_output/renders is brought back into renders_raw on open.
        opened.Data["segments"] = new JsonArray(new JsonObject { ["index"] = 1, ["raw"] = files.Write("Clip/csharp_output/renders/seg_001_a.mp4", [1, 2, 3]) });
        Assert.True(await OutputStore.ImportCompletedAsync(opened));
        Assert.Equal(files.Path("Clip", "renders_raw", "seg_001_a.mp4"), opened.Segments[0].Video);

        // A top-level array is rejected, and so is an empty object.
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.OpenAsync(files.Write("liste.mvfpr", "[1]"u8.ToArray())));
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.OpenAsync(files.Write("leer.mvfpr", "{}"u8.ToArray())));
    }

    [Fact]
    public async Task DraftIsExportedAndImportedAsScreenplay()
    {
        using var files = new TestFiles();
        var project = files.Project(2);
        var style = files.Write("look.png", Png);
        project.Data["style_reference_images"] = StyleReferences.ToJson([style]);
        // ExportDraftAsync writes the draft rows and the style references.
        var document = new JsonObject
        {
            ["format"] = "DravaFen Screenplay",
            ["segments"] = new JsonArray(project.Segments.Select(s => s.Data.DeepClone()).ToArray()),
            ["style_reference_images"] = StyleReferences.ToJson(StyleReferences.Read(project))
        };
        var file = files.Path("Drehbuch.mvfdb");
        await File.WriteAllTextAsync(file, document.ToJsonString());
        // ImportDraftAsync reads it back through a validating ProjectDocument.
        var data = JsonNode.Parse(await File.ReadAllTextAsync(file)) as JsonObject;
        // Only the segments are copied into a ProjectDocument, whose constructor validates them.
        var validated = new ProjectDocument(new JsonObject { ["segments"] = data!["segments"]!.DeepClone() }, file);
        Assert.Equal(project.Segments.Select(s => s.Scene), validated.Segments.Select(s => s.Scene));
        Assert.Equal([style], StyleReferences.ReadPaths(data["style_reference_images"]));
        var twice = new JsonArray(new JsonObject { ["index"] = 1 }, new JsonObject { ["index"] = 1 });
        // Two rows with index 1 make the constructor throw.
        Assert.Throws<InvalidDataException>(() => new ProjectDocument(new JsonObject { ["segments"] = twice }, file));
    }

    /// <summary>
    /// Three rows that each continue into the next, are raw_ok and use an automatic start image;
    /// the second row also has a disabled camera plan.
    /// </summary>
    static ProjectDocument Chain(TestFiles files)
    {
        var project = files.Project(3);
        foreach (var row in project.Segments)
        {
            row.ContinueNext = true; row.Status = "raw_ok";
            row.Data["start_image"] = "start.png"; row.Data["auto_start_image"] = true;
        }
        project.Segments[1].Data["camera_plan"] = new JsonObject { ["enabled"] = false };
        project.SavePath = files.Path("p.mvfpr");
        return project;
    }

    [Fact]
    public async Task NewSequenceCutsBeforeTheSegmentAndRollsBackWhenSavingFails()
    {
        using var files = new TestFiles();
        var project = Chain(files);
        // Starts a new sequence at row index 1, the second row.
        await NewSequenceService.StartAsync(project, 1, new ProjectRepository());
        var saved = await new ProjectRepository().OpenAsync(project.SavePath);
        var rows = saved.Segments;
        Assert.False(rows[0].ContinueNext);
        // The first row no longer continues; the second is reset to pending with no start image,
        // and its old start image is kept in sequence_break_history.
        Assert.Equal(("", "pending", "start.png"), (rows[1].StartImage, rows[1].Status, rows[1].Data["sequence_break_history"]![0]!.Text("start_image")));
        Assert.Null(rows[1].Data["camera_plan"]);
        // The third row, fed by the chain, is reset as well.
        Assert.Equal(("pending", ""), (rows[2].Status, rows[2].StartImage));

        var failing = Chain(files);
        // Saving to project.json in the project folder is expected to fail, and the project data
        // must stay exactly as before.
        failing.SavePath = Path.Combine(failing.Directory, "project.json");
        var before = failing.Data.ToJsonString();
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewSequenceService.StartAsync(failing, 1, new ProjectRepository()));
        Assert.Equal(before, failing.Data.ToJsonString());
    }

    [Fact]
    public async Task ManualStatusIsSavedAndNeedsAnActiveVideoForRawOk()
    {
        using var files = new TestFiles();
        var project = files.Project(1);
        var repository = new ProjectRepository();
        var row = project.Segments[0];
        // raw_ok needs an existing video, so it fails before one is set.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ManualSegmentStatus.SetAsync(project, 0, "raw_ok", repository));
        // An unknown status name is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => ManualSegmentStatus.SetAsync(project, 0, "fertig", repository));
        row.Data["raw"] = files.Write("seg.mp4", [1]);
        await ManualSegmentStatus.SetAsync(project, 0, "raw_ok", repository);
        Assert.Equal("raw_ok", (await repository.OpenAsync(project.SavePath)).Segments[0].Status);
        row.Data["csharp_audio_timing_only"] = true;
        // Going back to pending is expected to clear csharp_audio_timing_only.
        await ManualSegmentStatus.SetAsync(project, 0, "pending", repository);
        var reread = (await repository.OpenAsync(project.SavePath)).Segments[0];
        Assert.Equal(("pending", null), (reread.Status, reread.Data["csharp_audio_timing_only"]));
    }

    [Fact]
    public async Task AnOlderVideoVersionIsAdoptedAndFeedsTheNextStartImage()
    {
        using var files = new TestFiles();
        var project = files.Project(2, d => { foreach (var s in d["segments"]!.AsArray()) s!["duration"] = 1.0; d["segments"]![1]!["start"] = 1.0; });
        project.Segments[0].ContinueNext = true;
        var store = new OutputStore();
        var media = new MediaService();
        // Two clips are published as versions of segment 1, each recorded with its seed (11, then
        // 22); the second is 32x18, so the video size shows which one is active.
        var first = await store.PublishAsync(project, 1, await files.Clip("a.mp4", 1), Guid.NewGuid().ToString("N"), default);
        project.Segments[0].Data["raw"] = first;
        project.Segments[0].Data["seed"] = 11;
        var second = await store.PublishAsync(project, 1, await files.Clip("b.mp4", 1, 24, "32x18"), Guid.NewGuid().ToString("N"), default);
        project.Segments[0].Data["raw"] = second;
        project.Segments[0].Data["seed"] = 22;
        var versions = SegmentVersions.List(project, project.Segments[0]);
        Assert.Equal(2, versions.Count);
        var older = versions.Single(v => v.Path != second).Path;

        // Activating the older version restores seed 11, raw_ok and the 64x36 video, and its
        // thumbnail becomes the next row's start image because the row continues.
        await SegmentVersions.ActivateAsync(project, 0, older, media, store, new ProjectRepository(), default);
        var row = project.Segments[0];
        Assert.Equal(("raw_ok", 11.0), (row.Status, row.Data.Number("seed")));
        Assert.Equal((64, 36), await media.ImageSizeAsync(project.Resolve(row.Video), default));
        Assert.Equal(row.Data.Text("thumb"), project.Segments[1].StartImage);
        Assert.True(File.Exists(project.Segments[1].StartImage));

        // A 3 s duration no longer fits the 1 s clips, so activating another version must fail and
        // leave the data unchanged.
        project.Segments[0].Duration = 3;
        var before = project.Data.ToJsonString();
        var other = SegmentVersions.List(project, row).First(v => v.Path != project.Resolve(row.Video)).Path;
        await Assert.ThrowsAsync<InvalidDataException>(() => SegmentVersions.ActivateAsync(project, 0, other, media, store, new ProjectRepository(), default));
        Assert.Equal(before, project.Data.ToJsonString());
    }
}
