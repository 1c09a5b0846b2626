/*
 * Raises a clip below 60 fps to 60 fps with the RIFE Vulkan executable, and returns the source
 * path unchanged when the clip already runs at 60 fps. FFmpeg extracts frames into a scratch
 * folder created for each run. RIFE writes the interpolated sequence into a second folder while
 * the method polls its PNG count for progress, and FFmpeg then encodes the result with the
 * source's audio. The encoded file is probed and renamed from its partial name only when frame
 * count, rate, size and duration match.
 */
using System.Diagnostics;
using System.Globalization;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>
/// Lokale, offlinefähige Zwischenbildrechnung auf 60 fps via RIFE NCNN Vulkan.
/// </summary>
public sealed class RifeVulkanInterpolation {
    private readonly string ff, probe;
    public RifeVulkanInterpolation(string ffmpeg,string ffprobe){ff=ffmpeg;probe=ffprobe;}

    public async Task<string> ProcessExternalAsync(ProjectDocument project,string source,string executable,
        IProgress<RenderProgress>? progress,CancellationToken token) {
        if(!File.Exists(source)) throw new FileNotFoundException("Quellvideo fehlt.",source);
        if(!File.Exists(executable)) throw new FileNotFoundException("rife-ncnn-vulkan.exe fehlt. Bitte die portable Windows-EXE auswählen.",executable);
        var exe=Path.GetFullPath(executable); var exeDir=Path.GetDirectoryName(exe)!;
        // Das Modell rife-v4.6 wird ausschließlich im Verzeichnis der
        // ausgewählten EXE gesucht.
        var modelDir=Path.Combine(exeDir,"rife-v4.6");
        if(!Directory.Exists(modelDir)) throw new DirectoryNotFoundException("RIFE-Modell rife-v4.6 fehlt neben der EXE: "+modelDir+". Bitte das vollständige portable Paket entpacken."); 
        var inspector=new FaceSwitchService(ff,probe,"");
        var shape=await inspector.ShapeAsync(source,token);
        // A 60 fps source is returned unchanged before rate validation, without creating scratch
        // folders or an output file.
        if(Math.Abs(shape.Fps-60)<.001) return source;
        if(!double.IsFinite(shape.Fps) || shape.Fps<=0 || shape.Fps>60.001)
            throw new InvalidDataException($"Direkt-RIFE benötigt eine gültige konstante Quellbildrate bis 60 FPS (Quelle: {shape.Fps:0.###}).");
        // Duration must equal Frames/Fps within 0.09 s, so 240 frames at 24 fps must last about 10
        // s; interpolation also needs at least two frames.
        if(shape.Frames<2 || Math.Abs(shape.Duration-shape.Frames/shape.Fps)>.090)
            throw new InvalidDataException("RIFE benötigt eine konstante Bildrate und mindestens zwei Bilder.");
        // This count sets RIFE's -n value, the final -frames:v cap and every later count check.
        var targetCount=PostProductionTiming.OutputCount(shape.Frames,shape.Fps,60);
        var id=Guid.NewGuid().ToString("N");
        var scratch=Path.Combine(project.WorkDirectory("postproduction"),"rife_vulkan_"+id);
        var framesIn=Path.Combine(scratch,"input"); var framesOut=Path.Combine(scratch,"output");
        Directory.CreateDirectory(framesIn);Directory.CreateDirectory(framesOut);
        var outDir=Path.Combine(project.Directory,"renders_raw"); Directory.CreateDirectory(outDir);
        // ok becomes true only after the checked file has been renamed; the finally block relies
        // on it.
        var final=Path.Combine(outDir,$"extern_rife_60fps_{id}.mp4"); var temporary=final+".partial.mp4"; bool ok=false;
        // The finally block always deletes the scratch folder, and deletes the partial and final
        // files unless ok was set; IO errors there are swallowed.
        try{
            token.ThrowIfCancellationRequested();
            PostWork.Phase(progress,"RIFE Vulkan · Bilder entpacken",shape.Frames,"Bilder"); PostWork.Start(progress,shape.Frames);
            // -vsync 0 with numbering from 0 yields one PNG per source frame, named like
            // 00000000.png, which is the pattern passed to RIFE.
            await MediaService.RunAsync(ff,["-y","-v","error","-i",source,"-map","0:v:0","-an","-vsync","0","-start_number","0",Path.Combine(framesIn,"%08d.png")],token);
            var sourceCount=Directory.GetFiles(framesIn,"*.png").Length;
            // A count mismatch stops the run before RIFE starts.
            if(sourceCount!=shape.Frames) throw new InvalidDataException($"RIFE: {sourceCount}/{shape.Frames} Quellbilder extrahiert.");
            if(progress is IPostProductionRealtimeProgress rp)rp.ReportStepProgress(shape.Frames);
            PostWork.End(progress);
            PostWork.Phase(progress,"RIFE Vulkan · Zwischenbilder",targetCount,"Bilder"); PostWork.Start(progress,targetCount);
            var psi=new ProcessStartInfo(exe){WorkingDirectory=exeDir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            // -n asks RIFE for exactly targetCount frames, -g 0 picks the first GPU, and -j sets 2
            // for each of its three thread fields.
            foreach(var arg in new[]{"-i",framesIn,"-o",framesOut,"-m",modelDir,"-n",targetCount.ToString(CultureInfo.InvariantCulture),
                "-f","%08d.png","-g","0","-j","2:2:2"}) psi.ArgumentList.Add(arg);
            using var process=Process.Start(psi)??throw new InvalidOperationException("RIFE Vulkan konnte nicht gestartet werden.");
            // Cancellation kills the process tree; the catch covers a process that exits between
            // the check and the kill.
            using var stop=token.Register(()=>{ try{ if(!process.HasExited) process.Kill(true);}catch(InvalidOperationException){} });
            // Draining both streams concurrently keeps RIFE from blocking on a full output pipe.
            var stdout=process.StandardOutput.ReadToEndAsync(); var stderr=process.StandardError.ReadToEndAsync();
            int last=-1;
            // Die GPU arbeitet asynchron. Der Timeline-Fortschritt kommt
            // aus der bereits bestätigten PNG-Anzahl, nicht aus Extract/Encode.
            while(!process.HasExited) {
                token.ThrowIfCancellationRequested(); var done=Directory.GetFiles(framesOut,"*.png").Length;
                if(progress is IPostProductionRealtimeProgress rps)rps.ReportStepProgress(Math.Min(done,targetCount));
                if(done!=last){ progress?.Report(new RenderProgress("RIFE Vulkan",$"GPU-Zwischenbilder: {done}/{targetCount}",(double)done/targetCount)); last=done; }
                await Task.Delay(700,token);
            }
            await process.WaitForExitAsync(token); await stdout; var err=await stderr;
            // The error message carries at most the last 2000 characters of stderr.
            if(process.ExitCode!=0) throw new InvalidOperationException("RIFE Vulkan: "+err[^Math.Min(2000,err.Length)..]);
            var actual=Directory.GetFiles(framesOut,"*.png").Length;
            // Exit code 0 is not enough on its own; the written PNG count must also match.
            if(actual!=targetCount) throw new InvalidDataException($"RIFE Vulkan erzeugte {actual} statt {targetCount} Bildern. Keine Ausgabe gespeichert.");
            if(progress is IPostProductionRealtimeProgress rpInterpolated)rpInterpolated.ReportStepProgress(targetCount);
            PostWork.End(progress); PostWork.Phase(progress,"RIFE Vulkan · Video zusammensetzen",targetCount,"Bilder"); PostWork.Start(progress,targetCount);
            // The source is input 1 only for optional audio (1:a?); video is capped at targetCount
            // frames and encoded with H.264 at CRF 17.
            await MediaService.RunAsync(ff,["-y","-v","error","-framerate","60","-start_number","0","-i",Path.Combine(framesOut,"%08d.png"),
                "-i",source,"-map","0:v:0","-map","1:a?","-frames:v",targetCount.ToString(CultureInfo.InvariantCulture),
                "-c:v","libx264","-preset","medium","-crf","17","-pix_fmt","yuv420p","-c:a","aac","-b:a","192k",
                "-movflags","+faststart",temporary],token);
            // The result must keep the source width and height, run at 60 fps, hold targetCount
            // frames and last as long as the source within a fixed tolerance.
            var result=await inspector.ShapeAsync(temporary,token);
            if(result.Frames!=targetCount || Math.Abs(result.Fps-60)>.001 || result.Width!=shape.Width || result.Height!=shape.Height ||
               Math.Abs(result.Duration-shape.Duration)>0.05666666666666667)
                throw new InvalidDataException($"RIFE-Ausgabe ungültig: {result.Frames} Bilder, {result.Fps:0.###} FPS, {result.Width}×{result.Height}, {result.Duration:0.###} s. Erwartet {targetCount} Bilder / 60 FPS.");
            // Only a verified file receives the final name.
            File.Move(temporary,final); ok=true;
            if(progress is IPostProductionRealtimeProgress rp60)rp60.ReportStepProgress(targetCount);
            PostWork.End(progress);
            return final;
        } finally{ try{if(Directory.Exists(scratch))Directory.Delete(scratch,true);}catch(IOException){} if(!ok){ try{if(File.Exists(temporary))File.Delete(temporary);}catch(IOException){} try{if(File.Exists(final))File.Delete(final);}catch(IOException){} } }
    }
}
