/*
 * Turns a finished clip into a 60 fps video at a fixed target height by running FFmpeg and the
 * RIFE and Real-ESRGAN Vulkan executables as child processes. The tools pass PNG folders to each
 * other inside a scratch directory created for each run. ProcessExternalAsync validates the inputs
 * and the source's timing, then extracts frames. It runs either interpolation followed by
 * upscaling or, on request, upscaling followed by interpolation, and checks file count and PNG
 * size after each stage. RunVulkanAsync reports progress by counting PNGs in a tool's output
 * folder. The final MP4 is written under a partial name, probed, and renamed only when it matches.
 */
using System.Diagnostics;
using System.Globalization;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>
/// Experimentelle native Windows-GPU-Kette: RIFE Vulkan erzeugt die
/// Zwischenbilder bis 60 fps, danach vergrößert Real-ESRGAN Vulkan jedes
/// Frame (wahlweise in umgekehrter Reihenfolge). Anzahl und Maße der Bilder
/// werden vor dem Encode geprüft.
/// </summary>
public sealed class RifeRealEsrganVulkanPipeline {
    /// <summary>
    /// The ffmpeg path runs every extraction and encode; both paths are handed to the inspector
    /// that reads a clip's shape.
    /// </summary>
    private readonly string ff, probe;
    public RifeRealEsrganVulkanPipeline(string ffmpeg, string ffprobe) { ff=ffmpeg; probe=ffprobe; }

