using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DravaFen.Tests;

/// <summary>
/// Starts the ComfyUI stand-in (stubs/ComfyUI, built with the tests) on a free loopback port, with
/// its files in a scratch folder; disposing stops it and removes the folder.
/// </summary>
public sealed class ComfyStandIn : IDisposable
{
    public static readonly string Repository = Up(AppContext.BaseDirectory);
    /// <summary>The shipped workflow templates, read from the source folder.</summary>
    public static readonly string Templates = Path.Combine(Repository, "DravaFen.Desktop", "Templates");
    readonly Process process;
    readonly string folder;
    public string Url { get; }

    ComfyStandIn(Process process, string folder, string url) { this.process = process; this.folder = folder; Url = url; }

    static string Up(string path) => Directory.Exists(Path.Combine(path, "stubs")) ? path : Up(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!);

    /// <summary>Node types named in without are left out of object_info.</summary>
    public static async Task<ComfyStandIn> StartAsync(params string[] without)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The tests' own build configuration (…/bin/<configuration>/net10.0/) also built the stand-in.
        string configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
        string dll = Path.Combine(Repository, "stubs", "ComfyUI", "bin", configuration, "net10.0", "ComfyUI.dll");
        string folder = Directory.CreateTempSubdirectory("comfy-test-").FullName, url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", url }, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["TMPDIR"] = folder;
        start.Environment["COMFY_STANDIN_WITHOUT"] = string.Join(",", without);
        var standIn = new ComfyStandIn(Process.Start(start)!, folder, url);
        standIn.process.OutputDataReceived += (_, _) => { };
        standIn.process.ErrorDataReceived += (_, _) => { };
        standIn.process.BeginOutputReadLine();
        standIn.process.BeginErrorReadLine();
        using var http = new HttpClient();
        try
        {
            for (var waited = Stopwatch.StartNew(); ; await Task.Delay(100))
            {
                try { (await http.GetAsync(url + "/system_stats")).EnsureSuccessStatusCode(); return standIn; }
                catch (HttpRequestException) when (waited.Elapsed < TimeSpan.FromSeconds(20) && !standIn.process.HasExited) { }
            }
        }
        catch { standIn.Dispose(); throw; }
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
        process.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
