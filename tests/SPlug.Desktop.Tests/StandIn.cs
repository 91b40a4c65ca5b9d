using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SPlug.Desktop.Tests;

/// <summary>
/// Starts stubs/SPlugServer on a free loopback port and points SPLUG_SERVER at it before any
/// ApiClient exists; settings go to a temporary folder.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _server;
    public string SettingsHome { get; } = Directory.CreateTempSubdirectory("splug-tests-").FullName;

    public StandIn()
    {
        // AppSettings.Folder is under the user's application data, which is XDG_CONFIG_HOME here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SettingsHome);
        int port = FreePort();
        Environment.SetEnvironmentVariable("SPLUG_SERVER", $"http://127.0.0.1:{port}/api/v1/");

        // tests/SPlug.Desktop.Tests/bin/<configuration>/net10.0 → stubs/SPlugServer/bin/<configuration>/net10.0
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName,
            "stubs", "SPlugServer", "bin", output.Parent.Name, output.Name, "SPlugServer.dll");
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]);
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(start)!;

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Listening(port))
        {
            if (_server.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The stand-in server didn't start: " + dll);
            Thread.Sleep(100);
        }
    }

    /// <summary>A port that nothing listens on once this returns.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
        Directory.Delete(SettingsHome, recursive: true);
    }
}
