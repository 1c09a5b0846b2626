/*
 * Wraps one song section for live editing, with every property setter going through Set, and turns
 * it back into a SongSection or into JSON.
 */
using DravaFen.Application;
using System.Text.Json.Nodes;

namespace DravaFen.Desktop { 
public sealed class SectionEditor : Observable {
 public JsonObject Source { get; set; } = new();
 private string label = "Abschnitt";
 private string kind = "verse";
 private string lyrics = "";
 private double start;
 private double end;
 public double Start { get => start; set => Set(ref start, value); }
 public double End { get => end; set => Set(ref end, value); }
 public string Label { get => label; set => Set(ref label, value); }
 public string Kind { get => kind; set => Set(ref kind, value); }
 public string Lyrics { get => lyrics; set => Set(ref lyrics, value); }
 public SongSection Value => new(Start, End, Label, Kind, Lyrics);
 /// <summary>
 /// Cloning Source keeps its other keys and leaves Source unchanged; Label fills both label and
 /// name, and Start also fills explicit_start.
 /// </summary>
 public JsonObject Json() { var o=(JsonObject)Source.DeepClone(); o["start"]=Start; o["end"]=End; o["label"]=Label; o["name"]=Label; o["kind"]=Kind; o["lyrics"]=Lyrics; o["explicit_start"]=Start; o["timing_source"]="manual"; return o; }
}
}
