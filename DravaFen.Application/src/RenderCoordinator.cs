/*
 * Renders segments and scene images. This part holds the static helpers that other classes use to
 * compare files and scene inputs: Hash is the one file hash of the program, the scene signatures
 * change whenever an input of the scene image changes, and IdentityPortrait picks the image that
 * stands for a character.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed partial class RenderCoordinator
{
    public static string Hash(string path) => VideoRoleReferences.Hash(path);

    /// <summary>What the scene shows: text, roles, cast, look, style images and frame size.</summary>
    public static string SceneContentSignature(ProjectDocument project, int index)
    {
        var row = project.Segments[index];
        var parts = new List<string?>
        {
            row.Scene, string.Join(",", row.Cast), AutomaticSceneRoles.Signature(project, row),
            JsonValues.Text(project.Data, "look_mode"), VisualStyle.Compose(project), VisualStyle.DetailLevel(project).ToString(),
            string.Join("|", StyleReferences.Read(project)), JsonValues.Number(project.Data, "width", 1280) + "x" + JsonValues.Number(project.Data, "height", 720),
            row.Data["location_id"]?.ToJsonString(), row.Data["spatial_blocking"]?.ToJsonString()
        };
        foreach (int actor in row.Cast) parts.Add(project.Data["role_profiles"]?[actor.ToString()]?["approved"]?["image_sha256"]?.ToString());
        return Digest(parts);
    }

    /// <summary>The content signature plus camera, renderer and the start and end images.</summary>
    public static string SceneSignature(ProjectDocument project, int index)
    {
        var row = project.Segments[index];
        return Digest([SceneContentSignature(project, index), CameraPlan.Effective(project.Segments, index).Json().ToJsonString(),
            row.Data["camera_director"]?.ToJsonString(), row.Data["drawn_camera_path"]?.ToJsonString(), row.Renderer, row.StartImage, row.EndImage, row.SceneReference]);
    }

    /// <summary>
    /// The approved video reference collection, else the approved role portrait (its hash checked),
    /// else the hero image itself.
    /// </summary>
    public static string IdentityPortrait(ProjectDocument project, int actor)
    {
        if (VideoRoleReferences.Resolve(project, actor) is { } reference) return reference;
        if (project.Data["role_profiles"]?[actor.ToString()]?["approved"] is JsonObject approved)
        {
            var image = project.Resolve(JsonValues.Text(approved, "image"));
            if (!File.Exists(image) || Hash(image) != JsonValues.Text(approved, "image_sha256"))
                throw new InvalidDataException($"Das freigegebene Porträt von Figur {actor} fehlt oder wurde geändert.");
            return image;
        }
        return project.Asset(actor == 1 ? "hero" : "hero2");
    }

    static string Digest(IEnumerable<string?> parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001f", parts.Select(p => p ?? ""))))).ToLowerInvariant();
}
