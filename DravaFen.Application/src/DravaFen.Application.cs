/*
 * Predicts how much time post-processing has left and checks frame timing for 60-frames-per-second
 * output. PostProductionEta is driven in order: Begin, then BeginSegment, Phase, StartStep,
 * ReportStepProgress, EndStep and CompleteSegment for each source, and Stop at the end. All of
 * these share one lock with Snapshot, which turns the recorded state into estimates.
 * PostProductionTiming works without state: it picks an interpolation ratio, rejects variable
 * frame rates and maps source frames to output ticks.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Buffers; using System.Buffers.Binary; using System.Diagnostics; using System.Globalization; using System.IO.Compression;
using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Text.Unicode;
using DravaFen.Domain;
namespace DravaFen.Application;
public sealed record PostEtaSnapshot(
 TimeSpan Elapsed,string Phase,double Done,double Total,string Unit,TimeSpan? PhaseRemaining,
 TimeSpan? OverallRemaining,TimeSpan StepElapsed,TimeSpan SinceActivity,int Segment,int Position,int Count,
 bool InitialEstimate,bool Finished);
/// <summary>
/// Every method locks on gate, so progress can arrive from worker threads while a snapshot is read.
/// </summary>
public sealed class PostProductionEta:IPostProductionProgress,IProgress<RenderProgress>,IPostProductionRealtimeProgress
{
 private readonly IProgress<RenderProgress>? sink;
 private readonly object gate=new();
 private readonly Func<double> clock;
 /// <summary>
 /// Holds seconds per step for each phase name, keeping only the latest 12 samples so older speeds
 /// drop out.
 /// </summary>
 private readonly Dictionary<string,List<(double Units,double Seconds)>> rates=new();
 /// <summary>
 /// Holds the source duration and wall-clock seconds of each finished segment; these give the
 /// overall time-per-source-second ratio.
 /// </summary>
 private readonly List<(double Duration,double Seconds)> segments=new();
 private double started,stopped,phaseTotal,phaseDone,stepStart,stepUnits,liveUnits,segmentStart,lastActivity;
 private string phase="Vorbereitung",unit="Schritte";
 private bool running,active;
 private int segment,position,count;
 private double[] durations=Array.Empty<double>();
 public PostProductionEta(IProgress<RenderProgress>? sink=null,Func<double>? seconds=null)
 {this.sink=sink;clock=seconds??(()=>Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency);}
 public void Begin(IReadOnlyList<double> sourceDurations)
 {lock(gate){if(sourceDurations.Count==0 || sourceDurations.Any(d=>!double.IsFinite(d)||d<=0))throw new ArgumentException("Gültige Quelldauern erforderlich.");durations=sourceDurations.ToArray();count=durations.Length;position=0;segment=0;rates.Clear();segments.Clear();started=lastActivity=clock();stopped=started;running=true;active=false;liveUnits=0;phase="Vorbereitung";phaseTotal=phaseDone=0;unit="Schritte";}}
 public void UpdateDurations(IReadOnlyList<double> actual)
 {lock(gate){if(actual.Count!=count || actual.Any(d=>!double.IsFinite(d)||d<=0))throw new ArgumentException("Ungültige Quelldauern.");durations=actual.ToArray();}}
 public void BeginSegment(int number,int ordinal)
 {lock(gate){if(ordinal<1||ordinal>count)throw new ArgumentOutOfRangeException(nameof(ordinal));segment=number;position=ordinal;segmentStart=lastActivity=clock();active=false;liveUnits=0;phase="Vorbereitung";phaseDone=phaseTotal=0;}}
 /// <summary>
 /// Does nothing useful before the first BeginSegment, because position starts at zero.
 /// </summary>
 public void CompleteSegment(){lock(gate){if(position>0)segments.Add((durations[position-1],Math.Max(0,clock()-segmentStart)));active=false;}}
 public void Stop(){lock(gate){stopped=clock();running=false;active=false;}}
 public void Phase(string name,double total,string measure){lock(gate){phase=name;phaseTotal=Math.Max(0,total);phaseDone=0;unit=measure;active=false;liveUnits=0;lastActivity=clock();}}
 public void StartStep(double units){lock(gate){stepUnits=Math.Max(0,units);liveUnits=0;stepStart=lastActivity=clock();active=stepUnits>0;}}
 public void ReportStepProgress(double completedUnits)
 {
  if(!double.IsFinite(completedUnits))return;
  // Progress is only counted inside a running step; it never goes backwards and is capped at the
  // step size.
  lock(gate){if(!running||!active)return;liveUnits=Math.Max(liveUnits,Math.Clamp(completedUnits,0,stepUnits));lastActivity=clock();}
 }
 public void EndStep()
 {lock(gate){if(!active)return;double seconds=Math.Max(.001,clock()-stepStart);if(!rates.TryGetValue(phase,out var samples))rates[phase]=samples=new();samples.Add((stepUnits,seconds));if(samples.Count>12)samples.RemoveAt(0);phaseDone=Math.Min(phaseTotal,phaseDone+stepUnits);active=false;liveUnits=0;lastActivity=clock();}}
 public void Report(RenderProgress value){lock(gate){lastActivity=clock();}sink?.Report(value);}
 public PostEtaSnapshot Snapshot()
 {
  // Clamps to zero and below TimeSpan.MaxValue so that TimeSpan.FromSeconds cannot overflow.
  static TimeSpan Span(double seconds)=>TimeSpan.FromSeconds(Math.Clamp(seconds,0,TimeSpan.MaxValue.TotalSeconds-1));
  lock(gate){
   double now=running?clock():stopped;double? phaseRemaining=null,secondsPerUnit=null;
   var history=rates.GetValueOrDefault(phase);
   // With three or more samples the first one is dropped as warm-up, and at most eight recent
   // samples are used.
   var recent=history?.Count>=3?history.Skip(1).TakeLast(8).ToArray():history?.ToArray();
   double activeSeconds=active?Math.Max(0,now-stepStart):0;
   // Live progress is trusted only after a minimum amount of work: 2% of the step, limited to
   // between 2 and 10 units (300 units gives 6).
   double activeMinimum=Math.Max(2.0,Math.Min(10.0,stepUnits*0.02));
   double activeUnits=active?liveUnits:0.0;
   if(recent is { Length:>0 })secondsPerUnit=recent.Sum(s=>s.Seconds)/Math.Max(.001,recent.Sum(s=>s.Units));
   // Live speed gets 65% of the weight, so the estimate reacts to the running step while history
   // keeps it steady.
   if(active&&activeUnits>=activeMinimum&&activeSeconds>=2.0){double current=activeSeconds/activeUnits;secondsPerUnit=(secondsPerUnit is null)?current:0.35*secondsPerUnit.Value+0.65*current;}
   if(secondsPerUnit is double speed && double.IsFinite(speed))
    phaseRemaining=Math.Max(0,(phaseTotal-phaseDone-activeUnits)*speed);
   double? overall=null;
   if(segments.Count>0 && position>0)
   {
    // For example, with durations [10,20,30] and one finished segment (10 s of source in 15 s),
    // ratio=1.5. At position 2 after 12 s, current=20*1.5-12=18, and overall=18+30*1.5=63 s.
    var historical=segments.Count>=3?segments.Skip(1).TakeLast(4).ToArray():segments.ToArray();
    double ratio=historical.Sum(s=>s.Seconds)/historical.Sum(s=>s.Duration);
    double segmentSeconds=Math.Max(0,now-segmentStart);
    // An unfinished segment that is already running slow (plus a 10% margin) raises the ratio for
    // everything that is left.
    if(segments.Count<position)ratio=Math.Max(ratio,segmentSeconds/durations[position-1]*1.1);
    double current=segments.Count<position?Math.Max(0,durations[position-1]*ratio-segmentSeconds):0;
    overall=current+durations.Skip(position).Sum()*ratio;
    // The phase estimate for the current segment can only raise the overall figure, never lower
    // it.
    if(phaseRemaining is double segmentRemaining && segments.Count<position)
      overall=Math.Max(overall.Value,segmentRemaining+durations.Skip(position).Sum()*ratio);
   }
   // After Stop no remaining time is reported, and elapsed time stays fixed at the stop time.
   if(!running){phaseRemaining=null;overall=null;}
   return new PostEtaSnapshot(Span(now-started),phase,Math.Min(phaseTotal,phaseDone+(active?liveUnits:0)),phaseTotal,unit,
    phaseRemaining is null?null:Span(phaseRemaining.Value),overall is null?null:Span(overall.Value),
    Span(activeSeconds),Span(now-lastActivity),segment,position,count,segments.Count<2 || (history?.Count??0)<2,!running);
  }
 }
}
public static class PostProductionTiming
{
 /// <summary>
 /// Returns the factors that turn the source rate into 60: 24*5/2 and 30*2/1.
 /// </summary>
 public static (int Multiplier,int Divisor) Interpolation(double fps)
 {
  if(Math.Abs(fps-24)<.001)return(5,2); // 60 output ticks per second = exact 24->60 pulldown cadence.
  if(Math.Abs(fps-30)<.001)return(2,1);
  if(Math.Abs(fps-60)<.001)return(1,1);
  throw new InvalidDataException("60-Bilder-Modus unterstützt zunächst konstante 24, 30 oder 60 Bilder/s. Für andere Bildraten zunächst Original-Bildrate wählen.");
 }
 public static void ValidateTimes(IReadOnlyList<double> times,int count,double fps)
 {
  if(times.Count!=count||times.Count==0||times.Any(t=>!double.IsFinite(t)))throw new InvalidDataException("Ungültige Bildzeitstempel.");
  // Each timestamp must lie within 1.5 ms of times[0]+i/fps; at 30 fps, frame 3 must be near
  // times[0]+0.1 s.
  for(int i=0;i<times.Count;i++)if(Math.Abs(times[i]-times[0]-i/fps)>.0015)throw new InvalidDataException("Variable Bildrate erkannt. Zuerst konstante Bildrate bereitstellen; keine stille Zeitverschiebung.");
 }
 /// <summary>
 /// 100 frames from 24 to 60 fps gives 250. The checked conversion throws OverflowException instead
 /// of wrapping.
 /// </summary>
 public static int OutputCount(int frames,double sourceFps,double targetFps)=>checked((int)Math.Round(frames/sourceFps*targetFps,MidpointRounding.AwayFromZero));
 /// <summary>
 /// Walks the upsampled ticks of frames start..end-1 and keeps every stride-th tick, counted from
 /// the chunk's first tick. For example, start=2, end=4, multiplier=5 and stride=2 yield 0,2,4,6,8.
 /// </summary>
 public static IEnumerable<int> LocalIndices(int start,int end,int multiplier,int stride){for(int tick=start*multiplier;tick<end*multiplier;tick++)if(tick%stride==0)yield return tick-start*multiplier;}
}
