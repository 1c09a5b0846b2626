using System.Text.Json.Nodes;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Tests;

public class MusicTests
{
    const string Ffmpeg = "/usr/bin/ffmpeg", Ffprobe = "/usr/bin/ffprobe";

    static Task Run(params string[] args) => MediaService.RunAsync(Ffmpeg, ["-nostdin", "-y", "-v", "error", .. args], CancellationToken.None);

    [Fact]
    public async Task ReorganisationFollowsASongWithASectionMoved()
    {
        using var files = new TestFiles();
        string old = files.Path("old.wav"), song = files.Path("song.wav"), noise = files.Path("x.wav");
        await Run("-f", "lavfi", "-i", "anoisesrc=d=6:c=pink:seed=1:a=0.3", "-ar", "48000", old);
        await Run("-f", "lavfi", "-i", "anoisesrc=d=1:c=pink:seed=9:a=0.3", "-ar", "48000", noise);
        // Each segment has a rendered clip whose sound is its two seconds of the old song.
        var project = files.Project(3, d => d["song"] = song);
        foreach (var row in project.Segments)
        {
            string clip = files.Path($"seg_{row.Index:000}.mp4");
            await Run("-f", "lavfi", "-i", "color=c=blue:s=64x64:r=24:d=2", "-ss", ((row.Index - 1) * 2).ToString(), "-t", "2", "-i", old,
                "-shortest", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", clip);
            row.Data["raw"] = clip; row.Data["status"] = "raw_ok"; row.Data["duration"] = 2.0; row.Start = (row.Index - 1) * 2;
        }
        // The new song loses the last half second of the first section and gets one new second between the second and third.
        await Run("-i", old, "-i", noise, "-filter_complex",
            "[0:a]atrim=0:1.5[a];[0:a]atrim=2:4,asetpts=PTS-STARTPTS[b];[0:a]atrim=4:6,asetpts=PTS-STARTPTS[c];[a][b][1:a][c]concat=n=4:v=0:a=1", song);

        var processor = new AudioReorganization(Ffmpeg, Ffprobe);
        var plan = await processor.AnalyzeAsync(project, 11, null, CancellationToken.None);
        Assert.Equal((1, 1, 2, 0), (plan.Added, plan.Trimmed, plan.Moved, plan.Review));
        Assert.Equal(new[] { 0, 1.5, 3.5, 4.5 }, plan.Items.Select(i => Math.Round(JsonValues.Number(i.Data, "start", -1), 2)));
        Assert.Equal(6.5, plan.Duration, 2);

        await processor.ApplyAsync(project, plan, new ProjectRepository(), null, CancellationToken.None);
        var rows = project.Segments;
        Assert.Equal(new[] { "raw_ok", "raw_ok", "pending", "raw_ok" }, rows.Select(r => r.Status));
        Assert.Equal(36, (await new FaceSwitchService(Ffmpeg, Ffprobe, "").ShapeAsync(rows[0].Video, CancellationToken.None)).Frames);
        Assert.True(File.Exists(project.SavePath));
        AudioReorganization.ValidateTimeline(project);
    }
}
