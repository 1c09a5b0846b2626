/*
 * Turns a drawn camera path into German prompt text that asks the video generator for one
 * continuous camera move. It also manages intermediate guide frames in an H3 render graph. Add
 * splices guide nodes into the conditioning chain, while VerifyContinuousGraph rejects graphs that
 * contain them, so a graph that has been through Add fails that check.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>
/// Keeps the complete planned move inside a provider-native endpoint video.
/// No invisible guide frame becomes the output's first or last frame.
/// </summary>
public static class H3CameraGuides
{
    public static string ContinuousDirection(DrawnCameraPath path, int width, int height)
    {
        var poses = CameraKeyframePlan.Build(path);
        // Exactly four poses are required; any other count throws before any text is built.
        if (poses.Count != 4) throw new InvalidDataException("Kamerafahrt benötigt vier gültige Planpositionen.");
        var shape = CameraProxyShape.Resolve(path.KeyframeShape, path.Role);
        var timeline = poses.Select((p, k) =>
        {
            var visible = CameraKeyframePlan.ProxyView(p, shape);
            // For neutral or cylinder proxies without absolute facing, the direction comes from
            // the raw pose, while the stated angle still comes from the proxy view.
            var relative = shape is "neutral" or "cylinder" && !p.AbsoluteFacing;
            var angle = CameraKeyframePlan.ViewAngle(visible);
            var view = relative
                ? FormattableString.Invariant($"relative Blickrichtung {CameraKeyframePlan.ViewAngle(p):0} Grad")
                : CameraKeyframePlan.ViewLabel(visible);
            var bounds = CameraGuideRaster.ProjectedBounds(p, width, height, shape);
            // Pose times become percentages of the runtime, so 0.25 gives 25%. The first projected
            // bound, times 100, is given as the subject's share of the frame width.
            return FormattableString.Invariant($"{p.Time * 100:0}% der Laufzeit: {view}, {(relative ? "relativer Winkel" : "Ansichtswinkel")} {angle:0}°, Blickhöhe {p.Pitch:0}°, Bildroll {p.Roll:0}°, Abstand {p.Distance:0.#} m, Motivbreite {bounds.Item1 * 100:0}%");
        });
        // A value of 1 speeds up into the closest approach and slows after it, 2 does the reverse,
        // and any other value asks for an even move.
        var timing = path.DriveDynamics switch
        {
            1 => "Zur größten Annäherung beschleunigen, danach abbremsen.",
            2 => "Zur größten Annäherung abbremsen, danach beschleunigen.",
            _ => "Gleichmäßige Fahrt.",
        };
        return "KAMERAREGISSEUR: Eine einzige ununterbrochene Aufnahme mit kontinuierlicher räumlicher Kamerabewegung vom Anfang zum Ende. Die folgenden Positionen sind nur Zeitpunkte derselben Bewegung, keine Einstellungen oder Schnittpunkte: " + string.Join("; ", timeline) + ". " + timing + " Stetig entlang der geplanten Bahn bewegen und die Perspektive zwischen den Positionen fließend verändern. Feste Brennweite, natürliche Parallaxe und kontinuierliche Größenänderung durch Annäherung und Entfernung. Motivform, Eigenorientierung, Umgebung und Horizont bleiben räumlich konsistent; nur die in der Handlung verlangte Eigenbewegung ausführen. Kein Rücksprung zum Anfang, keine abrupten Perspektivwechsel, keine Schnitte, keine Überblendungen, kein Standbildblitz. " + (shape == "spaceplane" ? "Dasselbe Fahrzeug, genau zwei Hecktriebwerke, keine seitlichen Düsen oder zusätzliches Fahrwerk. " : "");
    }

    /// <summary>
    /// Any camera guide node fails the check. With native endpoints, exactly one
    /// MiniMaxH3ImageToVideo node must exist, because Single throws otherwise. Its first_frame and
    /// last_frame must be node links, and separate start or end guides must be absent, so each
    /// endpoint is set only once.
    /// </summary>
    public static void VerifyContinuousGraph(JsonObject graph, bool nativeEndpoints)
    {
        if (graph.ContainsKey("CS_CAMERA_MID_GUIDE") || graph.ContainsKey("CS_CAMERA_STABILIZE_GUIDE"))
            throw new InvalidDataException("Kamera-Einzelaufnahme enthält unerwartete harte Zwischenbildanker.");
        if (!nativeEndpoints) return;
        var h3 = graph.Single(p => JsonValues.Text(p.Value, "class_type") == "MiniMaxH3ImageToVideo").Value["inputs"]!.AsObject();
        if (h3["first_frame"] is not JsonArray || h3["last_frame"] is not JsonArray || graph.ContainsKey("CS_START_GUIDE") || graph.ContainsKey("CS_END_GUIDE"))
            throw new InvalidDataException("Kamera-Einzelaufnahme: native Start-/Endbild-Eingänge fehlen oder sind doppelt belegt.");
    }

    public static void Add(JsonObject graph, string uploadedImage, int frame, string slot = "MID")
    {
        var h3 = graph.Single(p => JsonValues.Text(p.Value, "class_type") is "MiniMaxH3ImageToVideo" or "MiniMaxH3ReferenceToVideo");
        var guider = graph.Single(p => JsonValues.Text(p.Value, "class_type") == "BasicGuider");
        var inputs = h3.Value["inputs"]!.AsObject();
        var basic = guider.Value["inputs"]!.AsObject();
        var frames = (int)JsonValues.Number(inputs, "length");
        // The frame must lie strictly inside the clip: with length 121, only 1 to 119 pass, which
        // keeps guides off the first and last frames.
        if (frame <= 0 || frame >= frames - 1) throw new InvalidDataException("Kamera-Zwischenbild liegt außerhalb der H3-Zeitachse.");
        if (slot is not ("MID" or "STABILIZE")) throw new ArgumentException("Ungültiger Kameraanker.", nameof(slot));
        var node = "CS_CAMERA_" + slot;
        var imageName = node + "_GUIDE";
        if (graph.ContainsKey(imageName)) throw new InvalidDataException("Kamera-Zwischenbild wurde bereits angefügt.");
        var endGuide = graph["CS_END_GUIDE"]?["inputs"] as JsonObject;
        // When an end guide exists, the new guide takes that guide's positive input and so sits
        // after it. Otherwise it takes the BasicGuider's conditioning directly.
        var cameraSource = endGuide ?? basic;
        var conditionInput = endGuide is null ? "conditioning" : "positive";
        if (inputs["vae"] is null || cameraSource[conditionInput] is null)
            throw new InvalidDataException("H3-Kameraanker: VAE oder Conditioning fehlt.");
        graph[node] = new JsonObject { ["class_type"] = "LoadImage", ["inputs"] = new JsonObject { ["image"] = uploadedImage } };
        graph[imageName] = new JsonObject { ["class_type"] = "MiniMaxH3AddGuide", ["inputs"] = new JsonObject
        {
            ["positive"] = cameraSource[conditionInput]!.DeepClone(),
            ["latent"] = new JsonArray(h3.Key, 1),
            ["vae"] = inputs["vae"]!.DeepClone(),
            ["image"] = new JsonArray(node, 0),
            ["frame_idx"] = frame,
        } };
        // Pointing the source at the new guide's output completes the splice. Each slot can be
        // added once, so MID and STABILIZE can chain.
        cameraSource[conditionInput] = new JsonArray(imageName, 0);
    }
}
