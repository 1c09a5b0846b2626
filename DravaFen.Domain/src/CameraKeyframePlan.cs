/*
 * Computes four camera keyframes along a drawn route around a subject, interpolates camera
 * direction, tilt, distance and roll between them, and turns a pose into German prompt text.
 * Motion does the work: its constructor samples the route once into a sorted parameter grid and a
 * normalized arc table, builds the anchors, and then answers time queries through At. The
 * view-label helpers share Wrap, so every angle is read in the range -180 to below 180 degrees,
 * with 0 meaning frontal.
 */
namespace DravaFen.Domain;
/// <summary>
/// Erster Kontrollpunkt, Punkt größter Motivnähe, Mitte zwischen diesem und dem Ende sowie letzter
/// Kontrollpunkt des Weges. Richtung, Neigung, Abstand und Bilddrehung können je Kontrollpunkt
/// eigenständig gesetzt werden.
/// </summary>
public static class CameraKeyframePlan {
    public static IReadOnlyList<Pose> Build(DrawnCameraPath path) {
        // Gives no keyframes unless the path has a route and the camera looks at the target.
        if (!path.HasRoute || !path.LookAtTarget) return [];
        return new Motion(path).Anchors;
    }

    public static Pose Sample(DrawnCameraPath path, CameraRouteProfile? route, CameraDriveTiming timing,
        double time, IReadOnlyList<Pose> anchors)
    {
        // Needs exactly four anchors, then builds a Motion from the path and samples it at the
        // given time.
        if (anchors.Count != 4) throw new ArgumentException("Vier Kameraanker erforderlich.", nameof(anchors));
        return new Motion(path).At(time);
    }

    public static double DistanceForWidth(double currentDistance, double currentWidth, double wantedWidth) {
        if (!double.IsFinite(currentDistance) || !double.IsFinite(currentWidth)
            || !double.IsFinite(wantedWidth) || currentDistance <= 0 || currentWidth <= 0 || wantedWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(wantedWidth));
        return currentDistance * currentWidth / wantedWidth;
    }

    public static double DistanceAdjustment(double currentFactor, double currentDistance, double wantedDistance) {
        if (!double.IsFinite(wantedDistance) || wantedDistance <= 0
            || !double.IsFinite(currentDistance) || currentDistance <= 0)
            throw new ArgumentOutOfRangeException(nameof(wantedDistance));
        // Scales the zoom factor by the distance ratio; e.g. factor 100, current 4, wanted 2 gives
        // 200, and wanted 1 would give 400, clamped to 300.
        return Math.Clamp(currentFactor * currentDistance / wantedDistance, 25, 300);
    }

    /// <summary>
    /// Monotoner Hermite-Verlauf. An vorgegebenen Ankern gibt er exakt die eingestellten
    /// Werte aus; dazwischen entstehen keine Überschwinger oder Schritte.
    /// </summary>
    public static double SmoothMonotone(double[] x, double[] y, double t) {
        // x must be ascending with at least two entries, and y must match it in length; t outside
        // the range returns the end value.
        int n = x.Length;
        if (t <= x[0]) return y[0];
        if (t >= x[^1]) return y[^1];
        var slope = new double[n - 1];
        var tangent = new double[n];
        for (int i = 0; i < n - 1; i++)
            slope[i] = (y[i + 1] - y[i]) / Math.Max(1e-10, x[i + 1] - x[i]);
        // End tangents use the one-sided slope; inner tangents are zero at a local peak, valley or
        // flat step (product <= 0), otherwise a weighted harmonic mean of the neighbouring slopes.
        tangent[0] = slope[0];
        tangent[^1] = slope[^1];
        for (int i = 1; i < n - 1; i++) {
            if (slope[i - 1] * slope[i] <= 0) tangent[i] = 0;
            else {
                double a = x[i] - x[i - 1], b = x[i + 1] - x[i];
                double wa = 2 * b + a, wb = b + 2 * a;
                tangent[i] = (wa + wb) / (wa / slope[i - 1] + wb / slope[i]);
            }
        }
        // s stops at n-2, so t always falls in segment [s, s+1]; e.g. x=[0,.5,1], y=[0,10,10],
        // t=.25 gives s=0, u=.5 and value 1.25+5=6.25.
        int s = 0;
        while (s < n - 2 && t > x[s + 1]) s++;
        double h = x[s + 1] - x[s], u = (t - x[s]) / h;
        double u2 = u * u, u3 = u2 * u;
        double value = (2 * u3 - 3 * u2 + 1) * y[s] + (u3 - 2 * u2 + u) * h * tangent[s]
                       + (-2 * u3 + 3 * u2) * y[s + 1] + (u3 - u2) * h * tangent[s + 1];
        // Clamping to the segment's two end values rules out overshoot even where the tangents
        // would allow it.
        return Math.Clamp(value, Math.Min(y[s], y[s + 1]), Math.Max(y[s], y[s + 1]));
    }

