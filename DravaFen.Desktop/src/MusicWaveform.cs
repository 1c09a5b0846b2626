/*
 * Draws a song's peak waveform with its bridge span tinted, plus a playhead, and turns clicks and
 * drags into seek requests. The background, centre line, bridge and peak bars are recorded once
 * into a frozen DrawingGroup. That cache is rebuilt only after SetAudio or SetDuration clears it
 * or the control's size changes. SetPosition only triggers a redraw, so moving the playhead
 * redraws the cached layer plus one line. Mouse down captures the pointer, and moves and release
 * while captured keep seeking. Each seek maps the horizontal fraction of the width to seconds and
 * raises SeekRequested, leaving playback to the subscriber.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

/// <summary>High-resolution waveform with live playback position and click/drag seeking.</summary>
public sealed class MusicWaveform : FrameworkElement
{
    private static Brush FrozenBrush(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    private static Pen FrozenPen(Brush brush, double width) { var pen = new Pen(brush, width); pen.Freeze(); return pen; }
    /// <summary>
    /// Brushes and pens are frozen so these shared static instances cannot be changed and render
    /// without change tracking.
    /// </summary>
    private static readonly Brush Background = FrozenBrush(21,41,60), Original = FrozenBrush(143,210,250), Bridge = FrozenBrush(200,150,21), BridgeBackground = FrozenBrush(47,47,32);
    private static readonly Pen OriginalPen = FrozenPen(Original,1), BridgePen = FrozenPen(Bridge,1.5), PlayPen = FrozenPen(Brushes.White,2), CenterPen = FrozenPen(FrozenBrush(48,71,91),1);
    private MusicWaveformData? data;
    private double position, duration;
    private DrawingGroup? drawing;
    private Size cachedSize;

    /// <summary>Raised when the user seeks to a playback position.</summary>
    public event EventHandler<double>? SeekRequested;
    /// <summary>Sets the waveform, using media duration when supplied; non-positive duration falls back to waveform duration.</summary>
    public void SetAudio(MusicWaveformData? value, double mediaDuration = 0) { data = value; duration = mediaDuration > 0 ? mediaDuration : value?.Duration ?? 0; position = 0; drawing = null; InvalidateVisual(); }
    /// <summary>Authoritative media duration from MediaElement.NaturalDuration; replaces stale waveform duration.</summary>
    public void SetDuration(double value) { if (!double.IsFinite(value) || value <= 0 || Math.Abs(duration - value) < .001) return; duration = value; drawing = null; InvalidateVisual(); }
    /// <summary>
    /// Holds the media duration when one was given and the waveform's own duration otherwise.
    /// </summary>
    public double Duration => duration;
    /// <summary>Moves the playhead cursor without recalculating the waveform geometry.</summary>
    public void SetPosition(double seconds) { var value = double.IsFinite(seconds) ? Math.Clamp(seconds, 0, Math.Max(0, duration)) : 0; if (Math.Abs(value - position) < .001) return; position = value; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth; var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        var size = new Size(width, height);
        // The cached layer is reused unless it was cleared or the control's size has changed since
        // it was recorded.
        if (drawing is null || cachedSize != size)
        {
            cachedSize = size; drawing = new DrawingGroup(); var picture = drawing.Open();
            picture.DrawRectangle(Background, null!, new Rect(size));
            var center = height/2; picture.DrawLine(CenterPen,new Point(0,center),new Point(width,center));
            if (duration > 0 && data is { Peaks: { Length:>0 } } wave)
            {
                var layout = wave.Layout;
                // Bridge edges are converted to pixels. With duration 200, BridgeStart 50,
                // BridgeDuration 40 and width 800, the span is 200 to 360. A null layout gives 0
                // and 0, so no highlight is drawn.
                double start = layout is null ? 0 : Math.Clamp(layout.BridgeStart/duration,0,1)*width; double end = layout is null ? 0 : Math.Clamp((layout.BridgeStart+layout.BridgeDuration)/duration,0,1)*width;
                if (end > start) picture.DrawRectangle(BridgeBackground,null!,new Rect(start,0,end-start,height));
                // One column is drawn per pixel, capped at 8192. The loudest peak reaches full
                // height. The 0.05 floor keeps a nearly silent track from being scaled up to full
                // height.
                int columns = Math.Clamp((int)Math.Ceiling(width),1,8192); float maximum = Math.Max(.05f,wave.Peaks.Max());
                void DrawRange(double x0,double x1,Pen pen)
                {
                    // The clip keeps lines drawn for columns that straddle a range edge inside
                    // that range.
                    if (x1<=x0) return; picture.PushClip(new RectangleGeometry(new Rect(x0,0,x1-x0,height))); double pitch=width/columns;
                    // Each column takes the maximum of the peak indices it spans, always at least
                    // one index. With width 800 and 4000 peaks, column 10 reads peaks 50 to 54.
                    // Height is scaled to half the control minus 6 px, with a floor of 1. The line
                    // sits at the middle of the column's visible part.
                    for(int column=0;column<columns;column++){double left=column*pitch,right=(column+1)*pitch; if(right<=x0||left>=x1)continue; int first=Math.Min(wave.Peaks.Length-1,(int)Math.Floor(Math.Max(left,x0)/width*wave.Peaks.Length)); int last=Math.Clamp((int)Math.Ceiling(Math.Min(right,x1)/width*wave.Peaks.Length),first+1,wave.Peaks.Length); float peak=0; for(int i=first;i<last;i++)peak=Math.Max(peak,wave.Peaks[i]); double magnitude=peak/maximum*Math.Max(1,(height-12)/2),x=(Math.Max(left,x0)+Math.Min(right,x1))/2; picture.DrawLine(pen,new Point(x,center-magnitude),new Point(x,center+magnitude));}
                    picture.Pop();
                }
                if (end>start)
                {
                    DrawRange(0,start,OriginalPen); DrawRange(start,end,BridgePen); DrawRange(end,width,OriginalPen);
                    // Edge markers are drawn only where the bridge boundary falls inside the
                    // control.
                    if(start>0)picture.DrawLine(BridgePen,new Point(start,0),new Point(start,height)); if(end<width)picture.DrawLine(BridgePen,new Point(end,0),new Point(end,height));
                }
                else DrawRange(0,width,OriginalPen);
            }
            picture.Close();
            drawing.Freeze();
        }
        dc.DrawDrawing(drawing);
        // The playhead is kept between 1 and width−1 so the 2 px line is not cut off at the edges.
        // Position 30 of 120 seconds at width 400 gives x = 100.
        if(duration>0) { var x=Math.Clamp(position/duration*width,1,Math.Max(1,width-1)); dc.DrawLine(PlayPen,new Point(x,0),new Point(x,height)); }
    }
    /// <summary>
    /// At x = 200 on an 800 px control with a 240-second duration, this requests 60 seconds.
    /// </summary>
    private void Seek(MouseEventArgs e) { if(duration<=0||ActualWidth<=0)return; SeekRequested?.Invoke(this,Math.Clamp(e.GetPosition(this).X/ActualWidth,0,1)*duration); }
    /// <summary>
    /// Capture keeps drag seeks coming even when the pointer leaves the control. Nothing is
    /// captured when there is no duration.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { if(duration<=0)return; CaptureMouse();Seek(e);e.Handled=true; }
    protected override void OnMouseMove(MouseEventArgs e) { if(IsMouseCaptured && e.LeftButton==MouseButtonState.Pressed)Seek(e); }
    /// <summary>
    /// The release point sends one last seek before capture ends.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { if(!IsMouseCaptured)return;Seek(e);ReleaseMouseCapture();e.Handled=true; }
}
