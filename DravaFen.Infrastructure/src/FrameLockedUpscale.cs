/*
 * Enlarges a video to one of a fixed set of heights by running FFmpeg with frame-preserving
 * options. It probes the source, encodes into a temporary file and probes that result. The output
 * is accepted only if size, frame count, frame rate and duration match. ProcessCoreAsync then
 * moves the file into place, writes a JSON report beside it and, for project segments, records it
 * as a derivative version. RunWithFrameProgressAsync runs FFmpeg, turning its machine-readable
 * progress output into frame-based progress reports and killing the process on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed class FrameLockedUpscale
{
    private readonly string ffmpeg;
    private readonly string ffprobe;
    public FrameLockedUpscale(string ffmpeg, string ffprobe){this.ffmpeg=ffmpeg;this.ffprobe=ffprobe;}

    public Task<string> ProcessAsync(ProjectDocument project,Segment row,string video,int targetHeight,bool sharpen,IProgress<RenderProgress>? progress,CancellationToken token)
        =>ProcessCoreAsync(project,row,video,targetHeight,sharpen,progress,token);
    public Task<string> ProcessExternalAsync(ProjectDocument project, string video, int targetHeight, bool sharpen, IProgress<RenderProgress>? progress,CancellationToken token)
        =>ProcessCoreAsync(project,null,video,targetHeight,sharpen,progress,token);

    private async Task<string> ProcessCoreAsync(ProjectDocument project,Segment? row,string video,int targetHeight,bool sharpen,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        // Only these five heights are accepted; every other value is rejected before any file is
        // touched.
        if(targetHeight is not (720 or 1080 or 1440 or 2160 or 4320))throw new InvalidDataException("Bildtreue Hochskalierung: 720p, 1080p, 1440p, 4K oder 8K auswählen.");
        if(!File.Exists(video))throw new FileNotFoundException("Quellsegment fehlt.",video);
        var inspector=new FaceSwitchService(ffmpeg,ffprobe,"");
        var shape=await inspector.ShapeAsync(video,token);
        // Project segments must not be portrait (square passes), and any source needs at least one
        // frame and a positive frame rate, which later divisions rely on.
        if((row!=null&&shape.Width<shape.Height)||shape.Frames<1||shape.Fps<1)throw new InvalidDataException("Ungültiges Quellvideo. Projektsegmente müssen Querformat besitzen.");
        // The target may equal the source height but never be smaller, so this path only enlarges
        // or re-encodes.
        if(targetHeight<shape.Height)throw new InvalidDataException("Die Zielhöhe muss mindestens der Quellhöhe entsprechen.");
        // External files keep their aspect ratio, rounded to an even width: 1280×720 to 1080 gives
        // 1280/720·1080/2 = 960, so 1920. Segments are forced to 16:9: 1080·16/9 = 1920.
        int outputWidth = row == null ? Math.Max(2, 2 * (int)Math.Round((double)shape.Width / shape.Height * targetHeight / 2.0)) : targetHeight * 16 / 9;
        if(outputWidth<2)throw new InvalidDataException("Ungültige Ausgabegröße.");
        var id=Guid.NewGuid().ToString("N");
        string dir=Path.Combine(project.Directory,"renders_raw");Directory.CreateDirectory(dir);
        string destination=Path.Combine(dir, row == null ? $"extern_framelock_{targetHeight}p_{id}.mp4" : $"seg_{row.Index:000}_framelock_{targetHeight}p_{id}.mp4");
        // Encoding goes to a side file so the final name only exists after the verification below
        // has passed.
        string partial=destination+".partial.mp4";
        bool okay=false;
        try
        {
            progress?.Report(new RenderProgress("FrameLock",$"{(row==null?"Externes Video":$"Segment {row.Index:000}")}: {shape.Frames} Originalframes nach {outputWidth}×{targetHeight} vergrößern. Zeitachse bleibt erhalten."));
            // Scaling fits inside the target box and padding centres the picture, so a non-16:9
            // segment is letterboxed rather than stretched; setsar=1 makes pixels square.
            string filter=$"scale={outputWidth}:{targetHeight}:force_original_aspect_ratio=decrease:flags=lanczos,pad={outputWidth}:{targetHeight}:(ow-iw)/2:(oh-ih)/2,setsar=1";
            if(sharpen)filter+=",unsharp=3:3:0.35:3:3:0.0";
            string encoder=targetHeight>=4320?"libx265":"libx264";
            // The trailing question mark makes the audio mapping optional, so sources without
            // audio still encode.
            var args=new List<string>{"-y","-v","error","-i",video,"-map","0:v:0","-map","0:a?","-vf",filter,
                "-fps_mode","passthrough","-c:v",encoder,"-preset",targetHeight>=4320?"medium":"slow","-crf",targetHeight>=4320?"18":"16","-pix_fmt","yuv420p"};
            if(targetHeight>=4320)args.AddRange(new[]{"-tag:v","hvc1"});
            // External audio is re-encoded to AAC, while segment audio is copied unchanged.
            args.AddRange(new[]{"-c:a",row==null?"aac":"copy","-movflags","+faststart",partial});
            PostWork.Phase(progress, "FrameLock-Video kodieren", shape.Frames, "Bilder");
            PostWork.Start(progress, shape.Frames);
            await RunWithFrameProgressAsync(args,shape.Frames,progress,token);
            PostWork.End(progress);
            var result=await inspector.ShapeAsync(partial,token);
            // Duration may drift by one frame plus 20 ms: at 25 fps that is 0.04 + 0.02 = 0.06 s.
            if(result.Width!=outputWidth||result.Height!=targetHeight||result.Frames!=shape.Frames||Math.Abs(result.Fps-shape.Fps)>0.001||Math.Abs(result.Duration-shape.Duration)>1.0/shape.Fps+0.02)
                throw new InvalidDataException("FrameLock-Prüfung fehlgeschlagen: Bildanzahl, Bildrate oder Dauer verändert. Quelle bleibt unverändert.");
            // A late cancellation stops here, before the move, so the finally block discards the
            // verified side file.
            token.ThrowIfCancellationRequested();
            File.Move(partial,destination);
            await File.WriteAllTextAsync(destination+".framelock.json",new JsonObject{["source"]=Path.GetFullPath(video),["source_frames"]=shape.Frames,["source_fps"]=shape.Fps,
                ["output_frames"]=result.Frames,["output_fps"]=result.Fps,["height"]=targetHeight,["width"]=outputWidth,["sharpen"]=sharpen,
                ["generative_detail_creation"]=false,["motion_interpolation"]=false,["source_preserved"]=true}.ToJsonString(new JsonSerializerOptions{WriteIndented=true}),token);
            if(row!=null)SegmentVersions.RecordDerivative(project,row,video,destination,0,"framelock_upscale");
            progress?.Report(new RenderProgress("FrameLock",$"Geprüft: {result.Frames} Frames unverändert, {result.Fps.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)} FPS. {destination}",1));
            okay=true;
            return destination;
        }
        finally
        {
            // Any leftover side file is always removed, and the final file is removed too unless
            // every step, including the report and version record, succeeded.
            if(File.Exists(partial))File.Delete(partial);
            if(!okay&&File.Exists(destination))File.Delete(destination);
        }
    }
    async Task RunWithFrameProgressAsync(List<string> args,int frames,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        var start=new ProcessStartInfo(ffmpeg){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        // With -progress pipe:1 FFmpeg writes key=value lines to standard output, which the loop
        // below parses; -nostats keeps the periodic statistics off standard error.
        start.ArgumentList.Add("-nostats");start.ArgumentList.Add("-progress");start.ArgumentList.Add("pipe:1");
        foreach(var item in args)start.ArgumentList.Add(item);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg konnte nicht gestartet werden.");
        // Cancelling the token kills FFmpeg and its child processes; the exception is swallowed
        // because the process may already be gone.
        using var registration=token.Register(() =>
        {
            try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}
        });
        // Standard error is drained concurrently so a full pipe cannot stall FFmpeg while standard
        // output is being read.
        var errors=process.StandardError.ReadToEndAsync();
        var timer=Stopwatch.StartNew();var lastReport=TimeSpan.Zero;
        try
        {
        while(await process.StandardOutput.ReadLineAsync(token) is string line)
        {
            if(line.StartsWith("frame=",StringComparison.Ordinal)&&int.TryParse(line.AsSpan(6).Trim(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var frame))
            {
                // Clamping keeps the reported count within 0..frames even if FFmpeg counts beyond
                // the probed total.
                frame=Math.Clamp(frame,0,frames);
                (progress as IPostProductionRealtimeProgress)?.ReportStepProgress(frame);
                // Text reports are sent at most once per second, while step progress goes out on
                // every frame line.
                if(timer.Elapsed-lastReport>=TimeSpan.FromSeconds(1)){lastReport=timer.Elapsed;
                    progress?.Report(new RenderProgress("FrameLock",$"Bild {frame}/{frames} kodiert",(double)frame/frames));}
            }
        }
        await process.WaitForExitAsync(token);var text=await errors;
        // Only the last 2000 characters of the error output go into the exception message.
        if(process.ExitCode!=0)throw new InvalidOperationException("FFmpeg: "+text[^Math.Min(2000,text.Length)..]);
        (progress as IPostProductionRealtimeProgress)?.ReportStepProgress(frames);
        }catch(OperationCanceledException){try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}throw;}
    }
}
