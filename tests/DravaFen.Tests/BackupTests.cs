/*
 * Exercises the backup feature end to end. BackupPolicy decides which source tags each BackupMode
 * selects and which relative files a mode keeps. One theory creates, verifies and restores a
 * snapshot for each mode over a scratch program folder, settings folder and saved project.
 * Projects mode goes through a temporary store exported as one archive, while the other modes
 * write straight into a store. Either way, the store must then hold exactly one snapshot tagged
 * with its mode.
 */
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class BackupTests
{
    [Fact]
    public void PolicyPicksSourcesAndFilesByMode()
    {
        // Enum.GetValues returns members in underlying-value order, so each expected array follows
        // BackupMode's values: settings are eligible in the first and third mode, project assets
        // in the second and third.
        Assert.Equal([true, false, true], Enum.GetValues<BackupMode>().Select(m => BackupPolicy.Eligible("settings", m)));
        Assert.Equal([false, true, true], Enum.GetValues<BackupMode>().Select(m => BackupPolicy.Eligible("project_asset", m)));
        // Installation leaves out outputs, media, secrets and nested settings; other modes keep everything.
        Assert.False(BackupPolicy.Include("output/a.txt", "program", false, BackupMode.Installation));
        // A cache folder nested under site-packages in a data source is kept, while a top-level
        // output folder is left out.
        Assert.True(BackupPolicy.Include("Lib/site-packages/cache/x.py", "data", false, BackupMode.Installation));
        Assert.False(BackupPolicy.Include("clip.mp4", "program", false, BackupMode.Installation));
        Assert.True(BackupPolicy.Include("assets/icon.png", "program", false, BackupMode.Installation));
        Assert.False(BackupPolicy.Include(".env.local", "program", false, BackupMode.Installation));
        Assert.False(BackupPolicy.Include("sub/settings.json", "settings", false, BackupMode.Installation));
        Assert.False(BackupPolicy.Include("sub", "settings", true, BackupMode.Installation));
        Assert.True(BackupPolicy.Include("output/clip.mp4", "program", false, BackupMode.All));
    }

    [Theory]
    [InlineData(BackupMode.Installation)]
    [InlineData(BackupMode.Projects)]
    [InlineData(BackupMode.All)]
    public async Task BackupIsVerifiedAndRestoredForEachMode(BackupMode mode)
    {
        using var files = new TestFiles();
        files.Write("prog/app.dll", [1, 2]); files.Write("prog/output/render.txt", [3]);
        // The tools value names the program folder with a trailing 2, a sibling path checked after
        // restore; the comfy URL marks this settings file so its restored copy can be recognised.
        files.Write("settings/settings.json", System.Text.Encoding.UTF8.GetBytes($"{{\"comfy\":\"http://127.0.0.1:8190\",\"tools\":\"{files.Path("prog")}2\"}}")); files.Write("settings/session.json", "{}"u8.ToArray());
        var project = new Domain.ProjectDocument(files.Project(1, d => d["song"] = files.Write("media/song.wav", [4, 5])).Data, files.Path("proj", "projekt.mvfpr"));
        Directory.CreateDirectory(project.Directory);
        await new ProjectRepository().SaveAsync(project);
        // BackupWindow: detected sources, ticked by the policy, project paths excluded outside Projects mode.
        var found = BackupDiscovery.Find(files.Path("prog"), files.Path("settings"), project).Where(s => s.Path.StartsWith(files.Root)).ToArray();
        // Filtering by the scratch root drops any source Find reports outside it, leaving one
        // source per tag in this order.
        Assert.Equal(["program", "settings", "project", "project_asset"], found.Select(s => s.Tag));
        var selected = found.Where(s => BackupPolicy.Eligible(s.Tag, mode)).ToArray();
        var excluded = found.Where(s => BackupPolicy.Project(s.Tag)).Select(s => s.Path).ToArray();
        var service = new BackupService();
        string store = files.Path("store");
        // Projects mode builds the snapshot in a temporary folder and exports it as a single
        // .mvfbackup archive. Store is reassigned to that archive, so Snapshots, Verify and
        // Restore all read from it. Only the other modes pass the excluded project paths.
        if (mode == BackupMode.Projects)
        {
            var temporary = files.Path(".mvf_projectbackup");
            var created = await service.CreateAsync(temporary, selected, false, null, default, mode, null);
            await service.ExportArchiveAsync(temporary, created.Id, store = files.Path("Projekte.mvfbackup"), null, default);
        }
        else await service.CreateAsync(store, selected, true, null, default, mode, excluded);
        var id = Assert.Single(BackupService.Snapshots(store));
        Assert.Equal(mode, BackupService.SnapshotMode(store, id));
        await service.VerifyAsync(store, id, null, default);
        var result = await service.RestoreAsync(store, id, files.Path("restore", "neu"), null, default);

        // Restored looks up where an original root was restored to in result.Paths and checks that
        // the relative file exists there; the song is looked up as its own root.
        bool Restored(string root, string relative = "") => result.Paths.TryGetValue(files.Path(root), out var path) && File.Exists(Path.Combine(path, relative));
        Assert.Equal(mode != BackupMode.Projects, Restored("prog", "app.dll"));
        Assert.Equal(mode == BackupMode.All, Restored("prog", "output/render.txt"));
        Assert.Equal(mode != BackupMode.Installation, Restored("proj", "projekt.mvfpr"));
        Assert.Equal(mode != BackupMode.Installation, Restored("media/song.wav"));
        if (mode != BackupMode.Projects)
        {
            var live = files.Path("live");
            files.Write("live/settings.json", "{}"u8.ToArray());
            // ActivateSettings puts the restored settings.json into the live folder, where the
            // comfy URL reappears. The previous file survives as a copy under a path containing
            // Vor_Wiederherstellung_. session.json comes back only in All mode.
            BackupDiscovery.ActivateSettings(result, live);
            Assert.Contains("8190", File.ReadAllText(Path.Combine(live, "settings.json")));
            // Only the restored root's own paths move; a sibling folder that starts with its name stays.
            Assert.Contains(files.Path("prog") + "2\"", File.ReadAllText(Path.Combine(live, "settings.json")));
            Assert.Equal("{}", File.ReadAllText(Directory.GetFiles(live, "settings.json", SearchOption.AllDirectories).Single(f => f.Contains("Vor_Wiederherstellung_"))));
            Assert.Equal(mode == BackupMode.All, File.Exists(Path.Combine(live, "session.json")));
            var other = mode == BackupMode.All ? BackupMode.Installation : BackupMode.All;
            // A store already holding a snapshot of one mode refuses a new snapshot in a different
            // mode.
            await Assert.ThrowsAsync<InvalidDataException>(() => service.CreateAsync(store, selected, false, null, default, other, excluded));
        }
        else Assert.Null(result.SettingsDirectory);
    }
}
