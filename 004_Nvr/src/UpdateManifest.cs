using System;
using System.Text.Json.Serialization;

namespace Nvr;

/// <summary>The signed update manifest — what a client needs to decide whether it is out of
/// date, fetch the installer, and verify it. ECDSA over the LF-joined fields, checked against
/// the pinned <see cref="PublicKey"/>.</summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Part of the signed text through Product, so changing it invalidates every signature checked
    /// against it.
    /// </summary>
    public const string ProductId = "LedgerVideoNVR";

    /// The pinned public key (base64 SubjectPublicKeyInfo).
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyVvZhXF2XUgSmyLhxaLiIwhJMDUABzsUQvQFtEKl9z/ys9YbrrN6ZQ2wAwFxhxvmmWEphjzwA4BWvHgP1k8NWA==";

    public string Product { get; set; } = ProductId;
    public string Version { get; set; } = "";
    /// Path of the installer file.
    public string File { get; set; } = "";
    public long Size { get; set; }
    /// Hex SHA-256 of that file.
    public string Sha256 { get; set; } = "";
    /// Release notes.
    public string Notes { get; set; } = "";
    /// <summary>
    /// Signed as its UTC round-trip ("o") form, so the same instant signs identically whatever Kind
    /// it was loaded with.
    /// </summary>
    public DateTime PublishedUtc { get; set; }
    public string Signature { get; set; } = "";

    /// The exact bytes the signature covers — every field except Signature, LF-joined, in a fixed
    /// order. Change the order and every installed Player stops trusting the updater.
    public string SignedText() => string.Join("\n",
        Product, Version, File, Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Sha256.ToLowerInvariant(), PublishedUtc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture), Notes);

    public bool SignatureValid(string? publicKey = null)
    {
        string key = publicKey ?? PublicKey;
        // Rejects before any crypto work: an empty key, a manifest for another product, or a
        // missing signature all count as invalid.
        if (key.Length == 0 || Product != ProductId || string.IsNullOrEmpty(Signature)) return false;
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(SignedText()),
                Convert.FromBase64String(Signature), System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>
    /// Camel-case names, so Sha256 is written as "sha256" and PublishedUtc as "publishedUtc".
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true,
    };

    /// <summary>
    /// Returns null rather than throwing when the text is not a dotted version such as "2.4.1".
    /// </summary>
    public static System.Version? ParseVersion(string text) => System.Version.TryParse(text, out var v) ? v : null;
}

/// <summary>Client → server: "any update for me?"</summary>
public sealed record CheckUpdateRequest([property: JsonPropertyName("type")] string Type = "checkUpdate");

/// <summary>Client → server: request to apply the published update.</summary>
public sealed record ApplyUpdateRequest([property: JsonPropertyName("type")] string Type = "applyUpdate");
