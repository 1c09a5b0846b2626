/*
 * Lets the user draw a camera path with the mouse on a square board over a metre grid, with the
 * scene centre at the middle. Points are stored in board-normalised coordinates from -0.5 to 0.5,
 * so Add and Screen convert between mouse and stored positions through the current board and
 * ViewFactor. A left press freezes the board and resets the zoom, moves add points while the
 * button is held, and release or capture loss ends the stroke and raises Changed once. When
 * EffectivePoints is set, the view zooms out to fit it and the raw stroke is drawn dashed beneath
 * it.
 */
namespace DravaFen.Desktop;

using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DravaFen.Domain;

internal sealed class CameraPathSurface : FrameworkElement
{
	public event Action? Changed;
	public event Action? StrokeStarted;
	public IReadOnlyList<CameraPathPoint>? EffectivePoints { get; set; }
	private readonly List<CameraPathPoint> points;
	/// <summary>
	/// Outside a stroke this zooms out so every effective point fits with a 4% margin, and it never
	/// goes below 1. A furthest coordinate of 0.6 gives 2*0.6*1.04 = 1.248, which places that point
	/// at 0.98 of the board width.
	/// </summary>
	private double ViewFactor => this.strokeBoard is not null ? this.strokeViewFactor : Math.Max(1,(this.EffectivePoints?.Count ?? 0)==0?1:this.EffectivePoints!.Max(p=>2*Math.Max(Math.Abs(p.X),Math.Abs(p.Y)))*1.04);
	private Rect? strokeBoard;
	private double strokeViewFactor;
	public IReadOnlyList<CameraPathPoint> Points => this.points;
	public double Meters { get; private set; }
	public double DisplayMeters => this.Meters * this.ViewFactor;
	public string? Role { get; set; }
	public CameraPathPoint? RoleHeading { get; set; }
	public (CameraPathPoint A, CameraPathPoint B)? Preview { get; set; }
	/// <summary>
	/// This is the largest square centred in the control, inset by 6 px. A 400x300 control gives a
	/// 294 px square at (53,3).
	/// </summary>
	private Rect Board { get { double size=Math.Max(0,Math.Min(this.ActualWidth,this.ActualHeight)-6); return new Rect((this.ActualWidth-size)/2,(this.ActualHeight-size)/2,size,size); } }
	/// <summary>
	/// During a stroke the board captured at press time is used, so resizing mid-stroke does not
	/// shift the mapping between screen and points.
	/// </summary>
	private Rect DrawingBoard => this.strokeBoard ?? this.Board;

