using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// The certificate the server presents for TLS connections.
/// If the file named by <c>Server:CertificatePath</c> is missing, a long-lived self-signed one is
/// created there, so the service starts with no setup at all. Either way the **SHA-256 fingerprint**
/// is logged, and a warning is logged when the certificate expires within 30 days.
/// </summary>
public static class ServerCertificate
{
    public static X509Certificate2 LoadOrCreate(NvrConfig config, ILogger log)
    {
        var path = config.Resolve(config.Server.CertificatePath);
        // A missing password is treated as empty, both for creating the PFX and for loading it, so
        // the two stay consistent.
        var password = config.Server.CertificatePassword ?? "";

        if (!File.Exists(path))
        {
            var pfx = CreateSelfSigned(password);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, pfx);
            NvrConfig.RestrictToOwner(path);       // certificate and private key - keep them private
            log.LogWarning("No certificate found - created a self-signed one at {Path}", path);
        }

        // The file is loaded back even when it was just written, so both paths end with the same
        // checks and logging.
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password);
        // TLS needs the private key to accept connections; a PFX holding only the public
        // certificate is rejected here rather than at the first handshake.
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidDataException(path + " has no private key.");
        }

        log.LogInformation("TLS certificate {Subject}, valid to {Expiry:yyyy-MM-dd}, SHA-256 fingerprint {Fingerprint}",
            certificate.Subject, certificate.NotAfter, Fingerprint(certificate));
        // Compares local time with NotAfter, which X509Certificate2 reports in local time; a
        // certificate already expired also gets this warning.
        if (certificate.NotAfter < System.DateTime.Now.AddDays(30))
        {
            log.LogWarning("The TLS certificate expires on {Expiry:yyyy-MM-dd}", certificate.NotAfter);
        }
        return certificate;
    }

    public static string Fingerprint(X509Certificate2 certificate)
        => Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));

    /// <summary>A 3072-bit RSA self-signed certificate valid for ten years, a server-auth EKU and SANs for
    /// this machine and localhost, exported to PFX.</summary>
    private static byte[] CreateSelfSigned(string password)
    {
        using var key = RSA.Create(3072);
        var name = System.Environment.MachineName;
        var request = new CertificateRequest($"CN={name}, O=Example Recorder", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        // Marks the certificate as not a CA, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));   // server authentication

        // Backdating the start by a day lets clients whose clocks run slightly behind accept the
        // certificate at once.
        using var created = request.CreateSelfSigned(System.DateTimeOffset.UtcNow.AddDays(-1),
            System.DateTimeOffset.UtcNow.AddYears(10));
        return created.Export(X509ContentType.Pfx, password);
    }
}
