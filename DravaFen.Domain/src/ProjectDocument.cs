/*
 * Wraps a project's JSON tree so callers can read and edit it without copying. ProjectDocument
 * checks the segment list when it is built and works out where saves go. Segment is a live view
 * over one segment object. Reads go through the JsonValues helpers, which return a fallback for a
 * missing or mistyped value. Setters write straight back into the shared tree, so every edit lands
 * in ProjectDocument.Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravaFen.Domain;

public static class MvfFileTypes
{
    public const string Project = ".mvfpr";
    public const string Screenplay = ".mvfdb";
    public const string Style = ".mvfst";

    /// <summary>
    /// The comparison ignores case, so "clip.MVFPR" counts as a project file.
    /// </summary>
    public static bool HasExtension(string path, string extension)
        => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Typsicherer Zugriff auf Werte in JSON-Knoten mit Rückfallwerten.</summary>
public static class JsonValues
{
    /// <summary>
    /// A number or boolean stored under the key yields the fallback, not its text.
    /// </summary>
    public static string Text(this JsonNode? n, string key, string fallback = "")
        => n?[key] is JsonValue v && v.TryGetValue<string>(out var value) ? value : fallback;

    public static bool Flag(this JsonNode? n, string key, bool fallback = false)
        => n?[key] is JsonValue v && v.TryGetValue<bool>(out var value) ? value : fallback;

    /// <summary>
    /// Parses the raw JSON text, so a quoted "5" fails because of its quotes. NaN or an overflow to
    /// infinity, such as 1e400, also yields the fallback.
    /// </summary>
    public static double Number(this JsonNode? n, string key, double fallback = 0)
        => n?[key] is JsonValue v
        && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
        && double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Any non-object value under the key is replaced by a new empty object that is attached to the
    /// node.
    /// </summary>
    public static JsonObject Object(this JsonNode n, string key)
    {
        if (n[key] is JsonObject existing) return existing;
        var result = new JsonObject();
        n[key] = result;
        return result;
    }
}

public sealed class ProjectDocument
{
    public JsonObject Data { get; }
    public string Directory { get; }
    public string SavePath { get; set; }

    public ProjectDocument(JsonObject data, string path)
    {
        Data = data;
        Directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // For example, "song.json" without csharp_version is not native, so saves go to
        // "song.csharp.json" beside it and the loaded file is left unchanged.
        var native = MvfFileTypes.HasExtension(path, MvfFileTypes.Project)
            || data.Text("csharp_version").Length > 0
            || Path.GetFileName(path).EndsWith(".csharp.json", StringComparison.OrdinalIgnoreCase);
        SavePath = native ? Path.GetFullPath(path) : Path.Combine(Directory, Path.GetFileNameWithoutExtension(path) + ".csharp.json");
        if (data["segments"] is not JsonArray)
            throw new InvalidDataException("Projekt enthält keine Segmentliste.");
        if (((JsonArray)data["segments"]!).Any(n => n is not JsonObject))
            throw new InvalidDataException("Ungültiger Eintrag in der Segmentliste.");
        // A missing index reads as 0, so two segments without one count as duplicates. An index
        // outside the int range throws OverflowException from the checked cast instead.
        if (Segments.Select(s => s.Index).Distinct().Count() != Segments.Count)
            throw new InvalidDataException("Doppelte Segmentnummern im Projekt.");
    }

    /// <summary>
    /// Builds new wrappers on every call, but they share the JSON objects, so setters on them
    /// change Data.
    /// </summary>
    public IReadOnlyList<Segment> Segments
        => ((JsonArray)Data["segments"]!).OfType<JsonObject>().Select(n => new Segment(n)).ToArray();

    public string Name
    {
        get => Data.Text("name", "Musikvideo");
        set => Data["name"] = value;
    }

    public string Resolve(string path)
        => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(Directory, path));

    public string Asset(string field) => Resolve(Data.Text(field));

    public string WorkDirectory(string child)
    {
        // Creates the folder on every call, so callers always get a path that exists.
        var result = Path.Combine(Directory, "csharp_output", child);
        System.IO.Directory.CreateDirectory(result);
        return result;
    }
}

public sealed class Segment
{
    public Segment(JsonObject data) => Data = data;
    public JsonObject Data { get; }
    /// <summary>
    /// The fraction is cut off, so 3.7 reads as index 3.
    /// </summary>
    public int Index => checked((int)Data.Number("index"));
    public double Start { get => Data.Number("start"); set => Data["start"] = value; }
    public double Duration { get => Data.Number("duration", 5); set => Data["duration"] = value; }
    /// <summary>
    /// Falls back to the "prompt" key, but the setter writes only "scene_prompt".
    /// </summary>
    public string Scene { get => Data.Text("scene_prompt", Data.Text("prompt")); set => Data["scene_prompt"] = value; }
    public string Lyrics { get => Data.Text("lyrics"); set => Data["lyrics"] = value; }
    /// <summary>
    /// Setting an image by hand clears auto_start_image.
    /// </summary>
    public string StartImage { get => Data.Text("start_image"); set { Data["start_image"] = value; Data["auto_start_image"] = false; } }
    public string EndImage { get => Data.Text("end_image"); set => Data["end_image"] = value; }
    public string SceneReference { get => Data.Text("scene_reference"); set => Data["scene_reference"] = value; }
    public bool LipSync { get => Data.Flag("lipsync"); set { Data["lipsync"] = value; Data["lipsync_user_override"] = value; } }
    public bool SceneSound { get => Data.Flag("scene_sound", true); set => Data["scene_sound"] = value; }
    public bool ContinueNext { get => Data.Flag("chain_next"); set => Data["chain_next"] = value; }
    public string Renderer { get => Data.Text("renderer", "Fast H3"); set => Data["renderer"] = value; }
    public bool PreferRef2VASceneImage { get => Data.Flag("prefer_ref2va_scene_image"); set => Data["prefer_ref2va_scene_image"] = value; }
    /// <summary>
    /// True only while PreferRef2VASceneImage is also set. The setter does not change that flag.
    /// </summary>
    public bool RestyleRef2VASceneImage { get => PreferRef2VASceneImage && Data.Flag("restyle_ref2va_scene_image"); set => Data["restyle_ref2va_scene_image"] = value; }
    public string Status { get => Data.Text("status", "pending"); set => Data["status"] = value; }
    public string Video => Data.Text("raw");
    /// <summary>
    /// Accepts numbers or numeric strings and keeps only actors 1 and 2, without duplicates, in
    /// order. For example, ["2", 1, 2, 3] gives [1, 2]. Without a list, face_priority (true by
    /// default) gives [1].
    /// </summary>
    public IReadOnlyList<int> Cast
        => Data["cast"] is JsonArray a
        ? a.Select(n => { var s = n is JsonValue v && v.TryGetValue<string>(out var text) ? text : n?.ToJsonString(); return int.TryParse(s, out var i) ? i : 0; }).Where(i => i is 1 or 2).Distinct().Order().ToArray()
        : (Data.Flag("face_priority", true) ? [1] : []);
    public IReadOnlyList<string> Voices
        => Data["voice_targets"] is JsonArray a
        ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var text) ? text : n?.ToJsonString() ?? "").Distinct().ToArray()
        : [((int)Data.Number("singing_actor", 1)).ToString()];
    /// <summary>
    /// Gives false when role_costume or the actor's key is missing.
    /// </summary>
    public bool Costume(int actor) => Data["role_costume"].Flag(actor.ToString());
    public override string ToString() => $"{Index:000} · {Start:0.00}s · {Duration:0.00}s";
}
