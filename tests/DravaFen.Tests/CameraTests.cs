/*
 * Covers camera planning. A manual CameraPlan is clamped into bounds and passes its end pose to
 * the next segment only when the first segment continues. The CameraDirector text follows
 * distance, continuation and inherit settings. A drawn path survives a project save and turns into
 * four keyframe poses with guide images.
 */
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class CameraTests
{
    [Fact]
    public void CameraPlanCarriesItsEndIntoAContinuedSegmentAndIsBounded()
    {
        using var files = new TestFiles();
        var project = files.Project(2);
        // SetCamera stores the plan on the selected segment; SelectedCamera reads CameraPlan.Effective.
        var plan = new CameraPlan(true, true, false, new CameraView(0, 0, 4), new CameraView(90, 40, 8));
        // Yaw 90, pitch 40 and distance 8 are out of bounds; Bounded clamps them to 45, 30 and 5.
        Assert.False(plan.WithinBounds);
        var bounded = plan.Bounded();
        Assert.Equal((45.0, 30.0, 5.0, true), (bounded.End.Yaw, bounded.End.Pitch, bounded.End.Distance, bounded.WithinBounds));
        project.Segments[0].Data["camera_plan"] = bounded.Json();
        // Without ContinueNext on segment 0, segment 1 gets a disabled plan. Once it is set,
        // segment 1 starts locked at segment 0's bounded end and has no motion of its own.
        Assert.False(CameraPlan.Effective(project.Segments, 1).Enabled);
        project.Segments[0].ContinueNext = true;
        var next = CameraPlan.Effective(project.Segments, 1);
        Assert.Equal((true, true, bounded.End), (next.Enabled, next.LockedStart, next.Start));
        Assert.False(next.HasMotion);

        project.Segments[0].Data["camera_director"] = new JsonObject { ["enabled"] = true, ["distance"] = "10 m", ["direction"] = "Vorwärts", ["speed"] = "Normal" };
        // A 10 m forward move at normal speed yields an end distance of about 6.8 m; formatting
        // the number in the test keeps the decimal separator in the current culture.
        Assert.Contains($"Endabstand ungefähr {6.8:0.#} Meter", CameraDirector.Describe(project.Segments, 0));
        Assert.Contains("Nahtlose Fortsetzung", CameraDirector.Describe(project.Segments, 1));
        // Segment 1 shows the continuation text until its own director sets inherit to false; then
        // its description is empty.
        project.Segments[1].Data["camera_director"] = new JsonObject { ["inherit"] = false };
        Assert.Equal("", CameraDirector.Describe(project.Segments, 1));
    }

    [Fact]
    public async Task DrawnCameraPathIsSavedAndGivesFourKeyframesWithGuideImages()
    {
        using var files = new TestFiles();
        var project = files.Project(1);
        var path = DrawnCameraPath.Read(new JsonObject
        {
            ["points"] = new JsonArray(new JsonObject { ["x"] = -0.4, ["y"] = 0.3 }, new JsonObject { ["x"] = 0.1, ["y"] = 0.2 }, new JsonObject { ["x"] = 0.4, ["y"] = -0.3 }),
            ["size_m"] = 10, ["keyframes_enabled"] = true
        });
        // SaveCameraPathAsync: the editor writes camera_director.drawn_path, the project is saved and read back.
        var director = JsonValues.Object(project.Segments[0].Data, "camera_director");
        director["drawn_path"] = path.Json(); director["enabled"] = true;
        await new ProjectRepository().SaveAsync(project);
        var saved = (await new ProjectRepository().OpenAsync(project.SavePath)).Segments[0].Data["camera_director"]!["drawn_path"]!;
        Assert.True(JsonNode.DeepEquals(saved, path.Json()));
        Assert.Contains("KAMERAREGISSEUR", CameraDirector.Describe(project.Segments, 0));

        var poses = CameraKeyframePlan.Build(DrawnCameraPath.Read(saved));
        // Four poses run from time 0 to 1 with the inner two in increasing order. A single-point
        // path yields no poses, and a zero raster width throws.
        Assert.Equal(4, poses.Count);
        Assert.Equal((0.0, 1.0), (poses[0].Time, poses[3].Time));
        Assert.True(poses[1].Time < poses[2].Time);
        var guide = files.Path("guide.png");
        CameraGuideRaster.Write(guide, poses[1], 64, 36);
        Assert.Equal((64, 36), await new MediaService().ImageSizeAsync(guide, default));
        Assert.Contains("100% der Laufzeit", H3CameraGuides.ContinuousDirection(path, 64, 36));
        Assert.Empty(CameraKeyframePlan.Build(path with { Points = [new(0, 0)] }));
        Assert.Throws<ArgumentOutOfRangeException>(() => CameraGuideRaster.Write(files.Path("x.png"), poses[0], 0, 36));
    }
}
