/*
 * Reshapes the timing of a drawn camera drive so the route is covered at uneven speed while
 * duration and path stay fixed. The constructor places a pivot at the route's closest point. The
 * speed factor follows half cosine waves between each end and that pivot: it is fastest there in
 * mode 1 and slowest there in mode 2. ProgressAt integrates that speed, TimeAt inverts it, and
 * Describe turns the same numbers into German instructions.
 */
namespace DravaFen.Domain;
/// <summary>Time shaping applied on top of the current camera motion type.</summary>
public sealed class CameraDriveTiming
{
    public static readonly string[] Labels="Gleichmäßige Fahrt|Schnell am nächsten Punkt|Langsam am nächsten Punkt".Split('|');
    public const int DefaultPeakPercent=200,MaxPeakPercent=400;
    public int Mode{get;}
    public int PeakPercent{get;}
    public double Pivot{get;}
    /// <summary>Route progress for the given timeline fraction.</summary>
    public double ProgressAt(double timeFraction)
    {
        double t=Math.Clamp(timeFraction,0,1);
        // The ends and the pivot map to themselves because the sine term is zero there. So the
        // pivot fraction of time always reaches the pivot fraction of the route.
        if (t<=0||t>=1||t==Pivot||Amplitude==0) return t;
        return t<Pivot
            ?t-Sign*Amplitude*Pivot/Math.PI*Math.Sin(Math.PI*t/Pivot)
            :t+Sign*Amplitude*(1-Pivot)/Math.PI*Math.Sin(Math.PI*(t-Pivot)/(1-Pivot));
    }
    /// <returns>Relative path speed; 1 is the uniform speed.</returns>
    public double SpeedFactorAt(double timeFraction)
    {
        double t=Math.Clamp(timeFraction,0,1);
        if (Amplitude==0) return 1;
        double m=t==Pivot?1:t<Pivot?-Math.Cos(Math.PI*t/Pivot)
            :Math.Cos(Math.PI*(t-Pivot)/(1-Pivot));
        return 1+Sign*Amplitude*m;
    }
    /// <returns>Timeline fraction at the given route progress.</returns>
    public double TimeAt(double progress)
    {
        double q=Math.Clamp(progress,0,1);
        if (q<=0||q>=1||q==Pivot||Amplitude==0) return q;
        double a=0,b=1;
        // Bisection works because progress rises strictly: the speed factor never drops below 1 −
        // Amplitude, which is at least 0.4 for peaks up to 400 %. After 48 halvings the interval
        // is narrower than 2⁻⁴⁸.
        for (int i=0;i<48;i++) { double c=(a+b)/2; (ProgressAt(c)<q?ref a:ref b)=c; }
        return (a+b)/2;
    }
    /// <summary>
    /// Chosen so that fastest over slowest speed, (1+A)/(1−A), equals PeakPercent/100. For example,
    /// 200 % gives 1/3, so the speed swings between 2/3 and 4/3 of the uniform speed.
    /// </summary>
    double Amplitude=>Mode==0?0:(PeakPercent-100d)/(PeakPercent+100d);
    double Sign=>Mode==2?-1:1;
    public CameraDriveTiming(DrawnCameraPath path,CameraRouteProfile route)
    {
        Mode=Math.Clamp(path.DriveDynamics,0,Labels.Length-1);
        PeakPercent=Math.Clamp(path.PeakSpeedPercent,100,MaxPeakPercent);
        // With at least two elevation entries the spatial reference distance is used; otherwise
        // the horizontal distance is used.
        bool spatial=path.Elevation.Count>=2; double near=spatial?route.ClosestSpatialProgress:route.ClosestProgress,far=spatial?route.FarthestSpatialProgress:route.FarthestProgress;
        double value(double progress)=>spatial?route.At(progress).ReferenceDistance!.Value:route.At(progress).HorizontalDistance;
        // When nearest and farthest differ by less than 0.1, there is no distinct closest point,
        // so the pivot sits mid-segment.
        if (value(far)-value(near)<.1)
            Pivot=.5;
        else Pivot=Math.Clamp(near,0,1);
        // Snapping near-edge pivots to exactly 0 or 1 keeps the Pivot and 1 − Pivot divisors away
        // from tiny values. It also lets the exact edge tests elsewhere match.
        if (Pivot<1e-8) Pivot=0; else if (Pivot>1-1e-8) Pivot=1;
    }
    public string Describe(double duration,double lengthMeters)
    {
        if (Mode==0||PeakPercent==100) return "Gleichmäßig über die Segmentdauer fahren.";
        string at=double.IsFinite(duration)&&duration>0?$"bei {Pivot*duration:0.##} s ({Pivot*100:0.#} % der Segmentzeit)":$"bei {Pivot*100:0.#} % der Segmentzeit";
        string behavior=Mode==1?"Die Kamera beschleunigt bis zum dynamischen Wendepunkt und bremst danach fließend auf die Ausgangsgeschwindigkeit ab.":
            "Die Kamera fährt anfangs schnell, bremst bis zum dynamischen Wendepunkt und beschleunigt danach fließend wieder.";
        // With the pivot at an end, the speed only rises or only falls. Mode 1 ending at the
        // pivot, or mode 2 starting at it, accelerates throughout.
        if (Pivot==0||Pivot==1) behavior=(Pivot==1)==(Mode==1)?"Die Kamera beschleunigt während der gesamten Fahrt fließend.":"Die Kamera verzögert während der gesamten Fahrt fließend.";
        // Scales the average speed by 1 ± Amplitude. For example, 20 m in 10 s at 200 % gives 1.33
        // and 2.67 m/s.
        var speedText=double.IsFinite(duration)&&duration>0
            ?$" Horizontale Geschwindigkeit: langsam {(lengthMeters/duration*(1-Amplitude)):0.##} m/s, schnell {(lengthMeters/duration*(1+Amplitude)):0.##} m/s.":"";
        return $"{behavior} Dynamischer Wendepunkt {at}. Höchstgeschwindigkeit {PeakPercent} % der langsamsten Geschwindigkeit.{speedText} "+
            "Die Wegpunkte zu den angegebenen Zeiten erreichen. Segmentdauer, Weg und Richtung unverändert lassen; nicht das Video beschleunigen oder verlangsamen.";
    }
}