	public CameraPathSurface(DrawnCameraPath path) { this.points=path.Points.ToList(); this.Meters=path.Size; this.Role=path.Role; this.RoleHeading=path.FacingDirection; this.strokeViewFactor=1.0; }
	public void Reverse() { this.points.Reverse(); this.Update(); }
	public void Clear() { this.points.Clear(); this.EffectivePoints=null; this.Preview=null; this.Update(); }
	protected override void OnRender(DrawingContext dc)
	{
		void Label(string text,Point origin,Brush brush)=>dc.DrawText(new FormattedText(text,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip),origin);
		Rect canvas=this.DrawingBoard; dc.DrawRectangle(Brushes.WhiteSmoke,new Pen(Brushes.SlateGray,1),canvas);
		if(canvas.Width<=0) return;
		// step keeps the grid to about 100 lines per axis, so 250 represented metres give a step
		// of 3.
		Pen grid=new(Brushes.LightGray,1); double representedMeters=this.Meters*this.ViewFactor; int step=Math.Max(1,(int)Math.Ceiling(representedMeters/100));
		// m starts at a multiple of step, so one line always passes through the centre. For 250 m,
		// m runs from -123 to 123.
		for(int m=-(int)Math.Floor(representedMeters/2/step)*step;m<=representedMeters/2;m+=step)
		{
			double p=canvas.Width*(.5+m/representedMeters); dc.DrawLine(grid,new Point(canvas.Left+p,canvas.Top),new Point(canvas.Left+p,canvas.Bottom)); dc.DrawLine(grid,new Point(canvas.Left,canvas.Top+p),new Point(canvas.Right,canvas.Top+p));
		}
		dc.PushClip(new RectangleGeometry(canvas));
		Point center=Screen(new CameraPathPoint(0,0));dc.DrawEllipse(string.IsNullOrEmpty(Role)?Brushes.White:Brushes.DarkOrange,new Pen(Brushes.DimGray,1),center,5,5);
		Label(string.IsNullOrEmpty(Role)?"Szenenmitte":Role,center+new Vector(8,-19),Brushes.DimGray);
		if(this.RoleHeading is CameraPathPoint heading)
		{
			Vector d=new Vector(heading.X,heading.Y),s=new(-d.Y,d.X);Point e=center+24*d;Pen arrow=new(Brushes.DarkOrange,2.5);
			dc.DrawLine(arrow,center,e);dc.DrawLine(arrow,e,e-7*d+4*s);dc.DrawLine(arrow,e,e-7*d-4*s);
		}
		if(this.points.Count>0)
		{
			// After a stroke with at least two effective points, the raw points are drawn dashed
			// and the effective points are drawn solid. Otherwise only the raw points are drawn.
			bool drawRaw=this.strokeBoard is null && this.EffectivePoints is {Count:>=2};
			if(drawRaw)for(int i=1;i<this.points.Count;i++)dc.DrawLine(new Pen(Brushes.Gray,1.3){DashStyle=DashStyles.Dash},Screen(this.points[i-1]),Screen(this.points[i]));
			IReadOnlyList<CameraPathPoint> target=drawRaw?this.EffectivePoints!:this.points;
			Pen pen=new(Brushes.RoyalBlue,3); for(int i=1;i<target.Count;i++)dc.DrawLine(pen,Screen(target[i-1]),Screen(target[i]));
			Point start=Screen(target[0]); dc.DrawEllipse(Brushes.SeaGreen,new Pen(Brushes.White,1),start,6,6); Label("Start",start+new Vector(8,3),Brushes.SeaGreen);
			// It walks back to a point at least 12 px from the end, so the arrowhead direction is
			// not taken from closely bunched final points.
			if(target.Count>1){Point end=Screen(target[^1]);int p=target.Count-2;while(p>0&&(end-Screen(target[p])).Length<12)p--;Vector d=end-Screen(target[p]);if(d.Length>.01){d.Normalize();Vector s=new(-d.Y,d.X);dc.DrawLine(pen,end,end-13*d+6*s);dc.DrawLine(pen,end,end-13*d-6*s);}}
		}
		dc.Pop();
		// The preview is drawn after the clip is popped, so it can extend beyond the board. Its B
		// is used only as a direction.
		if(this.Preview is not null)
		{
			Point a=Screen(this.Preview.Value.A);Vector d=new(this.Preview.Value.B.X,this.Preview.Value.B.Y);dc.DrawEllipse(Brushes.DarkViolet,new Pen(Brushes.White,1),a,6,6);
			if(d.Length>.00001){d.Normalize();Point e=a+25*d;Vector s=new(-d.Y,d.X);Pen arrow=new(Brushes.DarkViolet,2);dc.DrawLine(arrow,a,e);dc.DrawLine(arrow,e,e-7*d+4*s);dc.DrawLine(arrow,e,e-7*d-4*s);}
		}
	}
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e){
		if(!this.Board.Contains(e.GetPosition(this))||!this.CaptureMouse())return;
		// The current zoom is baked into Meters and clamped to 3–600, so the visible grid scale is
		// kept when ViewFactor returns to 1 for the new stroke.
		double displayed=Math.Clamp(this.Meters*this.ViewFactor,3,600);this.Meters=displayed;this.strokeViewFactor=1;this.strokeBoard=this.Board;this.EffectivePoints=null;this.points.Clear();this.Preview=null;this.StrokeStarted?.Invoke();
		this.Add(e.GetPosition(this));e.Handled=true;
	}
	protected override void OnMouseMove(MouseEventArgs e)
	{ if(this.strokeBoard is not null&&this.IsMouseCaptured&&e.LeftButton==MouseButtonState.Pressed)this.Add(e.GetPosition(this)); }
	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{if(this.strokeBoard is null||!this.IsMouseCaptured)return;this.Add(e.GetPosition(this));this.FinishStroke();this.ReleaseMouseCapture();e.Handled=true;}
	/// <summary>
	/// Capture lost for any other reason still ends the stroke.
	/// </summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{ base.OnLostMouseCapture(e); this.FinishStroke(); }
	/// <summary>
	/// ReleaseMouseCapture on button-up also triggers OnLostMouseCapture, and the null check stops
	/// Changed from firing twice.
	/// </summary>
	private void FinishStroke(){if(this.strokeBoard is null)return;this.strokeBoard=null;this.Update();}
	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{ if(this.strokeBoard is not null){e.Handled=true;return;} this.Meters=Math.Clamp(Math.Round(this.Meters*Math.Pow(1.15,e.Delta/120d),1),3,600); this.Update(); e.Handled=true; }
	private Point Screen(CameraPathPoint p) { Rect board=this.DrawingBoard; return new(board.Left+((p.X/this.ViewFactor)+.5)*board.Width,board.Top+((p.Y/this.ViewFactor)+.5)*board.Height); }
	private void Add(Point position) {
		Rect board=this.DrawingBoard;if(board.Width<=0)return;
		// Clamping keeps positions dragged outside the board on its edge.
		CameraPathPoint next=new(Math.Clamp((position.X-board.Left)/board.Width-.5,-.5,.5),Math.Clamp((position.Y-board.Top)/board.Height-.5,-.5,.5));
		// A point closer than 0.003 of the board width to the last point is dropped, which keeps
		// tiny mouse moves from piling up points.
		if(this.points.Count>0&&this.points[^1].DistanceTo(next)<.003)return;
		this.points.Add(next); this.InvalidateVisual();
	}
	private void Update() { this.InvalidateVisual(); this.Changed?.Invoke(); }
}
