/*
 * A dialog that edits a CameraPlan through two CameraPads and the setting boxes. On every change
 * it rebuilds a new plan from the controls and shows its angles and the CrossView limit check.
 * Apply stores that plan in Result only when the limits hold or CrossView is off. The locked-start
 * flag always comes from the plan passed in, because no control edits it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DravaFen.Domain;

namespace DravaFen.Desktop;

public partial class CameraWindow : Window
{
	public CameraPlan Result { get; private set; }
	private readonly CameraPlan original;

	public CameraWindow(CameraPlan plan) {
		this.InitializeComponent(); this.original=plan; this.Result=plan;
		this.StartPad.View=plan.Start;this.StartPad.Locked=plan.LockedStart;this.EndPad.View=plan.End;this.EnabledBox.IsChecked=plan.Enabled;this.GeometryBox.IsChecked=plan.Geometric;
		this.StartPad.ViewChanged+=this.ViewChanged;this.EndPad.ViewChanged+=this.ViewChanged;
		// Guidance "off" maps to 0 and "strict" maps to 2. Any other value selects 1, which
		// Current reads back as "soft".
		this.AnimatedBox.IsChecked=plan.AnimatedSource;this.Guidance.SelectedIndex=plan.Guidance=="off"?0:plan.Guidance=="strict"?2:1;this.Refresh();
	}
	private CameraPlan Current() => new(this.EnabledBox.IsChecked==true,this.GeometryBox.IsChecked==true,this.original.LockedStart,this.StartPad.View,this.EndPad.View,this.Guidance.SelectedIndex==0?"off":this.Guidance.SelectedIndex==2?"strict":"soft",this.AnimatedBox.IsChecked==true);
	private void ViewChanged(object? sender,EventArgs e)=>this.Refresh();
	/// <summary>
	/// Checking CrossView also checks movement. Refresh runs only once StartPad and original are
	/// set.
	/// </summary>
	private void SettingsChanged(object sender,RoutedEventArgs e){if(sender==this.GeometryBox&&this.GeometryBox.IsChecked==true)this.EnabledBox.IsChecked=true;if(this.StartPad!=null&&this.original!=null)this.Refresh();}
	private void Refresh()
	{
		CameraPlan plan=this.Current();this.Guidance.IsEnabled=!plan.Geometric;this.AnimatedBox.IsEnabled=plan.Geometric;
		this.StartInfo.Text=$"Winkel {plan.Start.Yaw:0.#}° · Neigung {plan.Start.Pitch:0.#}° · Abstand {plan.Start.Distance:0.##} m"+(this.original.LockedStart?"\nStart aus Fortsetzung gesperrt":"");
		this.EndInfo.Text=$"Winkel {plan.End.Yaw:0.#}° · Neigung {plan.End.Pitch:0.#}° · Abstand {plan.End.Distance:0.##} m";
		this.Limits.Text=plan.Geometric&&plan.Enabled?$"Umrundung {plan.Orbit:+0.#;-0.#;0}° (±45°) · Neigung {plan.Elevation:+0.#;-0.#;0}° (-20° bis +30°)\nAbstand {plan.Ratio*100:0.#}% (75–125%), erlaubt {plan.Start.Distance*.75:0.##} bis {plan.Start.Distance*1.25:0.##} m":"CrossView ist aus; es gelten die normalen Kameramöglichkeiten.";
		// The Apply button is disabled only when movement and CrossView are both on and the plan
		// is out of bounds. Apply repeats this check.
		bool invalid=plan.Geometric&&plan.Enabled&&!plan.WithinBounds;this.Limits.Foreground=invalid?Brushes.Firebrick:Brushes.DarkGreen;this.ApplyButton.IsEnabled=!invalid;
	}
	/// <summary>
	/// Only the end view is replaced by the bounded plan's end, and the start is left as it is.
	/// </summary>
	private void Bound(object sender,RoutedEventArgs e){this.EndPad.View=this.Current().Bounded().End;this.Refresh();}
	private void Apply(object sender,RoutedEventArgs e){CameraPlan plan=this.Current();if(plan.Enabled&&plan.Geometric&&!plan.WithinBounds)return;this.Result=plan;this.DialogResult=true;}
}
