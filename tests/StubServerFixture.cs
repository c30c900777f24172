// Test helper: starts the stubs/ stand-in backend on a free loopback port and points the client
// at it through CYTEVEL_SERVER, with the client's app-data folder in a fresh temporary directory.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CyteVel.Tests;

public sealed class StubServerFixture : IDisposable
{
    private readonly Process process;

    public StubServerFixture()
    {
        // Binding port 0 makes the OS pick a free port; the listener is stopped so the stub
        // process can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ServerUrl = $"http://127.0.0.1:{port}";

        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until a directory holding stubs/ is found; reaching
        // the filesystem root ends in an exception from Path.Combine.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var stubDll = Directory.GetFiles(Path.Combine(root, "stubs", "bin"), "CyteVel.Stubs.dll", SearchOption.AllDirectories).First();
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{stubDll}\" --urls {ServerUrl}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Reading stdout asynchronously with an empty handler keeps the child from blocking on a
        // full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();

        // These are process-wide, so every test in the collection sees the stub URL and the
        // temporary config folder.
        Environment.SetEnvironmentVariable("CYTEVEL_SERVER", ServerUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cytevel-tests").FullName);
        using var client = new HttpClient();
        // Polls up to 101 times, 200 ms apart (about 20 seconds); after that the
        // HttpRequestException escapes and the fixture fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                client.GetStringAsync(ServerUrl).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string ServerUrl { get; }

    public void Dispose()
    {
        process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}

/// <summary>
/// This name must match the string in each test class's Collection attribute for the fixture to be
/// shared.
/// </summary>
[CollectionDefinition("stub server")]
public sealed class StubServerCollection : ICollectionFixture<StubServerFixture>
{
}
