/*
 * Tests three project features end to end in temporary folders, using media generated by ffmpeg.
 * The first covers custom visual looks, which each keep their own profile, and carries them to a
 * fresh project through a style backup file. The second imports a role package zip into the
 * character library and approves a role. The third learns a role from a video, approves a head
 * crop, then exports the role and imports it for a second figure. Each test reopens the saved
 * project through ProjectRepository to check what reached disk, then checks the rejected cases.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class LooksAndRolesTests
{
    [Fact]
    public async Task CustomLooksKeepTheirProfilesAndTravelThroughAStyleBackup()
    {
        using var files = new TestFiles();
        var project = files.Project();
        VisualStyleProfiles.Initialize(project, null);
        // AddCustomLook, then selecting it, editing prompt and detail.
        var name = VisualStyle.AddCustom(project, "  Neon  ", "Neonlicht, nasse Straßen");
        // The padded name "  Neon  " is stored as "Neon", as the restore check further down shows,
        // so "neon" counts as a duplicate and throws.
        Assert.Throws<ArgumentException>(() => VisualStyle.AddCustom(project, "neon", "x"));
        VisualStyleProfiles.Select(project, name);
        // The detail level is written while Neon is selected; switching away and back below shows
        // that it is kept per look, not per project.
        project.Data["look_detail_level"] = 80;
        VisualStyle.SetPrompt(project, name, "Neonlicht bei Nacht");
        // A single red 64x36 frame becomes the look's only style reference; its bytes are compared
        // after the restore.
        project.Data["style_reference_images"] = StyleReferences.ToJson([await files.Ffmpeg("look.png", "-f", "lavfi", "-i", "color=red:size=64x36", "-frames:v", "1")]);
        VisualStyleProfiles.Select(project, VisualStyle.Automatic);
        // The automatic look brings its own profile, whose detail level is expected to be 50, not
        // the 80 set for Neon.
        Assert.Equal(50, VisualStyle.DetailLevel(project));
        VisualStyleProfiles.Select(project, name);
        Assert.Equal((80, "Neonlicht bei Nacht"), (VisualStyle.DetailLevel(project), VisualStyle.EditPrompt(project, name)));

        var file = files.Path("looks.mvfst");
        await VisualStyleBackup.ExportAsync(project, new JsonObject(), file);
        using var target = new TestFiles();
        var other = target.Project();
        // The backup is restored into a project in a separate TestFiles folder, so the reference
        // image must travel inside the backup file rather than by path.
        var restored = await (await VisualStyleBackup.ReadAsync(file)).RestoreAsync(other, null);
        Assert.Equal(("Neon", 80, "Neonlicht bei Nacht"), (restored.Text("look_mode"), (int)restored["look_detail_level"]!, restored["visual_style_custom"]!.Text("Neon")));
        // The restored path is resolved against the other project; equal bytes prove that the
        // image was copied across.
        var image = other.Resolve(StyleReferences.ReadPaths(restored["style_reference_images"]).Single());
        Assert.Equal(File.ReadAllBytes(files.Path("look.png")), File.ReadAllBytes(image));

        // RemoveCustomLook falls back to the automatic look.
        VisualStyle.RemoveCustom(project, name);
        // Both the look list and the stored profile are removed, then Apply selects the automatic
        // look so that look_mode no longer names the removed one.
        VisualStyleProfiles.Remove(project, name);
        VisualStyleProfiles.Apply(project, VisualStyle.Automatic);
        Assert.Equal((VisualStyle.Automatic, false), (project.Data.Text("look_mode"), VisualStyle.ProjectChoices(project).Contains(name)));
        // A file whose Format field does not match the backup format is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => VisualStyleBackup.ReadAsync(files.Write("fremd.mvfst", "{\"Format\":\"x\"}"u8.ToArray())));
    }

    /// <summary>
    /// Stores the file under the given entry name, so manifest paths such as "bilder/a.png" resolve
    /// inside the archive.
    /// </summary>
    static void Add(ZipArchive zip, string name, string file) => zip.CreateEntryFromFile(file, name);

    [Fact]
    public async Task RolePackageIsImportedAndARoleApprovedWithItsDetails()
    {
        using var files = new TestFiles();
        var project = files.Project();
        var face = await files.Ffmpeg("face.png", "-f", "lavfi", "-i", "testsrc=size=96x96", "-frames:v", "1");
        var body = await files.Ffmpeg("body.jpg", "-f", "lavfi", "-i", "color=blue:size=64x128", "-frames:v", "1");
        // Two roles: anna is valid and has one detail image; ben's main image path "../b.png"
        // points outside the package and must be skipped.
        var manifest = new JsonObject
        {
            ["schema"] = "dravafen-rollenpaket-v1",
            ["rollen"] = new JsonArray(
                new JsonObject { ["id"] = "anna", ["name"] = "Anna", ["status"] = "entwurf", ["hauptbild"] = "bilder/a.png", ["koerpergroesse_cm"] = 168, ["details"] = new JsonArray(new JsonObject { ["bild"] = "bilder/b.jpg" }) },
                new JsonObject { ["id"] = "ben", ["name"] = "Ben", ["status"] = "entwurf", ["hauptbild"] = "../b.png" })
        };
        var package = files.Path("rollen.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            Add(zip, "bilder/a.png", face); Add(zip, "bilder/b.jpg", body);
            Add(zip, "rollen.json", files.Write("rollen.json", System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString())));
        }
        var service = new CharacterLibraryService(new MediaService(), new ProjectRepository());
        var result = await service.ImportRolePackageAsync(project, package, default);
        // Expected result: anna imported and ben skipped, with the unsafe path named in the
        // summary.
        Assert.Equal((1, 1), (result.Imported, result.Skipped));
        Assert.Contains("Unsicherer Bildpfad", result.Summary);

        var saved = await new ProjectRepository().OpenAsync(project.SavePath);
        var role = Assert.Single(CharacterLibraryService.Roles(saved));
        // The manifest's German fields are mapped: status becomes review_status and
        // koerpergroesse_cm 168 becomes height_cm as a double.
        Assert.Equal(("entwurf", 168.0), (role.Text("review_status"), role.Number("height_cm")));
        var detail = Assert.Single(CharacterLibraryService.Details(role));
        // The detail entry only named an image, so full_body and Vorne are expected defaults; the
        // 64x128 size shows the jpg arrived intact.
        Assert.Equal(("full_body", "Vorne"), (detail.Text("purpose"), detail.Text("view")));
        Assert.Equal((64, 128), await new MediaService().ImageSizeAsync(detail.Text("image"), default));

        await service.ApproveAsync(project, role.Text("id"), default);
        Assert.Equal("freigegeben", CharacterLibraryService.Roles(await new ProjectRepository().OpenAsync(project.SavePath))[0].Text("review_status"));
        // Replacing the approved primary image's content on disk makes a second approval fail with
        // InvalidDataException.
        File.WriteAllBytes(CharacterLibraryService.Roles(project)[0].Text("primary"), File.ReadAllBytes(body));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ApproveAsync(project, role.Text("id"), default));
    }

    [Fact]
    public async Task RoleLearningTakesViewsFromAVideoAndApprovesAHeadCrop()
    {
        using var files = new TestFiles();
        var project = files.Project();
        project.Data["hero"] = await files.Ffmpeg("hero.png", "-f", "lavfi", "-i", "testsrc=size=128x128", "-frames:v", "1");
        var service = new RoleLearningService(new MediaService(), new ProjectRepository());
        var video = await files.Clip("rolle.mp4", 1, 24, "128x96");
        await service.ImportAsync(project, 1, video, null, default);
        // Importing the same video a second time for figure 1 is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ImportAsync(project, 1, video, null, default));
        // Enabling fails while no sample has been approved.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.EnableAsync(project, 1, true, default));
        var samples = VideoRoleReferences.Collection(project, 1)!["samples"]!.AsArray();
        // A 1 s, 24 fps, 128x96 clip is expected to yield six samples.
        Assert.Equal(6, samples.Count);
        var id = samples[2]!.Text("id");
        await service.ApproveAsync(project, 1, id, new HeadCrop(10, 10, 64, 64), RoleLearningService.Views[0], default);
        await service.EnableAsync(project, 1, true, default);

        var collection = VideoRoleReferences.Collection(await new ProjectRepository().OpenAsync(project.SavePath), 1)!;
        Assert.Equal((true, id), (collection.Flag("enabled"), collection.Text("primary_id")));
        // The sheet has the 64x64 size of the approved crop.
        Assert.Equal((64, 64), await new MediaService().ImageSizeAsync(collection.Text("sheet"), default));
        // This crop starts at x 100 and is 64 wide, reaching 164 on a 128-pixel-wide clip, so it
        // is expected to be rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ApproveAsync(project, 1, id, new HeadCrop(100, 10, 64, 64), RoleLearningService.Views[0], default));

        // Export the approved views and import them as candidates for the second figure.
        var package = files.Path("rolle1.zip");
        await service.ExportAsync(project, 1, package, default);
        // Figure 2 gets a copy of figure 1's reference image as hero2 before the package is
        // imported for it.
        project.Data["hero2"] = project.Data["hero"]!.DeepClone();
        await service.ImportRoleAsync(project, 2, package, default);
        var imported = Assert.Single(VideoRoleReferences.Collection(project, 2)!["samples"]!.AsArray())!;
        // Imported samples arrive unapproved but keep the 64-pixel crop width.
        Assert.Equal((false, 64), (imported.Flag("approved"), (int)imported["crop"]!["width"]!));
        // This zip holds only an empty image entry and no role data, so importing it must fail.
        using (var zip = ZipFile.Open(files.Path("fremd.zip"), ZipArchiveMode.Create)) zip.CreateEntry("bild.png");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ImportRoleAsync(project, 2, files.Path("fremd.zip"), default));
    }
}
