/*
 * Handles camera keyframe data: an adjustment value with range limits and blending, a name lookup
 * that picks the target's proxy shape, and a small editor over four adjustments. Every stored
 * adjustment passes through Clamped, and Blend clamps its inputs as well, so the angles reaching
 * the wrap arithmetic always lie within ±180.
 */
namespace DravaFen.Domain;
/// <summary>User adjustment relative to the routed camera direction.</summary>
public readonly record struct CameraKeyframeAdjustment(double Yaw=0,double Pitch=0,double Roll=0,double Zoom=100)
{
    /// <summary>
    /// Without this constructor, new CameraKeyframeAdjustment() would zero every field, including
    /// Zoom. ResetCurrent relies on the neutral 100.
    /// </summary>
    public CameraKeyframeAdjustment():this(0,0,0,100){}
    /// <summary>Limits each value to its valid range; non-finite values fall back to the neutral value.</summary>
    public CameraKeyframeAdjustment Clamped()=>new(Limit(Yaw,-180,180,0),Limit(Pitch,-90,90,0),Limit(Roll,-180,180,0),Limit(Zoom,25,300,100));
    static double Limit(double value,double min,double max,double fallback)=>double.IsFinite(value)?Math.Clamp(value,min,max):fallback;
    public static CameraKeyframeAdjustment Blend(CameraKeyframeAdjustment a,CameraKeyframeAdjustment b,double t)
    {
        a=a.Clamped(); b=b.Clamped(); t=Math.Clamp(t,0,1); static double Mix(double x,double y,double v) =>x+(y-x)*v;
        // Takes the shorter way round and wraps the result into [−180, 180). The operands of %
        // stay positive because the inputs are clamped. Example: blending 170 to −170 at 0.5 moves
        // 10° through 180 and yields −180.
        static double Angle(double x,double y,double v)=>(x+((y-x+540)%360-180)*v+540)%360-180;
        return t<=0?a:t>=1?b:new(Angle(a.Yaw,b.Yaw,t),Mix(a.Pitch,b.Pitch,t),Angle(a.Roll,b.Roll,t),Mix(a.Zoom,b.Zoom,t));
    }
}
/// <summary>Proxy shape for the camera target, derived from the target name when the user has not picked one.</summary>
public static class CameraProxyShape
{
    public static readonly string[] Values="auto|neutral|spaceplane|airplane|vehicle|person|animal|cylinder".Split('|');
    public static readonly string[] Labels="Automatisch (Zielname)|Quader|Raumgleiter|Flugzeug|Auto / Fahrzeug|Mensch|Tier|Zylinder".Split('|');
    public static string Normalize(string?value)=>value!=null&&Values.Contains(value)?value:"auto";
    public static string Resolve(string selection,string? target)
    {
        string shape=Normalize(selection); if (shape!="auto") return shape;
        var text=(target??"").ToLowerInvariant();
        // Checks run in order and match substrings, so the first group that hits wins: "katze im
        // auto" becomes vehicle before animal is tested. "car", "cat" and "dog" only match as the
        // whole name.
        if (new[]{"raumgleiter","spaceplane","shuttle","raumfähre","space shuttle","raumschiff"}.Any(text.Contains)) return "spaceplane";
        if (new[]{"flugzeug","airplane","aircraft","jet"}.Any(text.Contains)) return "airplane";
        if (text=="car"||new[]{"auto","pkw","rennwagen","fahrzeug","truck","lkw"}.Any(text.Contains)) return "vehicle";
        if (text=="cat"||text=="dog"||new[]{"katze","hund","tier"}.Any(text.Contains)) return "animal";
        if (new[]{"mensch","person","sänger","astronaut"}.Any(text.Contains)) return "person";
        return "neutral";
    }
}
/// <summary>The four editable keyframe adjustments and the current selection.</summary>
public sealed class CameraKeyframeEdits
{
    readonly CameraKeyframeAdjustment[] values;
    /// <summary>
    /// Loads one adjustment per index 0 to 3 from the path.
    /// </summary>
    public CameraKeyframeEdits(DrawnCameraPath path){values=Enumerable.Range(0,4).Select(path.AdjustmentAt).ToArray();}
    public int SelectedIndex {get;private set;}
    public CameraKeyframeAdjustment Current=>values[SelectedIndex];
    public CameraKeyframeAdjustment At(int index)=>values[index];
    /// <summary>
    /// The selection is clamped, so Current always indexes a valid entry.
    /// </summary>
    public void Select(int index)=>SelectedIndex=Math.Clamp(index,0,values.Length-1);
    /// <summary>
    /// The index must be 0 to 3, and the value is always stored clamped.
    /// </summary>
    public void Set(int index,CameraKeyframeAdjustment value)=>values[index]=value.Clamped();
    public void ResetCurrent()=>Set(SelectedIndex,new CameraKeyframeAdjustment());
    /// <summary>
    /// Returns a copy, so callers cannot change the stored values.
    /// </summary>
    public CameraKeyframeAdjustment[] Snapshot()=>values.ToArray();
}
