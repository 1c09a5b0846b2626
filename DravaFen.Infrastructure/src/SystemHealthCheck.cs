/*
 * Runs a fixed sequence of installation and environment checks on a thread-pool thread and returns
 * one item per check, in the order the checks run. Each item carries a state of OK, WARNUNG,
 * FEHLER or HINWEIS plus a detail text. Tool executables are looked for in fixed folders under the
 * program directory, FFmpeg and Python on PATH, and these two are then started with a version
 * argument under a five-second limit. Cancellation by the caller propagates as an exception, while
 * timeouts and other failures become non-OK items.
 */
namespace DravaFen.Infrastructure;

public sealed record SystemHealthItem(string Name, string State, string Details);

public static class SystemHealthCheck
{
    public static Task<IReadOnlyList<SystemHealthItem>> RunAsync(string programDirectory, string settingsDirectory, CancellationToken token) => Task.Run<IReadOnlyList<SystemHealthItem>>(async () =>
    {
        var items = new List<SystemHealthItem>();
        // Every file check below uses the directory BackupDiscovery.ResolveProgramDirectory
        // returns, not the argument as given.
        var program = BackupDiscovery.ResolveProgramDirectory(programDirectory);
        // Either executable name counts as present.
        Add("DravaFen",
            File.Exists(System.IO.Path.Combine(program, "DravaFen.exe")) ||
            File.Exists(System.IO.Path.Combine(program, "DravaFen.Desktop.exe"))
                ? "OK"
                : "WARNUNG",
            program);
        Add("Einstellungen", Directory.Exists(settingsDirectory) ? "OK" : "WARNUNG", settingsDirectory);
        var rife = ResolveToolFile(program, "rife-ncnn-vulkan.exe");
        if (rife is null)
            Add("RIFE Vulkan", "FEHLER", "rife-ncnn-vulkan.exe nicht im Installationsordner gefunden");
        else
        {
            var directory = Path.GetDirectoryName(rife)!;
            // RIFE counts as usable only with at least one rife-* folder beside the executable;
            // two such folders, for example, give OK with the count 2 in the details.
            var models = Directory.Exists(directory) ?
                Directory.GetDirectories(directory, "rife-*", SearchOption.TopDirectoryOnly) : [];
            Add("RIFE Vulkan", models.Length > 0 ? "OK" : "FEHLER", models.Length > 0
                ? $"EXE und {models.Length} Modellordner vorhanden: {directory}"
                : "EXE vorhanden, aber kein rife-*-Modellordner neben der EXE");
        }
        var esrgan = ResolveToolFile(program, "realesrgan-ncnn-vulkan.exe");
        if (esrgan is null)
            Add("Real-ESRGAN", "FEHLER", "realesrgan-ncnn-vulkan.exe nicht im Installationsordner gefunden");
        else
        {
            var models = Path.Combine(Path.GetDirectoryName(esrgan)!, "models");
            // Needs a models folder holding at least one .param and one .bin file; either kind
            // alone gives FEHLER.
            var ok = Directory.Exists(models) && Directory.EnumerateFiles(models, "*.param").Any() && Directory.EnumerateFiles(models, "*.bin").Any();
            Add("Real-ESRGAN", ok ? "OK" : "FEHLER", ok ? "EXE und Modelldateien vorhanden" : "models-Ordner oder .param/.bin-Dateien fehlen");
        }
        var ffmpeg = FindOnPath("ffmpeg.exe");
        var ffprobe = FindOnPath("ffprobe.exe");
        // A missing FFmpeg is only a warning, and in that case no run check is added.
        Add("FFmpeg", ffmpeg is null ? "WARNUNG" : "OK", ffmpeg ?? "Nicht im PATH gefunden; kann innerhalb DravaFen separat konfiguriert sein");
        Add("FFprobe", ffprobe is null ? "WARNUNG" : "OK", ffprobe ?? "Nicht im PATH gefunden; kann innerhalb DravaFen separat konfiguriert sein");
        if (ffmpeg is not null)
        {
            // A non-zero exit code, a failed start or the five-second limit all give FEHLER.
            var ready = await RunProcess(ffmpeg, "-version", token).ConfigureAwait(false); Add("FFmpeg ausführbar", ready ? "OK" : "FEHLER", ready ? "Versionsaufruf erfolgreich" : "Versionsaufruf fehlgeschlagen oder Timeout");
        }
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Only candidate folders that exist are reported, joined with "; ".
        var comfyCandidates = new[] { Path.Combine(localAppData, "Comfy-Desktop", "ComfyUI-Installs"), Path.Combine(localAppData, "Comfy-Desktop", "ComfyUI-Shared"), Path.Combine(localAppData, "Programs", "ComfyUI"), Path.Combine(localAppData, "ComfyUI"), Path.Combine(appData, "ComfyUI") }.Where(Directory.Exists).ToArray();
        Add("ComfyUI Dateien", comfyCandidates.Length > 0 ? "OK" : "WARNUNG", comfyCandidates.Length > 0 ? string.Join("; ", comfyCandidates) : "Keine der üblichen ComfyUI-Installationsverzeichnisse gefunden; abweichender Installationsort möglich");
        try
        {
            // A two-second timeout keeps an unreachable server from stalling the whole check.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await http.GetAsync("http://127.0.0.1:8188/system_stats", token).ConfigureAwait(false);
            Add("ComfyUI Server", response.IsSuccessStatusCode ? "OK" : "WARNUNG", response.IsSuccessStatusCode ? "Lokaler Server erreichbar (Port 8188)" : $"Lokaler Server antwortet mit HTTP {(int)response.StatusCode}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Rethrown only when the caller cancelled; a cancellation caused by the HttpClient
            // timeout falls through to the general catch and becomes HINWEIS.
            throw;
        }
        catch
        {
            Add("ComfyUI Server", "HINWEIS", "Server aktuell nicht erreichbar; ComfyUI starten und erneut prüfen");
        }
        // When PATH has no python.exe, a fixed per-user Python310 path is tried, and the
        // File.Exists check below decides the outcome.
        var python = FindOnPath("python.exe") ?? Path.Combine(localAppData, "Programs", "Python", "Python310", "python.exe");
        if (!File.Exists(python))
            Add("Python", "WARNUNG", "Kein Python auf PATH oder am bekannten Standardort; ComfyUI kann eine eigene Python-Umgebung verwenden");
        else
        {
            var ready = await RunProcess(python, "--version", token).ConfigureAwait(false);
            // A failed version call gives only WARNUNG, and the details show the path in both
            // cases.
            Add("Python", ready ? "OK" : "WARNUNG", python);
        }
        return items;

        // Closes over items, so results keep the order in which checks run.
        void Add(string name, string state, string details)
        {
            items.Add(new SystemHealthItem(name, state, details));
        }
    }, token);

    private static string? FindOnPath(string name)
    {
        // Blank entries are skipped, entries are trimmed of spaces and surrounding quotes, entries
        // that make Path.Combine throw are ignored, and the first match in PATH order wins.
        foreach (var root in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            try
            {
                var candidate = Path.Combine(root.Trim().Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
            }
        }
        return null;
    }

    private static async Task<bool> RunProcess(string executable, string args, CancellationToken token)
    {
        // The linked source cancels on the caller's token or after five seconds, so a hanging tool
        // cannot block the check.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var process = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(executable, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            if (!process.Start())
                return false;
            // On cancellation a still-running process is killed with its child processes; caller
            // cancellation is rethrown, while the timeout returns false.
            try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); return process.ExitCode == 0; }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); if (token.IsCancellationRequested) throw; return false; }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch
        {
            // Any other failure, such as an executable that cannot be started, counts as not
            // runnable.
            return false;
        }
    }
    internal static string? ResolveToolFile(string root, string name)
    {
        // The first existing file in this order wins, so a copy directly in the program folder
        // takes precedence over copies in the Tools subfolders.
        return new[]
            {
                root, Path.Combine(root, "Tools"),
                Path.Combine(root, "Tools", "RIFE"),
                Path.Combine(root, "Tools", "Real-ESRGAN"),
                Path.Combine(root,
                    "rife-ncnn-vulkan"),
                Path.Combine(root,
                    "realesrgan-ncnn-vulkan")
            }
            .Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }
}

internal static class CameraZoomCheck
{
    /// <summary>
    /// FrameSize is the pixel count of one frame: 96 × 54 = 5184.
    /// </summary>
    public const int Width = 96, Height = 54;
    private const int FrameSize = Width * Height;
    private readonly record struct Sample(int X, int Y, byte Tone, int Contrast);
}
