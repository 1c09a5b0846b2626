using DravaFen.Domain;

namespace DravaFen.Application;

public static class CameraGuideRaster
{
    /// <summary>
    /// Centres the mesh on its bounding-box midpoint and rotates each vertex: yaw turns x and y,
    /// pitch tilts z toward y, and roll spins the resulting 2D pair. Depth is dropped, so the
    /// projection is orthographic. The scale maps twice the largest centre distance onto Extent
    /// times the basis. For example, the cylinder's farthest vertex is about .707 away, giving a
    /// radius of about 1.414; with Extent .5 on a 400x300 image the scale is .5*300/1.414, about
    /// 106 pixels per unit.
    /// </summary>
    private static (CameraProxyMesh Mesh, (double X, double Y)[] Projected, double Scale) Projection(CameraKeyframePlan.Pose pose, int width, int height, string shape)
    {
        var mesh = CameraProxyMesh.Create(shape);
        var cx = (mesh.Vertices.Max(v => v.X) + mesh.Vertices.Min(v => v.X)) / 2;
        var cy = (mesh.Vertices.Max(v => v.Y) + mesh.Vertices.Min(v => v.Y)) / 2;
        var cz = (mesh.Vertices.Max(v => v.Z) + mesh.Vertices.Min(v => v.Z)) / 2;
        var radius = 2 * mesh.Vertices.Max(v => Math.Sqrt(Math.Pow(v.X - cx, 2) + Math.Pow(v.Y - cy, 2) + Math.Pow(v.Z - cz, 2)));
        var yaw = pose.Yaw * Math.PI / 180;
        var pitch = pose.Pitch * Math.PI / 180;
        var roll = pose.Roll * Math.PI / 180;
        var cosYaw = Math.Cos(yaw); var sinYaw = Math.Sin(yaw);
        var cosPitch = Math.Cos(pitch); var sinPitch = Math.Sin(pitch);
        var cosRoll = Math.Cos(roll); var sinRoll = Math.Sin(roll);
        var projected = mesh.Vertices.Select(v =>
        {
            var (x, y, z) = (v.X - cx, v.Y - cy, v.Z - cz);
            var yawX = cosYaw * x - sinYaw * y;
            var yawZ = cosPitch * z - sinPitch * (sinYaw * x + cosYaw * y);
            return (cosRoll * yawX - sinRoll * yawZ, sinRoll * yawX + cosRoll * yawZ);
        }).ToArray();
        // These shapes always scale against the image width, as does any pose with
        // HorizontalFraming; all others use the smaller side.
        var inscribe = shape is "spaceplane" or "airplane" or "vehicle" or "animal";
        var basis = pose.HorizontalFraming || inscribe ? width : Math.Min(width, height);
        // The .001 floor keeps the division finite when every vertex sits at the centre.
        return (mesh, projected, pose.Extent * basis / Math.Max(.001, radius));
    }

    public static (double Width, double Height) ProjectedBounds(CameraKeyframePlan.Pose pose, int width, int height, string shape)
    {
        var (_, p, scale) = Projection(pose, width, height, shape);
        // Divides by each image side, so a footprint 200 pixels wide in a 400-pixel image reports
        // .5.
        return ((p.Max(q => q.X) - p.Min(q => q.X)) * scale / width, (p.Max(q => q.Y) - p.Min(q => q.Y)) * scale / height);
    }

    public static double ProjectedExtent(CameraKeyframePlan.Pose pose, int width, int height, string shape)
    {
        var bounds = ProjectedBounds(pose, width, height, shape);
        return Math.Max(bounds.Width, bounds.Height);
    }

