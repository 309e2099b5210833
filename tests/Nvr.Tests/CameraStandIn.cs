/*
 * Starts the camera script with python3 on two freshly chosen loopback ports, one for RTSP and one
 * for ONVIF, with the fixed user and password, and waits for its first output line before
 * returning. Tests then reach it through Url for streams and through Control for its web control
 * page. Stop kills the whole process tree and clears the handle, Dispose calls Stop, and Start can
 * be called again after Stop on the same ports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Nvr.Tests;

/// <summary>Runs stubs/camera/camera.py (the camera stand-in) on a free port of 127.0.0.1.</summary>
public sealed class CameraStandIn : IDisposable
{
    public const string User = "admin", Password = "secret";
    private Process? _process;
    private readonly string _options;

    public CameraStandIn(string options = "--audio")
    {
        _options = options;
        // FreePort binds port 0 on loopback so the system picks a port, reads the port it got, and
        // releases it.
        RtspPort = FreePort();
        OnvifPort = FreePort();
        Start();
    }

    public int RtspPort { get; }
    /// <summary>The ONVIF service, which is also the camera's web page.</summary>
    public int OnvifPort { get; }

    /// <summary>A request to the stand-in's control page: /raise?..., /calls.</summary>
    public string Control(string pathAndQuery)
    {
        using var http = new HttpClient();
        return http.GetStringAsync($"http://127.0.0.1:{OnvifPort}{pathAndQuery}").GetAwaiter().GetResult();
    }
    public string Url(string path = "h264") => $"rtsp://127.0.0.1:{RtspPort}/{path}";

    public static string Root
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Nvr.slnx"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    public void Start()
    {
        var info = new ProcessStartInfo("/usr/bin/python3",
            $"{Path.Combine(Root, "stubs", "camera", "camera.py")} --rtsp-port {RtspPort} --onvif-port {OnvifPort} --user {User} --password {Password} {_options}")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        _process = Process.Start(info)!;
        var line = _process.StandardOutput.ReadLine();
        if (line == null || !line.StartsWith("camera stand-in"))
            throw new InvalidOperationException("The camera stand-in did not start: " + _process.StandardError.ReadToEnd());
    }

    public void Stop()
    {
        // Clearing _process after the kill makes a second Stop, or a Dispose after Stop, do
        // nothing.
        if (_process is null) return;
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process = null;
    }

    public void Dispose() => Stop();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
