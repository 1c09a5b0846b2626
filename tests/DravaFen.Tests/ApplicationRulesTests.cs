/*
 * Checks application rules on project data. Duplicate keyframe approvals collapse to one per slot
 * and survive a JSON round trip. Style export refuses a palette it cannot use. A prepared scene
 * image counts only while its scene signature still matches. Role images are checked against their
 * stored SHA-256 hashes. Each test builds its own project in a TestFiles scratch folder.
 */
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Tests;

public class ApplicationRulesTests
{
    /// <summary>
    /// Image bytes written to disk whenever a test needs an existing image file; the tests use them
    /// only as such a file.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public void DrawnCameraPathKeepsOneApprovalPerSlotAndWritesItBack()
    {
        var node = new JsonObject
        {
            ["points"] = new JsonArray(new JsonObject { ["x"] = 0.1, ["y"] = 0.2 }, new JsonObject { ["x"] = 0.8, ["y"] = 0.5 }),
            ["keyframe_approved"] = new JsonArray(
                new JsonObject { ["slot"] = 1, ["image"] = "a.png", ["schema"] = "s1.png" },
                new JsonObject { ["slot"] = 7, ["image"] = "x.png", ["schema"] = "x.png" },
                new JsonObject { ["slot"] = 1, ["image"] = "b.png", ["schema"] = "s2.png" })
        };
        var path = DrawnCameraPath.Read(node);
        // Slot 1 appears twice and slot 7 once, yet Read keeps a single approval: the later slot 1
        // entry (b.png, s2.png) replaces a.png, and slot 7 does not survive.
        var approval = Assert.Single(path.ApprovedKeyframes);
        Assert.Equal(new CameraAnchorApproval(1, "b.png", "s2.png"), approval);
        // Writing the path back with Json and reading it again must give the same approvals, so
        // only the collapsed list is stored.
        Assert.Equal(path.ApprovedKeyframes, DrawnCameraPath.Read(path.Json()).ApprovedKeyframes);
        var preview = new CameraAnchorPreview(approval, "p", .4, .5);
        Assert.Equal("s2.png", preview.Schema);
        // With .42/.48 close to .4/.5 the retry text confirms the checked subject size; with .8/.5
        // it reports the measured framing instead.
        Assert.Contains("Die geprüfte Motivgröße war korrekt", CameraAnchorRetry.Build(.4, .5, .42, .48, [true, true, true, true], ""));
        Assert.Contains("Gemessener bisheriger Bildausschnitt", CameraAnchorRetry.Build(.4, .5, .8, .5, [true, true, true, true], ""));
    }

    [Fact]
    public async Task StyleExportRejectsAnUnusablePalette()
    {
        using var files = new TestFiles();
        var project = files.Project(change: d => { d["art_palette_enabled"] = true; d["art_palette_colors"] = 100; });
        // A count of 100 colours is rejected outright; at 16 the export gets past that check and
        // fails only because no palette image is set yet.
        await Assert.ThrowsAsync<InvalidDataException>(() => VisualStyleBackup.ExportAsync(project, new JsonObject(), files.Path("s.mvfst")));
        project.Data["art_palette_colors"] = 16;
        await Assert.ThrowsAsync<FileNotFoundException>(() => VisualStyleBackup.ExportAsync(project, new JsonObject(), files.Path("s.mvfst")));
        project.Data["art_palette_image"] = files.Write("palette.png", Png);
        // Once the image exists, Read gives a 16-colour palette that is not grayscale; turning
        // art_palette_enabled off makes Read return null.
        var palette = ArtPalette.Read(project)!;
        Assert.Equal((16, false), (palette.Colors, palette.Grayscale));
        project.Data["art_palette_enabled"] = false;
        Assert.Null(ArtPalette.Read(project));
    }

    [Fact]
    public void PreparedSceneImageIsPendingUntilUsedAndRejectedAfterTheSceneChanges()
    {
        using var files = new TestFiles();
        var project = files.Project(2);
        var image = files.Write("scene.png", Png);
        var row = project.Segments[1];
        SceneImagePreview.Record(project, row, image, RenderCoordinator.SceneSignature(project, 1));
        Assert.Equal(image, SceneImagePreview.PendingPath(project, row));
        // Editing the scene text changes its signature, so Validate refuses the image recorded
        // under the old one. Recording it again with the current signature lets UsePrepared take
        // it, which clears the pending path and sets StartImage.
        row.Scene = "Eine andere Szene am Meer.";
        Assert.Throws<InvalidOperationException>(() => SceneImagePreview.Validate(project, 1, image));
        SceneImagePreview.Record(project, row, image, RenderCoordinator.SceneSignature(project, 1));
        Assert.True(SceneImagePreview.UsePrepared(project, 1));
        Assert.Equal("", SceneImagePreview.PendingPath(project, row));
        Assert.Equal(image, project.Resolve(row.StartImage));
    }

    [Fact]
    public void RoleReferencesAndPortraitsAreCheckedAgainstTheirHashes()
    {
        using var files = new TestFiles();
        var primary = files.Write("role.png", Png);
        var role = new JsonObject { ["name"] = "Anna", ["primary"] = primary, ["primary_sha256"] = RenderCoordinator.Hash(primary), ["review_status"] = "freigegeben" };
        var project = files.Project(change: d =>
        {
            d["character_library"] = new JsonArray(role);
            d["role_profiles"] = new JsonObject { ["1"] = new JsonObject { ["approved"] = new JsonObject { ["image"] = primary, ["image_sha256"] = "00" } } };
        });
        var bound = Assert.Single(H3ReferenceSelection.Select(project, [role], "Anna tanzt.", 8));
        Assert.Equal(primary, bound.Image.Path);
        // Listing the same role twice is refused. The approved portrait's stored hash of 00 cannot
        // match the file, so IdentityPortrait refuses it. Overwriting the primary makes its stored
        // hash stale, so Select refuses it too.
        Assert.Throws<InvalidDataException>(() => H3ReferenceSelection.Select(project, [role, role], "Anna", 8));
        Assert.Throws<InvalidDataException>(() => RenderCoordinator.IdentityPortrait(project, 1));
        File.WriteAllBytes(primary, [1, 2, 3]);
        Assert.Throws<InvalidDataException>(() => H3ReferenceSelection.Select(project, [role], "Anna", 0));
    }
}