    public static void Write(string file, CameraKeyframePlan.Pose pose, int width, int height, string shape = "neutral")
    {
        // The temporary name sits beside the target, and the GUID keeps concurrent writers apart.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = File.Create(temp))
                Write(output, pose, width, height, shape);
            File.Move(temp, file, true);
        }
        finally
        {
            // After a successful move the temporary file is already gone and this does nothing;
            // after a failure it removes the partial file.
            File.Delete(temp);
        }
    }

    public static void Write(Stream output, CameraKeyframePlan.Pose pose, int width, int height, string shape = "neutral")
    {
        // Caps both sides before allocating three bytes per pixel.
        if (width <= 0 || height <= 0 || width > 2048 || height > 2048) throw new ArgumentOutOfRangeException(nameof(width));
        var rgb = new byte[width * height * 3];
        void Pixel(int x, int y, byte r, byte g, byte b)
        {
            // Out-of-frame points are dropped silently, so edges leaving the image are clipped
            // rather than rejected.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            var i = (y * width + x) * 3; rgb[i] = r; rgb[i + 1] = g; rgb[i + 2] = b;
        }
        void Line(double x0, double y0, double x1, double y1, byte r, byte g, byte b)
        {
            // Uses one step per pixel along the longer axis, with at least one step. A line from
            // (0,0) to (3.2,1) takes four steps and plots five points, and a zero-length edge
            // still plots a dot.
            var n = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0))));
            for (var i = 0; i <= n; i++) Pixel((int)Math.Round(x0 + (x1 - x0) * i / n), (int)Math.Round(y0 + (y1 - y0) * i / n), r, g, b);
        }
        // Solid dark backing.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++) Pixel(x, y, 25, 34, 45);
        var (mesh, projected, scale) = Projection(pose, width, height, shape);
        var displayView = CameraKeyframePlan.ViewAngle(CameraKeyframePlan.ProxyView(pose, shape));
        // Only the magnitude is used below: 90 degrees or less counts as the front side facing the
        // camera.
        var viewAngle = Math.Abs(displayView);
        foreach (var edge in mesh.Edges)
        {
            // Spaceplane engines are hidden while the proxy faces the camera.
            if (shape == "spaceplane" && edge.Engine && viewAngle <= 90) continue;
            var a = projected[edge.A]; var b = projected[edge.B];
            var directionallyFront = edge.Front && viewAngle <= 90;
            // Engine colouring wins over front colouring, and each applies only on its own side of
            // 90 degrees; every other edge gets the neutral colour.
            var directionallyEngine = edge.Engine && viewAngle > 90;
            // Maps the projection origin to the image centre and negates Y, because image rows
            // grow downward.
            Line(width / 2d + a.X * scale, height / 2d - a.Y * scale, width / 2d + b.X * scale, height / 2d - b.Y * scale,
                directionallyEngine ? (byte)244 : directionallyFront ? (byte)83 : (byte)190,
                directionallyEngine ? (byte)164 : directionallyFront ? (byte)223 : (byte)200,
                directionallyEngine ? (byte)66 : directionallyFront ? (byte)154 : (byte)210);
        }
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR holds the big-endian width and height, bit depth 8 and colour type 2 (truecolour
        // RGB). The trailing zero bytes select the standard compression, filter method and no
        // interlace.
        var header = new byte[13]; System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width); System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 8; header[9] = 2;
        Chunk("IHDR", header);
        using var scanlines = new MemoryStream();
        // Each scanline starts with filter byte 0 (None). The stream is left open so that
        // disposing the zlib stream flushes it first and the compressed bytes can then be read.
        using (var deflate = new System.IO.Compression.ZLibStream(scanlines, System.IO.Compression.CompressionLevel.Fastest, true))
            for (var y = 0; y < height; y++) { deflate.WriteByte(0); deflate.Write(rgb, y * width * 3, width * 3); }
        Chunk("IDAT", scanlines.ToArray()); Chunk("IEND", []);
        // The length field counts only the data, while the CRC-32 covers both the type and the
        // data and is inverted before writing.
        void Chunk(string type, byte[] bytes)
        {
            Span<byte> n = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, bytes.Length);
            output.Write(n); var t = System.Text.Encoding.ASCII.GetBytes(type); output.Write(t); output.Write(bytes);
            var crc = 0xffffffffu;
            foreach (var b in t.Concat(bytes)) { crc ^= b; for (var i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xedb88320u : 0); }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, ~crc); output.Write(n);
        }
    }
}

