/*
 * Shows one still frame scaled to fit the panel, outlines detected faces with one-based numbers
 * and draws a dashed outline for the current region. It also turns mouse input into a face pick or
 * a dragged region. The public methods set the shared bitmap, face list, Selected and Region from
 * code, and the mouse handlers change the same state. Both drawing and hit testing keep
 * coordinates in image pixels and map them through ImageRect. SelectionChanged fires for most
 * changes, but ShowRegion raises nothing, and UserSelectionChanged fires only when a press is
 * released.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed class FaceSelectPad : FrameworkElement
{
    private BitmapSource? bitmap;
    private IReadOnlyList<FaceChoice> faces = Array.Empty<FaceChoice>();
    /// <summary>
    /// Press position in image pixels; it is non-null only during a drag, and the move, release and
    /// lost-capture handlers do nothing while it is null.
    /// </summary>
    private Point? dragStart;
    public FaceRegion? Region { get; private set; }
    public FaceChoice? Selected { get; private set; }
    public event EventHandler? SelectionChanged;
    public event EventHandler? UserSelectionChanged;
    public BitmapSource? CurrentBitmap => bitmap;

    public void Load(string path, IReadOnlyList<FaceChoice> choices, FaceRegion? region = null)
    {
        using var stream = File.OpenRead(path);
        var frame = new BitmapImage();
        frame.BeginInit();
        // OnLoad caching reads the whole image before EndInit returns, so the using block can
        // close the file afterwards.
        frame.CacheOption = BitmapCacheOption.OnLoad;
        frame.StreamSource = stream;
        frame.EndInit();
        frame.Freeze();
        bitmap = frame;
        faces = choices;
        Selected = null;
        Region = region;
        dragStart = null;
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Changes state without raising any event.
    /// </summary>
    public void ShowRegion(FaceRegion region, FaceChoice? recognized = null)
    {
        Region = region;
        Selected = recognized;
        dragStart = null;
        InvalidateVisual();
    }

    public void ResetSelection()
    {
        Region = null;
        dragStart = null;
        ClearDetections();
    }

    public void ClearDetections()
    {
        Selected = null;
        faces = Array.Empty<FaceChoice>();
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Select(FaceChoice face)
    {
        Selected = face;
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private Rect ImageRect()
    {
        if (bitmap == null || ActualWidth <= 0 || ActualHeight <= 0)
            return Rect.Empty;
        // Uniform fit, centred: for an 800x600 panel and a 1600x900 image, scale is min(0.5,
        // 0.667) = 0.5, giving an 800x450 rectangle at (0, 75).
        var scale = Math.Min(ActualWidth / bitmap.PixelWidth, ActualHeight / bitmap.PixelHeight);
        var size = new Size(bitmap.PixelWidth * scale, bitmap.PixelHeight * scale);
        return new Rect((ActualWidth - size.Width) / 2, (ActualHeight - size.Height) / 2, size.Width, size.Height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        if (bitmap == null)
            return;
        var rect = ImageRect();
        if (rect.IsEmpty)
            return;
        dc.DrawImage(bitmap, rect);
        // Scale is uniform, so the width ratio also holds for height.
        var scale = rect.Width / bitmap.PixelWidth;
        if (Region is { } region)
        {
            var visualRegion = new Rect(rect.X + region.X * scale, rect.Y + region.Y * scale, region.Width * scale, region.Height * scale);
            // Gold while no face is picked, lime once one is.
            dc.DrawRectangle(null, new Pen(Selected == null ? Brushes.Gold : Brushes.Lime, 3) { DashStyle = DashStyles.Dash }, visualRegion);
            // A selected face missing from the list would get no outline from the loop below, so
            // it is drawn here.
            if (Selected is { } selected && !faces.Contains(selected))
                dc.DrawRectangle(null, new Pen(Brushes.Lime, 2), new Rect(rect.X + selected.X * scale, rect.Y + selected.Y * scale, selected.Width * scale, selected.Height * scale));
        }

        foreach (var face in faces)
        {
            var visual = new Rect(rect.X + face.X * scale, rect.Y + face.Y * scale, face.Width * scale, face.Height * scale);
            dc.DrawRectangle(null, new Pen(face == Selected ? Brushes.Lime : Brushes.Cyan, face == Selected ? 4 : 2), visual);
            var text = new FormattedText((face.Index + 1).ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 18, Brushes.Yellow, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Math.Max keeps the label from rising above the image's top edge.
            dc.DrawText(text, new Point(visual.X, Math.Max(rect.Y, visual.Y - 22)));
        }
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!IsEnabled || bitmap == null || !ImageRect().Contains(e.GetPosition(this)))
            return;
        dragStart = Pixel(e.GetPosition(this));
        // Capturing the mouse keeps move and release events arriving even after the pointer leaves
        // the panel.
        Region = null; Selected = null; CaptureMouse(); InvalidateVisual(); e.Handled = true;
    }

    private Point Pixel(Point point)
    {
        var rect = ImageRect();
        // Points outside the image are clamped to its edge; with a 1600-pixel-wide image, any X
        // past the right edge becomes 1600.
        return new Point(Math.Clamp((point.X - rect.X) / rect.Width * bitmap!.PixelWidth, 0, bitmap.PixelWidth),
            Math.Clamp((point.Y - rect.Y) / rect.Height * bitmap.PixelHeight, 0, bitmap.PixelHeight));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragStart is not { } start || bitmap == null) return;
        var end = Pixel(e.GetPosition(this));
        Region = new FaceRegion(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (dragStart is not { } start || bitmap == null) return;
        var end = Pixel(e.GetPosition(this));
        dragStart = null;
        ReleaseMouseCapture();
        // A movement under 8 image pixels on either axis counts as a click rather than a drag.
        if (Math.Abs(start.X - end.X) < 8 || Math.Abs(start.Y - end.Y) < 8)
        {
            // Among faces containing the point, the smallest area wins, so a nested box beats its
            // container; a click on no face clears the selection and the region.
            Selected = faces.Where(f => new Rect(f.X, f.Y, f.Width, f.Height).Contains(end)).OrderBy(f => f.Width * f.Height).FirstOrDefault();
            Region = Selected is { } face ? new FaceRegion(face.X, face.Y, face.Width, face.Height) : null;
        }
        else
        {
            Region = new FaceRegion(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        }
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        UserSelectionChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture lost during a drag discards the partial region rather than keeping it.
        if (dragStart is null) return;
        dragStart = null; Region = null; InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
