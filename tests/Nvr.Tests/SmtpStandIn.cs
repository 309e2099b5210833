/*
 * Starts an aiosmtpd SMTP server through python3 on a free loopback port and collects its standard
 * output, so tests can read each mail it printed. Dispose kills the process and waits for it to
 * exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Nvr.Tests;

/// <summary>Debian's aiosmtpd on a free port of 127.0.0.1, printing every mail it is given.</summary>
public sealed class SmtpStandIn : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _printed = new();

    public SmtpStandIn()
    {
        // Binding port 0 and stopping at once finds a free port to hand to the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The -u flag keeps Python's output unbuffered, so lines arrive as they are printed.
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{Port}")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _process.OutputDataReceived += (_, e) => { lock (_printed) _printed.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        // The constructor returns only once a TCP connection succeeds, failing the test after 10
        // seconds.
        NvrUnderTest.Until(() =>
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return true; }
            catch (SocketException) { return false; }
        }, 10);
    }

    public int Port { get; }

    /// <summary>
    /// Locked, since output lines are appended on another thread.
    /// </summary>
    public string Printed { get { lock (_printed) return _printed.ToString(); } }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
