/*
 * Models a camera move as start and end views read from JSON, derives the turn, tilt and zoom
 * between them, and can pull an end view back within fixed limits. Effective walks clip rows in
 * order, so a row marked to continue hands its end view to the next row as that row's start.
 * CameraRouteProfile stores cumulative lengths along a drawn route and samples positions by
 * progress from 0 to 1. It then checks each straight piece of the route to find the progress
 * values nearest to and farthest from the origin.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json.Nodes;
namespace DravaFen.Domain{public sealed record CameraView(double Yaw=0,double Pitch=0,double Distance=3,double X=0,double Y=0){public static CameraView Read(JsonNode?n)=>new(Math.Clamp(JsonValues.Number(n,"yaw",0),-180,180),Math.Clamp(JsonValues.Number(n,"pitch",0),-60,60),Math.Clamp(JsonValues.Number(n,"distance",3),.6,30),Math.Clamp(JsonValues.Number(n,"frame_x",0),-.45,.45),Math.Clamp(JsonValues.Number(n,"frame_y",0),-.45,.45));public JsonObject Json()=>new(){["yaw"]=Yaw,["pitch"]=Pitch,["distance"]=Distance,["frame_x"]=X,["frame_y"]=Y};}
/// <summary>
/// Orbit is the shortest signed yaw change, wrapped into -180 to 180; for example, start 170 and
/// end -170 gives 20, not -340. An exact half turn with a positive raw difference reports 180
/// rather than -180.
/// </summary>
public sealed record CameraPlan(bool Enabled,bool Geometric,bool LockedStart,CameraView Start,CameraView End,string Guidance="soft",bool AnimatedSource=false){public double Orbit{get{var direct=End.Yaw-Start.Yaw;var n=((direct+180)%360+360)%360-180;return n==-180&&direct>0?180:n;}}public double Elevation=>End.Pitch-Start.Pitch;public double Ratio=>End.Distance/Start.Distance;
/// <summary>
/// WithinBounds adds tiny tolerances so that a plan returned by Bounded still passes despite
/// rounding. Bounded clamps only yaw, pitch and distance and keeps the end framing; for example,
/// start yaw 0 and end yaw 90 becomes end yaw 45.
/// </summary>
public bool HasMotion=>Math.Abs(Orbit)>.05||Math.Abs(Elevation)>.05||Math.Abs(End.Distance-Start.Distance)>.005||Math.Abs(End.X-Start.X)>.0001||Math.Abs(End.Y-Start.Y)>.0001;public bool CrossView=>Enabled&&Geometric&&HasMotion;public bool WithinBounds=>Math.Abs(Orbit)<=45.000000001&&Elevation>=-20.000000001&&Elevation<=30.000000001&&Ratio>=.749999999&&Ratio<=1.250000001;public CameraPlan Bounded()=>this with{End=End with{Yaw=Wrap(Start.Yaw+Math.Clamp(Orbit,-45,45)),Pitch=Start.Pitch+Math.Clamp(Elevation,-20,30),Distance=Start.Distance*Math.Clamp(Ratio,.75,1.25)}};static double Wrap(double n)=>((n+180)%360+360)%360-180;public JsonObject Json()=>new(){["enabled"]=Enabled,["geometric"]=Geometric,["start"]=Start.Json(),["end"]=End.Json(),["end_guidance"]=Guidance,["animated_source"]=AnimatedSource};
/// <summary>
/// The loop rebuilds every plan from row 0 up to index, because a row inherits only when the row
/// before it continues and the plan built for that row is enabled. An inherited plan starts at the
/// previous end, and its flags and guidance default to the previous values. If this row does not
/// enable its own plan, its end equals its start.
/// </summary>
public static CameraPlan Effective(IReadOnlyList<Segment> rows,int index){var previous=new CameraPlan(false,false,false,new(),new());for(var i=0;i<=index;i++){var node=rows[i].Data["camera_plan"];var inherited=i>0&&rows[i-1].ContinueNext&&previous.Enabled;var enabled=JsonValues.Flag(node,"enabled",false);var start=inherited?previous.End:CameraView.Read(node?["start"]);previous=new(enabled||inherited,JsonValues.Flag(node,"geometric",inherited&&previous.Geometric),inherited,start,enabled?CameraView.Read(node?["end"]):start,JsonValues.Text(node,"end_guidance",inherited?previous.Guidance:"soft"),JsonValues.Flag(node,"animated_source",inherited&&previous.AnimatedSource));}return previous;}}
/// <summary>
/// lengths[i] is the route distance up to point i in route units, and Size scales it to meters.
/// Elevation key positions are added as extra boundaries for the spatial search, so that each piece
/// it checks is a single straight segment.
/// </summary>
public sealed class CameraRouteProfile{private readonly DrawnCameraPath path;private readonly double[] lengths;public double LengthMeters{get;}public double ClosestProgress{get;}public double FarthestProgress{get;}public double ClosestSpatialProgress{get;}public double FarthestSpatialProgress{get;}public CameraRouteProfile(DrawnCameraPath path){if(!path.HasRoute)throw new ArgumentException("A camera route requires at least two distinct points.",nameof(path));this.path=path;lengths=new double[path.Points.Count];for(var i=1;i<lengths.Length;i++)lengths[i]=lengths[i-1]+path.Points[i-1].DistanceTo(path.Points[i]);LengthMeters=lengths[^1]*path.Size;var boundaries=lengths.Select(l=>l/lengths[^1]).Distinct().Order().ToArray();var extrema=Extrema(boundaries,false);ClosestProgress=extrema.closest;FarthestProgress=extrema.farthest;if(path.Elevation.Count>=2){var spatialBoundaries=boundaries.Concat(path.Elevation.Select(p=>Math.Clamp(p.X,0,1))).Distinct().Order().ToArray();var spatial=Extrema(spatialBoundaries,true);ClosestSpatialProgress=spatial.closest;FarthestSpatialProgress=spatial.farthest;}else{ClosestSpatialProgress=ClosestProgress;FarthestSpatialProgress=FarthestProgress;}}
/// <summary>
/// For a distance that is not found, ~match is the first larger cumulative length. For example,
/// lengths [0,2,5] at progress 0.6 give distance 3, upper 2, and a local progress of 1/3. The while
/// loop steps past zero-length pieces.
/// </summary>
public Sample At(double progress){var clamped=Math.Clamp(progress,0,1);var distance=lengths[^1]*clamped;var match=Array.BinarySearch(lengths,distance);var upper=match<0?~match:match;upper=Math.Clamp(upper,1,lengths.Length-1);while(upper<lengths.Length-1&&lengths[upper]==lengths[upper-1])upper++;var span=lengths[upper]-lengths[upper-1];var first=path.Points[upper-1];var last=path.Points[upper];var localProgress=span>0?Math.Clamp((distance-lengths[upper-1])/span,0,1):0;var position=new CameraPathPoint(first.X+localProgress*(last.X-first.X),first.Y+localProgress*(last.Y-first.Y));var horizontal=position.DistanceTo(new(0,0))*path.Size;var height=path.HeightAt(clamped);return new(position,horizontal,height,height is {} value?Math.Sqrt(horizontal*horizontal+value*value):null);}
/// <summary>
/// A new extreme must beat the current one by more than 1e-8, so among near ties the earliest
/// progress is kept.
/// </summary>
private (double closest,double farthest)Extrema(double[] boundaries,bool spatial){double min=double.PositiveInfinity,max=double.NegativeInfinity,closest=0,farthest=0;void Consider(double value){var sample=At(value);var distance=spatial?sample.ReferenceDistance!.Value:sample.HorizontalDistance;if(distance<min-.00000001){min=distance;closest=value;}if(distance>max+.00000001){max=distance;farthest=value;}}
// Along a straight piece, the distance to the origin is smallest at the origin's projection, t =
// -(a·d)/|d|², clamped to 0–1. It is largest at an end. For example, a=(-1,0) and d=(2,0) give
// t=0.5.
for(var b=1;b<boundaries.Length;b++){var p0=boundaries[b-1];var p1=boundaries[b];var a=At(p0);var end=At(p1);var ax=a.Position.X*path.Size;var ay=a.Position.Y*path.Size;var az=spatial?a.Height.GetValueOrDefault():0;var dx=(end.Position.X-a.Position.X)*path.Size;var dy=(end.Position.Y-a.Position.Y)*path.Size;var dz=spatial?end.Height.GetValueOrDefault()-az:0;var magnitude=dx*dx+dy*dy+dz*dz;Consider(p0);if(magnitude>1e-12)Consider(p0+(p1-p0)*Math.Clamp(-(ax*dx+ay*dy+az*dz)/magnitude,0,1));Consider(p1);}return(closest,farthest);}
/// <summary>
/// ReferenceDistance combines horizontal distance and height, and it is null whenever height is
/// null.
/// </summary>
public readonly record struct Sample(CameraPathPoint Position,double HorizontalDistance,double? Height,double? ReferenceDistance);}
/// <summary>
/// Plain Euclidean distance in unscaled route units.
/// </summary>
public readonly record struct CameraPathPoint(double X,double Y){public double DistanceTo(CameraPathPoint other)=>Math.Sqrt(Math.Pow(other.X-X,2)+Math.Pow(other.Y-Y,2));}
}
