/*
 * Tests sequence templates and the continuity details shared by linked segments. Each test builds
 * a project in a scratch folder, and most start from Run. Templates are created from a run's
 * details, turned into a draft for another segment, assigned and saved. The tests then reopen the
 * file through ProjectRepository to check what was stored. Other tests cover copying details
 * between runs, the one-time legacy import, and undoing an assignment when the save throws.
 */
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

/// <summary>Sequence templates and details as MainViewModel.State.cs calls them, saved through ProjectRepository.</summary>
public class SequenceTemplateTests
{
    /// <summary>Segments 1 and 2 form one run with shared, enabled details; segment 3 stands alone.</summary>
    static ProjectDocument Run(TestFiles files)
    {
        var project = files.Project(3);
        // ContinueNext on the first segment joins it to the second, so details saved through index
        // 1 are the same ones read through index 0, as the first test checks.
        project.Segments[0].ContinueNext = true;
        var details = SequenceContinuity.Read(project, 1);
        details["actor1"] = "Roter Mantel, schwarze Stiefel"; details["setting"] = "Park am See";
        SequenceContinuity.Save(project, 1, details);
        SequenceContinuity.SetEnabled(project, 1, true);
        return project;
    }

    [Fact]
    public async Task TemplateFromOneRunIsAssignedToAnotherAndFollowsItsUpdates()
    {
        using var files = new TestFiles();
        var repository = new ProjectRepository();
        var project = Run(files);
        Assert.Equal("Park am See", SequenceContinuity.Read(project, 0).Text("setting"));
        // The name is passed with surrounding spaces, and the assertions below expect "Park", so
        // the stored name is trimmed.
        var template = await SequenceTemplateLibrary.CreateAsync(project, " Park ", SequenceContinuity.Read(project, 1), repository);
        await SequenceTemplateLibrary.AssignAsync(project, 2, SequenceTemplateLibrary.Draft(project, 2, template, false), repository);

        // Reopening from SavePath checks what reached the file, not only the in-memory project.
        var saved = await repository.OpenAsync(project.SavePath);
        var assigned = SequenceContinuity.Read(saved, 2);
        // The assigned details carry the template's id and name, its setting, and the enabled flag
        // in one entry.
        Assert.Equal((template.Id, "Park", "Park am See", true), (assigned.Text("template_id"), assigned.Text("template_name"), assigned.Text("setting"), SequenceContinuity.IsEnabled(assigned)));
        // The prompt for the third segment is built from the reopened project, so the template's
        // setting must survive the save to appear there.
        Assert.Contains("Kulisse und räumliche Anordnung: Park am See", SequenceContinuity.Prompt(saved, saved.Segments[2]));

        // Read lays the template over the segment's own values, so saving edited details of a
        // templated sequence updates the template.
        assigned["setting"] = "Bahnhof im Regen";
        await SequenceTemplateLibrary.UpdateAsync(saved, template.Id, "Park", assigned, [], repository, default);
        // The new setting is read from a freshly opened file, which shows the update reached
        // segment 2 through the template.
        Assert.Equal("Bahnhof im Regen", SequenceContinuity.Read(await repository.OpenAsync(project.SavePath), 2).Text("setting"));
    }

    [Fact]
    public void CopyListsOtherRunsAndFillsOnlyBlankFieldsWithoutIdentityClaims()
    {
        using var files = new TestFiles();
        var project = Run(files);
        var source = SequenceContinuity.Read(project, 0);
        source["lighting"] = "Licht wie bei Thor";
        SequenceContinuity.Save(project, 0, source);

        // Segment 2 is in its own run, so the only source offered is the other run, rooted at
        // index 0 and labelled with its segment range and first scene prompt.
        var found = Assert.Single(SequenceDetailTransfer.Sources(project, 2));
        Assert.Equal((0, "Segment 001–002 · Szene 1: Eine Frau geht durch den Park."), (found.RootIndex, found.Label));
        // The target already holds actor1, so that field keeps "Blaues Kleid". Only the blank
        // setting is filled, and the source's lighting text is not carried over.
        var copied = SequenceDetailTransfer.Copy(new JsonObject { ["actor1"] = "Blaues Kleid" }, SequenceContinuity.Read(project, found.RootIndex), false, false, 1);
        Assert.Equal(("Blaues Kleid", "Park am See", ""), (copied.Text("actor1"), copied.Text("setting"), copied.Text("lighting")));
        // copied_details records which fields were taken; here it lists only setting.
        Assert.Equal("[\"setting\"]", copied["copied_details"]![0]!["fields"]!.ToJsonString());
    }

    [Fact]
    public async Task LegacyImportRunsOncePerProject()
    {
        using var files = new TestFiles();
        var repository = new ProjectRepository();
        var project = files.Project(2);
        var park = new JsonObject { ["actor1"] = "Roter Mantel", ["setting"] = "Ein weitläufiger Park am See mit alten Kastanien" };
        // The first segment's continuity becomes a template named after the segment and the start
        // of its setting, cut off with an ellipsis.
        project.Segments[0].Data["sequence_continuity"] = park.DeepClone();
        // The current continuity repeats segment 1's and is skipped; the archived one is new.
        project.Segments[1].Data["sequence_continuity"] = park.DeepClone();
        // An entry in sequence_break_history is an archived continuity; it becomes a second
        // template named "Archiv 1".
        project.Segments[1].Data["sequence_break_history"] = new JsonArray(new JsonObject { ["sequence_continuity"] = new JsonObject { ["props"] = "Laterne" } });

        await SequenceTemplateLibrary.ImportLegacyAsync(project, repository);
        var saved = await repository.OpenAsync(project.SavePath);
        Assert.Equal(["Segment 001 · Ein weitläufiger Park am See mit al…", "Segment 002 · Archiv 1"], SequenceTemplateLibrary.List(saved).Select(t => t.Name));

        // New, different details after the first import must not produce a third template: the
        // count stays at 2, so the import does not repeat for this project.
        saved.Segments[1].Data["sequence_continuity"] = new JsonObject { ["props"] = "Fahrrad" };
        await SequenceTemplateLibrary.ImportLegacyAsync(saved, repository);
        Assert.Equal(2, SequenceTemplateLibrary.List(saved).Count);
    }

    [Fact]
    public async Task AssignmentIsRolledBackWhenTheSaveFails()
    {
        using var files = new TestFiles();
        var project = Run(files);
        var template = await SequenceTemplateLibrary.CreateAsync(project, "Park", SequenceContinuity.Read(project, 0), new ProjectRepository());
        // Pointing SavePath at project.json makes the assignment's save throw
        // InvalidOperationException, as asserted next.
        project.SavePath = Path.Combine(project.Directory, "project.json");
        await Assert.ThrowsAsync<InvalidOperationException>(() => SequenceTemplateLibrary.AssignAsync(project, 2, SequenceTemplateLibrary.Draft(project, 2, template, false), new ProjectRepository()));
        // After the failed save, the third segment has no continuity entry and Read returns empty
        // details, so the in-memory change was undone.
        Assert.Null(project.Segments[2].Data["sequence_continuity"]);
        Assert.Empty(SequenceContinuity.Read(project, 2));
    }
}