/// <summary>
/// Meshes are built only by appending, so vertex indices stored in edges remain valid.
/// </summary>
internal sealed class CameraProxyMesh
{
    internal readonly record struct Vertex(double X, double Y, double Z);
    internal readonly record struct Edge(int A, int B, bool Front, bool Engine = false);
    public List<Vertex> Vertices { get; } = [];
    public List<Edge> Edges { get; } = [];
    /// <summary>
    /// Appends both rings, then for each index adds an edge along the low ring, one along the high
    /// ring, and a rung joining them. The modulo closes each loop, so four-point rings yield twelve
    /// edges. The high ring must be at least as long as the low one.
    /// </summary>
    void RingPair(Vertex[] low, Vertex[] high, bool front = false, bool engine = false)
    {
        var count = low.Length; var offset = Vertices.Count;
        Vertices.AddRange(low); Vertices.AddRange(high);
        for (var i = 0; i < count; i++)
        {
            var next = (i + 1) % count;
            Edges.Add(new(offset + i, offset + next, front, engine));
            Edges.Add(new(offset + count + i, offset + count + next, front, engine));
            Edges.Add(new(offset + i, offset + count + i, front, engine));
        }
    }
    /// <summary>
    /// Extrudes a flat outline upward along z, from z to z plus thickness.
    /// </summary>
    void Plate((double X, double Y)[] outline, double z, double thickness, bool front = false) =>
        RingPair(outline.Select(p => new Vertex(p.X, p.Y, z)).ToArray(), outline.Select(p => new Vertex(p.X, p.Y, z + thickness)).ToArray(), front);
    /// <summary>
    /// The box is centred on (x, y, z), with w along x, l along y and h along z.
    /// </summary>
    void Box(double x, double y, double z, double w, double l, double h, bool front = false) =>
        Plate([(x - w / 2, y - l / 2), (x + w / 2, y - l / 2), (x + w / 2, y + l / 2), (x - w / 2, y + l / 2)], z - h / 2, h, front);
    void Cylinder(double x, double y, double z, double rx, double ry, double h, bool alongY = false, bool engine = false)
    {
        // Each ring has twelve points at 30-degree steps, centred on the axis at the given offset.
        Vertex[] Ring(double offset) => Enumerable.Range(0, 12).Select(i =>
        {
            var angle = i * Math.PI / 6;
            return alongY
                ? new Vertex(x + rx * Math.Cos(angle), y + offset, z + ry * Math.Sin(angle))
                : new Vertex(x + rx * Math.Cos(angle), y + ry * Math.Sin(angle), z + offset);
        }).ToArray();
        // Cylinders never carry the front flag; only the engine flag passes through.
        RingPair(Ring(-h / 2), Ring(h / 2), engine: engine);
    }
    public static CameraProxyMesh Create(string shape)
    {
        var mesh = new CameraProxyMesh();
        switch (shape)
        {
            // The two winged shapes differ only in wingspan and in whether the rear cylinders are
            // tagged as engines.
            case "spaceplane" or "airplane":
                // Fuselage, canopy, wings, tail fins and engines.
                mesh.Plate([(0,1.3),(.2,.99),(.33,.32),(.34,-.88),(.22,-1.15),(-.22,-1.15),(-.34,-.88),(-.33,.32),(-.2,.99)], -.10, .24);
                mesh.Plate([(-.18,.74),(.18,.74),(.25,.36),(-.25,.36)], .14, .11, true);
                foreach (var side in new[] { -1.0, 1.0 })
                {
                    mesh.Plate([(side * .29, .3), (side * (shape == "spaceplane" ? .98 : 1.28), -.62), (side * (shape == "spaceplane" ? .98 : 1.28), -.8), (side * .32, -.87)], -.045, .07);
                    var r = side * .28;
                    // Each tail fin is a triangle extruded .05 across x.
                    mesh.RingPair([new Vertex(r-.025, -1.04, .1), new Vertex(r-.025, -.55, .1), new Vertex(r-.025, -.91, .54)], [new Vertex(r+.025, -1.04, .1), new Vertex(r+.025, -.55, .1), new Vertex(r+.025, -.91, .54)]);
                    mesh.Cylinder(side * .22, -1.13, 0, .105, .105, .2, true, shape == "spaceplane");
                }
                break;
            case "vehicle":
                mesh.Box(0, 0, -.08, .82, 1.7, .32);
                mesh.Box(0, -.12, .23, .69, .88, .36);
                mesh.Box(0, .64, .04, .73, .32, .12, true);
                foreach (var side in new[] { -.43, .43}) foreach (var y in new[] { -.55, .55 }) mesh.Box(side, y, -.19, .16, .28, .28);
                break;
            case "person":
                mesh.Box(0, 0, .34, .45, .26, .59);
                mesh.Cylinder(0, .02, .78, .15, .13, .29);
                mesh.Box(0, .13, .81, .14, .035, .06, true);
                foreach (var x in new[] { -.15, .15}) mesh.Box(x, 0, -.27, .2, .23, .68);
                foreach (var x in new[] { -.34, .34 }) mesh.Box(x, 0, .24, .14, .2, .65);
                break;
            case "animal":
                mesh.Box(0, 0, .05, .48, .87, .4);
                mesh.Box(0, .53, .27, .34, .32, .36, true);
                foreach (var side in new[] { -.17, .17 }) foreach (var y in new[] { -.31,.31}) mesh.Box(side, y, -.3, .12, .15, .48);
                mesh.Box(0, -.6, .24, .095, .34, .1);
                break;
            case "cylinder":
                mesh.Cylinder(0, 0, 0, .5, .5, 1);
                break;
            default:
                // Unknown shapes fall back to a unit cube plus a thin front-tagged plate on its +y
                // face, which marks the facing side.
                mesh.Box(0, 0, 0, 1, 1, 1); mesh.Plate([(-.5,.5),(.5,.5),(.5,.51),(-.5,.51)], -.5, 1, true);
                break;
        }
        return mesh;
    }
}
