/*
 * Runs the client library against the shared NvrUnderTest fixture, and in one test against an NVR
 * the test builds itself. The tests tell which path a stream open took from its OpenInfo text,
 * check that refusing the certificate in the trust callback stops the connection, and check that
 * the NvrRecordings pool serves parallel requests and dials again after the server restarts on the
 * same port.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The client library's own jobs against the NVR: token logins, spare connections, the
/// recordings pool, and what it refuses.</summary>
public class ClientTests : IClassFixture<NvrUnderTest>
{
    private readonly NvrUnderTest _nvr;
    public ClientTests(NvrUnderTest nvr) => _nvr = nvr;

    [Fact]
    public void SecondConnection_LogsInWithTheToken_AndAStreamOpensOnASpare()
    {
        // Clearing the static token store forces a full login on the connect below, after which a
        // token for this host, port, user and password must have been stored.
        NvrSessionTokens.Clear();
        using var client = _nvr.Connect();
        Assert.NotNull(NvrSessionTokens.Find("127.0.0.1", _nvr.Port, NvrUnderTest.Viewer, NvrUnderTest.ViewerPassword));
        using (var first = client.OpenStream("standin"))
            Assert.StartsWith("session token, request sent with the login", first.OpenInfo);

        // Keep is static and shared by every test, so it goes back to 0 in finally; Until keeps
        // opening streams until one reports in OpenInfo that it used a spare connection.
        NvrSpareConnections.Keep = 1;
        try
        {
            string info = "";
            NvrUnderTest.Until(() =>
            {
                using var stream = client.OpenStream("standin");
                info = stream.OpenInfo;
                return info.StartsWith("spare connection");
            });
        }
        finally { NvrSpareConnections.Keep = 0; }
    }

    [Fact]
    public void Refusals_SayWhy_AndAnUntrustedCertificateGetsNothing()
    {
        string? seen = null;
        var untrusted = Assert.Throws<NvrException>(() =>
            NvrClient.Connect("127.0.0.1", _nvr.Port, NvrUnderTest.Viewer, NvrUnderTest.ViewerPassword, f => { seen = f; return false; }));
        Assert.Equal("The NVR's certificate was not trusted, so nothing was sent to it.", untrusted.Message);
        // 64 characters is a SHA-256 fingerprint in hex: 32 bytes at two digits each.
        Assert.Equal(64, seen!.Length);
        // Trusting exactly the fingerprint seen on the refused attempt lets this connect succeed,
        // and the client reports that same fingerprint back.
        using var pinned = NvrClient.Connect("127.0.0.1", _nvr.Port, NvrUnderTest.Viewer, NvrUnderTest.ViewerPassword, f => f == seen);
        Assert.Equal(seen, pinned.Fingerprint);
    }

    [Fact]
    public void RecordingsPool_RunsRequestsSideBySide_AndRedialsAConnectionThatWentStale()
    {
        var config = NvrConfig.Load(Directory.CreateTempSubdirectory().FullName);
        (config.Server.Port, config.Server.ListenAddress) = (0, "127.0.0.1");
        config.Users.Add(new UserAccount { Name = "ann", PasswordHash = PasswordHasher.Hash("pw"), Cameras = ["*"] });
        using var cameras = new CameraManager(config, NullLoggerFactory.Instance);
        using var certificate = ServerCertificate.LoadOrCreate(config, NullLogger.Instance);
        var server = new NvrServer(config, cameras, certificate, NullLoggerFactory.Instance);
        server.Start();
        using var pool = new NvrRecordings("127.0.0.1", server.Port, "ann", "pw", _ => true);
        // Four requests in parallel on one pool must each get a reply of type "cameras".
        Parallel.For(0, 4, _ => Assert.Equal("cameras", pool.Request<CameraListMessage>(new SimpleMessage("cameras")).Type));

        // The NVR goes away and comes back: the pooled connections are dead, and the next request dials again.
        config.Server.Port = server.Port;
        server.Dispose();
        using var again = new NvrServer(config, cameras, certificate, NullLoggerFactory.Instance);
        again.Start();
        Assert.Equal("cameras", pool.Request<CameraListMessage>(new SimpleMessage("cameras")).Type);
    }
}