    /// <summary>
    /// Maps any angle into [-180, 180); e.g. 190 gives -170, -190 gives 170, and 180 gives -180.
    /// </summary>
    private static double Wrap(double angle) => (((angle + 180) % 360) + 360) % 360 - 180;

    /// <summary>
    /// Only the "spaceplane" shape has its front turned by 180 degrees, and swap cancels that turn.
    /// </summary>
    public static double ProxyFrontOffset(string shape, bool swap = false)
        => shape == "spaceplane" && !swap ? 180 : 0;

    public static Pose ProxyView(Pose pose, string shape)
        => shape != "spaceplane" ? pose : pose with { Yaw = Wrap(pose.Yaw + ProxyFrontOffset(shape, pose.SwapProxyFront)) };

    /// <summary>0=frontal, 90=rechts, ±180=von hinten.</summary>
    public static double ViewAngle(Pose pose) => Wrap(pose.Yaw);

    public static string ViewLabel(Pose pose) {
        // Negative angles are named as the left side; e.g. -100 gives "seitlich von der linken
        // Seite".
        double angle = ViewAngle(pose), a = Math.Abs(angle);
        string side = angle < 0 ? "linken" : "rechten";
        if (a < 15) return "frontal";
        if (a < 65) return $"schräg von vorn, von der {side} Seite";
        if (a < 115) return $"seitlich von der {side} Seite";
        if (a < 165) return $"schräg von hinten, von der {side} Seite";
        return "von hinten";
    }

    public static string ViewInstruction(Pose pose) {
        double angle = ViewAngle(pose), a = Math.Abs(angle);
        // Uses the same 65 and 115 degree limits as ViewLabel, so the label and the instruction
        // always agree.
        string visible = a < 65 ? "Die Vorderseite zeigt zur Kamera; die Rückseite liegt abgewandt."
            : a >= 115 ? "Die Rückseite zeigt zur Kamera; die Vorderseite liegt abgewandt."
            : "Das Motiv wird seitlich gesehen; Vorder- und Rückseite nicht vertauschen.";
        // Invariant formatting keeps a decimal point in the angle whatever the current culture.
        return FormattableString.Invariant($"Verbindliche Motivansicht: {ViewLabel(pose)} (Winkel {angle:0.#} Grad relativ zur Motivfront, 0 Grad = frontal, 180 Grad = hinten). {visible} Die Bewegung der Kamera ändert nicht die Ausrichtung des Motivs. Referenzfotos dürfen diese Ansicht nicht umkehren.");
    }

    public static string Describe(Pose pose, Pose start) {
        double angle = Wrap(pose.Yaw), a = Math.Abs(angle);
        string side = ViewLabel(pose);
        string elevation = pose.Pitch > 15 ? "aus erhöhter Aufsicht, Oberseite sichtbar"
            : pose.Pitch < -15 ? "aus Untersicht, Unterseite sichtbar" : "annähernd auf Motivhöhe";
        // With absolute facing the fixed label is used; otherwise the yaw is told as a turn from
        // the start view, where a negative angle means counterclockwise.
        string view = pose.AbsoluteFacing ? side
            : $"gegenüber der Ausgangsansicht um {a:0} Grad {(angle < 0 ? "gegen" : "im")} den Uhrzeigersinn (Draufsicht) versetzt";
        if (!pose.AbsoluteFacing && a < 1) view = "aus derselben horizontalen Blickrichtung wie das Ausgangsbild";
        // The distance ratio divides by start.Distance, which AtParameter's floors keep positive.
        return FormattableString.Invariant($"{view}; {elevation} (Blickwinkel {pose.Pitch:0} Grad). Bilddrehung um die Blickachse {pose.Roll:0} Grad. Längste sichtbare Motivausdehnung ungefähr {pose.Extent * 100:0} Prozent der passenden Bildachse, zentriert mit entsprechend freier Umgebung. Kameraabstandsverhältnis zum Anfang {pose.Distance / start.Distance:0.00}; reale Motivgröße unverändert; den vorgegebenen Bildausschnitt einschließlich eventueller Zoomkorrektur exakt übernehmen.");
    }

