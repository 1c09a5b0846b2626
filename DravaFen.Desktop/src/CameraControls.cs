/*
 * Two mouse-driven WPF controls for setting a camera. CameraElevationSurface records a height
 * curve over normalized shot time from a freehand stroke and draws it on a grid with labelled
 * axes. It freezes its vertical scale while a stroke is in progress and raises Changed only when
 * the stroke ends or the curve is cleared or reversed. CameraPad draws a simple box figure under
 * the current CameraView using an orthographic yaw/pitch projection. Dragging orbits or pans the
 * view, the wheel changes Distance, and each change raises ViewChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravaFen.Domain;

namespace DravaFen.Desktop;

sealed class CameraElevationSurface : FrameworkElement
{
    /// <summary>
    /// Keys are shot time in thousandths (0 = start, 1000 = end) and values are heights, so a later
    /// sample at the same rounded time replaces the earlier one.
    /// </summary>
    readonly SortedDictionary<int, double> heights = new();
    (double Minimum, double Maximum)? strokeRange;
    public double Range { get; set; } = 200;
    /// <summary>
    /// The axis always reaches 15% of Range below zero; for example, Range 200 gives a Minimum of
    /// -30.
    /// </summary>
    public double Minimum => -Range * DrawnCameraPath.NegativeElevationFraction;
    public IReadOnlyList<CameraPathPoint>? EffectivePoints { get; set; }
    /// <summary>
    /// Outside a stroke, the axis widens to fit any EffectivePoints that lie outside [Minimum,
    /// Range].
    /// </summary>
    public double DisplayMinimum => strokeRange?.Minimum ?? Math.Min(Minimum, EffectivePoints is { Count: > 0 } points ? points.Min(p => p.Y) : Minimum);
    public double DisplayMaximum => strokeRange?.Maximum ?? Math.Max(Range, EffectivePoints is { Count: > 0 } points ? points.Max(p => p.Y) : Range);
    double Span => DisplayMaximum - DisplayMinimum;
    public IReadOnlyList<CameraPathPoint> Points => heights.Select(p => new CameraPathPoint(p.Key / 1000.0, p.Value)).ToArray();
    public event Action? Changed;
    public CameraPathPoint? Preview { get; set; }
    /// <summary>
    /// The plot keeps a 39 px left margin for axis labels and a 25 px bottom margin for the Start
    /// and end labels, and it never has a negative size.
    /// </summary>
    Rect Plot => new(39, 8, Math.Max(0, ActualWidth - 49), Math.Max(0, ActualHeight - 33));
    public void Clear() { heights.Clear(); EffectivePoints = null; Update(); }
    public void Reverse()
    {
        // Mirrors the curve in time: a sample at key 250 moves to 750.
        var values = heights.Select(p => (1000 - p.Key, p.Value)).ToArray();
        heights.Clear(); foreach (var value in values) heights.Add(value.Item1, value.Item2); Update();
    }
    protected override void OnRender(DrawingContext dc)
    {
        var plot = Plot;
        // Maps a point's normalized X across the plot width and its Y linearly between
        // DisplayMinimum at the bottom and DisplayMaximum at the top.
        Point Screen(CameraPathPoint n) => new(plot.Left + n.X * plot.Width, plot.Bottom - (n.Y - DisplayMinimum) / Span * plot.Height);
        void Label(string label, Point origin) => dc.DrawText(new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.DimGray, VisualTreeHelper.GetDpi(this).PixelsPerDip), origin);
        if (plot.Width <= 0 || plot.Height <= 0) return;
        dc.DrawRectangle(Brushes.WhiteSmoke, new Pen(Brushes.SlateGray, 1), plot);
        var grid = new Pen(Brushes.LightGray, 1);
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - i * plot.Height / 4; var x = plot.Left + i * plot.Width / 4;
            dc.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y)); dc.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom));
            Label($"{DisplayMinimum + i * Span / 4:0.#}", new Point(2, y - 7));
        }
        // This is the screen height of Y = 0; with DisplayMinimum -30, Span 230 and a 230 px plot,
        // it lies 30 px above the bottom.
        var zero = plot.Bottom + DisplayMinimum / Span * plot.Height;
        dc.DrawLine(new Pen(Brushes.SlateGray, 1.4), new Point(plot.Left, zero), new Point(plot.Right, zero));
        Label("0", new Point(2, zero - 7)); Label("Start", new Point(plot.Left, plot.Bottom + 4)); Label("Ziel", new Point(plot.Right - 22, plot.Bottom + 4));
        // When not stroking and at least two EffectivePoints exist, those points become the solid
        // curve and the user's own samples are drawn dashed as a guide.
        var drawn = Points; var showEffective = strokeRange is null && EffectivePoints?.Count is >= 2; var points = showEffective ? EffectivePoints! : drawn;
        if (points.Count == 0 && Preview is null) return;
        dc.PushClip(new RectangleGeometry(plot));
        if (showEffective)
        {
            var guide = new Pen(Brushes.Gray, 1.3) { DashStyle = DashStyles.Dash };
            for (var i = 1; i < drawn.Count; i++) dc.DrawLine(guide, Screen(drawn[i - 1]), Screen(drawn[i]));
        }
        var line = new Pen(Brushes.SeaGreen, 3);
        if (points.Count > 0)
        {
            var first = Screen(points[0]); var last = Screen(points[^1]);
            dc.DrawEllipse(Brushes.SeaGreen, null, first, 3, 3);
            if (points.Count >= 2)
            {
                // The heights before the first sample and after the last are drawn as flat lines
                // to the plot edges.
                dc.DrawLine(line, new Point(plot.Left, first.Y), first);
                for (var i = 1; i < points.Count; i++) dc.DrawLine(line, Screen(points[i - 1]), Screen(points[i]));
                dc.DrawLine(line, last, new Point(plot.Right, last.Y));
            }
        }
        if (Preview is { } preview)
        {
            var x = plot.Left + preview.X * plot.Width;
            dc.DrawLine(new Pen(Brushes.DarkViolet, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
            // A non-finite preview height draws only the vertical time marker.
            if (double.IsFinite(preview.Y)) dc.DrawEllipse(Brushes.DarkViolet, new Pen(Brushes.White, 1), Screen(preview), 5, 5);
        }
        dc.Pop();
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var possible = e.GetPosition(this); if (!Plot.Contains(possible) || !CaptureMouse()) return;
        // A new stroke replaces the whole curve, and the current axis is frozen for its duration.
        strokeRange = (DisplayMinimum, DisplayMaximum); EffectivePoints = null;
        // Range grows so that Minimum (-0.15 × Range) still covers the frozen bottom; a frozen
        // range of (-45, 200) gives max(200, 300) = 300.
        Range = Math.Clamp(Math.Max(strokeRange.Value.Maximum, -strokeRange.Value.Minimum / DrawnCameraPath.NegativeElevationFraction), 1, 2000); heights.Clear();
        Add(possible);
        e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) { if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) Add(e.GetPosition(this)); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Changed is raised only here, once per stroke, and not for each sample.
        if (!IsMouseCaptured) return; Add(e.GetPosition(this));
        // strokeRange is cleared before the capture is released, so the OnLostMouseCapture that
        // follows does nothing.
        strokeRange = null; Update();
        ReleaseMouseCapture(); e.Handled = true;
    }
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // If capture is lost in the middle of a stroke, the stroke ends with whatever it has
        // recorded so far, and Changed is raised.
        if (strokeRange is null) return;
        strokeRange = null; Update();
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Zooming is blocked while a stroke is in progress because the axis is frozen.
        if (strokeRange is not null) { e.Handled = true; return; }
        // This is the smallest Range that still shows every sample, including negative ones at
        // Minimum = -0.15 × Range; for example, heights of -60 and 100 need 400.
        var required = heights.Count == 0 ? 1 : Math.Max(1, Math.Max(heights.Values.Max(), -heights.Values.Min() / DrawnCameraPath.NegativeElevationFraction));
        // Each wheel notch of 120 scales Range by 1.2: 200 becomes 240 when zooming out or 166.7
        // when zooming in, but never drops below the required range and stays within 1 to 2000.
        Range = Math.Clamp(Math.Max(required, Math.Round(Range * Math.Pow(1.2, e.Delta / 120.0), 1)), 1, 2000); Update(); e.Handled = true;
    }
    void Add(Point point)
    {
        var plot = Plot; if (plot.Width <= 0 || plot.Height <= 0) return;
        // The pointer's X is clamped into the plot and rounded to one of 1001 time keys, so
        // samples dragged outside the plot stick to the start or end.
        var index = (int)Math.Round(Math.Clamp((point.X - plot.Left) / plot.Width, 0, 1) * 1000);
        // A height comes from its position within the frozen axis and is then clamped to [Minimum,
        // Range]; with a 200 px plot, a point 50 px above the bottom and an axis of (-30, 200),
        // 0.25 × 230 - 30 = 27.5.
        heights[index] = Math.Clamp(DisplayMinimum + Math.Clamp((plot.Bottom - point.Y) / plot.Height, 0, 1) * Span, Minimum, Range); InvalidateVisual();
    }
    void Update() { InvalidateVisual(); Changed?.Invoke(); }
}

public sealed class CameraPad : FrameworkElement
{
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
        nameof(View), typeof(CameraView), typeof(CameraPad), new FrameworkPropertyMetadata(new CameraView(), FrameworkPropertyMetadataOptions.AffectsRender));
    public CameraView View { get => (CameraView)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
    public bool Locked { get; set; }
    public event EventHandler? ViewChanged;
    /// <summary>
    /// The press position and the view at press time are kept so that every move is measured from
    /// the start of the drag; shift selects pan mode instead of orbit mode.
    /// </summary>
    Point origin; CameraView initial = new(); bool shift;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(23, 37, 53)), null, new Rect(0, 0, ActualWidth, ActualHeight));
        // Distance 3 gives the base scale, closer views enlarge it by at most 2.4×, and farther
        // views shrink it.
        var scale = Math.Min(ActualWidth * 0.45, ActualHeight * 0.75) * Math.Min(2.4, 3.0 / View.Distance);
        var cx = ActualWidth * (0.5 + View.X); var floor = ActualHeight * (0.83 + View.Y);
        var yaw = -View.Yaw * Math.PI / 180.0; var pitch = View.Pitch * Math.PI / 180.0;
        // Rotates a model point about the vertical axis by yaw, then tilts it by pitch, with no
        // perspective; model Y rises from the floor line.
        Point Project(double x, double y, double z) => new(cx + (x * Math.Cos(yaw) + z * Math.Sin(yaw)) * scale, floor - (y * Math.Cos(pitch) - (-x * Math.Sin(yaw) + z * Math.Cos(yaw)) * Math.Sin(pitch)) * scale);
        void Face(Point[] points, Brush brush)
        { var g = new StreamGeometry(); using (var cx = g.Open()) { cx.BeginFigure(points[0], true, true); cx.PolyLineTo(points.Skip(1).ToArray(), true, false); } dc.DrawGeometry(brush, new Pen(brush, .5), g); }
        // Draws a box centred on x with its base at y, spanning z from -depth to depth, but only
        // the front or back face and one side face chosen by the yaw.
        void Box(double x, double y, double w, double h, double depth, Brush front, Brush back)
        {
            var left = x - w / 2; var right = x + w / 2; var bottom = y + h;
            if (Math.Cos(yaw) >= 0) Face(new[] { Project(left, y, depth), Project(right, y, depth), Project(right, bottom, depth), Project(left, bottom, depth) }, front);
            else Face(new[] { Project(left, y, -depth), Project(right, y, -depth), Project(right, bottom, -depth), Project(left, bottom, -depth) }, back);
            var sideX = Math.Sin(yaw) > 0 ? right : left;
            Face(new[] { Project(sideX, y, -depth), Project(sideX, y, depth), Project(sideX, bottom, depth), Project(sideX, bottom, -depth) }, Brushes.SlateGray);
        }
        dc.DrawLine(new Pen(Brushes.SlateGray, 1), new Point(8, floor), new Point(Math.Max(8, ActualWidth - 8), floor));
        Box(-.11, 0, .17, .72, .09, Brushes.SlateGray, Brushes.DarkSlateGray); Box(.11, 0, .17, .72, .09, Brushes.SlateGray, Brushes.DarkSlateGray);
        Box(0, .7, .5, .58, .14, Brushes.Turquoise, Brushes.Teal); Box(-.33, .72, .12, .54, .1, Brushes.BurlyWood, Brushes.Peru); Box(.33, .72, .12, .54, .1, Brushes.BurlyWood, Brushes.Peru);
        var head = Project(0, 1.5, 0); dc.DrawEllipse(Math.Cos(yaw) > 0 ? Brushes.BurlyWood : Brushes.SaddleBrown, null, head, scale * .15, scale * .2);
        // Eyes and mouth are drawn only when the figure faces the camera by a clear margin
        // (cos(yaw) > 0.1).
        if (Math.Cos(yaw) > .1) { foreach (var eye in new[] { -.06, .06 }) dc.DrawEllipse(Brushes.Black, null, Project(eye, 1.54, .15), scale * .012, scale * .012); dc.DrawLine(new Pen(Brushes.Sienna, 2), Project(-.045, 1.43, .16), Project(.045, 1.43, .16)); }
        // The label depends on the magnitude of Yaw only: below 25°, at least 155°, at least 110°,
        // or between those.
        var side = Math.Abs(View.Yaw) < 25 ? "VORNE" : Math.Abs(View.Yaw) >= 155 ? "HINTEN" : Math.Abs(View.Yaw) >= 110 ? "HINTEN / SEITE" : "SEITE / VORNE";
        dc.DrawText(new FormattedText(side, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 14, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(12, 10));
    }
    /// <summary>
    /// Any button starts a drag; the right button or Shift selects panning, and other buttons
    /// orbit.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e) { if (Locked) return; origin = e.GetPosition(this); initial = View; shift = e.ChangedButton == MouseButton.Right || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift); CaptureMouse(); e.Handled = true; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured || Locked) return;
        var position = e.GetPosition(this); var dx = position.X - origin.X; var dy = position.Y - origin.Y;
        // Panning moves by the drag as a fraction of the control's size, at least 80 px, so a 100
        // px drag on a 400 px wide pad shifts X by 0.25.
        View = shift ? initial with { X = Math.Clamp(initial.X + dx / Math.Max(80, ActualWidth), -.45, .45), Y = Math.Clamp(initial.Y + dy / Math.Max(80, ActualHeight), -.45, .45) }
            : initial with { Yaw = (((initial.Yaw - dx * .8 + 180) % 360) + 360) % 360 - 180, Pitch = Math.Clamp(initial.Pitch + dy * .4, -60, 60) };
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }
    protected override void OnMouseUp(MouseButtonEventArgs e) => ReleaseMouseCapture();
    /// <summary>
    /// Each wheel step multiplies Distance by 0.9 to move closer or by 1/0.9 to move away, within
    /// 0.6 to 30.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { if (Locked) return; View = View with { Distance = Math.Clamp(View.Distance * (e.Delta > 0 ? .9 : 1 / .9), .6, 30) }; ViewChanged?.Invoke(this, EventArgs.Empty); e.Handled = true; }
}
