using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Tests;

/// <summary>A scratch folder per test, and a small project document inside it.</summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dravafen-").FullName;
    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);
    public string Write(string name, byte[] data) { var p = Path(name); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!); File.WriteAllBytes(p, data); return p; }
    public ProjectDocument Project(int segments = 1, Action<JsonObject>? change = null)
    {
        var rows = new JsonArray();
        for (int i = 1; i <= segments; i++) rows.Add(new JsonObject { ["index"] = i, ["start"] = (i - 1) * 4.0, ["duration"] = 4.0, ["scene_prompt"] = $"Szene {i}: Eine Frau geht durch den Park." });
        var data = new JsonObject { ["name"] = "Test", ["segments"] = rows, ["width"] = 320, ["height"] = 192 };
        change?.Invoke(data);
        return new ProjectDocument(data, Path("projekt.mvfpr"));
    }
    /// <summary>Runs ffmpeg with the given inputs and filters, writing the named output file in the scratch folder.</summary>
    public async Task<string> Ffmpeg(string name, params string[] args) { var p = Path(name); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!); await DravaFen.Infrastructure.MediaService.RunAsync("ffmpeg", ["-y", "-v", "error", .. args, p], default); return p; }
    /// <summary>A small test clip with picture and tone.</summary>
    public Task<string> Clip(string name, double seconds, int fps = 24, string size = "64x36") => Ffmpeg(name, "-f", "lavfi", "-i", $"testsrc=size={size}:rate={fps}:duration={seconds}", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
