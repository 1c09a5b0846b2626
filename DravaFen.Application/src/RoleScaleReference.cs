/*
 * Draws a height chart of the roles that are not objects, as an uncompressed 24-bit bitmap held in
 * memory. Each role gets one 128-pixel column with a filled figure in its own colour. All figures
 * stand on a shared baseline, and the tallest one is 208 pixels high. The method also returns a
 * text that links each colour name to its role's name and height.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

internal static class RoleScaleReference
{
    private static readonly (string Name, byte R, byte G, byte B)[] Colors =
    [
        ("blau", 40, 86, 160), ("orange", 190, 81, 21), ("grün", 44, 120, 72),
        ("violett", 117, 75, 154), ("rot", 173, 52, 55), ("türkis", 30, 122, 126),
        ("braun", 126, 92, 54), ("grau", 79, 83, 92),
    ];

    private const int CellWidth = 128;
    private const int ImageHeight = 256;
    private const int Baseline = 232;

    internal static (byte[] BitmapBytes, string Mapping)? Create(IReadOnlyList<JsonObject> roles)
    {
        // Roles without a positive height_cm are dropped before indexing, so columns and colours
        // follow only the remaining roles, up to eight of them.
        var heights = roles.Where(role => !RoleKind.IsObject(role))
            .Select(role => (Name: JsonValues.Text(role, "name"), Height: JsonValues.Number(role, "height_cm")))
            .Where(role => role.Height > 0)
            .ToArray();
        if (heights.Length < 2 || heights.Length > Colors.Length) return null;
        var largest = heights.Max(role => role.Height);
        // Nearly equal heights give no chart: with 180 and 172 cm, 172 ≥ 0.95 × 180 = 171, so null
        // is returned.
        if (heights.Min(role => role.Height) >= largest * 0.95) return null;

        // Heights scale so that the tallest is 208 px. With 180 and 90 cm, the second figure is
        // 104 px and its top sits at row 128, above the baseline at 232.
        var figures = heights.Select((role, index) => (Center: index * CellWidth + CellWidth / 2,
            Height: Math.Max(1, (int)Math.Round(208 * role.Height / largest)),
            Color: Colors[index])).ToArray();
        var width = CellWidth * figures.Length;
        // Width is a multiple of 128, so each row of width × 3 bytes already ends on a 4-byte
        // boundary and needs no padding.
        var stride = width * 3;
        using var stream = new MemoryStream(54 + stride * ImageHeight);
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((ushort)0x4d42);
            writer.Write(54 + stride * ImageHeight);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(-ImageHeight);
            writer.Write((ushort)1);
            writer.Write((ushort)24);
            for (var i = 0; i < 6; i++) writer.Write(0);
            for (var y = 0; y < ImageHeight; y++) for (var x = 0; x < width; x++)
            {
                var figure = figures[x / CellWidth];
                // cy runs from 0 at the figure's top to 1 at the baseline. cx is the distance from
                // the column centre, measured in figure heights, so every figure keeps the same
                // proportions.
                var cy = (y - Baseline + figure.Height) / (double)figure.Height;
                var cx = Math.Abs(x - figure.Center) / (double)figure.Height;
                var filled = IsFigure(cy, cx);
                var shade = y == Baseline ? (byte)150 : (byte)246;
                writer.Write(filled ? figure.Color.B : shade);
                writer.Write(filled ? figure.Color.G : shade);
                writer.Write(filled ? figure.Color.R : shade);
            }
        }
        var mapping = string.Join(", ", heights.Select((role, index) => $"{Colors[index].Name} = „{role.Name}“ ({role.Height:0.#} cm)"));
        return (stream.ToArray(), mapping);
    }

    /// <summary>
    /// From top to bottom this tests an elliptical head around 0.1, a narrow neck, a body that
    /// narrows below 0.45, and two legs with a gap of 0.015 on each side of the centre.
    /// </summary>
    private static bool IsFigure(double y, double x) => y switch
    {
        >= 0 and < 0.20 => x * x / 0.005625 + Math.Pow((y - 0.1) / 0.105, 2) <= 1,
        >= 0.20 and < 0.24 => x < 0.035,
        >= 0.24 and < 0.58 => x < (y < 0.45 ? 0.175 : 0.12),
        >= 0.58 and < 1 => x is >= 0.015 and < 0.095,
        _ => false,
    };
}
