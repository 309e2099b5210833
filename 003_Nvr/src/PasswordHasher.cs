using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Nvr;

/// <summary>
/// Salted PBKDF2 (SHA-256) password hashes that carry their own iteration count:
/// "pbkdf2-sha256$iterations$salt$hash", salt and hash in base64.
/// </summary>
public static class PasswordHasher
{
    private const string Scheme = "pbkdf2-sha256";
    private const int SaltBytes = 16, HashBytes = 32;

    /// <summary>Kept so that a login for an account that does not exist costs the same as one that does.</summary>
    private static readonly string Decoy = Hash(Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));

    public static string Hash(string password, int iterations = 210000)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"{Scheme}${iterations.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>Whether the password matches the hash. A missing or unreadable hash is checked against a
    /// decoy, so the answer takes as long as for a real account, and is false.</summary>
    public static bool Verify(string password, string? hash)
    {
        var real = TryParse(hash, out var iterations, out var salt, out var expected);
        if (!real) TryParse(Decoy, out iterations, out salt, out expected);
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected) && real;
    }

    private static bool TryParse(string? hash, out int iterations, out byte[] salt, out byte[] expected)
    {
        iterations = 0;
        salt = expected = [];
        var parts = (hash ?? "").Split('$');
        try
        {
            if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations)
                || iterations < 1)
                return false;
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
            return expected.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
