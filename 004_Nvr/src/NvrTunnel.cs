using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace Nvr;

/// <summary>A live TCP reach into a camera: bytes written on the stream arrive at the camera's
/// port, and what the camera sends back comes off the stream. The client speaks whatever protocol
/// the camera speaks - the NVR carries the bytes.</summary>
public sealed class NvrTunnel : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _tls;

    private NvrTunnel(TcpClient tcp, SslStream tls, TunnelOpenMessage open)
    {
        _tcp = tcp;
        _tls = tls;
        Open = open;
    }

    public TunnelOpenMessage Open { get; }

    /// <summary>The stream whose bytes reach the camera's port.</summary>
    public Stream Stream => _tls;

    /// <summary>Open a tunnel into <paramref name="cameraId"/>. <paramref name="cameraPort"/> names the
    /// camera port to reach; null leaves it to the NVR.</summary>
    public static NvrTunnel Connect(string host, int port, string user, string password,
                                    Func<string, bool> trustCertificate, string cameraId, int? cameraPort = null)
    {
        // The tunnel never uses a spare connection: each tunnel dials and logs in afresh and keeps
        // its connection for itself.
        var (tcp, tls, _, _) = NvrClient.Open(host, port, user, password, trustCertificate, null);
        try
        {
            Protocol.WriteJson(tls, new TunnelRequest("tunnel", cameraId, cameraPort));
            var reply = Protocol.ReadFrame(tls, Protocol.MaxJsonFrame)
                        ?? throw new NvrException("The NVR closed the connection.");
            using var doc = JsonDocument.Parse(reply.Payload);
            // Any reply that is not an error is read as the tunnel opening; its type is not
            // checked further.
            if (Protocol.TypeOf(doc) == "error")
                throw new NvrException(doc.RootElement.TryGetProperty("message", out var m)
                    ? m.GetString() ?? "Refused."
                    : "Refused.");
            var open = doc.Deserialize<TunnelOpenMessage>(Protocol.Json)
                       ?? throw new NvrException("The NVR's reply was empty.");
            // The view's own timeouts do not apply mid-session: a tunnel sits idle between uses.
            tcp.ReceiveTimeout = 0;
            tcp.SendTimeout = 0;
            return new NvrTunnel(tcp, tls, open);
        }
        catch (Exception ex) when (ex is IOException or SocketException or JsonException)
        {
            tls.Dispose();
            tcp.Dispose();
            throw new NvrException($"The tunnel could not be opened: {ex.Message}");
        }
        catch (NvrException)
        {
            tls.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Each dispose is guarded so that a failure in the first never leaves the socket open.
        try { _tls.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
    }
}
