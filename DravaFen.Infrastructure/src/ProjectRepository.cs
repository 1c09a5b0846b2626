/*
 * Loads a project JSON, resolves its stored references against the file's folder and wraps it with
 * its save path. Saving runs one at a time, writes to a unique temporary file, copies the previous
 * file into a timestamped backup and then replaces it in one move.
 */
using DravaFen.Application;
using DravaFen.Domain;
using System.Text.Json.Nodes;

namespace DravaFen.Infrastructure;

/// <summary>Reads and atomically writes project files.</summary>
public sealed class ProjectRepository : IProjectRepository
{
    /// <summary>
    /// Serializes saves made through this repository instance.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<ProjectDocument> OpenAsync(string path, CancellationToken token = default)
    {
        var node = JsonNode.Parse(await File.ReadAllTextAsync(path, token)) as JsonObject
            ?? throw new InvalidDataException("Keine Projektdatei.");
        OutputStore.RestoreReferences(node, Path.GetDirectoryName(Path.GetFullPath(path))!);
        return new ProjectDocument(node, path);
    }

    public async Task SaveAsync(ProjectDocument project, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        string temporary = project.SavePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Refuses to overwrite project.json in the project folder, so that file is never
            // replaced by this format.
            if (Path.GetFullPath(project.SavePath).Equals(Path.Combine(project.Directory,"project.json"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Zum Erhalt des Python-Projekts bitte eine separate C#-Projektdatei wählen.");
            project.Data["csharp_version"] = "0.6.0";
            await File.WriteAllTextAsync(temporary, project.Data.ToJsonString(new() { WriteIndented = true }), token);
            if (File.Exists(project.SavePath))
            {
                string backups = project.WorkDirectory("backups");
                // UTC ticks down to 100 ns keep backup names unique and sortable.
                File.Copy(project.SavePath, Path.Combine(backups,
                    DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff") + ".json"));
            }
            File.Move(temporary, project.SavePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); gate.Release(); }
    }
}
