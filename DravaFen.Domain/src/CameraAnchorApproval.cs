/*
 * A keyframe image the user approved for one of the four guide slots of a drawn camera path
 * (0 = start, 1 = START+1/3, 2 = END-1/3, 3 = END), with the schema image it was checked
 * against. CameraAnchorLayout holds the framing arithmetic shared by the anchor images.
 */
using System.Text.Json.Nodes;
namespace DravaFen.Domain;

public sealed record CameraAnchorApproval(int Slot, string Image, string Schema)
{
    public static CameraAnchorApproval Read(JsonObject node) =>
        new((int)JsonValues.Number(node, "slot", -1), JsonValues.Text(node, "image"), JsonValues.Text(node, "schema"));
    public JsonObject Json() => new() { ["slot"] = Slot, ["image"] = Image, ["schema"] = Schema };
}

public static class CameraAnchorLayout
{
    /// <summary>Limits the enlargement so the scaled subject box still fits the frame, and never below 1.</summary>
    public static double ClampScale(double boxWidth, double boxHeight, double scale)
    {
        var max = Math.Max(1, 1 / Math.Max(.01, Math.Max(boxWidth, boxHeight)));
        return double.IsFinite(scale) ? Math.Clamp(scale, 1, max) : 1;
    }
    /// <summary>Zoom that brings a subject of width × height (fractions) to the wanted fractions without distortion.</summary>
    public static double Fit(double width, double height, double wantedWidth, double wantedHeight) =>
        width <= 0 || height <= 0 ? 1 : Math.Min(wantedWidth / width, wantedHeight / height);
}