    public readonly record struct Pose(double Time, double Progress, double Distance, double Yaw, double Pitch,
        double Extent, bool AbsoluteFacing, double Roll = 0) {
        public bool HorizontalFraming { get; init; }
        public bool SwapProxyFront { get; init; }

        /// <summary>
        /// Maps Time 0..1 onto frame indices; e.g. 25 frames at time .5 gives frame 12, and frames
        /// must be at least 1 or Math.Clamp throws.
        /// </summary>
        public int Frame(int frames) => Math.Clamp(
            (int)Math.Round(Time * (frames - 1), MidpointRounding.AwayFromZero), 0, frames - 1);
    }

    public sealed class Motion {
        private readonly DrawnCameraPath path;
        private readonly CameraRouteProfile source;
        /// <summary>
        /// Values at the four anchors: yaw and roll are stored unwrapped, and distance as a
        /// logarithm so it interpolates geometrically.
        /// </summary>
        private readonly double[] anchorP, yaw, pitch, roll, logDistance;
        /// <summary>
        /// parameters is the sorted grid of route progress values; arc holds each one's normalized
        /// distance travelled, and Map converts between the two.
        /// </summary>
        private readonly double[] parameters, arc;
        private readonly double origin, calibration;
        private readonly bool positionEdited, yawEdited, pitchEdited, distanceEdited;
        public IReadOnlyList<Pose> Anchors { get; }
        public IReadOnlyList<CameraPathPoint> Positions { get; }
        public IReadOnlyList<CameraPathPoint> Heights { get; }
        public CameraDriveTiming Timing { get; }
        public double LengthMeters { get; }
        public double NearestProgress { get; }
        public double NearestDistance { get; }
        public bool HasDirectionReversal { get; }

