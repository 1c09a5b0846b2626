/*
 * Runs the ffmpeg and ffprobe command-line tools as child processes to cut, retime and mix audio,
 * extract, fit and crop still images, build palettes, normalize generated clips to a fixed size,
 * frame rate and duration, and join segments with a song. Every tool call goes through RunAsync,
 * which returns standard output as bytes and turns a non-zero exit code into an exception carrying
 * the tail of standard error. The executable names are fixed in the constructor and no other state
 * is shared between calls. Several methods build on each other: FrameAsync and ExactLastFrameAsync
 * call ImageFrameAsync, CropHeadAsync calls ImageSizeAsync, and the normalize and palette methods
 * share NormalizeCoreAsync and WritePaletteAsync.
 */
using System.Diagnostics; using System.Globalization; using System.Text; using System.Text.Json.Nodes; using DravaFen.Domain; using DravaFen.Application; namespace DravaFen.Infrastructure; public sealed class MediaService:IMediaService{string ffmpeg;string ffprobe;public MediaService(string ffmpeg="ffmpeg",string ffprobe="ffprobe"){this.ffmpeg=ffmpeg;this.ffprobe=ffprobe;}
 /// <summary>
 /// N prints numbers in invariant culture with up to nine decimals and no trailing zeros, so 2.5
 /// becomes "2.5" and 3.0 becomes "3". RunAsync passes arguments through ArgumentList, so no shell
 /// quoting is needed. It copies stdout while it reads stderr, so neither pipe can fill up and
 /// block the process. Cancellation kills the whole process tree.
 /// </summary>
 static string N(double n)=>n.ToString("0.#########",CultureInfo.InvariantCulture); public static async Task<byte[]> RunAsync(string executable,IEnumerable<string> args,CancellationToken token){var info=new ProcessStartInfo(executable){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};foreach(var arg in args)info.ArgumentList.Add(arg);using var process=Process.Start(info) ?? throw new InvalidOperationException($"Prozess konnte nicht gestartet werden: {executable}");using var _=token.Register(() => { try { if(!process.HasExited) process.Kill(true); } catch(InvalidOperationException) { } });using var stdout=new MemoryStream();var copy=process.StandardOutput.BaseStream.CopyToAsync(stdout,token);var error=process.StandardError.ReadToEndAsync(token);await Task.WhenAll(process.WaitForExitAsync(token),copy);var message=await error;if(process.ExitCode!=0)throw new InvalidOperationException($"{executable}: {message[^Math.Min(2500,message.Length)..]}");return stdout.ToArray();}
 /// <summary>
 /// ffprobe with -count_frames decodes the whole stream to count frames, so the last index is
 /// frames-1. ImageFrameAsync writes to a uniquely named temporary PNG and moves it over output
 /// only after success; the comma inside select is escaped because a bare comma would end the
 /// filter.
 /// </summary>
 public async Task<double> DurationAsync(string source,CancellationToken token){var data=await RunAsync(ffprobe,new[]{"-v","error","-show_entries","format=duration","-of","default=nw=1:nk=1",source},token);return double.Parse(Encoding.UTF8.GetString(data).Trim(),CultureInfo.InvariantCulture);}public async Task ExactLastFrameAsync(string source,string output,CancellationToken token){var countData=await RunAsync(ffprobe,new[]{"-v","error","-select_streams","v:0","-count_frames","-show_entries","stream=nb_read_frames","-of","default=nw=1:nk=1",source},token);if(!int.TryParse(Encoding.UTF8.GetString(countData).Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out var frames)||frames<1)throw new InvalidDataException("Die Videobildanzahl konnte nicht bestimmt werden.");await ImageFrameAsync(source,frames-1,output,token);} public async Task ImageFrameAsync(string video,int frame,string output,CancellationToken token){if(frame<0)throw new InvalidDataException("Ungültiges Videobild.");Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);var temporary=output+"."+Guid.NewGuid().ToString("N")+".png";try{await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",video,"-map","0:v:0","-vf",$"select=eq(n\\,{frame})","-frames:v","1","-threads","1",temporary},token);if(!File.Exists(temporary)||new FileInfo(temporary).Length==0)throw new InvalidDataException("Das gewählte Videobild konnte nicht geladen werden.");File.Move(temporary,output,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
 /// <summary>
 /// offset is where the source starts on the output timeline. With start=10 and offset=4 the source
 /// is read from 6 s with no delay. With start=2 and offset=5 it is read from 0 and delayed 3 s
 /// (144000 samples). An empty source is replaced by silence, and apad plus -t pad the result to
 /// max(duration, padTo).
 /// </summary>
 public async Task SliceAudioAsync(string source,double start,double duration,double offset,string output,double padTo,CancellationToken token){var args=new List<string>{"-y","-v","error"};if(string.IsNullOrWhiteSpace(source))args.AddRange(new[]{"-f","lavfi","-i","anullsrc=r=48000:cl=stereo"});else args.AddRange(new[]{"-ss",N(Math.Max(0,start-offset)),"-i",source});var delay=Math.Max(0,offset-start);args.AddRange(new[]{"-af",$"aresample=48000,"+(delay>0?$"adelay={Math.Round(delay*48000)}S:all=1,":"")+$"atrim=duration={N(duration)},asetpts=PTS-STARTPTS,apad","-t",N(Math.Max(duration,padTo)),"-vn","-ac","2","-ar","48000","-c:a","pcm_s16le",output});await RunAsync(ffmpeg,args,token);}
 /// <summary>
 /// A single atempo stage only handles factors of 0.5 or more, so lower tempos are split into
 /// halves. Tempo 0.2 becomes atempo=0.5,atempo=0.5,atempo=0.8, whose product is 0.2. With one
 /// source, MixAudioAsync copies the file unchanged; otherwise amix with normalize=0 sums the
 /// inputs without scaling and -t cuts the result to duration.
 /// </summary>
 public async Task RetimingVocalAsync(string source,string output,double tempo,double duration,CancellationToken token){var filters=new List<string>();while(tempo<0.5){filters.Add("atempo=0.5");tempo*=2;}filters.Add("atempo="+N(tempo));filters.Add("apad");await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",source,"-af",string.Join(",",filters),"-t",N(duration),"-ac","2","-ar","48000","-c:a","pcm_s16le",output},token);} public async Task MixAudioAsync(IReadOnlyList<string> sources,double duration,string output,CancellationToken token){if(sources.Count==1){File.Copy(sources[0],output,true);return;}var args=new List<string>{"-y","-v","error"};foreach(var s in sources)args.AddRange(new[]{"-i",s});args.AddRange(new[]{"-filter_complex",$"amix=inputs={sources.Count}:duration=longest:normalize=0","-t",N(duration),"-ar","48000","-ac","2","-c:a","pcm_s16le",output});await RunAsync(ffmpeg,args,token);}
 public async Task FrameAsync(string source,string output,bool last,CancellationToken token)
 {
  // The first frame needs no counting or brightness check.
  if(!last){await ImageFrameAsync(source,0,output,token);return;}
  // One probe returns both the decoded frame count and the average frame rate, and both are needed
  // to turn time offsets into frame indices.
  var probe=await RunAsync(ffprobe,new[]{"-v","error","-select_streams","v:0","-count_frames",
   "-show_entries","stream=nb_read_frames,avg_frame_rate","-of","json",source},token);
  var stream=JsonNode.Parse(probe)?["streams"]?.AsArray().FirstOrDefault();
  if(!int.TryParse(stream?["nb_read_frames"]?.ToString(),NumberStyles.None,CultureInfo.InvariantCulture,out var count)||count<1)
   throw new InvalidDataException("Kein dekodierbares Videobild vorhanden. Bitte Video/Codec prüfen; kein automatischer Schnitt.");
  // 24 fps is used whenever the reported rate is missing, malformed or outside 1 to 240.
  var fps=24.0;
  var rate=(stream?["avg_frame_rate"]?.ToString()??"").Split('/');
  if(rate.Length==2&&double.TryParse(rate[0],NumberStyles.Float,CultureInfo.InvariantCulture,out var numerator)
   &&double.TryParse(rate[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var denominator)
   &&denominator>0&&numerator>0){var measured=numerator/denominator;if(double.IsFinite(measured)&&measured>=1&&measured<=240)fps=measured;}
  // The candidates step back from the last frame by 0, 0.2, 0.4, 0.65, 0.95 and 1.3 seconds, with
  // frame 0 appended as a last resort. With count=100 and fps=24 this gives 99, 94, 89, 83, 76, 68
  // and 0. On short clips several indices clamp to 0, and Distinct collapses them.
  var offsets=new[]{0,.2,.4,.65,.95,1.30}.Select(offset=>Math.Max(0,count-1-(int)Math.Round(offset*fps))).Append(0).Distinct();
  var candidates=new List<(string File,double? Brightness)>();var temporaryFiles=new List<string>();
  var directory=Path.GetDirectoryName(Path.GetFullPath(output))!;Directory.CreateDirectory(directory);
  try
  {
   foreach(var candidateFrame in offsets)
   {
    token.ThrowIfCancellationRequested();
    // Each candidate gets a unique name in the output directory and is recorded before extraction,
    // so the finally block removes it even if extraction fails.
    var candidate=Path.Combine(directory,".mvf_last_"+Guid.NewGuid().ToString("N")+".png");
    temporaryFiles.Add(candidate);
    try
    {
     // A frame that cannot be extracted is skipped rather than aborting the search.
     await ImageFrameAsync(source,candidateFrame,candidate,token);
     if(!File.Exists(candidate)||new FileInfo(candidate).Length==0)continue;
    }
    catch(Exception rejected)when(rejected is IOException or InvalidDataException or InvalidOperationException){continue;}
    double? brightness=null;
    try
    {
     // The candidate is downscaled to 64×36 grayscale raw bytes, so the mean byte value (0–255)
     // measures overall brightness.
     var sample=await RunAsync(ffmpeg,new[]{"-v","error","-i",candidate,"-vf","scale=64:36,format=gray",
      "-frames:v","1","-threads","1","-f","rawvideo","-"},token);
     // Brightness is set only when exactly 2304 bytes arrive; a short or odd sample leaves it
     // null.
     if(sample.Length==36*64)brightness=sample.Average(pixel=>(double)pixel);
    }
    catch(Exception failure)when(failure is IOException or InvalidOperationException){}
    candidates.Add((candidate,brightness));
    // The search stops at the first candidate that is bright enough (18 or more) or cannot be
    // measured; darker frames continue to earlier offsets.
    if(brightness is null||brightness>=18)break;
   }
   if(candidates.Count==0)throw new IOException($"Kein Videoframe extrahierbar ({count} gezählt). Bitte Video/Codec prüfen; kein automatischer Schnitt.");
   // Unmeasured candidates sort as -1, so any measured frame ranks above them.
   var best=candidates.OrderByDescending(candidate=>candidate.Brightness??-1).First();
   var first=candidates[0];
   // Comfy can emit very dark or completely black trailing frames. Never promote such an accidental final frame to the master image.
   if(first.Brightness is null||first.Brightness>=10||first.Brightness>=best.Brightness.GetValueOrDefault()-5)best=first;
   // The copy overwrites output, and an empty result is treated as failure.
   File.Copy(best.File,output,true);if(!File.Exists(output)||new FileInfo(output).Length==0)throw new IOException("Das Fortsetzungsbild konnte nicht gespeichert werden.");
  }
  finally{foreach(var file in temporaryFiles)try{File.Delete(file);}catch(IOException){}}
 }
 /// <summary>
 /// The image is shrunk to fit inside width×height and centred on a gray canvas. For example,
 /// 1000×500 into 512×512 gives a 512×256 image placed at y=128.
 /// </summary>
 public async Task FitReferenceAsync(string source,int width,int height,string output,CancellationToken token)=>await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",source,"-filter_complex",$"[0:v]scale={width}:{height}:force_original_aspect_ratio=decrease[fg];color=c=gray:s={width}x{height}[bg];[bg][fg]overlay=(W-w)/2:(H-h)/2:format=auto,format=rgb24","-frames:v","1",output},token);
 /// <summary>
 /// -ss before -i seeks in the input, so the frame nearest the given time is decoded first; an
 /// empty or missing output means no frame existed there.
 /// </summary>
 public async Task ImageAtAsync(string video,double seconds,string output,CancellationToken token)
 {if(!double.IsFinite(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds));await RunAsync(ffmpeg,new[]{"-y","-v","error","-ss",N(seconds),"-i",video,"-map","0:v:0","-frames:v","1",output},token);if(!File.Exists(output)||new FileInfo(output).Length==0)throw new IOException("An dieser Stelle wurde kein Videobild gefunden.");}
 public async Task ImageToPngAsync(string source,string output,CancellationToken token)
 {
  if(!File.Exists(source))throw new FileNotFoundException("Bild nicht gefunden.",source);
  var directory=Path.GetDirectoryName(output);if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
  // -update 1 makes ffmpeg write a single image to a fixed file name, and the output extension
  // selects the image format.
  await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",source,"-map","0:v:0","-frames:v","1","-update","1",output},token);
  if(!File.Exists(output)||new FileInfo(output).Length==0)throw new IOException("Das ausgewählte Bild konnte nicht übernommen werden.");
 }
 public async Task CropHeadAsync(string image,HeadCrop crop,string output,CancellationToken token)
 {
  var (width,height)=await ImageSizeAsync(image,token);
  // The sums are computed as long so that large X or Width values cannot overflow int and slip
  // past the bounds check; the box must be at least 64×64 and lie fully inside the image.
  if(crop.X<0||crop.Y<0||crop.Width<64||crop.Height<64||(long)crop.X+crop.Width>width||(long)crop.Y+crop.Height>height)
   throw new InvalidDataException("Den ganzen Kopf innerhalb des Bildes markieren (mindestens 64 × 64 Pixel).");
  // Converting to rgb24 first and using exact=1 keeps the crop at the requested odd offsets
  // instead of rounding to chroma-subsampling boundaries.
  await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",image,"-vf",
   $"format=rgb24,crop={crop.Width}:{crop.Height}:{crop.X}:{crop.Y}:exact=1","-frames:v","1",output},token);
 }
 public async Task<(int Width,int Height)> ImageSizeAsync(string image,CancellationToken token)
 {
  var output=await RunAsync(ffprobe,new[]{"-v","error","-select_streams","v:0","-show_entries","stream=width,height",
   "-of","json",image},token);
  // Only the first video stream is read; a missing stream, width or height throws.
  var stream=JsonNode.Parse(output)!["streams"]![0]!;
  return ((int)stream["width"]!,(int)stream["height"]!);
 }
 public async Task RoleSheetAsync(IReadOnlyList<string> images,string output,CancellationToken token)
 {
  // Between one and six views are accepted. A single view is copied as is, and File.Copy throws if
  // output already exists.
  if(images.Count is<1 or>6)throw new InvalidDataException("Ein Ansichtenbogen benötigt eine bis sechs Kopfansichten.");
  if(images.Count==1){File.Copy(images[0],output);return;}
  var args=new List<string>{"-y","-v","error"};
  foreach(var image in images)args.AddRange(new[]{"-i",image});
  var filters=new List<string>();
  for(var i=0;i<images.Count;i++)
   filters.Add($"[{i}:v]scale=512:512:force_original_aspect_ratio=decrease,pad=512:512:(ow-iw)/2:(oh-ih)/2:color=black,format=rgb24[v{i}]");
  var columns=Math.Min(3,images.Count);
  // Tiles fill rows of at most three. Five images give the layout 0_0|512_0|1024_0|0_512|512_512
  // on a 1536×1024 canvas, and fill=black paints the empty sixth cell.
  filters.Add(string.Concat(Enumerable.Range(0,images.Count).Select(i=>$"[v{i}]"))
   +$"xstack=inputs={images.Count}:layout="+string.Join('|',Enumerable.Range(0,images.Count).Select(i=>$"{i%columns*512}_{i/columns*512}"))
   +":fill=black[out]");
  args.AddRange(new[]{"-filter_complex",string.Join(';',filters),"-map","[out]","-frames:v","1",output});
  await RunAsync(ffmpeg,args,token);
 }
 /// <summary>
 /// The image is scaled up until it covers the target, then centre-cropped. 1920×1080 into 512×512
 /// scales to 910×512 and keeps the middle 512 columns.
 /// </summary>
 public async Task FitImageAsync(string source,int width,int height,string output,CancellationToken token)=>await RunAsync(ffmpeg,new[]{"-y","-v","error","-i",source,"-vf",$"scale={width}:{height}:force_original_aspect_ratio=increase:flags=lanczos,crop={width}:{height},setsar=1","-frames:v","1",output},token);
 /// <summary>
 /// Without an explicit rate, segments are normalized to 24 fps.
 /// </summary>
 public Task NormalizeAsync(string source,string audio,int width,int height,double duration,string output,CancellationToken token)=>NormalizeAsync(source,audio,width,height,duration,output,token,24);
 public Task NormalizeAsync(string source,string audio,int width,int height,double duration,string output,CancellationToken token,int outputFps)
  => NormalizeCoreAsync(source,audio,width,height,duration,output,token,outputFps);
 public Task NormalizeH3EndAsync(string source,string audio,int width,int height,double duration,string output,CancellationToken token,int outputFps,int h3Frames)
  => NormalizeCoreAsync(source,audio,width,height,duration,output,token,outputFps,h3Frames);
 /// <summary>
 /// The palette file must exist before NormalizeCoreAsync reads it as its third input.
 /// </summary>
 public async Task NormalizeWithPaletteAsync(string source,string audio,int width,int height,double duration,string output,CancellationToken token,int outputFps,ArtPalette palette,string paletteFile,int h3Frames=0)
 {await WritePaletteAsync(palette,paletteFile,token);await NormalizeCoreAsync(source,audio,width,height,duration,output,token,outputFps,h3Frames,paletteFile,palette.Grayscale);}
 /// <summary>
 /// In grayscale mode the reference is converted to gray before palettegen, so the palette holds
 /// only gray levels.
 /// </summary>
 Task WritePaletteAsync(ArtPalette palette,string paletteFile,CancellationToken token)
  {var prep=palette.Grayscale?"format=gray,":"";return RunAsync(ffmpeg,new[]{"-y","-v","error","-filter_threads","1","-i",palette.ReferencePath,"-vf",prep+$"palettegen=max_colors={palette.Colors}:reserve_transparent=0","-frames:v","1","-threads","1",paletteFile},token);}
 public async Task<byte[]> ApplyPaletteToImageAsync(string source,ArtPalette palette,CancellationToken token)
 {
  // The temporary palette sits beside the source and is deleted afterwards; the palette-mapped
  // image comes back as PNG bytes through stdout.
  var paletteFile=Path.ChangeExtension(source,".palette.png");
  try
  {
   await WritePaletteAsync(palette,paletteFile,token);
   var prep=palette.Grayscale?"format=gray,":"";
   return await RunAsync(ffmpeg,new[]{"-v","error","-i",source,"-i",paletteFile,"-filter_complex_threads","1","-filter_complex","[0:v]"+prep+"format=rgb24[rgb];[rgb][1:v]paletteuse=dither=none[out]","-map","[out]","-frames:v","1","-threads","1","-c:v","png","-f","image2pipe","-"},token);
  }
  finally{File.Delete(paletteFile);}
 }
 async Task NormalizeCoreAsync(string source,string audio,int width,int height,double duration,string output,CancellationToken token,int outputFps,int h3Frames=0,string? paletteFile=null,bool grayscale=false)
 {
  // Only 24 and 60 fps are accepted.
  if(outputFps!=24&&outputFps!=60)throw new ArgumentOutOfRangeException(nameof(outputFps),"Unterstützt werden 24 oder 60 FPS.");
  if(duration<=0||double.IsNaN(duration)||double.IsInfinity(duration))throw new ArgumentOutOfRangeException(nameof(duration),"Ungültige Segmentdauer.");
  // The video stream duration is preferred. If it cannot be parsed, the container duration is used
  // instead. Either way a clip more than 0.12 s shorter than the target is rejected, not extended.
  var probe=await RunAsync(ffprobe,new[]{"-v","error","-select_streams","v:0","-show_entries","stream=duration","-of","default=nw=1:nk=1",source},token);
  if(double.TryParse(Encoding.UTF8.GetString(probe).Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out var sourceDuration))
  {if(sourceDuration<duration-0.12)throw new InvalidDataException($"Comfy-Videospur ist zu kurz ({N(sourceDuration)} s statt {N(duration)} s). Keine Standbild-Verlängerung.");}
  else if(await DurationAsync(source,token)<duration-0.12)throw new InvalidDataException("Comfy-Clip ist zu kurz. Keine Standbild-Verlängerung.");
  var selectH3="";var trim="";
  if(h3Frames>0)
  {
   // duration=2.0 at 24 fps gives 48 output frames, and the first and last frames are 47/24 ≈
   // 1.958 s apart. With h3Frames=81, setpts spreads the 81 source frames evenly over that span so
   // the last source frame lands on the last output frame, and trim keeps exactly 48 frames.
   var frameCount=Math.Max(1,(int)Math.Round(duration*outputFps,MidpointRounding.AwayFromZero));
   var exactDuration=(frameCount-1d)/outputFps;
   // Map WAN's fixed latent timeline exactly onto the sample-exact final audio timeline.
   selectH3=frameCount==1?$"select=eq(n\\,{h3Frames-1}),setpts=PTS-STARTPTS,":"settb=AVTB,setpts=N*"+N(exactDuration/(h3Frames-1))+"/TB,";
   // eof_action=pass is an option of the preceding fps filter, and trim then caps the frame count.
   trim=$":eof_action=pass,trim=end_frame={frameCount}";
  }
  // Comfy/WAN typically leaves close to, but not exactly on, the chosen plan timestamps.
  // Preserve duration while resampling by time so late, early, or duplicated frames cannot
  // make the next segment begin on the wrong beat. The allclose above still rejects short
  // or unrelated clips; no still frames or generated fill frames are used.
  var filter=$"{selectH3}scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},setsar=1,fps=fps={outputFps}:start_time=0:round=near{trim}";var args=new List<string>{"-y","-v","error","-i",source,"-i",audio};
  // The filter scales to cover, crops, and resamples by time to the output rate with nearest
  // rounding. Video comes from input 0 and audio from the audio file, input 1.
  if(paletteFile==null)args.AddRange(new[]{"-map","0:v:0","-map","1:a:0","-vf",filter});
  else
  {
   // filter_complex is required to combine WAN video with the Comfy master palette.
   args.AddRange(new[]{"-i",paletteFile});string prep=grayscale?"format=gray,":"";
   // The palette is input 2; in grayscale mode frames are turned gray before paletteuse, which
   // maps them without dithering.
   var palette=$"[0:v]{filter},{prep}format=rgb24[rgb];[rgb][2:v]paletteuse=dither=none[out]";
   args.AddRange(new[]{"-filter_complex_threads","1","-filter_complex",palette,"-map","[out]","-map","1:a:0"});
  }
  // In frame-exact mode the audio is cut by atrim while trim limits the video, so -t is not used;
  // otherwise -t caps both streams.
  if(h3Frames>0)args.AddRange(new[]{"-af","atrim=duration="+N(duration)});else args.AddRange(new[]{"-t",N(duration)});
  args.AddRange(new[]{"-c:v","libx264","-crf","18","-preset","medium","-pix_fmt","yuv420p","-c:a","aac","-b:a","320k",output});
  await RunAsync(ffmpeg,args,token);
  // Diagnostic only: do not fail a visually provided segment merely because stream metadata
  // was unavailable.
  try{
   // The report beside the output compares per-frame timing of source and result. Any failure
   // except cancellation only writes an error text file and leaves the segment in place.
   var report=new JsonObject{["purpose"]="Vergleich Comfy-Original gegen normalisiertes Segment; keine automatische Reparatur",
    ["target_fps"]=outputFps,["target_duration_seconds"]=duration,
    ["ffmpeg_filter"]=filter,["comfy_input"]=await ProbeTemporalAsync(source,token),
    ["normalized_output"]=await ProbeTemporalAsync(output,token)};
   await File.WriteAllTextAsync(output+".temporal.json",report.ToJsonString(new System.Text.Json.JsonSerializerOptions{WriteIndented=true}),token);
  }catch(OperationCanceledException){throw;}catch(Exception failure)
  {try{await File.WriteAllTextAsync(output+".temporal_error.txt",failure.ToString());}catch(IOException){}}
 }
 async Task<JsonNode> ProbeTemporalAsync(string video,CancellationToken token)
 {
  // -show_frames lists timestamp, duration and picture type for every frame.
  var data=await RunAsync(ffprobe,new[]{
   "-v","error","-select_streams","v:0","-show_streams","-show_frames",
   "-show_entries","stream=codec_name,width,height,avg_frame_rate,r_frame_rate,nb_frames,duration:frame=best_effort_timestamp_time,pkt_duration_time,repeat_pict,pict_type",
   "-of","json",video},token);
  if(JsonNode.Parse(Encoding.UTF8.GetString(data)) is not JsonObject result)throw new InvalidDataException("ffprobe hat keine JSON-Zeitdaten geliefert.");
  result["file"]=Path.GetFullPath(video);
  return result;
 }
 /// <summary>
 /// Audio is decoded to 8 kHz 16-bit stereo, which is 4 bytes per sample pair, and grouped into
 /// 800-pair chunks of 0.1 s. Each value is the RMS of both channels. A 2.05 s file gives 16400
 /// pairs and 21 chunks, the last holding 400.
 /// </summary>
 public async Task<float[]> AnalyzeAsync(string source,CancellationToken token){var data=await RunAsync(ffmpeg,new[]{"-v","error","-i",source,"-vn","-ac","2","-ar","8000","-f","s16le","-"},token);int count=(data.Length/4+799)/800;var result=new float[count];for(int chunk=0;chunk<count;chunk++){int start=chunk*800,end=Math.Min(start+800,data.Length/4);double sum=0;for(int i=start;i<end;i++){double left=BitConverter.ToInt16(data,i*4)/32768.0,right=BitConverter.ToInt16(data,i*4+2)/32768.0;sum+=(left*left+right*right)/2;}result[chunk]=(float)Math.Sqrt(sum/Math.Max(1,end-start));}return result;}
 /// <summary>
 /// Up to duration seconds are sampled at 6 fps as 64×36 grayscale frames (2304 bytes each), and
 /// the raw bytes go to FadeDetector.Detect.
 /// </summary>
 public async Task<bool> HasFadeAsync(string source,double duration,CancellationToken token)=>FadeDetector.Detect(await RunAsync(ffmpeg,new[]{"-v","error","-i",source,"-an","-t",N(duration),"-vf","fps=6,scale=64:36:flags=area,format=gray","-f","rawvideo","-"},token));
 public async Task JoinAsync(IReadOnlyList<string> videos,string masterSong,string output,CancellationToken token)
 {
  if(videos is null||videos.Count==0)
   throw new InvalidOperationException("Keine Videosegmente zum Zusammenfügen vorhanden.");
  var sources=new List<string>();
  for(int i=0;i<videos.Count;i++)
  {
   var video=videos[i];
   // Segments are numbered from 1 in the error so that they match the user-visible order.
   if(string.IsNullOrWhiteSpace(video)||!File.Exists(video)||new FileInfo(video).Length==0)
    throw new FileNotFoundException($"Segment {i+1} fehlt oder ist leer. Zusammenfügen abgebrochen.",video);
   sources.Add(Path.GetFullPath(video));
  }
  var target=Path.GetFullPath(output);
  // The comparison ignores case, so the output path cannot match any segment path that differs
  // only in letter case.
  if(sources.Any(v=>string.Equals(v,target,StringComparison.OrdinalIgnoreCase)))
   throw new InvalidOperationException("Das Ausgabevideo darf keine der Segmentdateien überschreiben.");
  bool hasSong=!string.IsNullOrWhiteSpace(masterSong);
  if(hasSong&&!File.Exists(masterSong))
   throw new FileNotFoundException("Die eingestellte Musikdatei wurde nicht gefunden. Musikpfad korrigieren oder das Musikfeld leeren.",masterSong);
  Directory.CreateDirectory(Path.GetDirectoryName(target)!);
  // The concat list is a uniquely named temporary file in the output directory and is always
  // removed afterwards.
  var list=Path.Combine(Path.GetDirectoryName(target)!,"concat_"+Guid.NewGuid().ToString("N")+".txt");
  try
  {
   // Backslashes become forward slashes and each single quote is written as '\'' so paths survive
   // the concat list quoting; -safe 0 allows the absolute paths.
   await File.WriteAllLinesAsync(list,sources.Select(p=>"file '"+p.Replace("\\","/").Replace("'","'\\''")+"'"),new UTF8Encoding(false),token);
   var args=new List<string>{"-y","-v","error","-f","concat","-safe","0","-i",list};
   // With a song, segment video is stream-copied, the song is encoded as AAC, and -shortest ends
   // at the shorter of the two. Without one, segment audio is copied if present, as the trailing ?
   // makes it optional.
   if(hasSong)
    args.AddRange(new[]{"-i",Path.GetFullPath(masterSong),"-map","0:v:0","-map","1:a:0",
     "-c:v","copy","-c:a","aac","-b:a","320k","-shortest"});
   else
    args.AddRange(new[]{"-map","0:v:0","-map","0:a:0?","-c:v","copy","-c:a","copy"});
   args.AddRange(new[]{"-movflags","+faststart",target});
   await RunAsync(ffmpeg,args,token);
   // Output under 1000 bytes is treated as a failed join.
   if(!File.Exists(target)||new FileInfo(target).Length<1000)
    throw new IOException("FFmpeg hat keine gültige zusammengefügte MP4 geschrieben.");
  }
  catch(Exception error)when(error is not OperationCanceledException)
  {
   // Every failure except cancellation, including the size check above, is rethrown with the
   // segment count and song status added.
   throw new InvalidOperationException(
    "Gesamtvideo konnte nicht erstellt werden. "
    +$"Segmente: {sources.Count}; Musik: {(hasSong?"vorhanden":"nicht zugewiesen")}. FFmpeg: {error.Message}",error);
  }
  finally{try{if(File.Exists(list))File.Delete(list);}catch(IOException){}}
 }
}
