/*
 * Generates music by sending node graphs to a ComfyUI server that runs ACE-Step, and joins two
 * audio files with a transition piece. GenerateAsync validates a request, builds one graph per
 * variant, runs it and converts the returned audio to 16-bit WAV. GenerateBridgeAsync measures
 * both songs from PCM that FFmpeg decodes: silent edges, fades, tempo, beat phase and key. By
 * default it tempo-ramps and crossfades the original tails. In the experimental mode it asks the
 * captioner node to describe both joins, repaints the silent middle of a context file and scores
 * each draft by level, onsets, spectrum, chroma, tempo and closeness to the seed. The last
 * captioner result is cached in static state under a lock, and server capabilities are always read
 * through ObjectInfoAsync before any graph is built.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Application;
namespace DravaFen.Infrastructure;
/// <summary>
/// comfyUrl is the server address given to every ComfyClient this class opens, and ffmpeg is the
/// executable that every decode, filter and render step in this class runs.
/// </summary>
public sealed class MusicGenerationService(string comfyUrl, string ffmpeg)
{
    private const string AnalysisNode = "DravaFenMusicAnalysis";
    private const string CaptionModel = "ACE-Music/acestep-captioner";
    /// <summary>
    /// Guards lastAnalysis, which is static and so shared by all instances of the service, as well
    /// as by concurrent bridge analyses.
    /// </summary>
    private static readonly object AnalysisLock = new();
    /// <summary>
    /// A cache of exactly one entry: the descriptions from the most recent successful captioner
    /// run. They are reused only when server, both file identities and both context times are equal
    /// to those in the stored key.
    /// </summary>
    private static (AnalysisIdentity Key, string First, string Second)? lastAnalysis;
    /// <summary>
    /// Formats numbers with the invariant culture, up to eight decimals and no trailing zeros, so
    /// FFmpeg filter strings always use '.' as the decimal separator. For example, 2.5 becomes
    /// "2.5", 3.0 becomes "3" and 0.123456789 becomes "0.12345679".
    /// </summary>
    private static string N(double n) => n.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Checks that the server offers every node the repaint bridge needs, and throws
    /// InvalidDataException before any audio work begins. Only the repaint node check has its own
    /// message, which names the optional extension.
    /// </summary>
    private static void RequireBridgeNodes(JsonObject info)
    {
        RequireNodes(info, "LoadAudio", "VAEEncodeAudio");
        RequireMusicAnalysisNode(info);
        if (info["AceStep15RepaintConditioning"] is null)
            throw new InvalidDataException("Für den Zwischenstück-Füller fehlt AceStep15RepaintConditioning. Optionale Erweiterung: https://github.com/yipeeka/ComfyUI-ACE-Step – unter custom_nodes installieren und Comfy neu starten. Die normalen Musik- und Videorenderer brauchen diese Erweiterung nicht.");
    }
    /// <summary>
    /// Turns a normal music graph into a repaint graph. LoadAudio (11) feeds the uploaded context
    /// into VAEEncodeAudio (12). Node 13 conditions the model on that latent between the two
    /// fractions, and the KSampler (6) is rewired to node 13's model and positive outputs. Example:
    /// Seconds 30, start 12 and end 20 give repainting_start 0.4 and repainting_end 0.667. The
    /// caller still has to point latent_image at node 12 and set denoise.
    /// </summary>
    public static JsonObject BuildBridgeGraph(MusicRequest request, MusicModels models, long seed, string prefix, string uploadedContext, double start, double end)
    {
        // The window must lie strictly inside the clip, so that some reference audio stays on both
        // sides. With start at 0 or end at Seconds, the exception is thrown.
        if (start <= 0 || end <= start || end >= request.Seconds) throw new ArgumentException("Ungültiges Zeitfenster für den Übergang.");
        var graph = BuildMusicGraph(request, models, seed, prefix);
        // Audio-code generation is turned off, because the rhythm comes from the encoded source
        // latent and not from codes the text encoder would sample.
        graph["2"]!["inputs"]!["generate_audio_codes"] = false;
        graph["11"] = Node("LoadAudio", new JsonObject{ ["audio"] = uploadedContext });
        // Quality graphs load their VAE separately in node 10. Otherwise the checkpoint loader's
        // third output (index 2) is used, the same choice BuildMusicGraph makes for its reference
        // encoder.
        graph["12"] = Node("VAEEncodeAudio", new JsonObject{ ["audio"] = Link("11"), ["vae"] = request.HighQuality ? Link("10") : Link("1",2) });
        graph["13"] = Node("AceStep15RepaintConditioning", new JsonObject{ ["model"] = Link("4"), ["conditioning"] = Link("2"), ["source_latent"] = Link("12"), ["repainting_start"] = start / request.Seconds, ["repainting_end"] = end / request.Seconds });
        graph["6"]!["inputs"]!["model"] = Link("13"); graph["6"]!["inputs"]!["positive"] = Link("13",1);
        return graph;
    }
    /// <summary>
    /// Measurement has to run first, because the captioner clips are cut at the context times it
    /// finds.
    /// </summary>
    public async Task<MusicBridgeAnalysis> AnalyzeBridgeAsync(string a, string b, string ffprobe, CancellationToken token, IProgress<RenderProgress>? progress = null)
    {
        var measured = await MeasureBridgeAsync(a, b, ffprobe, token);
        return await DescribeBridgeMusicAsync(a, b, measured, progress, token);
    }
    /// <summary>
    /// Finds A's last sustained music by scanning backwards and B's first by scanning forwards. It
    /// then analyses up to 24 s of A that end at A's context time, and up to 24 s of B that start
    /// at B's context time. Boundary data is copied onto the draft endpoints with 'with', so tempo
    /// and key come from audio next to the join.
    /// </summary>
    private async Task<MusicBridgeAnalysis> MeasureBridgeAsync(string a, string b, string ffprobe, CancellationToken token)
    {
        if (!File.Exists(a) || !File.Exists(b)) throw new FileNotFoundException("Bitte beide Audiodateien auswählen.");
        var media = new MediaService(ffmpeg, ffprobe);
        double da = await media.DurationAsync(a, token), db = await media.DurationAsync(b, token);
        // NaN or infinite durations, and any file shorter than 3 s, are rejected, because the
        // boundary search later needs at least 3 s of music left on each side.
        if (!double.IsFinite(da) || !double.IsFinite(db) || da < 3 || db < 3) throw new InvalidDataException("Beide Titel müssen mindestens 3 Sekunden lang sein.");
        var end = await FindBridgeBoundary(a, da, true, token); var start = await FindBridgeBoundary(b, db, false, token);
        // The window for A ends exactly at its context time. Example: context 30 s gives the
        // window 6–30 s, and context 10 s gives 0–10 s. Because the length is passed as
        // end.Context - contextStart, the window never crosses into A's trailing silence.
        double contextStart = Math.Max(0, end.Context - 24);
        var firstDraft = await AnalyzeEndpoint(a, da, contextStart, token, end.Context - contextStart, true);
        var secondDraft = await AnalyzeEndpoint(b, db, start.Context, token, Math.Min(24, db - start.Context));
        var first = firstDraft with { JoinTime = end.Join, ContextTime = end.Context, RemovedSilence = end.Removed, FadeSeconds = end.FadeSeconds };
        var second = secondDraft with { JoinTime = start.Join, ContextTime = start.Context, RemovedSilence = start.Removed, FadeSeconds = start.FadeSeconds };
        return new MusicBridgeAnalysis(first, second);
    }
    /// <summary>
    /// Decodes the given window as mono 16-bit PCM at 12 kHz. It derives a coarse tempo from
    /// energy-flux autocorrelation, a finer tempo and beat anchor from EstimateBridgeRhythm, a key
    /// from a pitch-class histogram, and a peak level. outgoing only chooses which end of the
    /// window the rhythm phase is measured at.
    /// </summary>
    private async Task<MusicEndpoint> AnalyzeEndpoint(string source, double duration, double start, CancellationToken token, double length = 24, bool outgoing = false)
    {
        byte[] raw = await MediaService.RunAsync(ffmpeg, ["-v","error","-ss",N(start),"-i",source,"-t",N(length),"-vn","-ac","1","-ar",12000.ToString(CultureInfo.InvariantCulture),"-f","s16le","-"], token);
        // Each little-endian 16-bit sample is divided by 32768, which maps it into [-1, 1). The
        // absolute peak is kept for the peak dBFS in the result.
        var x = new double[raw.Length/2]; double peak=0; for(int i=0;i<x.Length;i++){x[i]=BitConverter.ToInt16(raw,i*2)/32768.0;peak=Math.Max(peak,Math.Abs(x[i]));}
        // A hop of 120 samples at 12 kHz gives 100 frames per second. Each frame stores log(1 +
        // 100·RMS), which compresses loud passages so the rises between frames drive the tempo
        // search.
        const int hop=120; var energy=new double[x.Length/hop]; for(int f=0;f<energy.Length;f++){double s=0;for(int j=0;j<hop;j++){double v=x[f*hop+j];s+=v*v;}energy[f]=Math.Log(1+100*Math.Sqrt(s/hop));}
        // Only positive energy changes count as onset flux, so decays do not create false beats.
        // Frame 0 stays at zero.
        var flux=new double[energy.Length]; for(int f=1;f<energy.Length;f++)flux[f]=Math.Max(0,energy[f]-energy[f-1]);
        // denominator is the flux variance times the frame count. Dividing by it makes the
        // autocorrelation a correlation coefficient, so a fixed threshold works at any loudness.
        double mean=flux.Length==0?0:flux.Average(), denominator=flux.Sum(v=>(v-mean)*(v-mean)); int? bpm=null; double best=0;
        // Lags of 33–100 frames at 100 frames per second map through 6000/lag to about 182–60 BPM.
        // Example: lag 50 gives 120 BPM. A lag must also be under a third of the flux length, so
        // at least three periods fit. Only a strictly higher correlation replaces the current
        // best.
        for(int lag=33;lag<=100&&lag<flux.Length/3;lag++){double num=0;for(int n=lag;n<flux.Length;n++)num+=(flux[n]-mean)*(flux[n-lag]-mean);num/=Math.Max(1e-10,denominator); if(num>best){best=num;bpm=(int)Math.Round(6000.0/lag);} }
        // With weak periodicity (correlation below 0.12), the coarse tempo is treated as unknown
        // rather than guessed.
        if(best<.12)bpm=null;
        var rhythm=EstimateBridgeRhythm(x,12000,hop,start,outgoing,token);
        // PreciseBpm keeps the fractional tempo from the finer estimator, which later ramps use.
        // The result's integer Bpm is that same tempo rounded, so PlanBridgeTiming can work with
        // whole numbers.
        double? preciseBpm=rhythm?.Bpm ?? bpm;
        if(rhythm is not null) bpm=(int)Math.Round(rhythm.Bpm);
        // The rhythm estimator's phase is preferred as the beat anchor. Only when it gave nothing,
        // and the coarse tempo survived, are the flux frames folded by the coarse beat instead.
        double? beatAnchor=rhythm?.Anchor; if(rhythm is null && bpm is int coarse) beatAnchor=EstimateBridgeBeatAnchor(flux,start,100,coarse);
        var chroma=new double[12]; const int size=4096;
        // Hann windows of 4096 samples with 50 % overlap are used, and each bin is about 2.93 Hz
        // wide. Bins from 18 (about 53 Hz) up to 2200 Hz add the square root of their magnitude to
        // a pitch class, but only within 0.32 semitone of an equal-tempered pitch. Example: 440 Hz
        // gives MIDI 69, which is class 9 (A). The double modulo keeps the class non-negative for
        // pitches below MIDI 0.
        for(int offset=0;offset+size<=x.Length;offset+=size/2){token.ThrowIfCancellationRequested();var z=new Complex[size];for(int n=0;n<size;n++)z[n]=x[offset+n]*(.5-.5*Math.Cos(2*Math.PI*n/(size-1)));Fft(z);for(int k=18;k<2048;k++){double fr=k*12000.0/size;if(fr>=2200)break;double midi=69+12*Math.Log2(fr/440);int nearest=(int)Math.Round(midi);if(Math.Abs(midi-nearest)<.32)chroma[((nearest%12)+12)%12]+=Math.Sqrt(z[k].Magnitude);} }
        // The peak is floored at 1e-8, so silence reports -160 dBFS instead of negative infinity.
        return new(duration,bpm,EstimateKey(chroma),20*Math.Log10(Math.Max(1e-8,peak))){ BeatAnchor=beatAnchor, PreciseBpm=preciseBpm };
    }
    /// <summary>
    /// Iterative in-place radix-2 forward FFT without normalisation. The length must be a power of
    /// two; every caller passes 512, 1024, 2048 or 4096. The first loop puts the elements into
    /// bit-reversed order. The second loop does the butterflies with the twiddle factor
    /// e^(-2πi/len), which doubles the block size on each pass.
    /// </summary>
    private static void Fft(Complex[] v)
    {
        for(int i=1,j=0;i<v.Length;i++){int bit=v.Length>>1;for(;(j&bit)!=0;bit>>=1)j^=bit;j^=bit;if(i<j)(v[i],v[j])=(v[j],v[i]);}
        for(int len=2;len<=v.Length;len<<=1){var w=Complex.FromPolarCoordinates(1,-2*Math.PI/len);for(int i=0;i<v.Length;i+=len){var p=Complex.One;for(int j=0;j<len/2;j++){var a=v[i+j];var b=v[i+j+len/2]*p;v[i+j]=a+b;v[i+j+len/2]=a-b;p*=w;}}}
    }
    /// <summary>
    /// Tries all 12 roots against a major and a minor weight template. c[(k+i)%12] rotates the
    /// chroma so that root k lines up with template index 0, and a Pearson correlation is computed.
    /// The best of the 24 wins, but a best correlation under 0.25, or an all-zero chroma, returns
    /// "unknown".
    /// </summary>
    private static string EstimateKey(double[] c)
    {
        if(c.Sum()<1e-6)return "unknown";
        string[] names={"C","C#","D","D#","E","F","F#","G","G#","A","A#","B"};
        double[] major={6.35,2.23,3.48,2.33,4.38,4.09,2.52,5.19,2.39,3.66,2.29,2.88};
        double[] minor={6.33,2.68,3.52,5.38,2.60,3.53,2.54,4.75,3.98,2.69,3.34,3.17};
        double best=double.NegativeInfinity;string result="unknown";
        foreach(var profile in new[]{major,minor}){double cm=c.Average(),pm=profile.Average();for(int k=0;k<12;k++){double sc=0,sp=0,ss=0;for(int i=0;i<12;i++){double a=c[(k+i)%12]-cm,b=profile[i]-pm;sc+=a*b;sp+=a*a;ss+=b*b;}double correlation=sc/Math.Max(1e-9,Math.Sqrt(sp*ss));if(correlation>best){best=correlation;result=names[k]+(profile==major?" major":" minor");}}}
        return best>=.25?result:"unknown";
    }
    /// <summary>
    /// Seconds must be 1–120. Unless the experimental composition flag is set, the work goes to
    /// GenerateOriginalBridgeAsync, which needs no ComfyUI nodes. The composition path checks
    /// models and nodes before it analyses anything, so a server that lacks them fails before any
    /// FFmpeg work is done.
    /// </summary>
    public async Task GenerateBridgeAsync(MusicBridgeRequest r, string directory, string ffprobe, Action<string> completed, IProgress<RenderProgress>? progress, CancellationToken token, Action<MusicBridgeAnalysis>? analyzed = null)
    {
        if (r.Seconds is < 1 or > 120) throw new ArgumentException("Zwischenstück: 1–120 Sekunden.");
        if(!r.ExperimentalAiComposition) {await GenerateOriginalBridgeAsync(r,directory,ffprobe,completed,progress,token,analyzed);return;}
        Directory.CreateDirectory(directory);
        using var client=new ComfyClient(comfyUrl);var info=await client.ObjectInfoAsync(token);var models=ResolveModels(info,r.HighQuality);RequireBridgeNodes(info);
        progress?.Report(new RenderProgress("ACE-Step","Musikalische Analyse der beiden Anschlüsse …"));
        var analysis=await AnalyzeBridgeAsync(r.First,r.Second,ffprobe,token,progress);analyzed?.Invoke(analysis);
        // This path cuts both songs at their context times and not at JoinTime. The final mix then
        // continues exactly from the reference audio the model was conditioned on.
        double firstContext=analysis.First.ContextTime;double secondContext=analysis.Second.ContextTime;
        double firstJoin=firstContext;double secondJoin=secondContext;
        // Tolerance is clamped to 0–50 %, both here and in the adjustment below, so both code
        // paths get the same length window.
        var timing=PlanBridgeTiming(r.Seconds,Math.Clamp(r.TolerancePercent,0,50),analysis.First.Bpm,analysis.Second.Bpm);
        double gap=timing.Seconds;double bpmA=timing.BpmA,bpmB=timing.BpmB;
        // The planned integer tempos are scaled by precise/rounded. Example: precise 121.4,
        // rounded 121 and planned 121 give 121.4. If B was halved from 240 to 120 with a precise
        // 239.6, it becomes 119.8. The gap keeps its beat count at the mean precise tempo (8 s at
        // 120 with a mean of 121 gives 7.934 s). The new gap is used only when tolerance is above
        // zero and the result stays inside the window. Without both tempos, both sides use the
        // known one, or 120.
        if(analysis.First.Bpm is int outDraft&&analysis.Second.Bpm is int inDraft){bpmA=(analysis.First.PreciseBpm??outDraft)*timing.BpmA/outDraft;bpmB=(analysis.Second.PreciseBpm??inDraft)*timing.BpmB/inDraft;double adjusted=gap*timing.Bpm/((bpmA+bpmB)/2);int tolerance=Math.Clamp(r.TolerancePercent,0,50);if(tolerance>0&&adjusted>=Math.Max(1,r.Seconds*(1-tolerance/100.0))&&adjusted<=Math.Min(120,r.Seconds*(1+tolerance/100.0)))gap=adjusted;}
        else{double fixedBpm=analysis.First.Bpm??analysis.Second.Bpm??120;bpmA=bpmB=fixedBpm;}
        // The constant tempo given to the model. The tempo warp later bends the output from bpmA
        // through this value to bpmB.
        double nominal=(bpmA+bpmB)/2;
        // At most 16 whole seconds of A before its context are used. B's limit is one second less
        // than its whole remaining seconds, capped at 15, which keeps the trim from reading past
        // B's end.
        int left=Math.Min(16,(int)Math.Floor(firstContext));double remaining=analysis.Second.Duration-secondContext;int rightLimit=Math.Min(15,(int)Math.Floor(remaining)-1);
        // total is rounded up so ACE-Step gets a whole number of seconds, and B's reference
        // absorbs the fraction. Example: left 16, gap 7.934 and rightLimit 15 give total
        // ceil(38.934) = 39 and right 15.066. The 1e-8 stops a sum like 39.0000000001 from
        // becoming 40.
        int total=(int)Math.Ceiling(left+gap+rightLimit-1e-8);double right=total-left-gap;
        // left of at least 1 s needs at least one whole second of A before the context. right must
        // stay positive and inside B's remaining audio.
        if(left<1||right<1||right>remaining+1e-6) throw new InvalidDataException("Zu wenig Musik für beide Anschlussreferenzen.");
        if(total<10) throw new InvalidDataException("Die beiden Titel sind zusammen zu kurz für ACE-Step.");
        // Every intermediate file goes into this per-run folder, which the finally block deletes.
        // Its GUID also names the output files and the first prompt.
        string id=Guid.NewGuid().ToString("D");var temp=Path.Combine(directory,"bridge_work_"+id);Directory.CreateDirectory(temp);
        string result=Path.Combine(directory,"Zwischenstueck_Komponiert_"+id[..8]+".wav");
        string full=Path.Combine(directory,"Verbundene_Titel_Komponiert_"+id[..8]+".wav");
        try
        {
            // The level log sits next to the result. If the draft is not accepted, the result gets
            // a different name, so the log is copied to match that name at the end.
            string logPath=Path.ChangeExtension(result,".levels.log");
            string timingLog=$"Ziel {r.Seconds} s (±{r.TolerancePercent} %), tatsächlicher Übergang {N(gap)} s; Tempo {N(bpmA)} → {N(bpmB)} BPM; KI-Arbeitstempo {N(nominal)} BPM. Die Tempo-Kurve wird nach dem Komponieren angewendet.";
            string detected=$"Stille A Ende: {N(analysis.First.RemovedSilence)} s; B Anfang: {N(analysis.Second.RemovedSilence)} s; Neu zu gestaltende Fades A {N(analysis.First.FadeSeconds)} s, B {N(analysis.Second.FadeSeconds)} s; Schnitt A: {N(firstJoin)} s; B: {N(secondJoin)} s; aktive Referenzen A Ende {N(firstContext)} s, B Anfang {N(secondContext)} s.";
            progress?.Report(new RenderProgress("ACE-Step",timingLog+" "+detected));
            await File.WriteAllTextAsync(logPath,timingLog+Environment.NewLine+detected+Environment.NewLine+"ACE-Step Captioner – tatsächliche Audioanalyse:"+Environment.NewLine+"A: "+analysis.First.MusicDescription+Environment.NewLine+"B: "+analysis.Second.MusicDescription+Environment.NewLine,token);
            string context=Path.Combine(temp,"context.wav");
            // Builds the context file at 48 kHz stereo: left seconds of A ending at its context
            // time, then gap seconds of digital silence, then right seconds of B from its context
            // time. apad followed by atrim gives every part its exact length even when a source
            // runs out early. The repaint window in the graph depends on those exact lengths.
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y",
                "-ss",N(firstContext-left),"-i",r.First,"-ss",N(secondContext),"-i",r.Second,"-f","lavfi","-t",N(gap),"-i","anullsrc=r=48000:cl=stereo",
                "-filter_complex",$"[0:a]aresample=48000,aformat=channel_layouts=stereo,apad,atrim=duration={left},asetpts=PTS-STARTPTS[a];"+$"[1:a]aresample=48000,aformat=channel_layouts=stereo,apad,atrim=duration={N(right)},asetpts=PTS-STARTPTS[b];"+$"[a][2:a][b]concat=n=3:v=0:a=1[out]",
                "-map","[out]","-c:a","pcm_s16le",context],token);
            // The captioner descriptions lead the prompt. BuildAnalyzedBridgeStyle throws if
            // either one is empty, so this line also ensures the analysis finished.
            string style=BuildAnalyzedBridgeStyle(analysis,r.Style)+", NEW composed instrumental bridge, develop actual motifs of the outgoing phrase into the incoming phrase, continuous full musical arrangement, maintain the actual instruments and harmony, no isolated notes, no long pauses, no fade to silence, no vocals";
            style+=", steady working tempo "+N(nominal)+" BPM throughout, coherent phrasing, begin with A's actual melodic motif, evolve through shared harmonic tones, end with B's introductory motif";
            if(analysis.First.Key!="unknown")style+=", outgoing key "+analysis.First.Key;
            if(analysis.Second.Key!="unknown")style+=", incoming key "+analysis.Second.Key;
            // keyscale must be one of the server's own choices. The order tried is A's key, then
            // B's key, then "A minor", then the first choice listed. If the server lists no
            // choices at all, First throws.
            var validKeys=ComfyModelCatalog.Choices(info,"TextEncodeAceStepAudio1.5","keyscale");string key=validKeys.Contains(analysis.First.Key)?analysis.First.Key:validKeys.Contains(analysis.Second.Key)?analysis.Second.Key:validKeys.Contains("A minor")?"A minor":validKeys.First();
            var request=new MusicRequest("Zwischenstück",style,"","","de",key,(int)Math.Round(nominal),total,1,true){HighQuality=r.HighQuality};
            // The phrase measured at each join is half the gap plus one second, clamped to 2.5–8 s
            // and limited by the available reference. Example: a gap of 8 gives 5 s, and a gap of
            // 2 gives 2.5 s.
            double localA=Math.Min(left,Math.Clamp(gap/2+1,2.5,8));
            double localB=Math.Min(right,Math.Clamp(gap/2+1,2.5,8));
            double localAStart=left-localA;
            var outLevel=await MeasureBridgeLevel(context,localAStart,localA,token);
            var inLevel=await MeasureBridgeLevel(context,left+gap,localB,token);
            await File.AppendAllTextAsync(logPath,$"Unmittelbare Anschlussphrase A: {N(localA)} s, RMS {N(outLevel.RmsDb)} dBFS, aktiv {N(outLevel.ActiveFraction*100)} %; Unmittelbare Anschlussphrase B: {N(localB)} s, RMS {N(inLevel.RmsDb)} dBFS, aktiv {N(inLevel.ActiveFraction*100)} %."+Environment.NewLine,token);
            // If less than a quarter of either phrase is above -48 dB (the quiet-window threshold
            // in MeasureBridgeLevel), silence detection left too little music to condition on, and
            // the run stops after the levels are logged.
            if(outLevel.ActiveFraction<.25 || inLevel.ActiveFraction<.25) throw new InvalidDataException("Nach der Stille-Erkennung ist einer der Musikanschlüsse noch zu leise. Pegelprotokoll: "+logPath);
            var activeDbs=new[] { outLevel,inLevel }.Where(v=>v.ActiveFraction>0).Select(v=>v.ActiveRmsDb).ToArray();
            // The loudness target is the mean active RMS of the two phrases, or -20 dB when
            // neither has any active window, clamped to between -30 and -10 dBFS. IsUsableBridge
            // later measures drafts against this value.
            double targetDb=Math.Clamp(activeDbs.Length==0?-20:activeDbs.Average(),-30,-10);
            int changesA=await CountBridgeChanges(context,localAStart,localA,token);int changesB=await CountBridgeChanges(context,left+gap,localB,token);
            double incomingDensity=(changesA+changesB)/(localA+localB);
            // A minimum number of onsets is required only for gaps of 5 s or more, when the
            // references average at least 0.65 onsets per second. Example: 10 onsets over 10 s
            // give density 1, and a gap of 8 then needs ceil(8·min(1, 0.4)) = 4.
            int minimumChanges=gap>=5 && incomingDensity>=.65 ? (int)Math.Ceiling(gap*Math.Min(1,incomingDensity*.4)) : 0;
            await File.AppendAllTextAsync(logPath,$"Musikalische Aktivität A {changesA}, B {changesB}; Mindeständerungen im Übergang {minimumChanges}."+Environment.NewLine,token);
            // Band and chroma profiles of both phrases, which CompareBridgeAudio compares each
            // draft against.
            var profileA=await ReadBridgeProfile(context,localAStart,localA,token);var profileB=await ReadBridgeProfile(context,left+gap,localB,token);
            // Builds gap seconds of audio: A's tail and B's head, stretched to the working tempo
            // and crossfaded. It serves as the starting material and as the reference for
            // detecting copies.
            var seed=await BuildReferenceSeedAsync(context,left,gap,right,bpmA,bpmB,nominal,temp,ffprobe,token);
            var chords=await BuildBridgeChordHintsAsync(seed,gap,nominal,token);
            // Chord hints are added to the style only when at least one window had a clear triad.
            // They are also logged, so the prompt can be rebuilt from the log.
            if(!string.IsNullOrEmpty(chords)){request=request with{Style=request.Style+", estimated reference harmonic progression in order: "+chords+", develop a new connecting phrase using these harmonic anchors"};await File.AppendAllTextAsync(logPath,"Harmonische Anker (Schätzwerte aus Originalaudio): "+chords+Environment.NewLine,token);}
            string filledContext=Path.Combine(temp,"context_music.wav");
            // The silent middle of the context is replaced by the seed, so the VAE encodes music
            // there rather than silence. The repaint then starts from partial noise over real
            // harmony.
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",context,"-i",seed,"-filter_complex",$"[0:a]atrim=duration={left},asetpts=PTS-STARTPTS[a];"+$"[0:a]atrim=start={N(left+gap)}:duration={N(right)},asetpts=PTS-STARTPTS[b];"+$"[1:a]aresample=48000,aformat=channel_layouts=stereo,atrim=duration={N(gap)},asetpts=PTS-STARTPTS[g];"+$"[a][g][b]concat=n=3:v=0:a=1[out]","-map","[out]","-c:a","pcm_s16le",filledContext],token);
            string uploaded=await client.UploadAsync(filledContext,"mvf_bridge_"+id+".wav",token);
            await File.AppendAllTextAsync(logPath,"Vollständiger Kontext mit echten Motivankern und gefülltem VAE-Latent. Nur die Mitte wird neu komponiert; keine direkte Überblendung wird als Komposition ausgegeben."+Environment.NewLine,token);
            // Up to three denoise strengths are tried in this order: 0.65, then the stronger 0.82,
            // then the weaker 0.45. The tempo ramp filter is the same for every attempt, so it is
            // built once. It runs from bpmA to bpmB over the gap and treats the draft as playing
            // at the nominal tempo.
            string? best=null;double bestScore=double.NegativeInfinity;bool accepted=false;var denoises=new[]{.65,.82,.45};string warp=BridgeTempoFilter(bpmA,bpmB,gap,0,gap,nominal);
            for(int attempt=0;attempt<denoises.Length;attempt++)
            {
                token.ThrowIfCancellationRequested();
                // The first attempt reuses the run GUID, so its file prefix matches the output
                // names. Retries get fresh ids, so ComfyUI results never collide.
                string promptId=attempt==0?id:Guid.NewGuid().ToString("D");
                // Each attempt gets a new random seed. latent_image is set to the encoded context,
                // so the audio outside left..left+gap stays close to the reference while the
                // middle is regenerated at this attempt's denoise.
                var graph=BuildBridgeGraph(request,models,Random.Shared.NextInt64(0,0x0010000000000000L),"audio/DravaFen_bridge_"+promptId,uploaded,left,left+gap);graph["6"]!["inputs"]!["latent_image"]=Link("12");graph["6"]!["inputs"]!["denoise"]=denoises[attempt];
                string graphPath=Path.ChangeExtension(result,$".composition{attempt+1}.json");await File.WriteAllTextAsync(graphPath,graph.ToJsonString(new JsonSerializerOptions{WriteIndented=true}),token);
                progress?.Report(new RenderProgress("ACE-Step",$"{attempt+1}/{denoises.Length} · Neues Zwischenstück aus beiden musikalischen Motiven komponieren …"));
                var output=await ExecuteMusicAsync(client,graph,promptId,Path.ChangeExtension(graphPath,".error.log"),progress,token);
                // Node 8 is SaveAudio. The first file with an audio extension is taken, and other
                // outputs are ignored.
                var file=ComfyClient.Files(output["outputs"]?["8"]).FirstOrDefault(f=>{string ext=Path.GetExtension(f.Filename).ToLowerInvariant();return ext is ".flac" or ".wav" or ".mp3";});
                if(file is null) throw new InvalidDataException("ACE-Step hat keine Übergangsmusik erzeugt.");
                string raw=Path.Combine(temp,"render_"+attempt+Path.GetExtension(file.Filename));await client.DownloadAsync(file,raw,token);
                double draftDuration=await new MediaService(ffmpeg,ffprobe).DurationAsync(raw,token);
                // A draft must reach the end of the repaint window, with 40 ms to spare. A shorter
                // one is only logged, and the loop goes on to the next denoise value.
                if(draftDuration<left+gap-.04)
                    await File.AppendAllTextAsync(logPath,$"Komposition {attempt+1} zu kurz."+Environment.NewLine,token);
                else
                {
            string constant=Path.Combine(temp,"constant_"+attempt+".wav");
            string candidate=Path.Combine(temp,"candidate_"+attempt+".wav");
            // Cuts out just the repainted middle, from left for gap seconds, as 48 kHz stereo.
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",raw,"-af",$"atrim=start={left}:duration={N(gap)},asetpts=PTS-STARTPTS","-ar","48000","-ac","2","-c:a","pcm_s16le",constant],token);
            double similarity=await MeasureBridgeSeedSimilarityAsync(seed,constant,gap,token);
            // A time-aligned spectral similarity of 0.96 or more to the seed counts as a near
            // copy. Such a draft can still be logged, but it is never kept.
            bool nearCopy=similarity>=.96;
            await File.AppendAllTextAsync(logPath,$"Zeitlich aufgelöste Referenzähnlichkeit {N(similarity)}; mögliche Kopie {nearCopy}."+Environment.NewLine,token);
            var candidateBpm=await MeasureComposedTempoAsync(constant,gap,token);bool tempoMismatch=false;
            // Tempo readings near double or half of nominal are folded back first: a factor of
            // 1.8–2.2 is halved, and 0.45–0.56 is doubled. A mismatch is then a remaining
            // difference of more than 12 %. Example: nominal 120 and measured 236 give 118, which
            // is 1.7 % off and so no mismatch.
            if(candidateBpm is double measured){double corrected=measured;if(corrected>nominal*1.8&&corrected<nominal*2.2)corrected/=2;else if(corrected<nominal*.56&&corrected>nominal*.45)corrected*=2;tempoMismatch=Math.Abs(corrected-nominal)>nominal*.12;await File.AppendAllTextAsync(logPath,$"KI-Arbeitstempo gemessen ca. {N(corrected)} BPM; Ziel {N(nominal)}; starke Abweichung {tempoMismatch}."+Environment.NewLine,token);}
            else await File.AppendAllTextAsync(logPath,"KI-Arbeitstempo nicht sicher messbar; Tempo-Kurve basiert auf der Modellvorgabe."+Environment.NewLine,token);
try
{
    // Applies the tempo ramp and forces the result to exactly gap seconds. If the tempo ratios are
    // out of range, or the length cannot be hit, the attempt is logged and skipped.
    await RenderWarpedBridgeTrack(constant,candidate,Path.Combine(temp,"warp_"+attempt+".wav"),0,gap,gap,warp,ffprobe,token);
}
catch(InvalidDataException ex)
{
    await File.AppendAllTextAsync(logPath,"Tempoanpassung verworfen: "+ex.Message+Environment.NewLine,token);
    continue;
}
            var level=await MeasureBridgeLevel(candidate,0,gap,token);int changes=await CountBridgeChanges(candidate,0,gap,token);var match=await CompareBridgeAudio(candidate,gap,profileA,profileB,token);
            bool active=IsUsableBridge(level,targetDb)&&changes>=minimumChanges;
            // Without a measurable draft tempo, the ramp cannot be checked against reality. A
            // tempo difference of more than 3 BPM between the songs then rejects the draft.
            bool fixedTempoOutOfRange=candidateBpm is null && Math.Abs(bpmA-bpmB)>3;
            bool usable=active&&match.Acceptable&&!tempoMismatch&&!fixedTempoOutOfRange&&!nearCopy;
            // The score is the mean of the two timbre and the two harmony similarities, less 0.13
            // for lost bass, 0.15 for a tempo mismatch and 0.12 for a level collapse. It only
            // ranks drafts that did not pass.
            double score=(match.TimbreA+match.TimbreB+match.HarmonyA+match.HarmonyB)/4-(match.BassLost ? .13 : 0)-(tempoMismatch ? .15 : 0)-(match.LevelCollapse ? .12 : 0);
            string diagnostic=$"Komposition {attempt+1}: RMS {N(level.RmsDb)} dBFS, aktiv {N(level.ActiveFraction*100)} %, Änderungen {changes}/{minimumChanges}; {match.Description}; akzeptiert {usable}.";
            await File.AppendAllTextAsync(logPath,diagnostic+Environment.NewLine,token);
            progress?.Report(new RenderProgress("ACE-Step",diagnostic));
            // A failing draft can still become the fallback, but only if it is active, not a copy,
            // has timbre of at least 0.6 and harmony of at least 0.45 on both sides, no level
            // collapse, and the best score so far.
            if(active&&!nearCopy&&match.TimbreA>=.6&&match.TimbreB>=.6&&match.HarmonyA>=.45&&match.HarmonyB>=.45&&!match.LevelCollapse&&score>bestScore){bestScore=score;best=candidate;}
            // The first draft that passes every check wins at once, and the remaining denoise
            // values are not tried.
            if(usable){best=candidate;accepted=true;break;}
                }
            }
            // When no draft met even the fallback limits, nothing is written and the log path is
            // included in the error.
            if(best is null) throw new InvalidDataException("ACE-Step konnte keinen ausreichend aktiven und musikalisch anschlussnahen Entwurf erzeugen. Pegelprotokoll: "+logPath);
            // A draft that did not fully pass is written under "Pruefen" names. This keeps it
            // apart from drafts that passed, and the log records why.
            if(!accepted){result=Path.Combine(directory,"Zwischenstueck_Komponiert_Pruefen_"+id[..8]+".wav");full=Path.Combine(directory,"Verbundene_Titel_Komponiert_Pruefen_"+id[..8]+".wav");await File.AppendAllTextAsync(logPath,"Bester KI-Entwurf wird zur Hörprüfung bereitgestellt; Klang-, Bass- oder Taktprüfung nicht vollständig erfüllt. Keine Freigabe als geprüfte Komposition."+Environment.NewLine,token);progress?.Report(new RenderProgress("ACE-Step","Bester KI-Entwurf wird zur Hörprüfung bereitgestellt; Klang-, Bass- oder Taktprüfung nicht vollständig erfüllt. Keine Freigabe als geprüfte Komposition."));}
            // Sets the bridge's edge levels to the measured levels of the phrases that surround
            // it.
            await MatchComposedJoinLevelsAsync(best,result,gap,outLevel.ActiveRmsDb,inLevel.ActiveRmsDb,token);
            await File.AppendAllTextAsync(logPath,$"Angewandte Soll-Tempo-Kurve (tonhöhenerhaltend, basierend auf KI-Arbeitstempo): {N(bpmA)} → {N(nominal)} → {N(bpmB)} BPM; Ausgangs- und Zielpegel angepasst."+Environment.NewLine,token);
            if(!accepted)File.Copy(logPath,Path.ChangeExtension(result,".levels.log"),true);
            if(!await new MusicWaveformLayout(0,gap).TrySaveAsync(result,token))progress?.Report(new RenderProgress("ACE-Step","Zwischenstück gespeichert; Wellenform-Markierung konnte nicht gespeichert werden."));
            completed(result);
            // Each crossfade is at most 0.18 s and at most gap/8. The full mix is A up to its
            // context time, then the bridge, then B from its context time, and each crossfade
            // overlaps the parts it joins. That is why the waveform marker below begins at
            // firstJoin - overlap.
            double overlap=Math.Min(.18,gap/8);
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",r.First,"-i",result,"-i",r.Second,
                "-filter_complex","[0:a]aresample=48000,aformat=channel_layouts=stereo,atrim=duration="+N(firstJoin)+",asetpts=PTS-STARTPTS[a];[1:a]aresample=48000,aformat=channel_layouts=stereo,asetpts=PTS-STARTPTS[g];[2:a]aresample=48000,aformat=channel_layouts=stereo,atrim=start="+N(secondJoin)+",asetpts=PTS-STARTPTS[b];"+
                $"[a][g]acrossfade=d={N(overlap)}:c1=tri:c2=tri[ag];[ag][b]acrossfade=d={N(overlap)}:c1=tri:c2=tri[out]",
                "-map","[out]","-c:a","pcm_s16le",full],token);
            if(!await new MusicWaveformLayout(firstJoin-overlap,gap).TrySaveAsync(full,token))progress?.Report(new RenderProgress("ACE-Step","Gesamtmusik gespeichert; Wellenform-Markierung konnte nicht gespeichert werden."));
            completed(full);progress?.Report(new RenderProgress("ACE-Step",accepted?$"Komponiertes Zwischenstück fertig: {gap:F2} s, Solltempo {bpmA:F1} → {bpmB:F1} BPM.":$"KI-Entwurf zur Hörprüfung gespeichert: {gap:F2} s."));
        }
        finally {try{Directory.Delete(temp,true);}catch(IOException){}catch(UnauthorizedAccessException){} }
    }
    /// <summary>
    /// Records give value equality, so '==' on an identity compares path, length and modification
    /// ticks. A file rewritten in place with new content therefore no longer matches the cached
    /// key.
    /// </summary>
    private sealed record AudioIdentity(string Path,long Length,long Modified);
    private sealed record AnalysisIdentity(string Server,AudioIdentity A,AudioIdentity B,double End,double Start);
    /// <summary>
    /// LastWriteTimeUtc in ticks avoids time-zone changes. FullName makes different relative
    /// spellings of one path equal.
    /// </summary>
    private static AudioIdentity IdentifyAudio(string path){var value=new FileInfo(path);return new(value.FullName,value.Length,value.LastWriteTimeUtc.Ticks);}
    private static void RequireMusicAnalysisNode(JsonObject info)
    {
        if(info[AnalysisNode] is null)throw new InvalidDataException("Echte KI-Musikanalyse fehlt: DravaFen_MusicAnalysis. Bitte den mitgelieferten Ordner nach ComfyUI/custom_nodes kopieren, ACE-Music/acestep-captioner nach ComfyUI/models/acestep-captioner herunterladen und Comfy neu starten. Ohne diese Analyse wird kein Zwischenstück generiert.");
    }
    /// <summary>
    /// Graph for the custom analysis node: two LoadAudio nodes feed its outgoing and incoming
    /// inputs. Its output is read from node "3", field "text".
    /// </summary>
    public static JsonObject BuildBridgeAnalysisGraph(string outgoing,string incoming)=>new()
    {
        ["1"]=Node("LoadAudio",new(){["audio"]=outgoing}),
        ["2"]=Node("LoadAudio",new(){["audio"]=incoming}),
        ["3"]=Node(AnalysisNode,new(){["outgoing"]=Link("1"),["incoming"]=Link("2")})
    };
    /// <summary>
    /// Both descriptions must be present, or InvalidDataException is thrown. The user's extra
    /// direction, trimmed, is added only when it is not blank.
    /// </summary>
    public static string BuildAnalyzedBridgeStyle(MusicBridgeAnalysis analysis,string additional)
    {
        if(string.IsNullOrWhiteSpace(analysis.First.MusicDescription) || string.IsNullOrWhiteSpace(analysis.Second.MusicDescription))throw new InvalidDataException("Keine vollständigen KI-Musikbeschreibungen vorhanden.");
        return "Instrumental transition. Outgoing music: "+analysis.First.MusicDescription+" Incoming music: "+analysis.Second.MusicDescription+" Compose a coherent instrumental connection, starting with the outgoing arrangement and progressively introducing the incoming instruments, rhythm, timbre and harmony. Continue the actual reference motifs; do not introduce unrelated instruments or sung lyrics."+(string.IsNullOrWhiteSpace(additional)?"":" Additional direction: "+additional.Trim());
    }
    /// <summary>
    /// Cuts about 8 s of audio on each side of the join, uploads both clips, and runs the captioner
    /// graph. The answer is checked, logged and cached, and then attached to the measured
    /// endpoints. On a cache hit, the node check still runs, but no clip is cut or uploaded.
    /// </summary>
    private async Task<MusicBridgeAnalysis> DescribeBridgeMusicAsync(string a,string b,MusicBridgeAnalysis measured,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        // Context times are part of the key, so the same files with a different boundary result
        // are analysed again.
        var key=new AnalysisIdentity(comfyUrl,IdentifyAudio(a),IdentifyAudio(b),measured.First.ContextTime,measured.Second.ContextTime);
        using var client=new ComfyClient(comfyUrl);RequireMusicAnalysisNode(await client.ObjectInfoAsync(token));
        // The lock only covers reading the shared tuple. Two calls that both miss can each run the
        // captioner, and the later one overwrites the cache.
        lock(AnalysisLock)if(lastAnalysis is {} value&&value.Key==key)return new MusicBridgeAnalysis(measured.First with{MusicDescription=value.First},measured.Second with{MusicDescription=value.Second});
        progress?.Report(new RenderProgress("Musikanalyse","ACE-Step Captioner hört die unmittelbaren musikalischen Anschlussphrasen beider Titel …"));
        string id=Guid.NewGuid().ToString("D");var tmp=Path.Combine(Path.GetTempPath(),"MVF_MusicAnalysis_"+id);Directory.CreateDirectory(tmp);
        try
        {
            // A's clip is the up to 8 s that end at its context time. B's clip is the up to 8 s
            // that start at its context time, ending earlier if the file does.
            double phraseA=Math.Max(0,measured.First.ContextTime-8);double phraseBStart=measured.Second.ContextTime;
            string aClip=Path.Combine(tmp,"a.wav"),bClip=Path.Combine(tmp,"b.wav");
            // Clips shorter than 2 s are refused before FFmpeg runs, because the captioner needs
            // that much audible music.
            async Task Clip(string source,string destination,double start,double length){if(length<2)throw new InvalidDataException("Zu wenig hörbare Musik für die KI-Analyse.");await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-ss",N(start),"-i",source,"-t",N(length),"-vn","-ar","48000","-ac","2","-c:a","pcm_s16le",destination],token);}
            await Clip(a,aClip,phraseA,measured.First.ContextTime-phraseA);await Clip(b,bClip,phraseBStart,Math.Min(8,measured.Second.Duration-phraseBStart));
            string uploadedA=await client.UploadAsync(aClip,"mvf_analysis_a_"+id+".wav",token);
            string uploadedB=await client.UploadAsync(bClip,"mvf_analysis_b_"+id+".wav",token);
            var graph=BuildBridgeAnalysisGraph(uploadedA,uploadedB);
            string logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DravaFen","MusicAnalysis");Directory.CreateDirectory(logDir);
            var output=await ExecuteMusicAsync(client,graph,id,Path.Combine(logDir,id+".error.log"),progress,token);
            // The node returns a list of strings, and only its first entry is used. A missing or
            // empty list becomes an empty string, which the next check rejects.
            string raw=output["outputs"]?["3"]?["text"] is JsonArray v&&v.Count>0?Scalar(v[0]):"";
            if(string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("Captioner lieferte keine Audioanalyse. Keine Komposition gestartet.");
            // Each description is collapsed to single spaces and cut at 2200 characters.
            // JsonNode.Parse throws on text that is not JSON, so a non-JSON reply ends the
            // analysis.
            var parsed=JsonNode.Parse(raw);string first=ShortMessage(Scalar(parsed?["outgoing"]),2200),second=ShortMessage(Scalar(parsed?["incoming"]),2200);
            // The reply must name the expected captioner model, and each description must keep at
            // least 30 characters after whitespace is collapsed.
            if(Scalar(parsed?["model"])!=CaptionModel||first.Length<30||second.Length<30)throw new InvalidDataException("Captioner lieferte keine vollständige Analyse beider Titel.");
            // The files are identified again after the server round trip. If either changed during
            // analysis, the result is thrown away instead of cached under a stale key.
            if(IdentifyAudio(a)!=key.A||IdentifyAudio(b)!=key.B)throw new IOException("Eine Audiodatei wurde während der Analyse verändert. Bitte erneut analysieren.");
            // Revisionsfeste Diagnose zur ACE-Music/acestep-captioner-Ausgabe.
            await File.WriteAllTextAsync(Path.Combine(logDir,id+".json"),raw,token);
            // The cache is written only after every check and the raw JSON log have succeeded, so
            // a failed run never replaces a good entry.
            lock(AnalysisLock)lastAnalysis=(key,first,second);
            return new MusicBridgeAnalysis(measured.First with{MusicDescription=first},measured.Second with{MusicDescription=second});
        }
        finally {try{Directory.Delete(tmp,true);}catch(IOException){}catch(UnauthorizedAccessException){} }
    }
    /// <summary>
    /// Reads the RMS level of every 0.1 s block of the whole file. From these levels it derives the
    /// audible join, any fade next to it, and a context point where steady music begins. outgoing =
    /// true searches backwards from the end of the file, and false searches forwards from its
    /// start.
    /// </summary>
    private async Task<AudioBoundary> FindBridgeBoundary(string file,double duration,bool outgoing,CancellationToken token)
    {
        // At 12 kHz, blocks of 1200 samples are 0.1 s long, and astats reports one Overall
        // RMS_level line per block. Each index in values is therefore a tenth of a second.
        byte[] raw=await MediaService.RunAsync(ffmpeg,["-nostdin","-v","error","-i",file,"-map","0:a:0","-vn","-af","aresample=12000,aformat=channel_layouts=stereo,asetpts=N/SR/TB,asetnsamples=n=1200:p=0,astats=metadata=1:reset=1:measure_perchannel=none:measure_overall=RMS_level,ametadata=mode=print:key=lavfi.astats.Overall.RMS_level:file=-","-f","null","-"],token);
        var values=new List<double>();
        foreach(string line in Encoding.UTF8.GetString(raw).Split('\n'))
        {
            token.ThrowIfCancellationRequested();
            if(!line.StartsWith("lavfi.astats.Overall.RMS_level=",StringComparison.Ordinal))continue;
            string text=line["lavfi.astats.Overall.RMS_level=".Length..].Trim();
            // Digital silence is printed as -inf. It is stored as -160 dB, the same floor as the
            // clamp below.
            if(text.Equals("-inf",StringComparison.OrdinalIgnoreCase)){values.Add(-160);continue;}
            if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out double amplitude)||!double.IsFinite(amplitude))throw new InvalidDataException("Unlesbare Audio-Pegelanalyse.");
            values.Add(Math.Clamp(amplitude,-160,12));
        }
        // The loudness of the music is taken as the 90th percentile of the blocks at or above -65
        // dB. At least three such blocks must exist.
        double[] audible=values.Where(v=>v>=-65).OrderBy(v=>v).ToArray();
        if(audible.Length<3)throw new InvalidDataException("Einer der Titel enthält keine ausreichend hörbare Musik.");
        double music=audible[(int)Math.Floor((audible.Length-1)*.9)];
        double quietThreshold=Math.Clamp(music-32,-65,-43);
        // Example: music at -14 dB gives a quiet threshold of clamp(-46, -65, -43) = -46 and an
        // active threshold of max(-46, clamp(-30, -52, -28)) = -30. The active threshold is never
        // below the quiet one.
        double activeThreshold=Math.Max(quietThreshold,Math.Clamp(music-16,-52,-28));
        int activeEdge=FindSustainedEdge(values,quietThreshold,outgoing);
        if(activeEdge<0)throw new InvalidDataException("Keine zusammenhängende Musik am Titelanschluss gefunden.");
        // The sustained edge at the active threshold marks real music. If there is none, the
        // quieter edge is used.
        int musicEdge=FindSustainedEdge(values,activeThreshold,outgoing);if(musicEdge<0)musicEdge=activeEdge;
        // For the end of A, the join lies after the last sustained block, so 1 is added before
        // converting to seconds. For the start of B, it lies at the block's start.
        double detectedJoin=outgoing?(activeEdge+1)*.1:activeEdge*.1;
        // An 80 ms margin keeps decaying tails and soft attacks. The 0.25 s snap below keeps joins
        // that are very near a file edge at that edge.
        double goodJoin=outgoing?Math.Min(duration,detectedJoin+.08):Math.Max(0,detectedJoin-.08);
        if(outgoing&&duration-goodJoin<.25)goodJoin=duration;if(!outgoing&&goodJoin<.25)goodJoin=0;
        if(outgoing?goodJoin<3:duration-goodJoin<3) throw new InvalidDataException("Nach Entfernen der Stille bleiben weniger als drei Sekunden Musik.");
        // removed is the silence cut away at the join, measured before any fade shift.
        double removed=outgoing?duration-goodJoin:goodJoin;
        double detected=goodJoin;
        double fadeLength=FindFadeLength(values,activeEdge,outgoing);
        // A fade of 0.6 s or longer moves the join inward by its length, but always leaves at
        // least 3 s of music. Example: A lasts 120 s with its join at 118 and a 2 s fade, so the
        // join moves to 116.
        if(fadeLength>=.6)goodJoin=outgoing?Math.Max(3,goodJoin-fadeLength):Math.Min(duration-3,goodJoin+fadeLength);
        double contextShift=Math.Abs(goodJoin-detected);
        double detectedMusic=outgoing?(musicEdge+1)*.1:musicEdge*.1;
        // If the join moved by 0.6 s or more, the context point equals the join. Otherwise it is
        // the edge of the louder music, clamped so it never lies beyond the join.
        double context=contextShift>=.6?goodJoin:outgoing?Math.Clamp(detectedMusic,0,goodJoin):Math.Clamp(detectedMusic,goodJoin,duration);
        // A context that would leave less than 3 s of music falls back to the join.
        if(outgoing&&context<3)context=goodJoin;if(!outgoing&&duration-context<3)context=goodJoin;
        if(outgoing?goodJoin<3:duration-goodJoin<3)throw new InvalidDataException("Nach Entfernen der Stille bleiben weniger als drei Sekunden Musik.");
        // The fourth value is the amount the fade moved the join, and it becomes the endpoint's
        // FadeSeconds.
        return new(goodJoin,context,removed,contextShift,quietThreshold,activeThreshold);
    }
    /// <summary>
    /// Walks up to 20 windows inward from the edge. Each window holds five 0.1 s blocks, and its
    /// median level is stored. A fade is found when, within 8.5 s, the level climbs from at least
    /// 10 dB below the 80th-percentile level up to within 5–6 dB of it, with at least two rises of
    /// 1 dB and at most one drop of more than 3 dB on the way. The length returned is (index +
    /// 0.5)·0.5 s, capped at 8; for example, index 3 gives 1.75 s.
    /// </summary>
    private static double FindFadeLength(IReadOnlyList<double> rms,int edge,bool outgoing)
    {
        var medians=new List<double>();
        for(int phrase=0;phrase<20;phrase++)
        {
            var window=new List<double>();
            for(int i=0;i<5;i++){int sample=outgoing?edge-phrase*5-i:edge+phrase*5+i;if(sample>=0&&sample<rms.Count)window.Add(rms[sample]);}
            // The walk stops at the first window that would cross the file boundary. Fewer than
            // four complete windows mean no fade.
            if(window.Count<5)break;
            window.Sort();
            medians.Add(window[2]);
        }
        if(medians.Count<4)return 0;
        double floor=medians.OrderBy(v=>v).ElementAt((int)((medians.Count-1)*.8));
        if(floor-medians[0]<10)return 0;
        for(int current=1;current<Math.Min(17,medians.Count-1);current++)
        {
            if(medians[current]<floor-5||medians[current+1]<floor-6)continue;
            int rises=0;int plateauDrops=0;
            for(int i=1;i<=current;i++){if(medians[i]>=medians[i-1]+1)rises++;if(medians[i]<medians[i-1]-3)plateauDrops++;}
            if(rises<2||plateauDrops>1)break;
            return Math.Min(8,(current+.5)*.5);
        }
        return 0;
    }
    /// <summary>
    /// Returns the first block, from the end when outgoing and from the start otherwise, that is at
    /// or above the threshold and has at least 3 of the next 5 blocks inward also at or above it.
    /// The count includes the block itself. The 5-block view is cut off at the file boundary.
    /// Returns -1 when no block qualifies.
    /// </summary>
    private static int FindSustainedEdge(IReadOnlyList<double> rms,double threshold,bool outgoing)
    {
        for(int offset=0;offset<rms.Count;offset++)
        {
            int index=outgoing?rms.Count-1-offset:offset;
            if(rms[index]<threshold)continue;
            int support=0;
            for(int need=0;need<5;need++)
            {
                int sample=outgoing?index-need:index+need;
                if(sample<0||sample>=rms.Count)break;
                if(rms[sample]>=threshold)support++;
            }
            if(support>=3)return index;
        }
        return -1;
    }
    /// <summary>
    /// Reads at most duration seconds as 32-bit float mono at 12 kHz, with the rhythm estimator's
    /// frame hop of 120. It returns null when the clip is under 4 s or the estimator finds no clear
    /// beat.
    /// </summary>
    private async Task<double?> MeasureComposedTempoAsync(string path,double duration,CancellationToken token)
    {
        byte[] raw=await MediaService.RunAsync(ffmpeg,["-v","error","-i",path,"-t",N(duration),"-vn","-ac","1","-ar",12000.ToString(CultureInfo.InvariantCulture),"-f","f32le","-"],token);
        var x=new double[raw.Length/4];for(int i=0;i<x.Length;i++)x[i]=BitConverter.ToSingle(raw,i*4);
        return EstimateBridgeRhythm(x,12000,120,0,false,token)?.Bpm;
    }
    /// <summary>
    /// Compares two files frame by frame. Each frame is a 1024-sample Hann window every 600 samples
    /// (50 ms), and its feature is the log magnitude of bins 4–511, roughly 47 Hz up to 6 kHz,
    /// scaled to unit length. The result is the best mean cosine over time offsets of -2 to +2
    /// frames, clamped to 0–1. Fewer than 8 common frames give 0.
    /// </summary>
    private async Task<double> MeasureBridgeSeedSimilarityAsync(string seed,string candidate,double duration,CancellationToken token)
    {
        async Task<List<double[]>> Features(string path)
        {
            byte[] raw=await MediaService.RunAsync(ffmpeg,["-v","error","-i",path,"-t",N(duration),"-vn","-ac","1","-ar","12000","-f","f32le","-"],token);
            var result=new List<double[]>();var z=new Complex[1024];var window=Enumerable.Range(0,1024).Select(j=>.5-.5*Math.Cos(2*Math.PI*j/1023)).ToArray();
            for(int offset=0;offset+1024<=raw.Length/4;offset+=600)
            {
                token.ThrowIfCancellationRequested();
                for(int k=0;k<1024;k++)z[k]=BitConverter.ToSingle(raw,(offset+k)*4)*window[k];
                Fft(z);var feature=new double[508];for(int m=4;m<512;m++)feature[m-4]=Math.Log(1+z[m].Magnitude);
                double norm=Math.Sqrt(feature.Sum(v=>v*v));
                if(norm>1e-8)for(int n=0;n<feature.Length;n++)feature[n]/=norm;
                result.Add(feature);
            }
            return result;
        }
        var a=await Features(seed);var b=await Features(candidate);int length=Math.Min(a.Count,b.Count);if(length<8)return 0;
        double best=0;
        for(int lag=-2;lag<=2;lag++)
        {
            double sum=0;int count=0;
            // The loop runs from index 2 to length - 3, so index + lag stays inside b for every
            // lag from -2 to 2.
            for(int index=2;index<length-2;index++)
            {
                var left=a[index];var right=b[index+lag];double dot=0;
                for(int i=0;i<left.Length;i++)dot+=left[i]*right[i];
                sum+=dot;count++;
            }
            best=Math.Max(best,sum/Math.Max(1,count));
        }
        return Math.Clamp(best,0,1);
    }
    /// <summary>
    /// Splits the seed into about one window per 4-beat bar, using gap·bpm/240 clamped to 1–12.
    /// Example: gap 8 s at 120 BPM gives 4 windows. Each window scores 24 triads and keeps the best
    /// one if it is clear. Windows without pitch content, or without a clear winner, are left out,
    /// so phrase numbers can skip.
    /// </summary>
    private async Task<string> BuildBridgeChordHintsAsync(string seed,double gap,double bpm,CancellationToken token)
    {
        string[] names={"C","C#","D","D#","E","F","F#","G","G#","A","A#","B"};var hints=new List<string>();
        int windows=Math.Clamp((int)Math.Round(gap*bpm/240),1,12);
        for(int index=0;index<windows;index++)
        {
            double start=gap*index/windows,length=gap/windows;
            var chroma=(await ReadBridgeProfile(seed,start,length,token)).Chroma;if(chroma.Sum()<1e-8)continue;
            var scores=new List<(string Label,double Score)>();
            // Each triad score weights its root by 1.15, and its minor or major third and its
            // fifth by 1 each, then divides by 3.15. Chroma sums to 1, so a triad holding all of
            // the energy would score about 1.
            for(int root=0;root<12;root++)foreach(int interval in new[]{3,4}){double score=(1.15*chroma[root]+chroma[(root+interval)%12]+chroma[(root+7)%12])/3.15; scores.Add((names[root]+(interval==3?" minor":" major"),score));}
            var ordered=scores.OrderByDescending(v=>v.Score).ToArray();
            // A hint needs a score of at least 0.1 and a lead of at least 0.006 over the
            // runner-up, so near-ties between related triads produce no hint.
            if(ordered[0].Score>=.1&&ordered[0].Score-ordered[1].Score>=.006)hints.Add($"phrase {index+1}: {ordered[0].Label}");
        }
        return hints.Count==0?"":string.Join("; ",hints);
    }
    /// <summary>
    /// Measures active RMS at both edges, over at most 1.5 s and at most half the duration. It then
    /// applies a gain that moves along a smoothstep curve, from the start correction to the end
    /// correction. Each correction is clamped to ±8 dB. The limiter caps peaks at 0.98, and the
    /// output is trimmed to exactly the duration. Example: start -22 dB against -18 gives +4 dB at
    /// t = 0.
    /// </summary>
    private async Task MatchComposedJoinLevelsAsync(string source,string destination,double duration,double outgoingDb,double incomingDb,CancellationToken token)
    {
        double edge=Math.Min(duration/2,1.5);
        var start=await MeasureBridgeLevel(source,0,edge,token);var end=await MeasureBridgeLevel(source,duration-edge,edge,token);
        double startGain=Math.Clamp(outgoingDb-start.ActiveRmsDb,-8,8),endGain=Math.Clamp(incomingDb-end.ActiveRmsDb,-8,8);
        string timeFactor=$"min(1,max(0,t/{N(duration)}))";
        // At the midpoint the smoothstep factor is 0.5, so the gain is the average of the two
        // corrections. Its slope is zero at both ends, so the gain does not jump where the
        // crossfades meet.
        string smoothedGain=$"pow(10,({N(startGain)}+({N(endGain)}-{N(startGain)})*{timeFactor}*{timeFactor}*(3-2*{timeFactor}))/20)";
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",source,
            "-af",$"volume='{smoothedGain}':eval=frame,alimiter=limit=0.98:level=false:latency=true,atrim=duration={N(duration)},asetpts=N/SR/TB",
            "-ar","48000","-ac","2","-c:a","pcm_s16le",destination],token);
    }
    private async Task<string?> ComposeBridgeDraftAsync(ComfyClient client,MusicRequest request,MusicModels models,double gap,string directory,string resultPath,string logPath,double targetDb,int minimumChanges,string uploadedSeed,BridgeProfile profileA,BridgeProfile profileB,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        string? best=null;double bestScore=double.NegativeInfinity;
        for(int attempt=0;attempt<2;attempt++)
        {
            token.ThrowIfCancellationRequested();
            int seconds=Math.Max(10,(int)Math.Ceiling(gap));
            var draftRequest=request with{Seconds=seconds,ReferenceMode="style",Style=request.Style+", continue the musical motifs, instruments, tone colours and groove of the reference audio, evolve the outgoing musical phrase into the incoming musical phrase, full arrangement, no extra vocals"};
            string id=Guid.NewGuid().ToString("D");
            var graph=BuildMusicGraph(draftRequest,models,Random.Shared.NextInt64(0,0x0010000000000000L),"audio/DravaFen_reference_draft_"+id,uploadedSeed);
            graph["6"]!["inputs"]!["latent_image"]=Link("12");graph["6"]!["inputs"]!["denoise"]=attempt==0?.55:.37;graph["2"]!["inputs"]!["generate_audio_codes"]=false;
            string graphPath=Path.ChangeExtension(resultPath,attempt==0?".draft.json":".draft.retry.json");
            await File.WriteAllTextAsync(graphPath,graph.ToJsonString(new JsonSerializerOptions{WriteIndented=true}),token);
            progress?.Report(new RenderProgress("ACE-Step",attempt==0?"1/2 · Übergang aus den tatsächlichen Klang- und Melodiereferenzen beider Titel komponieren …":"Erster Entwurf passt nicht; Klang und Melodie stärker an die Originale binden …"));
            var output=await ExecuteMusicAsync(client,graph,id,Path.ChangeExtension(graphPath,".error.log"),progress,token);
            var file=ComfyClient.Files(output["outputs"]?["8"]).FirstOrDefault(f=>{string ext=Path.GetExtension(f.Filename).ToLowerInvariant();return ext is ".flac" or ".wav" or ".mp3";});
            if(file is null)throw new InvalidDataException("ACE-Step hat keinen referenzgeführten Entwurf erzeugt.");
            string raw=Path.Combine(directory,"draft_"+attempt+".source"+Path.GetExtension(file.Filename));string wav=Path.Combine(directory,"draft_"+attempt+".wav");
            await client.DownloadAsync(file,raw,token);
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",raw,"-af","atrim=duration="+N(gap)+",asetpts=PTS-STARTPTS","-ar","48000","-ac","2","-c:a","pcm_s16le",wav],token);
            if(new FileInfo(wav).Length<Math.Max(44,(gap-.04)*48000*4)){await File.AppendAllTextAsync(logPath,$"Referenzentwurf {attempt+1} zu kurz."+Environment.NewLine,token);continue;}
            var level=await MeasureBridgeLevel(wav,0,gap,token);int changes=await CountBridgeChanges(wav,0,gap,token);var match=await CompareBridgeAudio(wav,gap,profileA,profileB,token);
            bool active=IsUsableBridge(level,targetDb)&&changes>=minimumChanges;
            await File.AppendAllTextAsync(logPath,$"Referenzentwurf {attempt+1}: aktiv {N(level.ActiveFraction*100)} %, Änderungen {changes}/{minimumChanges}; {match.Description}; akzeptiert {active&&match.Acceptable}."+Environment.NewLine,token);
            double score=(match.TimbreA+match.TimbreB+match.HarmonyA+match.HarmonyB)/4-(match.BassLost?.2:0);
            if(active&&match.Acceptable)return wav;
            if(active&&score>bestScore){best=wav;bestScore=score;}
        }
        if(best is not null){await File.AppendAllTextAsync(logPath,"Aktiver Entwurf noch nicht klanglich passend: nur zur Nachbearbeitung, nicht als Ersatz exportieren."+Environment.NewLine,token);return best;}
        throw new InvalidDataException("ACE-Step konnte aus beiden Audioreferenzen keinen ausreichend aktiven Entwurf komponieren. Pegelprotokoll: "+logPath);
    }
    /// <summary>
    /// Counts distinct onsets from the spectral flux of 512-sample frames taken every 240 samples
    /// (20 ms). Each frame packs left into the real part and right into the imaginary part, and
    /// |Z[k]|² + |Z[N-k]|² gives twice the combined power of both channels from a single FFT.
    /// </summary>
    private async Task<int> CountBridgeChanges(string audio,double start,double seconds,CancellationToken token)
    {
        byte[] raw=await MediaService.RunAsync(ffmpeg,["-v","error","-ss",N(start),"-i",audio,"-t",N(seconds),"-vn","-ac","2","-ar","12000","-f","f32le","-"],token);int frames=raw.Length/8;
        const int hop=240;var previous=new double[16];var flux=new List<double>();const int size=512;var z=new Complex[size];
        for(int offset=0;offset+size<=frames;offset+=hop)
        {
            token.ThrowIfCancellationRequested();
            for(int n=0;n<size;n++)
            {
                double leftSample=BitConverter.ToSingle(raw,(offset+n)*8),rightSample=BitConverter.ToSingle(raw,(offset+n)*8+4);
                z[n]=new Complex(leftSample,rightSample)*(.5-.5*Math.Cos(2*Math.PI*n/(size-1)));
            }
            Fft(z);var bands=new double[16];
            // Bins are grouped into half-octave bands by floor(2·log2 k), with everything above
            // band 14 in band 15. The first frame only fills previous and adds no flux.
            for(int k=1;k<size/2;k++){int band=Math.Min(15,(int)(Math.Log2(k)*2));bands[band]+=z[k].Magnitude*z[k].Magnitude+z[size-k].Magnitude*z[size-k].Magnitude;}
            double value=0;
            for(int i=0;i<bands.Length;i++){double current=Math.Log(1+Math.Sqrt(bands[i]));if(offset>0)value+=Math.Max(0,current-previous[i]);previous[i]=current;}
            flux.Add(value);
        }
        if(flux.Count<3)return 0;
        // A peak counts only above the larger of 0.25 and 2.5 times the 70th percentile of flux.
        // The peak must also be a local maximum at least 6 frames (120 ms) after the last counted
        // one, so a single drum hit is not counted twice.
        var ordered=flux.OrderBy(x=>x).ToArray();double threshold=Math.Max(.25,ordered[(int)((ordered.Length-1)*.7)]*2.5);
        int count=0,lastCount=-100;
        for(int i=1;i<flux.Count-1;i++)if(flux[i]>threshold&&flux[i]>=flux[i-1]&&flux[i]>flux[i+1]&&i-lastCount>=6){count++;lastCount=i;}
        return count;
    }
    /// <summary>
    /// Reads stereo floats at 12 kHz in windows of 6000 values, which is 0.25 s. Windows at or
    /// above -48 dB count as active and feed ActiveRmsDb. Runs of quieter windows give the longest
    /// silence. Sample counts include both channels, which is why dividing by 24000 gives seconds.
    /// </summary>
    private async Task<BridgeLevel> MeasureBridgeLevel(string audio,double start,double seconds,CancellationToken token)
    {
        byte[] raw=await MediaService.RunAsync(ffmpeg,["-v","error","-ss",N(start),"-i",audio,"-t",N(seconds),"-vn","-ac","2","-ar",12000.ToString(CultureInfo.InvariantCulture),"-f","f32le","-"],token);
        int samples=raw.Length/4;double sum=0,peak=0,activeSum=0;int active=0,longestQuiet=0,quiet=0;
        const int window=6000;
        for(int first=0;first<samples;first+=window)
        {
            token.ThrowIfCancellationRequested();int last=Math.Min(samples,first+window);double windowSum=0;
            // A single NaN or infinite sample aborts the measurement rather than spoiling every
            // average.
            for(int index=first;index<last;index++){double value=BitConverter.ToSingle(raw,index*4);if(!double.IsFinite(value))throw new InvalidDataException("ACE-Step: ungültige Audiodaten.");double absolute=Math.Abs(value);peak=Math.Max(peak,absolute);windowSum+=value*value;}
            int count=last-first;sum+=windowSum;
            double windowDb=Db(Math.Sqrt(windowSum/count));
            if(windowDb>=-48){activeSum+=windowSum;active+=count;quiet=0;}
            else{quiet+=count;longestQuiet=Math.Max(longestQuiet,quiet);}
        }
        return new(Db(Math.Sqrt(sum/Math.Max(1,samples))),Db(Math.Sqrt(activeSum/Math.Max(1,active))),Db(peak),(double)active/Math.Max(1,samples),longestQuiet/24000.0,samples/24000.0);
    }
    private static double Db(double amplitude)=>20*Math.Log10(Math.Max(1e-8,amplitude));
    /// <summary>
    /// A bridge must be at least 75 % active and not much quieter than the target. Its longest
    /// silence may be at most 15 % of its length, and never less than 0.5 s or more than 2 s.
    /// Example: a target of -20 requires RMS of at least -44 and active RMS of at least -40.
    /// </summary>
    private static bool IsUsableBridge(BridgeLevel level,double targetDb)
    {
        return level.ActiveFraction>=.75
            &&level.RmsDb>=Math.Max(-48,targetDb-24)
            &&level.ActiveRmsDb>=Math.Max(-42,targetDb-20)
            &&level.LongestQuietSeconds<=Math.Clamp(level.Duration*.15,.5,2);
    }
    private static double MatchBridgeGain(BridgeLevel level,double targetDb)=>Math.Min(Math.Clamp(targetDb-level.ActiveRmsDb,-18,12),-1-level.PeakDb);
    /// <summary>
    /// Smoothstep tempo curve: it starts at start and ends at end, with zero slope at both ends.
    /// Example: 100 → 140 over 4 s gives 120 BPM at t = 2.
    /// </summary>
    internal static double BridgeTempo(double start,double end,double duration,double t){double x=Math.Clamp(t/duration,0,1);return start+(end-start)*x*x*(3-2*x);}
    /// <summary>
    /// The exact integral of BridgeTempo over time, in BPM·seconds: start·t + (end - start)·d·(x³ -
    /// x⁴/2). Dividing by 60 gives beats, and dividing by a source BPM gives seconds of source
    /// audio used. Example: 100 → 140 over 4 s gives 215 at t = 2.
    /// </summary>
    internal static double BridgeTempoIntegral(double start,double end,double duration,double t){double x=Math.Clamp(t/duration,0,1);return start*(x*duration)+(end-start)*duration*(x*x*x-.5*x*x*x*x);}
    /// <summary>
    /// Folds onset frames into one beat period, split into at least 12 cells. Each cell's score
    /// adds 0.65 times its circular neighbours. The best cell becomes the anchor at its centre time
    /// after start, but only if it is at least 1.4 times the mean score. At least 5 beats of frames
    /// are needed. Example: 120 BPM at 100 frames per second gives a 50-frame beat and 50 cells.
    /// </summary>
    private static double? EstimateBridgeBeatAnchor(double[] onset,double start,double framesPerSecond,int bpm)
    {
        double beat=60*framesPerSecond/bpm;int cells=Math.Max(12,(int)Math.Round(beat));
        if(onset.Length<beat*5)return null;
        var averages=new double[cells];
        for(int i=1;i<onset.Length;i++){int cell=(int)Math.Floor((i%beat)/beat*cells);averages[Math.Min(cell,cells-1)]+=onset[i];}
        var score=new double[cells];for(int i=0;i<cells;i++)score[i]=averages[i]+.65*(averages[(i+1)%cells]+averages[(i+cells-1)%cells]);
        double avg=score.Average();int index=Array.IndexOf(score,score.Max());
        return avg>1e-9&&score[index]>=avg*1.4?start+(index+.5)*beat/cells/framesPerSecond:null;
    }
    /// <summary>
    /// Builds an atempo chain that follows the tempo curve from 'from' to 'to', relative to
    /// sourceBpm. Every ratio must stay within 0.5–2. A constant ratio becomes a single atempo.
    /// Otherwise asendcmd changes the tempo at 0.2 s steps of output time, using 2 to 160 steps.
    /// Each step is timed at the source seconds the integral says have been used by then.
    /// </summary>
    internal static string BridgeTempoFilter(double a,double b,double duration,double from,double to,double sourceBpm)
    {
        double start=BridgeTempo(a,b,duration,from)/sourceBpm,end=BridgeTempo(a,b,duration,to)/sourceBpm;
        if(Math.Min(start,end)<.5||Math.Max(start,end)>2)throw new InvalidDataException("Die Tempi liegen zu weit auseinander für eine artefaktarme Überblendung.");
        if(Math.Abs(start-end)<.0000001)return "atempo="+N(start);
        const double step=.2;int segments=Math.Clamp((int)Math.Ceiling((to-from)/step),2,160);
        var commands=new List<string>();double streamStart=BridgeTempoIntegral(a,b,duration,from);
        // Example: a = 100, b = 140, duration 4, source 100 and time 2 give a command at 2.15
        // source seconds that sets the tempo to 1.2.
        for(int i=1;i<segments;i++){double time=from+(to-from)*i/segments;double streamSeconds=(BridgeTempoIntegral(a,b,duration,time)-streamStart)/sourceBpm;double tempo=BridgeTempo(a,b,duration,time)/sourceBpm;commands.Add(N(streamSeconds)+" atempo@bridge tempo "+N(tempo));}
        return "asendcmd=c='"+string.Join(";",commands)+"',atempo@bridge="+N(start);
    }
    private static double ModBeat(double x)=>x-Math.Floor(x);
    /// <summary>
    /// Searches lengths from the requested one downwards: first whole bars, then whole beats, then
    /// the minimum. It keeps the first length for which both originals have enough audio. A and B
    /// each cover (length + blend)/2 output seconds, and their sources are found through the tempo
    /// integral. A's start is moved back onto its beat grid, and B is shifted so its beat phase
    /// lines up with A's. Returns null when no length fits.
    /// </summary>
    private static OriginalBridgePlan? PlanOriginalBridge(MusicBridgeAnalysis analysis,double bpmA,double bpmB,double duration,double minimum)
    {
        bool keysDiffer=analysis.First.Key!="unknown"&&analysis.Second.Key!="unknown"&&!string.Equals(analysis.First.Key,analysis.Second.Key,StringComparison.OrdinalIgnoreCase);
        // When both keys are known and differ, the blend is 24 % of the length. Otherwise it is 42
        // %.
        double blendRatio=keysDiffer?.24:.42;
        double nominal=(bpmA+bpmB)/2,bar=240/nominal,beat=60/nominal;
        var candidates=new List<double>{duration};
        if(minimum<duration-.0000001)
        {
            for(double time=Math.Floor(duration/bar)*bar;time>=minimum-.0000001;time-=bar)if(time<duration-.0000001)candidates.Add(time);
            for(double time=Math.Floor(duration/beat)*beat;time>=minimum-.0000001;time-=beat)if(time<duration-.0000001)candidates.Add(time);
            candidates.Add(minimum);
        }
        foreach(double candidate in candidates)
        {
            double raw=candidate*blendRatio;
            // If at least two bars fit, the blend snaps to bars and is capped at 55 % of the
            // length. Example: length 8 at 120 BPM has a 2 s bar, and with the 42 % ratio the
            // blend becomes min(4.4, max(2, round(1.68)·2)) = 4. The shorter 24 % blend would
            // instead use exactly one bar.
            if(bar<=candidate*.55&&candidate>=bar*2)raw=Math.Min(candidate*.55,keysDiffer?bar:Math.Max(bar,Math.Round(raw/bar)*bar));
            // Each track lasts trackLength, and their overlap is the blend, so 2·trackLength -
            // blend equals the candidate length. B's output begins at candidate - trackLength.
            double trackLength=(candidate+raw)/2,bFrom=candidate-trackLength;
            double aStreamSeconds=BridgeTempoIntegral(bpmA,bpmB,candidate,trackLength)/bpmA;
            double bStreamSeconds=(BridgeTempoIntegral(bpmA,bpmB,candidate,candidate)-BridgeTempoIntegral(bpmA,bpmB,candidate,bFrom))/bpmB;
            double aStart=analysis.First.ContextTime-aStreamSeconds;
            double bStart=analysis.Second.ContextTime;
            // A candidate is skipped when A would start within 0.1 s of its file start, or B would
            // read within 0.1 s of its end.
            if(aStart<.1||bStart+bStreamSeconds>analysis.Second.Duration-.1)continue;
            if(analysis.First.BeatAnchor is double anchorA)
            {
                // Moves A's start back by the fraction of a beat it lies past A's grid, which puts
                // it on a beat. The move is kept only if the start stays at least 0.1 s into the
                // file.
                double aligned=aStart-ModBeat((aStart-anchorA)*bpmA/60)*60/bpmA;
                if(aligned>=.1)aStart=aligned;
            }
            bool phaseMatched=false;double phaseShift=0;
            if(analysis.First.BeatAnchor is double outgoing&&analysis.Second.BeatAnchor is double incoming)
            {
                // endGap is A's beat phase at the point where B enters, taking the beats the ramp
                // adds up to that point. startGap is B's own phase at its start. Their difference,
                // converted into seconds of B's beat, is how far B must start later.
                double endGap=ModBeat((aStart-outgoing)*bpmA/60+BridgeTempoIntegral(bpmA,bpmB,candidate,bFrom)/60);
                double startGap=ModBeat((bStart-incoming)*bpmB/60);
                double beatLength=60/bpmB;phaseShift=ModBeat(endGap-startGap)*beatLength;
                // Shifts within 5 ms of zero or of a whole beat are treated as already aligned.
                if(phaseShift<.005||beatLength-phaseShift<.005)phaseShift=0;
                // A shift that would push B's read past its end minus 0.1 s is dropped, and the
                // plan is then marked as not phase-matched.
                if(bStart+phaseShift+bStreamSeconds<=analysis.Second.Duration-.1)
                {
                    bStart+=phaseShift;phaseMatched=true;
                }
                else phaseShift=0;
            }
            return new(candidate,trackLength,trackLength,raw,aStart,aStreamSeconds,bStart,bStreamSeconds,phaseShift,phaseMatched);
        }
        return null;
    }
    /// <summary>
    /// The first pass seeks to start, trims sourceLength, applies the tempo filter and writes
    /// 32-bit float to scratch. A length more than max(0.18 s, 4 %) away from the planned one
    /// aborts. Up to two correction passes follow. The first only trims when scratch is already
    /// long enough. Otherwise the scratch audio is stretched with atempo to 45 ms past the target
    /// (115 ms on the retry), so the trim never leaves a silent tail. The result must be within 3
    /// ms of the target.
    /// </summary>
    private async Task RenderWarpedBridgeTrack(string input,string output,string scratch,double start,double sourceLength,double outLength,string tempoFilter,string ffprobe,CancellationToken token)
    {
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-ss",N(start),"-i",input,"-map","0:a:0","-vn","-af",$"aresample=48000,aformat=channel_layouts=stereo,atrim=duration={N(sourceLength)},asetpts=N/SR/TB,{tempoFilter},asetpts=N/SR/TB","-ar","48000","-ac","2","-c:a","pcm_f32le",scratch],token);
        var media=new MediaService(ffmpeg,ffprobe);double actual=await media.DurationAsync(scratch,token);
        if(!double.IsFinite(actual)||actual<=0||Math.Abs(actual-outLength)>Math.Max(.18,outLength*.04))
            throw new InvalidDataException("Die Tempoanpassung konnte die geplante Länge nicht verlässlich erreichen.");
        for(int attempt=0;attempt<2;attempt++)
        {
            double exact=outLength+.045+attempt*.070;
            double ratio=actual>=outLength&&attempt==0?1:actual/exact;
            string filter=Math.Abs(ratio-1)<.0000001?"":"atempo="+N(ratio)+",";
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",scratch,"-af",filter+"atrim=duration="+N(outLength)+",asetpts=N/SR/TB","-ar","48000","-ac","2","-c:a","pcm_f32le",output],token);
            double observed=await media.DurationAsync(output,token);
            if(Math.Abs(observed-outLength)<=.003)return;
        }
        throw new InvalidDataException("Tempoanpassung: Überblendung konnte nicht ohne Stille auf die gewünschte Länge gebracht werden.");
    }
    /// <summary>
    /// The default path, which adds no new notes. It measures both songs, plans a tempo ramp and a
    /// length, and warps A's tail and B's head along the same curve. It then levels B against A,
    /// crossfades both into the bridge file, and splices that bridge into the complete files with
    /// very short fades. The log records the source times used.
    /// </summary>
    private async Task GenerateOriginalBridgeAsync(MusicBridgeRequest r,string directory,string ffprobe,Action<string> completed,IProgress<RenderProgress>? progress,CancellationToken token,Action<MusicBridgeAnalysis>? analyzed)
    {
        progress?.Report(new RenderProgress("Musikübergang","Originalrhythmus, Tonart und hörbare Titelanschlüsse analysieren …"));
        var analysis=await MeasureBridgeAsync(r.First,r.Second,ffprobe,token);analyzed?.Invoke(analysis);
        int clamped=Math.Clamp(r.TolerancePercent,0,50);
        var selectedTiming=PlanBridgeTiming(r.Seconds,clamped,analysis.First.Bpm,analysis.Second.Bpm);
        // When either tempo is unknown, both sides and the mean use the known tempo, or 120.
        // Seconds is then the requested length, and the ramp becomes a constant ratio of 1.
        if(analysis.First.Bpm is null||analysis.Second.Bpm is null)selectedTiming=new(r.Seconds,analysis.First.Bpm??analysis.Second.Bpm??120,analysis.First.Bpm??analysis.Second.Bpm??120,analysis.First.Bpm??analysis.Second.Bpm??120,0);
        double bpmA=selectedTiming.BpmA,bpmB=selectedTiming.BpmB;
        if(analysis.First.Bpm is {} originalA&&analysis.Second.Bpm is {} originalB)
        {
            // The same precise/rounded scaling as the composition path. Example: precise 98.6 over
            // a rounded 99 with a planned 99 gives 98.6.
            bpmA=(analysis.First.PreciseBpm??originalA)*selectedTiming.BpmA/originalA;
            bpmB=(analysis.Second.PreciseBpm??originalB)*selectedTiming.BpmB/originalB;
        }
        double minimum=Math.Max(1,r.Seconds*(1-clamped/100.0));double maximum=Math.Min(120,r.Seconds*(1+clamped/100.0));
        double sourceBeatSeconds=selectedTiming.Seconds*selectedTiming.Bpm/((bpmA+bpmB)/2);
        // The planned length is kept in beats at the mean of the precise tempos. That changed
        // length is used only when tolerance is above zero and it stays inside the window.
        double requestedDuration=clamped>0&&sourceBeatSeconds>=minimum&&sourceBeatSeconds<=maximum?sourceBeatSeconds:selectedTiming.Seconds;
        var plan=PlanOriginalBridge(analysis,bpmA,bpmB,requestedDuration,minimum)??throw new InvalidDataException("Für diese Übergangsdauer ist zu wenig Originalmusik verfügbar. Bitte kürzere Zieldauer oder mehr Zeitspielraum wählen.");
        // bFrom is where B enters in output time. B's tempo filter starts the curve there, so both
        // tracks follow the same tempo at every moment of the overlap.
        double gap=plan.Duration;double bFrom=gap-plan.BLength;
        string tempoA=BridgeTempoFilter(bpmA,bpmB,gap,0,plan.ALength,bpmA);
        string tempoB=BridgeTempoFilter(bpmA,bpmB,gap,bFrom,gap,bpmB);
        Directory.CreateDirectory(directory);
        string id=Guid.NewGuid().ToString("N")[..8];string temp=Path.Combine(directory,"bridge_original_"+id);Directory.CreateDirectory(temp);
        string result=Path.Combine(directory,"Zwischenstueck_Original_"+id+".wav"),full=Path.Combine(directory,"Verbundene_Titel_Original_"+id+".wav");
        string logPath=Path.ChangeExtension(result,".levels.log");
        try
        {
            string tempo=analysis.First.Bpm is null||analysis.Second.Bpm is null?"Tempo nicht sicher erkannt: Originalgeschwindigkeit beider Titel bleibt erhalten.":$"Tempo-Kurve {bpmA:F2} → {BridgeTempo(bpmA,bpmB,gap,gap/2):F2} → {bpmB:F2} BPM.";
            string log=tempo+$" Übergang {N(gap)} s; melodische Überblendung {N(plan.Blend)} s. "+(plan.PhaseMatched?"Taktphase näherungsweise ausgerichtet: B +"+N(plan.PhaseShift)+" s.":"Keine sichere gemeinsame Taktphase; sanfte Überblendung.")+$"\nA Original {N(plan.AStart)}–{N(plan.AStart+plan.ASource)} s; B Original {N(plan.BStart)}–{N(plan.BStart+plan.BSource)} s. "+"\nKeine neuen Noten, kein Repaint. Originaldateien bleiben unverändert.";
            await File.WriteAllTextAsync(logPath,log+Environment.NewLine,token);
            progress?.Report(new RenderProgress("Musikübergang",tempo+" Originalmelodien bei konstanter Tonhöhe anpassen …"));
            string a=Path.Combine(temp,"a.wav"),b=Path.Combine(temp,"b.wav");
            await RenderWarpedBridgeTrack(r.First,a,Path.Combine(temp,"a_raw.wav"),plan.AStart,plan.ASource,plan.ALength,tempoA,ffprobe,token);
            await RenderWarpedBridgeTrack(r.Second,b,Path.Combine(temp,"b_raw.wav"),plan.BStart,plan.BSource,plan.BLength,tempoB,ffprobe,token);
            // The level of A's last blend seconds is compared with B's first blend seconds. B's
            // peak over its whole warped length sets the headroom.
            var outgoing=await MeasureBridgeLevel(a,bFrom,plan.Blend,token);var incoming=await MeasureBridgeLevel(b,0,plan.Blend,token);
            var incomingWhole=await MeasureBridgeLevel(b,0,plan.BLength,token);
            // B's gain brings its entry to A's level, clamped to -4..+6 dB. It is then capped so
            // B's peak stays at or under -1 dBFS, and finally clamped to ±6 dB. Example: A -16 and
            // B -20 give +4, unless B peaks above -5 dBFS.
            double gainB=Math.Clamp(outgoing.RmsDb-incoming.RmsDb,-4,6);gainB=Math.Min(gainB,-1-incomingWhole.PeakDb);gainB=Math.Clamp(gainB,-6,6);
            // The gain falls off quadratically to 0 dB at the end of B's track. Example: +4 dB at
            // the start is +1 dB halfway through.
            string volume=$"pow(10,{N(gainB)}/20*pow(max(0,1-t/{N(plan.BLength)}),2))";
            await File.AppendAllTextAsync(logPath,$"Überblendpegel A {N(outgoing.RmsDb)} dBFS, B {N(incoming.RmsDb)} dBFS; B-Ausgleich {N(gainB)} dB, bis zum Originalpegel auslaufend."+Environment.NewLine,token);
            // The two tracks overlap for exactly the blend, and the result is the planned gap
            // long. The limiter catches any peaks the summed overlap creates.
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",a,"-i",b,"-filter_complex",$"[1:a]volume='{volume}':eval=frame[b];[0:a][b]acrossfade=d={N(plan.Blend)}:c1=qsin:c2=qsin,alimiter=limit=0.98:level=false:latency=true,atrim=duration={N(gap)},asetpts=N/SR/TB[out]","-map","[out]","-ar","48000","-ac","2","-c:a","pcm_s16le",result],token);
            var media=new MediaService(ffmpeg,ffprobe);
            double resultDuration=await media.DurationAsync(result,token);
            // The planned gap drives the splice and the waveform marker, so a result more than 10
            // ms off is rejected.
            if(Math.Abs(resultDuration-gap)>.010)throw new InvalidDataException("Die Originalüberblendung hat nicht die geplante Dauer.");
            var level=await MeasureBridgeLevel(result,0,gap,token);await File.AppendAllTextAsync(logPath,$"Originalüberblendung: RMS {N(level.RmsDb)} dBFS, aktive Dauer {N(level.ActiveFraction*100)} %, längste Stille {N(level.LongestQuietSeconds)} s."+Environment.NewLine,token);
            if(level.ActiveFraction<.15)throw new InvalidDataException("Der Originalübergang enthält zu wenig hörbare Musik. Bitte andere Titelanschlüsse wählen.");
            // Each splice fade is at most 65 ms and at most gap/12. A keeps joinFade seconds past
            // aStart, and B resumes joinFade before the end of its used source. Each short fade
            // therefore overlaps audio the bridge also contains.
            double joinFade=Math.Min(.065,gap/12);double secondStart=plan.BStart+plan.BSource;
            await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",r.First,"-i",result,"-i",r.Second,"-filter_complex","[0:a]aresample=48000,aformat=channel_layouts=stereo,atrim=duration="+N(plan.AStart+joinFade)+",asetpts=N/SR/TB[a];[1:a]aresample=48000,aformat=channel_layouts=stereo,asetpts=N/SR/TB[g];[2:a]aresample=48000,aformat=channel_layouts=stereo,atrim=start="+N(secondStart-joinFade)+",asetpts=N/SR/TB[b];"+$"[a][g]acrossfade=d={N(joinFade)}:c1=hsin:c2=hsin[ag];[ag][b]acrossfade=d={N(joinFade)}:c1=hsin:c2=hsin[out]","-map","[out]","-ar","48000","-ac","2","-c:a","pcm_s16le",full],token);
            if(!await new MusicWaveformLayout(0,gap).TrySaveAsync(result,token))progress?.Report(new RenderProgress("Musikübergang","Übergang gespeichert; Wellenform-Markierung nicht gespeichert."));
            if(!await new MusicWaveformLayout(plan.AStart,gap).TrySaveAsync(full,token))progress?.Report(new RenderProgress("Musikübergang","Gesamtmix gespeichert; Wellenform-Markierung nicht gespeichert."));
            completed(result);completed(full);
            progress?.Report(new RenderProgress("Musikübergang",$"Fertig: {gap:F2} s Originalüberblendung. "+tempo));
        }
        finally {try{Directory.Delete(temp,true);}catch(IOException){}catch(UnauthorizedAccessException){} }
    }
    /// <summary>
    /// Splits a tempo ratio into a chain of atempo filters, each within 0.5–2. Example: 5 becomes
    /// atempo=2, atempo=2, atempo=1.25. A ratio that is zero, negative or not finite throws.
    /// </summary>
    private static string TempoFilter(double ratio)
    {
        if(!double.IsFinite(ratio)||ratio<=0)throw new InvalidDataException("Ungültiges Referenztempo.");
        var filters=new List<string>();
        for(;ratio>2;ratio/=2)filters.Add("atempo=2");
        for(;ratio<.5;ratio*=2)filters.Add("atempo=0.5");
        filters.Add("atempo="+N(ratio));
        return string.Join(",",filters);
    }
    /// <summary>
    /// Stretches A's context part and B's context part to the nominal tempo. It takes the end of A
    /// and the start of B, each half = (gap + blend)/2 long. Crossfading them over blend gives
    /// exactly gap seconds. Example: gap 8 at 120 BPM gives blend 0.5 and half 4.25.
    /// </summary>
    private async Task<string> BuildReferenceSeedAsync(string context,int left,double gap,double right,double bpmA,double bpmB,double nominal,string directory,string ffprobe,CancellationToken token)
    {
        string a=Path.Combine(directory,"reference_a.wav"),b=Path.Combine(directory,"reference_b.wav");
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",context,"-af","atrim=duration="+left+",asetpts=PTS-STARTPTS,"+TempoFilter(nominal/bpmA),"-ar","48000","-ac","2","-c:a","pcm_s16le",a],token);
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",context,"-af","atrim=start="+N(left+gap)+":duration="+N(right)+",asetpts=PTS-STARTPTS,"+TempoFilter(nominal/bpmB),"-ar","48000","-ac","2","-c:a","pcm_s16le",b],token);
        var media=new MediaService(ffmpeg,ffprobe);double lengthA=await media.DurationAsync(a,token),lengthB=await media.DurationAsync(b,token);
        if(lengthA<.5||lengthB<.5)throw new InvalidDataException("Musikalische Referenz zu kurz.");
        // The blend is the shortest of one beat at the nominal tempo, 0.65 s and a quarter of the
        // gap.
        double blend=Math.Min(60/nominal,Math.Min(.65,gap/4));double half=(gap+blend)/2;
        // Normally offset takes the last half seconds of A. When half exceeds A's length, the
        // looped input is read from an offset that makes the chunk end where A ends. Example:
        // length 16 and half 20 give offset 12.
        double offset=(lengthA-(half%lengthA))%lengthA;if(half<=lengthA)offset=lengthA-half;
        string seed=Path.Combine(directory,"reference_seed.wav");
        string chunkA=Path.Combine(directory,"reference_cut_a.wav"),chunkB=Path.Combine(directory,"reference_cut_b.wav");
        // With -stream_loop -1, the input repeats, so a chunk longer than its reference can still
        // be cut. B's chunk starts at B's first sample.
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-stream_loop","-1","-i",a,"-ss",N(offset),"-t",N(half),"-ar","48000","-ac","2","-c:a","pcm_s16le",chunkA],token);
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-stream_loop","-1","-i",b,"-t",N(half),"-ar","48000","-ac","2","-c:a","pcm_s16le",chunkB],token);
        await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",chunkA,"-i",chunkB,"-filter_complex","[0:a][1:a]acrossfade=d="+N(blend)+":c1=tri:c2=tri,atrim=duration="+N(gap)+",asetpts=PTS-STARTPTS[out]","-map","[out]","-ar","48000","-ac","2","-c:a","pcm_s16le",seed],token);
        // A seed more than 40 ms off the gap is rejected, because the fill and the similarity
        // checks rely on its exact length.
        double actual=await media.DurationAsync(seed,token);if(Math.Abs(actual-gap)>.04)throw new InvalidDataException("Die musikalische Referenz hat nicht die geplante Länge.");
        return seed;
    }
    /// <summary>
    /// Decodes stereo floats at 12 kHz. It computes the RMS of the whole range, then, for
    /// 2048-sample Hann frames with 50 % overlap, power in 8 bands split at 80, 160, 320 … 5120 Hz
    /// and a chroma from 55–2800 Hz within 0.35 semitone. Frames below -48 dB are skipped, so quiet
    /// gaps do not dilute either profile. Both arrays are scaled to sum to 1.
    /// </summary>
    private async Task<BridgeProfile> ReadBridgeProfile(string audio,double start,double seconds,CancellationToken token)
    {
        byte[] raw=await MediaService.RunAsync(ffmpeg,["-v","error","-ss",N(start),"-i",audio,"-t",N(seconds),"-vn","-ac","2","-ar","12000","-f","f32le","-"],token);
        int frames=raw.Length/8;double energy=0;
        for(int i=0;i<raw.Length/4;i++){double v=BitConverter.ToSingle(raw,i*4);if(!double.IsFinite(v))throw new InvalidDataException("Ungültige Audio-Profilwerte.");energy+=v*v;}
        double rms=Db(Math.Sqrt(energy/Math.Max(1,frames*2)));
        double[] limits={0,80,160,320,640,1280,2560,5120,6001};double[] bands=new double[8];double[] chroma=new double[12];
        const int size=2048;var z=new Complex[size];var window=Enumerable.Range(0,size).Select(j=>.5-.5*Math.Cos(2*Math.PI*j/(size-1))).ToArray();
        for(int offset=0;offset+size<=frames;offset+=size/2)
        {
            token.ThrowIfCancellationRequested();double framePower=0;
            for(int i=0;i<size;i++){double l=BitConverter.ToSingle(raw,(offset+i)*8),r=BitConverter.ToSingle(raw,(offset+i)*8+4);framePower+=l*l+r*r;z[i]=new Complex(l,r)*window[i];}
            if(Db(Math.Sqrt(framePower/(size*2)))<-48)continue;
            Fft(z);int band=0;
            for(int k=1;k<size/2;k++)
            {
                double frequency=k*12000.0/size;
                while(band<bands.Length-1&&frequency>=limits[band+1])band++;
                double power=z[k].Magnitude*z[k].Magnitude+z[size-k].Magnitude*z[size-k].Magnitude;bands[band]+=power;
                if(frequency<55||frequency>2800)continue;
                double midi=69+12*Math.Log2(frequency/440.0);int nearest=(int)Math.Round(midi);
                if(Math.Abs(midi-nearest)<.35)chroma[((nearest%12)+12)%12]+=Math.Sqrt(power);
            }
        }
        Normalise(bands);Normalise(chroma);return new(bands,chroma,rms);
    }
    /// <summary>
    /// Scales the values to sum to 1 in place. A total at or below 1e-12 leaves them unchanged, so
    /// an all-zero profile stays all zero.
    /// </summary>
    internal static void Normalise(double[] values){double total=values.Sum();if(total>1e-12)for(int i=0;i<values.Length;i++)values[i]/=total;}
    /// <summary>
    /// The first three bands cover everything below 320 Hz. Bass counts as lost only when the
    /// reference has at least 15 % of its power there and the draft keeps less than a fifth of that
    /// share.
    /// </summary>
    private static bool BassMissing(BridgeProfile reference,BridgeProfile actual)
    {
        double expected=reference.Bands.Take(3).Sum(),found=actual.Bands.Take(3).Sum();
        return expected>=.15&&found<expected*.2;
    }
    /// <summary>
    /// Adds up sqrt(x·y) over the bins. For profiles that each sum to 1 this lies between 0 and 1,
    /// and it is 1 only when they are equal. An empty profile on either side gives 0.
    /// </summary>
    private static double ProfileSimilarity(double[] a,double[] b)
    {
        if(a.Sum()<1e-8||b.Sum()<1e-8)return 0;
        return a.Zip(b,(x,y)=>Math.Sqrt(Math.Max(0,x*y))).Sum();
    }
    /// <summary>
    /// The first half of the draft is compared with A's profile, and the second half with B's. The
    /// level check expects the last quarter to differ from the first quarter about as much as B
    /// differs from A. A drop of more than 10 dB beyond that is a collapse. Example: A -18 and B
    /// -20 flag a drop greater than 12 dB.
    /// </summary>
    private async Task<BridgeMatch> CompareBridgeAudio(string audio,double gap,BridgeProfile a,BridgeProfile b,CancellationToken token)
    {
        var firstEntry=await ReadBridgeProfile(audio,0,gap/2,token);var secondEntry=await ReadBridgeProfile(audio,gap/2,gap/2,token);
        double timbreA=ProfileSimilarity(a.Bands,firstEntry.Bands),timbreB=ProfileSimilarity(b.Bands,secondEntry.Bands);
        double harmonyA=ProfileSimilarity(a.Chroma,firstEntry.Chroma),harmonyB=ProfileSimilarity(b.Chroma,secondEntry.Chroma);
        bool bassLost=BassMissing(a,firstEntry)||BassMissing(b,secondEntry);
        var firstExit=await MeasureBridgeLevel(audio,0,gap/4,token);var secondEntryLevel=await MeasureBridgeLevel(audio,gap*.75,gap/4,token);
        double expectedDrop=b.RmsDb-a.RmsDb;bool levelCollapse=secondEntryLevel.RmsDb-firstExit.RmsDb<expectedDrop-10;
        // Passing needs timbre of at least 0.73 and harmony of at least 0.45 on both sides, bass
        // kept, and no collapse.
        bool acceptable=timbreA>=.73&&timbreB>=.73&&harmonyA>=.45&&harmonyB>=.45&&!bassLost&&!levelCollapse;
        return new(timbreA,timbreB,harmonyA,harmonyB,bassLost,levelCollapse,acceptable);
    }
    /// <summary>
    /// Frames the signal with 1024-sample Hann windows every hop samples. It builds a novelty curve
    /// that weights flux below 200 Hz by 0.65 and flux at 200–4000 Hz by 0.35. It then
    /// autocorrelates the curve over beat periods of 60–180 BPM and refines the peak. The beat
    /// phase is read from 9 s at the join end. The result needs at least 4 s of audio and 400
    /// frames.
    /// </summary>
    private static BridgeRhythm? EstimateBridgeRhythm(double[] x,int sr,int hop,double start,bool outgoing,CancellationToken token)
    {
        if(x.Length<sr*4)return null;
        const int size=1024;int frames=1+(x.Length-size)/hop;if(frames<400)return null;
        var low=new double[frames];var high=new double[frames];
        var window=Enumerable.Range(0,size).Select(j=>.5-.5*Math.Cos(2*Math.PI*j/(size-1))).ToArray();
        var previous=new double[size/2];int lowCount=0,highCount=0;
        // Counting the bins in each range lets the flux become a mean per bin, so the high band's
        // larger bin count does not outweigh the low band.
        for(int k=1;k<size/2;k++){double f=k*(double)sr/size;if(f>=35&&f<=200)lowCount++;else if(f>200&&f<=4000)highCount++;}
        var z=new Complex[size];
        for(int frame=0;frame<frames;frame++)
        {
            token.ThrowIfCancellationRequested();
            for(int n=0;n<size;n++)z[n]=x[frame*hop+n]*window[n];
            Fft(z);
            for(int k=1;k<size/2;k++)
            {
                double f=k*(double)sr/size;if(f<35||f>4000)continue;
                // log(1 + 1000·|X|/512) compresses magnitudes before differencing, so quiet
                // instruments still add onsets.
                double current=Math.Log(1+1000*z[k].Magnitude/(size/2));
                double flux=frame==0?0:Math.Max(0,current-previous[k]);previous[k]=current;
                if(f<=200)low[frame]+=flux/Math.Max(1,lowCount);else high[frame]+=flux/Math.Max(1,highCount);
            }
        }
        double lowAvg=low.Average(),highAvg=high.Average();if(lowAvg+highAvg<1e-8)return null;
        var novelty=new double[frames];
        // Each band is divided by its own average before weighting, so the 0.65/0.35 split holds
        // however loud either band is.
        for(int i=0;i<frames;i++)novelty[i]=.65*low[i]/Math.Max(1e-9,lowAvg)+.35*high[i]/Math.Max(1e-9,highAvg);
        double avg=novelty.Average();for(int i=0;i<frames;i++)novelty[i]-=avg;
        double denom=novelty.Sum(v=>v*v);if(denom<1e-8)return null;
        // At 100 frames per second, the minimum lag is ceil(33.3) = 34 (about 176 BPM) and the
        // maximum is 100 (60 BPM). The maximum is further limited to a third of the frames minus
        // 2. ac also holds one lag on each side of the range for the interpolation below.
        double fps=(double)sr/hop;int minLag=Math.Max(2,(int)Math.Ceiling(fps*60/180));int maxLag=Math.Min(frames/3-2,(int)Math.Floor(fps*60/60));
        if(maxLag<minLag)return null;
        var ac=new double[maxLag+2];
        for(int lag=minLag-1;lag<=maxLag+1;lag++){double v=0;for(int i=lag;i<frames;i++)v+=novelty[i]*novelty[i-lag];ac[lag]=v/denom;}
        int peak=minLag;for(int lag=minLag+1;lag<=maxLag;lag++)if(ac[lag]>ac[peak])peak=lag;
        // A normalised autocorrelation peak under 0.20 means no beat is clear enough, and null is
        // returned.
        if(ac[peak]<.20)return null;
        double prev=ac[peak-1],cur=ac[peak],next=ac[peak+1];
        double denominator=prev-2*cur+next;
        // A parabola through the peak and its two neighbours refines the lag to a fraction of a
        // frame, limited to ±0.5.
        double shift=Math.Abs(denominator)<1e-9?0:Math.Clamp(.5*(prev-next)/denominator,-.5,.5);
        // This value is the beat period in seconds, not a tempo. Example: peak 50, shift 0 and 100
        // frames per second give 0.5 s, and so 120 BPM at return.
        double beatSeconds=(peak+shift)/fps;
        int span=Math.Min(frames,(int)(fps*9));int phraseFrame=outgoing?frames-span:0;
        double localAverage=novelty.Skip(phraseFrame).Take(span).Average();
        double phaseX=0,phaseY=0,phaseSum=0;
        for(int i=phraseFrame;i<phraseFrame+span;i++)
        {
            double onset=novelty[i]-localAverage;
            // Each frame is placed at its window centre, which is i/fps plus half a window in
            // seconds. Dividing by the period gives the beat count, whose fractional part sets the
            // angle.
            double angle=2*Math.PI*((i/fps+(double)size/(2*sr))/beatSeconds);
            phaseX+=onset*Math.Cos(angle);phaseY+=onset*Math.Sin(angle);phaseSum+=Math.Abs(onset);
        }
        // The resultant length divided by the sum of absolute onsets measures how steady the phase
        // is. Below 0.10 no anchor is reported.
        double confidence=Math.Sqrt(phaseX*phaseX+phaseY*phaseY)/Math.Max(1e-9,phaseSum);
        double? anchor=null;
        if(confidence>=.10)
        {
            double phase=Math.Atan2(phaseY,phaseX)/(2*Math.PI);
            // The phase is wrapped into 0–1 and multiplied by the period in seconds, so the anchor
            // is a beat time in the source file, measured from start.
            phase-=Math.Floor(phase);anchor=start+phase*beatSeconds;
        }
        return new(60/beatSeconds,anchor);
    }
    internal sealed record BridgeTiming(double Seconds,int BpmA,int BpmB,int Bpm,int Bars);
    /// <summary>
    /// Each tempo falls back to the other one, or 120, and is clamped to 30–300. B is halved when
    /// it is 1.8–2.2 times A, and doubled when A is that much faster. Example: A 90 and B 176 give
    /// B 88. With no tolerance the target length is kept. Otherwise the length is the whole number
    /// of 4-beat bars at the rounded mean tempo that lies closest to the target, inside the window.
    /// </summary>
    internal static BridgeTiming PlanBridgeTiming(int target,int tolerance,int? outgoing,int? incoming)
    {
        int bpmA=Math.Clamp(outgoing??incoming??120,30,300),bpmB=Math.Clamp(incoming??outgoing??120,30,300);
        if(bpmB>=1.8*bpmA&&bpmB<=2.2*bpmA)bpmB=(int)Math.Round(bpmB/2.0);
        else if(bpmA>=1.8*bpmB&&bpmA<=2.2*bpmB)bpmB*=2;
        int bpm=(int)Math.Round((bpmA+bpmB)/2.0);if(tolerance<=0)return new(target,bpmA,bpmB,bpm,0);
        // Bevorzugt eine gerade Taktzahl.
        double min=Math.Max(1,target*(1-tolerance/100.0)),max=Math.Min(120,target*(1+tolerance/100.0));
        double barLength=240.0/bpm;
        // Example: target 8 s with 10 % tolerance at 125 BPM gives 1.92 s bars and a window of
        // 7.2–8.8. Only 4 bars (7.68 s) fit.
        var preferred=Enumerable.Range(1,150).Select(i=>new{Bars=i,Seconds=i*barLength}).Where(x=>x.Seconds>=min-1e-8&&x.Seconds<=max+1e-8).OrderBy(x=>Math.Abs(x.Seconds-target)).ThenBy(x=>x.Bars%2).ToArray();
        if(preferred.Length>0)return new(preferred[0].Seconds,bpmA,bpmB,bpm,preferred[0].Bars);
        // If no whole bar fits the window, whole beats are tried. If none fit either, the target
        // itself is returned with Bars = 0.
        double[] alternatives=Enumerable.Range(1,600).Select(i=>i*60.0/bpm).Where(x=>x>=min-1e-8&&x<=max+1e-8).OrderBy(x=>Math.Abs(x-target)).ToArray();
        return new(alternatives.Length>0?alternatives[0]:target,bpmA,bpmB,bpm,0);
    }
    /// <summary>
    /// Checks the standard nodes, then looks for the checkpoint by its last path segment, ignoring
    /// case and slash style. Exactly one match is required, and the server's own path is returned
    /// for ckpt_name.
    /// </summary>
    public static string Verify(JsonObject info)
    {
        foreach(string n in new[]{"CheckpointLoaderSimple","TextEncodeAceStepAudio1.5","EmptyAceStep1.5LatentAudio","ModelSamplingAuraFlow","ConditioningZeroOut","KSampler","VAEDecodeAudio","SaveAudio"}) if(info[n] is null) throw new InvalidDataException("ACE-Step: ComfyUI-Knoten fehlt: "+n+". Bitte zunächst die ComfyUI-Version prüfen; bestehende Video-Workflows nicht ändern.");
        var found=ComfyModelCatalog.Choices(info,"CheckpointLoaderSimple","ckpt_name").Where(c=>c.Replace('\\','/').Split('/').Last().Equals(Checkpoint,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(found.Length!=1) throw new InvalidDataException(found.Length==0?"ACE-Step-Modell fehlt: ComfyUI/models/checkpoints/ace_step_1.5_turbo_aio.safetensors":"ACE-Step-Checkpoint ist mehrfach vorhanden. Bitte den Modellpfad prüfen.");
        return found[0];
    }
    public const string Checkpoint="ace_step_1.5_turbo_aio.safetensors";
    /// <summary>
    /// Without quality, only the all-in-one checkpoint is resolved and the other names stay empty.
    /// With quality, the diffusion model, both text encoders and the VAE must each appear exactly
    /// once in the choices of their loader nodes.
    /// </summary>
    public static MusicModels ResolveModels(JsonObject info,bool quality)
    {
        if(!quality)return new(Verify(info),"","","");
        RequireNodes(info,"UNETLoader","DualCLIPLoader","VAELoader","TextEncodeAceStepAudio1.5","EmptyAceStep1.5LatentAudio","ModelSamplingAuraFlow","ConditioningZeroOut","KSampler","VAEDecodeAudio","SaveAudio");
        string Find(string node,string field,string file,string folder)
        {
            var values=ComfyModelCatalog.Choices(info,node,field).Where(v=>v.Replace('\\','/').Split('/').Last().Equals(file,StringComparison.OrdinalIgnoreCase)).ToArray();
            if(values.Length!=1)throw new InvalidDataException(values.Length==0?"Qualitätsmodell fehlt: ComfyUI/models/"+folder+"/"+file:"Modell mehrfach vorhanden: "+file);
            return values[0];
        }
        return new(Find("UNETLoader","unet_name",QualityModel,"diffusion_models"),Find("DualCLIPLoader","clip_name1","qwen_0.6b_ace15.safetensors","text_encoders"),Find("DualCLIPLoader","clip_name2","qwen_4b_ace15.safetensors","text_encoders"),Find("VAELoader","vae_name","ace_1.5_vae.safetensors","vae"));
    }
    public const string QualityModel="acestep_v1.5_xl_sft_bf16.safetensors";
    /// <summary>
    /// Throws on the first node type missing from the object-info map.
    /// </summary>
    private static void RequireNodes(JsonObject info,params string[] nodes){foreach(string n in nodes)if(info[n]is null)throw new InvalidDataException("ACE-Step: ComfyUI-Knoten fehlt: "+n+". Die vorhandenen Videorenderer nicht aktualisieren.");}
    /// <summary>
    /// A ComfyUI input link in API form: the source node id and the output index, as a two-element
    /// array.
    /// </summary>
    private static JsonArray Link(string node,int output=0)=>new(node,output);
    /// <summary>
    /// A ComfyUI API node object: class_type plus the inputs given.
    /// </summary>
    private static JsonObject Node(string type,JsonObject inputs)=>new(){["class_type"]=type,["inputs"]=inputs};
    /// <summary>
    /// Validates the request, then returns the 8-node text-to-music pipeline keyed "1"–"8": loader,
    /// text encoder, empty latent, sampling shift, zero-out negative, sampler, decoder, saver.
    /// Instrumental requests get extra tags and the "[Instrumental]" lyric marker in place of the
    /// voice tag and lyrics.
    /// </summary>
    public static JsonObject BuildGraph(MusicRequest r,string checkpoint,long seed,string prefix)
    {
        if(string.IsNullOrWhiteSpace(r.Style)) throw new ArgumentException("Bitte einen Musikstil eingeben.");
        if(!r.Instrumental&&string.IsNullOrWhiteSpace(r.Lyrics)) throw new ArgumentException("Bitte Liedtext eingeben oder Instrumental auswählen.");
        if(r.Seconds is < 10 or > 600 || r.Bpm is < 30 or > 300 || r.Variants is < 1 or > 4) throw new ArgumentException("Dauer: 10–600 s, BPM: 30–300, Varianten: 1–4.");
        string tags=r.Style.Trim()+(r.Instrumental?", instrumental, no vocals":", "+r.Voice);
        return new()
        {
            // Offizielle ComfyUI-Vorlage: checkpoint_name=ace_step_1.5_turbo_aio.safetensors,
            // tags/lyrics/seed/bpm/duration/timesignature/language/keyscale/cfg/temperature/
            // top_p/top_k/min_p, seconds, ModelSamplingAuraFlow shift=3, cfg=1, Euler-Simple.
            ["1"]=Node("CheckpointLoaderSimple",new(){["ckpt_name"]=checkpoint}),
            ["2"]=Node("TextEncodeAceStepAudio1.5",new()
            {
                ["clip"]=Link("1",1),["tags"]=tags,["lyrics"]=r.Instrumental?"[Instrumental]":r.Lyrics,
                ["seed"]=seed,["bpm"]=r.Bpm,["duration"]=r.Seconds,["timesignature"]="4",
                ["language"]=r.Language,["keyscale"]=r.Key,
                ["generate_audio_codes"]=true,["cfg_scale"]=2.0,["temperature"]=.85,["top_p"]=.9,["top_k"]=0,["min_p"]=0.0
            }),
            ["3"]=Node("EmptyAceStep1.5LatentAudio",new(){["seconds"]=r.Seconds,["batch_size"]=1}),
            ["4"]=Node("ModelSamplingAuraFlow",new(){["model"]=Link("1"),["shift"]=3.0}),
            ["5"]=Node("ConditioningZeroOut",new(){["conditioning"]=Link("2")}),
            ["6"]=Node("KSampler",new(){["model"]=Link("4"),["positive"]=Link("2"),["negative"]=Link("5"),["latent_image"]=Link("3"),["seed"]=seed,["steps"]=8,["cfg"]=1.0,["sampler_name"]="euler",["scheduler"]="simple",["denoise"]=1.0}),
            ["7"]=Node("VAEDecodeAudio",new(){["samples"]=Link("6"),["vae"]=Link("1",2)}),
            ["8"]=Node("SaveAudio",new(){["audio"]=Link("7"),["filename_prefix"]=prefix})
        };
    }
    /// <summary>
    /// For quality, node 1 becomes a UNET loader, and nodes 9 and 10 load the text encoders and the
    /// VAE, with 50 steps and cfg 7. A reference is encoded by nodes 11 and 12. In melody mode it
    /// becomes the sampler's starting latent, with denoise 1 - strength clamped to 0.15–0.95
    /// (strength 0.6 gives 0.4). Otherwise node 13 adds its timbre to the conditioning, and audio
    /// codes are turned off.
    /// </summary>
    public static JsonObject BuildMusicGraph(MusicRequest r,MusicModels models,long seed,string prefix,string? uploadedReference=null)
    {
        var graph=BuildGraph(r,models.Model,seed,prefix);
        if(r.HighQuality)
        {
            graph["1"]=Node("UNETLoader",new(){["unet_name"]=models.Model,["weight_dtype"]="default"});
            graph["9"]=Node("DualCLIPLoader",new(){["clip_name1"]=models.Clip1,["clip_name2"]=models.Clip2,["type"]="ace",["device"]="default"});
            graph["10"]=Node("VAELoader",new(){["vae_name"]=models.Vae});graph["2"]!["inputs"]!["clip"]=Link("9");graph["2"]!["inputs"]!["top_p"]=1.0;graph["7"]!["inputs"]!["vae"]=Link("10");graph["6"]!["inputs"]!["steps"]=50;graph["6"]!["inputs"]!["cfg"]=7.0;
        }
        if(!string.IsNullOrWhiteSpace(uploadedReference))
        {
            graph["11"]=Node("LoadAudio",new(){["audio"]=uploadedReference});
            graph["12"]=Node("VAEEncodeAudio",new(){["audio"]=Link("11"),["vae"]=r.HighQuality?Link("10"):Link("1",2)});
            if(r.ReferenceMode=="melody")
            {
                graph["6"]!["inputs"]!["latent_image"]=Link("12");graph["6"]!["inputs"]!["denoise"]=Math.Clamp(1-r.ReferenceStrength,.15,.95);
            }
            else
            {
                graph["13"]=Node("ReferenceTimbreAudio",new(){["conditioning"]=Link("2"),["latent"]=Link("12")});
                graph["6"]!["inputs"]!["positive"]=Link("13");graph["2"]!["inputs"]!["generate_audio_codes"]=false;
            }
        }
        return graph;
    }
    /// <summary>
    /// Runs the same model and node checks as generation without submitting anything. An empty
    /// referenceMode skips the reference nodes, and "style" also requires the timbre node.
    /// </summary>
    public async Task CheckAsync(CancellationToken token,bool quality=false,string referenceMode="",bool bridge=false)
    {
        using var client=new ComfyClient(comfyUrl);var info=await client.ObjectInfoAsync(token);ResolveModels(info,quality);
        if(referenceMode.Length>0)RequireNodes(info,"LoadAudio","VAEEncodeAudio");
        if(referenceMode=="style")RequireNodes(info,"ReferenceTimbreAudio");
        if(bridge)RequireBridgeNodes(info);
    }
    /// <summary>
    /// Checks language and key against the server's lists, ordinal and case-sensitive. An optional
    /// reference is converted and uploaded. Then, for each variant, a graph with a fresh seed is
    /// built, saved as JSON, run, downloaded and converted to 16-bit WAV. completed is called once
    /// per finished file, in variant order.
    /// </summary>
    public async Task GenerateAsync(MusicRequest request,string directory,Action<string> completed,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        Directory.CreateDirectory(directory);using var client=new ComfyClient(comfyUrl);var info=await client.ObjectInfoAsync(token);var models=ResolveModels(info,request.HighQuality);
        // Sprache und Tonart werden immer aus dem installierten ComfyUI abgefragt.
        var languages=ComfyModelCatalog.Choices(info,"TextEncodeAceStepAudio1.5","language");
        var keys=ComfyModelCatalog.Choices(info,"TextEncodeAceStepAudio1.5","keyscale");
        if(!languages.Contains(request.Language,StringComparer.Ordinal))throw new ArgumentException("ComfyUI unterstützt diese Gesangssprache nicht: "+request.Language);
        if(!keys.Contains(request.Key,StringComparer.Ordinal))throw new ArgumentException("Ungültige Tonart. Verfügbare Tonarten: "+string.Join(", ",keys));
        string? reference=null;
        if(!string.IsNullOrWhiteSpace(request.ReferencePath))
        {
            if(!File.Exists(request.ReferencePath)) throw new FileNotFoundException("Referenz-Audiodatei fehlt.",request.ReferencePath);
            RequireNodes(info,"LoadAudio","VAEEncodeAudio");
            if(request.ReferenceMode=="style") RequireNodes(info,"ReferenceTimbreAudio");
            string source=Path.Combine(directory,"ref_"+Guid.NewGuid().ToString("N")+".wav");
            try
            {
                var decodeArguments=new List<string> { "-nostdin","-y" };
                if(request.ReferenceMode=="melody")
                    decodeArguments.AddRange(["-stream_loop","-1"]);
                // Melody references loop and are cut to the request's length, so the latent covers
                // the whole song. Style references use at most the first 30 s.
                decodeArguments.AddRange(["-i",request.ReferencePath,"-vn","-t",(request.ReferenceMode=="melody"?request.Seconds:30).ToString(CultureInfo.InvariantCulture),"-ar","48000","-ac","2","-c:a","pcm_s16le",source]);
                await MediaService.RunAsync(ffmpeg,decodeArguments,token);
                reference=await client.UploadAsync(source,Path.GetFileName(source),token);
            }
            finally
            {
                // The converted reference is deleted whether or not the upload succeeded. Only the
                // uploaded copy on the server stays.
                if(File.Exists(source)) File.Delete(source);
            }
        }
        // Characters not allowed in file names become '_'. Leading and trailing spaces and dots
        // are trimmed, an empty title becomes "Song", and titles longer than 70 characters are
        // cut.
        string title=string.Concat(request.Title.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c)).Trim(' ','.');if(title.Length==0)title="Song";if(title.Length>70)title=title[..70];
        for(int variant=0;variant<request.Variants;variant++)
        {
            token.ThrowIfCancellationRequested();
            string id=Guid.NewGuid().ToString("D");long seed=Random.Shared.NextInt64(0,0x0010000000000000L);
            string basename=title+"_"+id[..8];
            var graph=BuildMusicGraph(request,models,seed,"audio/DravaFen_"+id,reference);
            await File.WriteAllTextAsync(Path.Combine(directory,basename+".json"),graph.ToJsonString(new(){WriteIndented=true}),token);
            progress?.Report(new RenderProgress("ACE-Step",$"Variante {variant+1}/{request.Variants}"));
            var output=await ExecuteMusicAsync(client,graph,id,Path.Combine(directory,basename+".error.log"),progress,token);
            var file=ComfyClient.Files(output["outputs"]?["8"]).FirstOrDefault(f=> Path.GetExtension(f.Filename).ToLowerInvariant() is ".flac" or ".wav" or ".mp3" or ".ogg");
            if(file is null) throw new InvalidDataException("ACE-Step hat keine Audiodatei zurückgegeben.");
            string raw=Path.Combine(directory,basename+".source"+Path.GetExtension(file.Filename));
            string wav=Path.Combine(directory,basename+".wav");
            // A WAV of 44 bytes or less holds no audio after its header and counts as empty. On
            // any failure the partial WAV is deleted and the exception is thrown again. The
            // downloaded source is always deleted.
            try{await client.DownloadAsync(file,raw,token);await MediaService.RunAsync(ffmpeg,["-nostdin","-y","-i",raw,"-c:a","pcm_s16le",wav],token);if(!File.Exists(wav)||new FileInfo(wav).Length<=44) throw new InvalidDataException("ACE-Step: WAV-Datei ist leer.");completed(wav);}
            catch{if(File.Exists(wav))File.Delete(wav);throw;} finally {if(File.Exists(raw))File.Delete(raw);}
        }
    }
    /// <summary>
    /// Runs a graph with a 40-minute limit. Only failures whose message begins with one of the two
    /// known prefixes are turned into a short summary, with the full exception written to logPath.
    /// If writing the log fails, the message says so instead. Every other exception passes through
    /// unchanged.
    /// </summary>
    private static async Task<JsonObject> ExecuteMusicAsync(ComfyClient client,JsonObject graph,string id,string logPath,IProgress<RenderProgress>? progress,CancellationToken token)
    {
        try{return await client.ExecuteAsync(graph,id,TimeSpan.FromMinutes(40),progress,token);}
        catch(InvalidOperationException ex)when(ex.Message.StartsWith("Comfy-Ausführung fehlgeschlagen: ",StringComparison.Ordinal)||ex.Message.StartsWith("Comfy lehnt den Auftrag ab: ",StringComparison.Ordinal))
        {
            string summary=SummarizeMusicError(ex.Message);
            string detail;
            try{await File.WriteAllTextAsync(logPath,ex.ToString(),token);detail="Vollständiges Fehlerlog: "+logPath;}
            catch(Exception writeException)when(writeException is IOException or UnauthorizedAccessException){detail="Das vollständige Fehlerlog konnte nicht gespeichert werden.";}
            throw new InvalidOperationException(summary+Environment.NewLine+Environment.NewLine+detail);
        }
    }
    /// <summary>
    /// Returns string values as they are and other JSON values through ToString, so numeric node
    /// ids still print. Objects, arrays and null give an empty string.
    /// </summary>
    private static string Scalar(JsonNode? node)=>node is not JsonValue value?"":value.TryGetValue<string>(out var text)?text??"":value.ToString();
    /// <summary>
    /// Collapses every run of whitespace to one space, and cuts text longer than max with " …".
    /// Example: "a\n\n b" with max 10 gives "a b".
    /// </summary>
    private static string ShortMessage(string s,int max){string one=string.Join(" ",s.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries));return one.Length<=max?one:one[..max]+" …";}
    /// <summary>
    /// Parses the JSON that starts at the first '{' in the message. If it has a messages array, the
    /// last execution_error pair supplies node, type and message. Otherwise an error object
    /// supplies type, message and details. Text that is not valid JSON is ignored, and only the
    /// generic headline remains.
    /// </summary>
    internal static string SummarizeMusicError(string raw)
    {
        string node="",message="",type="";
        try
        {
            int brace=raw.IndexOf('{');if(brace>=0&&JsonNode.Parse(raw[brace..]) is JsonObject root)
            {
                if(root["messages"] is JsonArray messages)foreach(var item in messages)
                {
                    if(item is not JsonArray pair||pair.Count<2||Scalar(pair[0])!="execution_error"||pair[1] is not JsonObject details)continue;
                    node=Scalar(details["node_type"])+" (Knoten "+Scalar(details["node_id"])+")";message=Scalar(details["exception_message"]);type=Scalar(details["exception_type"]);
                }
                else if(root["error"] is JsonObject error)
                {
                    type=Scalar(error["type"]);message=Scalar(error["message"]);string extra=Scalar(error["details"]);if(extra.Length>0)message+=" – "+extra;
                }
            }
        }
        catch(JsonException){}
        string result="ACE-Step: ComfyUI-Auftrag fehlgeschlagen.";if(!string.IsNullOrWhiteSpace(node))result+="\nKnoten: "+ShortMessage(node,120);if(!string.IsNullOrWhiteSpace(type))result+="\nFehlertyp: "+ShortMessage(type,120);if(!string.IsNullOrWhiteSpace(message))result+="\n"+ShortMessage(message,450);
        // When the exception message names both channel counts, a hint about the repaint extension
        // is added.
        if(message.Contains("192 channels",StringComparison.OrdinalIgnoreCase)&&message.Contains("129 channels",StringComparison.OrdinalIgnoreCase))result+="\n\nDie ACE-Step-Repaint-Erweiterung liefert eine falsche Maskengröße. Bitte den mitgelieferten ACE-Repaint-Fix ausführen und ComfyUI vollständig neu starten.";
        return result;
    }
    /// <summary>
    /// Join is the cut position in seconds, Context the start or end of steady music, and Removed
    /// the silence trimmed. FadeSeconds is how far the fade moved the join. The two thresholds are
    /// in dB.
    /// </summary>
    private sealed record AudioBoundary(double Join,double Context,double Removed,double FadeSeconds,double QuietThreshold,double ActiveThreshold);
    /// <summary>
    /// Bpm is the refined tempo. Anchor, when set, is a beat time in seconds within the analysed
    /// source file.
    /// </summary>
    private sealed record BridgeRhythm(double Bpm,double? Anchor);
    /// <summary>
    /// RmsDb and ActiveRmsDb are dBFS over all windows and over active windows only, and
    /// ActiveFraction runs from 0 to 1. Both durations are in seconds.
    /// </summary>
    private sealed record BridgeLevel(double RmsDb,double ActiveRmsDb,double PeakDb,double ActiveFraction,double LongestQuietSeconds,double Duration);
    /// <summary>
    /// Durations, blend and lengths are output seconds. AStart and BStart are positions in the
    /// source files, and ASource and BSource are the source seconds each warped track uses.
    /// </summary>
    private sealed record OriginalBridgePlan(double Duration,double ALength,double BLength,double Blend,double AStart,double ASource,double BStart,double BSource,double PhaseShift,bool PhaseMatched);
    /// <summary>
    /// Bands and Chroma are each scaled to sum to 1, unless they are all zero. RmsDb covers the
    /// whole range that was read.
    /// </summary>
    private sealed record BridgeProfile(double[] Bands,double[] Chroma,double RmsDb);
    /// <summary>
    /// The four similarities run from 0 to 1. Acceptable is the combined verdict from
    /// CompareBridgeAudio, and Description is the one-line form written to the logs.
    /// </summary>
    private sealed record BridgeMatch(double TimbreA,double TimbreB,double HarmonyA,double HarmonyB,bool BassLost,bool LevelCollapse,bool Acceptable)
    {public string Description=>$"Klang A/B {MusicGenerationService.N(TimbreA)}/{MusicGenerationService.N(TimbreB)}, Harmonie A/B {MusicGenerationService.N(HarmonyA)}/{MusicGenerationService.N(HarmonyB)}, Bassverlust {BassLost}, Pegelabfall {LevelCollapse}, passend {Acceptable}";}
}