    /// <summary>
    /// Returns the path of the new MP4 in renders_raw. Any failed check throws, and the finally
    /// block removes the scratch folders and any unverified output.
    /// </summary>
    public async Task<string> ProcessExternalAsync(ProjectDocument project, string source, string rifeExecutable,
        string esrganExecutable, string model, int targetHeight, IProgress<RenderProgress>? progress, CancellationToken token,
        bool upscaleBeforeRife = false, int rifeParallelism = 2) {
        if(rifeParallelism is < 2 or > 6)
            throw new ArgumentOutOfRangeException(nameof(rifeParallelism),"RIFE-Parallelisierung muss zwischen 2 und 6 liegen.");
        if(!File.Exists(source)) throw new FileNotFoundException("Quellvideo fehlt.", source);
        if(!File.Exists(rifeExecutable)) throw new FileNotFoundException("RIFE Vulkan fehlt.", rifeExecutable);
        if(!File.Exists(esrganExecutable)) throw new FileNotFoundException("Real-ESRGAN Vulkan fehlt.", esrganExecutable);
        if(model is not ("realesrgan-x4plus" or "realesr-animevideov3" or "realesrgan-x4plus-anime"))
            throw new ArgumentException("Unbekanntes Real-ESRGAN-Modell.", nameof(model));
        if(targetHeight is not (720 or 1080 or 1440 or 2160 or 4320)) throw new ArgumentOutOfRangeException(nameof(targetHeight));
        var inspector=new FaceSwitchService(ff,probe,"");
        var shape=await inspector.ShapeAsync(source,token);
        // Duration must match Frames/Fps within 0.09 s, which serves as the test for a constant
        // rate; for example, 300 frames at 30 fps must last about 10 s. Rates up to 60 fps are
        // accepted, with a small margin above.
        if(shape.Frames<2 || !double.IsFinite(shape.Fps) || shape.Fps<=0 || shape.Fps>60.001 || Math.Abs(shape.Duration-shape.Frames/shape.Fps)>.09)
            throw new InvalidDataException("Für die Vulkan-Pipeline wird eine konstante Bildrate (max. 60 fps) benötigt.");
        // Only enlarging is supported, so a 1080-line source cannot target 720.
        if(shape.Height>targetHeight)
            throw new InvalidDataException("Die Zielhöhe liegt unter der Quellhöhe.");
        // At 60 fps the frame count stays unchanged and RIFE is skipped later; otherwise
        // PostProductionTiming.OutputCount supplies the target count.
        var expectedCount=Math.Abs(shape.Fps-60)<.001 ? shape.Frames : PostProductionTiming.OutputCount(shape.Frames,shape.Fps,60);
        var esrganDir=Path.GetDirectoryName(Path.GetFullPath(esrganExecutable))!;
        var modelsDir=Path.Combine(esrganDir,"models"); var targetScaleRatio=(double)targetHeight/shape.Height;
        // Only realesr-animevideov3 chooses a factor: 1080 to 2160 gives ratio 2 and factor 2, 720
        // to 2160 gives 3, and anything above 3 gives 4. The other models always run at 4, and the
        // final encode scales down to the target height.
        var scale=model=="realesr-animevideov3" ? (targetScaleRatio<=2 ? 2 : targetScaleRatio<=3 ? 3 : 4) : 4;

        // The animevideov3 weights are looked up per factor, for example realesr-animevideov3-x2,
        // and both the .bin and .param files must sit in the models folder next to the executable.
        var modelStem=model=="realesr-animevideov3" ? model+$"-x{scale}" : model;
        if(!File.Exists(Path.Combine(modelsDir,modelStem+".bin")) || !File.Exists(Path.Combine(modelsDir,modelStem+".param")))
            throw new FileNotFoundException("Real-ESRGAN-Modell fehlt: "+modelStem);
        var rifeDir=Path.GetDirectoryName(Path.GetFullPath(rifeExecutable))!;
        var rifeModel=Path.Combine(rifeDir,"rife-v4.6");
        // The RIFE model folder is required only when interpolation will actually run.
        if(Math.Abs(shape.Fps-60)>=.001 && !Directory.Exists(rifeModel))
            throw new DirectoryNotFoundException("RIFE-Modell rife-v4.6 fehlt: "+rifeModel);
        // The same parallelism value fills all three fields, so 2 gives 2:2:2.
        var threads=$"{rifeParallelism}:{rifeParallelism}:{rifeParallelism}";

        // A fresh GUID keeps the scratch folders and output names of concurrent runs apart.
        var id=Guid.NewGuid().ToString("N");
        var scratch=Path.Combine(project.WorkDirectory("postproduction"),"rife_esrgan_direct_"+id);
        var framesIn=Path.Combine(scratch,"source"); var interpolated=Path.Combine(scratch,"interpolated"); var upscaled=Path.Combine(scratch,"upscaled");
        Directory.CreateDirectory(framesIn);Directory.CreateDirectory(interpolated);Directory.CreateDirectory(upscaled);
        var outDir=Path.Combine(project.Directory,"renders_raw"); Directory.CreateDirectory(outDir);
        // ok stays false until the verified file has been renamed; the finally block uses it to
        // decide whether to delete outputs.
        var final=Path.Combine(outDir,$"extern_realesrgan_{targetHeight}p_60fps_{id}.mp4"); var partial=final+".partial.mp4"; bool ok=false;
        try{
            PostWork.Phase(progress,"Vulkan · Quellbilder entpacken",shape.Frames,"Bilder"); PostWork.Start(progress,shape.Frames);
            // -vsync 0 writes each decoded frame once, and numbering from 00000000.png matches the
            // pattern that the RIFE call and the final encode read.
            await MediaService.RunAsync(ff,["-y","-v","error","-i",source,"-map","0:v:0","-an","-vsync","0","-start_number","0",Path.Combine(framesIn,"%08d.png")],token);
            // Comparing with the probed frame count catches extraction that dropped or added
            // frames before any GPU time is spent.
            EnsureCount(framesIn,shape.Frames,"Quellbilder");
            if(progress is IPostProductionRealtimeProgress rp)rp.ReportStepProgress(shape.Frames);
            PostWork.End(progress);
            string upscaledFolder;
            // This order needs a source below 60 fps; at 60 fps the else branch only upscales.
            if(upscaleBeforeRife && Math.Abs(shape.Fps-60)>=.001) {
                PostWork.Phase(progress,$"Real-ESRGAN Vulkan · {model} · zuerst {shape.Frames} Originalbilder",shape.Frames,"Bilder"); PostWork.Start(progress,shape.Frames);
                await RunVulkanAsync(esrganExecutable,esrganDir,["-i",framesIn,"-o",upscaled,"-m",modelsDir,"-n",model,"-s",scale.ToString(CultureInfo.InvariantCulture),"-f","png"],upscaled,shape.Frames,"Real-ESRGAN Vulkan",progress,token);
                EnsureCount(upscaled,shape.Frames,"hochskalierte Originalbilder");
                ValidatePngDimensions(upscaled,shape.Width*scale,shape.Height*scale);
                PostWork.End(progress);
                PostWork.Phase(progress,$"RIFE Vulkan · 4K-Zwischenbilder · {threads} Threads",expectedCount,"Bilder"); PostWork.Start(progress,expectedCount);
                // RIFE reads the enlarged frames and writes exactly expectedCount frames; -g 0
                // selects the first GPU.
                await RunVulkanAsync(rifeExecutable,rifeDir,["-i",upscaled,"-o",interpolated,"-m",rifeModel,"-n",expectedCount.ToString(CultureInfo.InvariantCulture),"-f","%08d.png","-g","0","-j",threads],interpolated,expectedCount,"RIFE Vulkan 4K",progress,token);
                EnsureCount(interpolated,expectedCount,"RIFE-4K-Zwischenbilder");
                // Because interpolation ran on enlarged frames, its output is checked against the
                // upscaled size.
                ValidatePngDimensions(interpolated,shape.Width*scale,shape.Height*scale);
                PostWork.End(progress); upscaledFolder=interpolated;
            } else {
                // Starts from the extracted frames, so a 60 fps source goes straight to upscaling.
                var animationFolder=framesIn;
                if(Math.Abs(shape.Fps-60)>=.001) {
                    PostWork.Phase(progress,$"RIFE Vulkan · Zwischenbilder · {threads} Threads",expectedCount,"Bilder"); PostWork.Start(progress,expectedCount);
                    await RunVulkanAsync(rifeExecutable,rifeDir,["-i",framesIn,"-o",interpolated,"-m",rifeModel,"-n",expectedCount.ToString(CultureInfo.InvariantCulture),"-f","%08d.png","-g","0","-j",threads],interpolated,expectedCount,"RIFE Vulkan",progress,token);
                    EnsureCount(interpolated,expectedCount,"RIFE-Zwischenbilder"); PostWork.End(progress); animationFolder=interpolated;
                }
                PostWork.Phase(progress,"Real-ESRGAN Vulkan · "+model,expectedCount,"Bilder"); PostWork.Start(progress,expectedCount);
                // Real-ESRGAN upscales whichever folder the previous step left and writes PNG
                // output into the upscaled folder.
                await RunVulkanAsync(esrganExecutable,esrganDir,["-i",animationFolder,"-o",upscaled,"-m",modelsDir,"-n",model,"-s",scale.ToString(CultureInfo.InvariantCulture),"-f","png"],upscaled,expectedCount,"Real-ESRGAN Vulkan",progress,token);
                EnsureCount(upscaled,expectedCount,"hochskalierte Bilder"); ValidatePngDimensions(upscaled,shape.Width*scale,shape.Height*scale); PostWork.End(progress); upscaledFolder=upscaled;
            }
            PostWork.Phase(progress,"4K/60fps · Endvideo kodieren",expectedCount,"Bilder"); PostWork.Start(progress,expectedCount);
            // Width follows the source aspect ratio, rounded to an even number with a floor of 2:
            // 1920×1080 to 2160 gives 3840, and 640×480 to 720 gives 960.
            var width=Math.Max(2,(int)Math.Round((double)shape.Width/shape.Height*targetHeight/2)*2);
            // Input 0 is the PNG sequence at 60 fps; input 1 is the source, used only for its
            // audio, and 1:a? lets a silent source pass without error.
            var args=new List<string>{"-y","-v","error","-framerate","60","-start_number","0","-i",Path.Combine(upscaledFolder,"%08d.png"),"-i",source,"-map","0:v:0","-map","1:a?"};
            // Lanczos brings frames from the upscaler's size to the exact target, for example x4
            // frames of a 1080 source (4320 lines) down to 2160; setsar=1 sets square pixels.
            args.AddRange(["-vf",$"scale={width}:{targetHeight}:flags=lanczos,setsar=1"]);
            // -frames:v caps the encode at the expected count. A 4320-line target uses H.265 and
            // lower heights use H.264, both at CRF 18 with AAC audio and faststart.
            args.AddRange([
                "-frames:v",expectedCount.ToString(CultureInfo.InvariantCulture),
                "-c:v",targetHeight>=4320 ? "libx265" : "libx264","-preset",
                "medium","-crf","18","-pix_fmt","yuv420p","-c:a","aac","-b:a","192k","-movflags","+faststart"]);
            if(targetHeight>=4320) args.AddRange(["-tag:v","hvc1"]);
            args.Add(partial);
            await MediaService.RunAsync(ff,args,token);
            // The encoded file is probed again and must match width, height, 60 fps, the expected
            // frame count and the source duration within a fixed tolerance before it is kept.
            var s=await inspector.ShapeAsync(partial,token);
            if(s.Width!=width || s.Height!=targetHeight ||
               Math.Abs(s.Fps-60)>.001 || s.Frames!=expectedCount || Math.Abs(s.Duration-shape.Duration)>0.05666666666666667)
                throw new InvalidDataException($"4K/60fps-Prüfung fehlgeschlagen: {s.Width}×{s.Height}, {s.Fps:0.###} FPS, {s.Frames} Frames statt {width}×{targetHeight}, 60 FPS, {expectedCount} Frames.");

            // Because the rename happens only after verification, a file under the final name
            // exists only for output that passed every check.
            File.Move(partial, final); ok=true;
            if(progress is IPostProductionRealtimeProgress rp4k)rp4k.ReportStepProgress(expectedCount);
            PostWork.End(progress);
            return final;
        } finally{
            // Scratch removal runs on success, failure and cancellation; IO and access errors are
            // swallowed so they do not replace the exception already in flight.
            try{if(Directory.Exists(scratch))Directory.Delete(scratch,true);}catch(IOException){}catch(UnauthorizedAccessException){}
            // On failure both the partial and the final path are deleted.
            if(!ok){ try{if(File.Exists(partial))File.Delete(partial);}catch(IOException){} try{if(File.Exists(final))File.Delete(final);}catch(IOException){} }
        }
    }