        public Motion(DrawnCameraPath path) {
            this.path = path;
            source = new CameraRouteProfile(path);
            var timing = new CameraDriveTiming(path, source);
            double focus = path.Elevation.Count >= 2 ? source.ClosestSpatialProgress : source.ClosestProgress;
            double focusTime = timing.TimeAt(focus);
            // A focus too close to either end would nearly coincide with the first or last anchor,
            // so the middle of the drive is used instead.
            if (focusTime is < .12 or > .88) focusTime = .5;
            double center = timing.ProgressAt(focusTime);
            // E.g. center .4 gives anchors at progress 0, .4, .7 and 1.
            anchorP = [0, center, (center + 1) / 2, 1];
            origin = path.FacingDirection is { } facing
                ? Bearing(facing)
                : path.AutomaticReferenceDegrees ?? Bearing(source.At(0).Position);
            // With a calibrated diameter this is the distance at which the diameter just fills the
            // field of view (half angle in radians); otherwise an unedited pose at the focus gets
            // extent .8.
            calibration = path.CalibratedDiameter > 0
                ? path.CalibratedDiameter / (2 * Math.Tan(path.CalibratedFov * Math.PI / 360))
                : .8 * BaseDistance(focus);
            var edits = Enumerable.Range(0, 4).Select(path.AdjustmentAt).ToArray();
            yawEdited = edits.Any(e => Math.Abs(e.Yaw) > 1e-8);
            pitchEdited = edits.Any(e => Math.Abs(e.Pitch) > 1e-8);
            // A zoom of 100 means no distance change.
            distanceEdited = edits.Any(e => Math.Abs(e.Zoom - 100) > 1e-8);
            positionEdited = yawEdited || pitchEdited || distanceEdited;
            yaw = new double[4]; pitch = new double[4]; roll = new double[4]; logDistance = new double[4];
            double y = edits[0].Yaw;
            for (int i = 0; i < 4; i++) {
                // Adding wrapped differences keeps yaw continuous; e.g. edits 170 then -170 become
                // 170 then 190, not a 340 degree swing back.
                if (i > 0) y += Wrap(edits[i].Yaw - edits[i - 1].Yaw);
                yaw[i] = BaseYaw(anchorP[i]) + y;
                pitch[i] = Math.Clamp(BasePitch(anchorP[i]) + edits[i].Pitch, -89, 89);
                // Zoom 200 halves the distance, and the floor .05 keeps the logarithm finite.
                logDistance[i] = Math.Log(Math.Max(.05, BaseDistance(anchorP[i]) * 100 / edits[i].Zoom));
                roll[i] = i == 0 ? edits[i].Roll : roll[i - 1] + Wrap(edits[i].Roll - edits[i - 1].Roll);
            }
            // Anchor steps under .01 degrees are ignored, so only real turns in both directions
            // count as a reversal.
            var moves = yaw.Zip(yaw.Skip(1), (a, b) => b - a).Where(d => Math.Abs(d) > .01).ToArray();
            HasDirectionReversal = moves.Any(d => d < 0) && moves.Any(d => d > 0);

            var raw = new List<double> { 0 };
            for (int i = 1; i < path.Points.Count; i++) raw.Add(raw[^1] + path.Points[i - 1].DistanceTo(path.Points[i]));
            double rawLength = raw[^1];
            parameters = Enumerable.Range(0, 257).Select(i => i / 256d).Concat(anchorP)
                .Concat([focus, source.ClosestProgress]).Concat(raw.Select(v => v / rawLength))
                .Concat(path.Elevation.Select(v => v.X)).Distinct().Order().ToArray();
            var poses = parameters.Select(AtParameter).ToArray();
            Positions = poses.Select(Position).ToArray();
            arc = new double[parameters.Length];
            // Positions are in path units, so multiplying by path.Size turns the sum into meters.
            for (int i = 1; i < arc.Length; i++) arc[i] = arc[i - 1] + Positions[i - 1].DistanceTo(Positions[i]) * path.Size;
            LengthMeters = arc[^1];
            bool realWorld = LengthMeters > 1e-6;
            for (int i = 0; i < arc.Length; i++)
                arc[i] = realWorld ? arc[i] / LengthMeters * .99999999 + parameters[i] * 1e-8 : parameters[i];
            Heights = poses.Select((p, i) => new CameraPathPoint(arc[i], Height(p))).ToArray();
            // OrderBy is stable, so on ties the earliest sample is taken as nearest.
            int first = Enumerable.Range(0, poses.Length).OrderBy(i => poses[i].Distance).First();
            NearestProgress = arc[first];
            NearestDistance = poses[first].Distance;

            if (positionEdited && realWorld) {
                // Chosen so every position lands inside ±0.5 of the new size; e.g. maximum .8 with
                // Size 10 gives 16.01, and .8 maps to about .4997.
                double size = Math.Max(path.Size, 2 * path.Size * Positions.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))) + .01);
                var points = Positions.Select(p => new CameraPathPoint(p.X * path.Size / size, p.Y * path.Size / size)).ToArray();
                // Heights can repeat an X where arc stays flat; only the last of each is kept.
                var elevation = Heights.GroupBy(p => p.X).Select(g => g.Last()).ToArray();
                var editedPath = path with { Size = size, Points = points, Elevation = elevation, KeyframeAdjustments = [] };
                Timing = editedPath.HasRoute
                    ? new CameraDriveTiming(editedPath, new CameraRouteProfile(editedPath)) : timing;
            } else {
                Timing = timing;
            }
            // Each anchor's progress and time are read in the travelled-distance space that Timing
            // uses.
            Anchors = anchorP.Select(p => {
                var pose = AtParameter(p);
                return pose with {
                    Progress = Map(parameters, arc, p),
                    Time = Timing.TimeAt(Map(parameters, arc, p))
                };
            }).ToArray();
        }

        public Pose At(double time) {
            time = Math.Clamp(time, 0, 1);
            // Anchor times return the stored anchor itself, so keyframe values come back exactly.
            foreach (var anchor in Anchors)
                if (Math.Abs(anchor.Time - time) < 1e-10) return anchor;
            double progress = Timing.ProgressAt(time);
            // Timing gives arc progress, and Map turns that back into a route parameter.
            var pose = AtParameter(Map(arc, parameters, progress));
            return pose with { Time = time, Progress = progress };
        }

        public CameraPathPoint Position(Pose p) {
            double a = (origin + p.Yaw) * Math.PI / 180;
            // Tilt shortens the ground distance by cos(pitch), and dividing by path.Size gives
            // path units.
            double horizontal = p.Distance * Math.Cos(p.Pitch * Math.PI / 180) / path.Size;
            return new CameraPathPoint(horizontal * Math.Cos(a), horizontal * Math.Sin(a));
        }

        public static double Height(Pose p) => p.Distance * Math.Sin(p.Pitch * Math.PI / 180);
        private double BaseDistance(double p) {
            var sample = source.At(p);
            // Prefers the reference distance, with a floor of .2 to keep later divisions bounded.
            return Math.Max(.2, sample.ReferenceDistance ?? sample.HorizontalDistance);
        }
        private double BasePitch(double p) {
            var sample = source.At(p);
            return Math.Atan2(sample.Height ?? 0, Math.Max(1e-4, sample.HorizontalDistance)) * 180 / Math.PI;
        }
        private static double Bearing(CameraPathPoint p) => Math.Atan2(p.Y, p.X) * 180 / Math.PI;

        private double BaseYaw(double p) {
            var start = path.Points[0];
            double sum = Wrap(Bearing(start) - origin);
            // The share p of the route length, expressed in drawn path units.
            double remaining = p * source.LengthMeters / path.Size;
            for (int i = 1; i < path.Points.Count && remaining > 1e-12; i++) {
                var end = path.Points[i];
                var length = start.DistanceTo(end);
                if (length <= 1e-12) continue;
                // The last segment is cut off at the remaining length, so the bearing reached part
                // way along it is counted.
                double u = Math.Min(1, remaining / length);
                var stop = new CameraPathPoint(start.X + (end.X - start.X) * u, start.Y + (end.Y - start.Y) * u);
                // Summing wrapped bearing steps lets a route that circles more than once go past
                // 360 degrees.
                sum += Wrap(Bearing(stop) - Bearing(start));
                remaining -= length;
                start = end;
            }
            return sum;
        }

        private Pose AtParameter(double p) {
            double Interpolate(double[] v) => CameraKeyframePlan.SmoothMonotone(anchorP, v, p);
            double distance = distanceEdited ? Math.Exp(Interpolate(logDistance)) : BaseDistance(p);
            // Each component is interpolated only when some anchor edits it, and otherwise follows
            // the route; Time stays zero here until At or the anchor list sets it.
            return new Pose(0, p, distance, yawEdited ? Interpolate(yaw) : BaseYaw(p),
                pitchEdited ? Interpolate(pitch) : BasePitch(p),
                path.CalibratedDiameter > 0 ? Math.Clamp(calibration / distance, .0001, 8) : Math.Clamp(calibration / distance, .01, 2.4),
                path.FacingDirection.HasValue, Interpolate(roll)) {
                HorizontalFraming = path.CalibratedDiameter > 0,
                SwapProxyFront = path.SwapProxyFront
            };
        }

        /// <summary>
        /// Linear lookup in an ascending from array; an exact match returns its partner value
        /// directly.
        /// </summary>
        private static double Map(double[] from, double[] to, double value) {
            if (value <= from[0]) return to[0];
            if (value >= from[^1]) return to[^1];
            int i = Array.BinarySearch(from, value);
            if (i >= 0) return to[i];
            i = ~i;
            double span = from[i] - from[i - 1];
            // A near-zero span returns the right-hand value, so it never divides by almost zero.
            return span < 1e-12 ? to[i] : to[i - 1] + (to[i] - to[i - 1]) * (value - from[i - 1]) / span;
        }
    }
}
