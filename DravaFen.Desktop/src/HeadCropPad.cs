/*
 * Shows a picture scaled to fit the panel and lets the user draw a crop rectangle or drag one,
 * keeping the crop in image pixels. Mouse handlers turn panel positions into pixels through
 * ImageRect and Pixel. They keep the drag start in anchor and the dragged crop in moving, and
 * write each result through Crop. OnRender maps the crop back onto the panel.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DravaFen.Application;

namespace DravaFen.Desktop;
public sealed class HeadCropPad : FrameworkElement {
  private BitmapSource? bitmap;
  private Point? anchor;
  private HeadCrop? moving;
  private HeadCrop? crop;
  public event EventHandler? CropChanged;
  /// <summary>
  /// Every set repaints and raises CropChanged, even when the value is unchanged; Load, Clear and
  /// drags all go through here.
  /// </summary>
  public HeadCrop? Crop { get => crop; set { crop = value; InvalidateVisual(); CropChanged?.Invoke(this, EventArgs.Empty); } }
  public void Load(string path, HeadCrop? previous) {
    using var stream = File.OpenRead(path);
    var image = new BitmapImage();
    image.BeginInit();
    // OnLoad decodes the pixels during EndInit, so the stream can be closed when Load returns.
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.StreamSource = stream;
    image.EndInit();
    image.Freeze();
    bitmap = image;
    anchor = null;
    moving = null;
    // A null previous gives a null crop. The long sums keep a huge X plus Width from overflowing
    // int and passing the bounds test.
    Crop = previous?.X >= 0 && previous.Y >= 0 && previous.Width > 0 && previous.Height > 0
      && (long)previous.X + previous.Width <= image.PixelWidth && (long)previous.Y + previous.Height <= image.PixelHeight ? previous : null;
  }
  public void Clear() { bitmap = null; anchor = null; Crop = null; }
  private Rect ImageRect() {
    if (bitmap is null || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
    // Uniform fit, centred: an 800x400 image in a 400x400 panel gets scale 0.5, size 400x200 and a
    // top offset of 100.
    var scale = Math.Min(ActualWidth / bitmap.PixelWidth, ActualHeight / bitmap.PixelHeight);
    var width = bitmap.PixelWidth * scale;
    var height = bitmap.PixelHeight * scale;
    return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
  }
  private Point Pixel(Point position) {
    var rect = ImageRect();
    // Needs a loaded bitmap. Positions in the letterbox bars clamp to the image edge, so results
    // stay within 0..PixelWidth and 0..PixelHeight.
    return new Point(Math.Clamp((position.X - rect.X) / rect.Width * bitmap!.PixelWidth, 0, bitmap.PixelWidth), Math.Clamp((position.Y - rect.Y) / rect.Height * bitmap.PixelHeight, 0, bitmap.PixelHeight));
  }
  protected override void OnRender(DrawingContext dc) {
    dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
    if (bitmap is null) return;
    var imageArea = ImageRect();
    if (imageArea.IsEmpty) return;
    dc.DrawImage(bitmap, imageArea);
    if (Crop is not { } current) return;
    var scale = imageArea.Width / bitmap.PixelWidth;
    var selection = new Rect(imageArea.X + current.X * scale, imageArea.Y + current.Y * scale, current.Width * scale, current.Height * scale);
    // EvenOdd leaves the overlap of the two rectangles unfilled, so only the area outside the
    // selection is dimmed.
    var outside = new GeometryGroup { FillRule = FillRule.EvenOdd };
    outside.Children.Add(new RectangleGeometry(imageArea));
    outside.Children.Add(new RectangleGeometry(selection));
    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(130, 0, 0, 0)), null, outside);
    dc.DrawRectangle(null, new Pen(Brushes.Cyan, 2), selection);
  }
  protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
    if (!IsEnabled || bitmap is null || !ImageRect().Contains(e.GetPosition(this))) return;
    anchor = Pixel(e.GetPosition(this));
    // A press inside the current crop starts a move; a press anywhere else clears the crop and
    // starts a new one.
    moving = Crop is { } existing && new Rect(existing.X, existing.Y, existing.Width, existing.Height).Contains(anchor.Value) ? Crop : null;
    CaptureMouse();
    if (moving is null) Crop = null;
    e.Handled = true;
  }
  protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
    if (anchor is not { } start || bitmap is null) return;
    var end = Pixel(e.GetPosition(this));
    if (moving is { } current) {
      // moving keeps the crop as it was at the press, so the full offset from anchor is applied to
      // it each time, clamped so the crop stays inside the image.
      Crop = current with { X = Math.Clamp(current.X + (int)Math.Round(end.X - start.X), 0, bitmap.PixelWidth - current.Width), Y = Math.Clamp(current.Y + (int)Math.Round(end.Y - start.Y), 0, bitmap.PixelHeight - current.Height) };
      return;
    }
    // Floor and Ceiling widen fractional pixels: a drag from 10.4 to 30.2 gives left 10 and width
    // 20.
    var left = (int)Math.Floor(Math.Min(start.X, end.X));
    var top = (int)Math.Floor(Math.Min(start.Y, end.Y));
    var width = Math.Min(bitmap.PixelWidth - left, (int)Math.Ceiling(Math.Abs(start.X - end.X)));
    var height = Math.Min(bitmap.PixelHeight - top, (int)Math.Ceiling(Math.Abs(start.Y - end.Y)));
    Crop = new HeadCrop(left, top, width, height);
  }
  /// <summary>
  /// Resetting anchor ends the drag, so later moves without a press do nothing.
  /// </summary>
  protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) { anchor = null; moving = null; ReleaseMouseCapture(); }
  protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e) { anchor = null; moving = null; base.OnLostMouseCapture(e); }
}
