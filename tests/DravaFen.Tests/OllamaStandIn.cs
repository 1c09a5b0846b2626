using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DravaFen.Tests;

/// <summary>Runs the built stubs/Ollama stand-in on a free loopback port until disposed.</summary>
public sealed class OllamaStandIn : IDisposable
{
    readonly Process process;
    public string Url { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public OllamaStandIn()
    {
        // The test output lies in tests/DravaFen.Tests/bin/<Configuration>/net10.0; the stand-in is built alongside.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "Ollama", "bin", output.Parent!.Name, output.Name, "Ollama.dll");
        Url = $"http://127.0.0.1:{FreePort()}";
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url]) { RedirectStandardOutput = true })!;
        // Reading redirected output asynchronously, even into an empty handler, drains the pipe so
        // the child does not stall on a full buffer.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        using var http = new HttpClient();
        // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetStringAsync(Url + "/api/tags").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        Dispose();
        throw new InvalidOperationException("Ollama stand-in did not start: " + dll);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
        process.Dispose();
    }
}