    /// <summary>
    /// Counts only PNG files, so files of other types are ignored; any mismatch throws before later
    /// stages run.
    /// </summary>
    internal static void EnsureCount(string folder, int expected, string label) {
        var count=Directory.GetFiles(folder,"*.png").Length;
        if(count!=expected) throw new InvalidDataException($"{label}: {count}/{expected} Bilder. Keine Ausgabe übernommen.");
    }

    internal static void ValidatePngDimensions(string folder, int width, int height) {
        // Reads the first 24 bytes of each PNG. It compares an 8-byte signature at offset 0 and a
        // 4-byte chunk tag at offset 12, then reads width and height as big-endian 32-bit integers
        // at offsets 16 and 20. A short read also fails, and no image is decoded.
        var header=new byte[24];
        foreach(var file in Directory.EnumerateFiles(folder,"*.png")) {
            using var stream=File.OpenRead(file);
            if(stream.Read(header)!=24 || !header.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}) ||
               !header.AsSpan(12,4).SequenceEqual(new byte[]{73,72,68,82}) ||
               System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16,4))!=width ||
               System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20,4))!=height)
                throw new InvalidDataException("Real-ESRGAN-Bildformat ungültig: "+Path.GetFileName(file));
        }
    }

    /// <summary>
    /// Runs one GPU tool to completion while polling its output folder, so progress reflects PNGs
    /// actually written rather than anything the tool prints.
    /// </summary>
    internal static async Task RunVulkanAsync(string executable, string workingDirectory,
        IEnumerable<string> arguments, string outputFolder, int total, string stage,
        IProgress<RenderProgress>? progress, CancellationToken token) {
        var psi=new ProcessStartInfo(Path.GetFullPath(executable)){WorkingDirectory=workingDirectory,UseShellExecute=false,
            CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // ArgumentList passes each path as a separate argument, so folders with spaces need no
        // quoting.
        foreach(var arg in arguments) psi.ArgumentList.Add(arg);
        using var process=Process.Start(psi)??throw new InvalidOperationException(stage+" konnte nicht starten.");
        // Cancellation kills the whole process tree; the catch covers a process that ends between
        // the check and the kill.
        using var stop=token.Register(()=>{ try{ if(!process.HasExited) process.Kill(true);}catch(InvalidOperationException){} });
        // Both redirected streams are drained concurrently so the tool cannot stall on a full
        // output pipe.
        var stdout=process.StandardOutput.ReadToEndAsync(); var stderr=process.StandardError.ReadToEndAsync();
        int last=-1;
        while(!process.HasExited) {
            token.ThrowIfCancellationRequested();
            // The PNG count is sent to the realtime sink capped at total, while a Report is raised
            // only when the count changes between polls 800 ms apart.
            var done=Directory.GetFiles(outputFolder,"*.png").Length;
            if(progress is IPostProductionRealtimeProgress rp)rp.ReportStepProgress(Math.Min(done,total));
            if(done!=last) { progress?.Report(new RenderProgress(stage,$"GPU-Bilder: {done}/{total}",(double)done/total)); last=done; }
            await Task.Delay(800,token);
        }
        await process.WaitForExitAsync(token);
        await Task.WhenAll(stdout,stderr);
        // A non-zero exit throws with at most the last 2000 characters of stderr.
        if(process.ExitCode!=0) throw new InvalidOperationException(stage+": "+(await stderr)[^Math.Min(2000,(await stderr).Length)..]);
        // On success the step is reported as fully done, even if the last poll saw fewer files.
        if(progress is IPostProductionRealtimeProgress rpDone)rpDone.ReportStepProgress(total);
    }
}
