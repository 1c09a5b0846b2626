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
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
