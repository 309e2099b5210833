using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using System.Text;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// Where the license store lives on the machine: the registry under HKLM\SOFTWARE\NVR\Licensing
/// on Windows (HKCU where HKLM cannot be written), and a file beside the binaries anywhere else.
///
/// On Windows the registry value is additionally protected with the machine's data protection,
/// so a registry hive lifted off another machine cannot be read.
/// </summary>
internal static class MachineStore
{
    private const string KeyPath = @"SOFTWARE\NVR\Licensing";
    private const string ValueName = "Store";

    /// <summary>Entropy for ProtectedData, so the store is bound to this application as well as to the machine.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ledger NVR license store");

    /// <summary>
    /// The file used where there is no registry. Replaceable afterwards, for a service installed beside its data.
    /// </summary>
    public static string FileFallback { get; set; } = Path.Combine(AppContext.BaseDirectory, "license.store");

    /// <summary>The hive the store is kept under, chosen once.</summary>
    private static Microsoft.Win32.RegistryKey? hive;

    /// <summary>HKLM where the store's key can be created there, else HKCU.</summary>
    private static Microsoft.Win32.RegistryKey Hive()
    {
        // The hive is probed once and cached; every later read and write goes to the same hive, so
        // a store written under HKCU is not looked for under HKLM later.
        if (hive is not null) return hive;
        // Creating the key, not just opening it, is the probe: HKLM is kept only where this
        // process may write there.
        try { using var probe = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(KeyPath, writable: true); hive = Microsoft.Win32.Registry.LocalMachine; }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException) { hive = Microsoft.Win32.Registry.CurrentUser; }
        return hive;
    }

    /// <summary>The machine's store as it stands, or null where there is none. Where tells where it was looked for.</summary>
    public static byte[]? Read(out string where)
    {
        if (OperatingSystem.IsWindows())
        {
            where = Hive().Name + @"\" + KeyPath;
            try
            {
                using var key = Hive().OpenSubKey(KeyPath);
                if (key?.GetValue(ValueName) is not byte[] bound) return null;
                // Unprotect with LocalMachine scope only succeeds on the machine that protected
                // the value, and only with the same entropy.
                try { return ProtectedData.Unprotect(bound, Entropy, DataProtectionScope.LocalMachine); }
                catch (CryptographicException) { return [];/*present, but not readable - it fails the check like any other store*/ }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException) { return null; }
        }
        where = FileFallback;
        // Off Windows the file holds the AES-GCM blob as it is, without the extra machine-bound
        // protection.
        return File.Exists(FileFallback) ? File.ReadAllBytes(FileFallback) : null;
    }

    /// <summary>Writes the store, or explains why it could not.</summary>
    public static string? Write(byte[] blob)
    {
        if (OperatingSystem.IsWindows())
        {
            // The blob is protected before the write is tried, so a failure here is a
            // CryptographicException and is not among those turned into a returned message.
            var bound = ProtectedData.Protect(blob, Entropy, DataProtectionScope.LocalMachine);
            try { using var key = Hive().CreateSubKey(KeyPath, writable: true)!; key.SetValue(ValueName, bound, Microsoft.Win32.RegistryValueKind.Binary); return null; }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException) { return e.Message; }
        }
        // Permissions are narrowed after the bytes are written, so the file briefly has the
        // default mode; a failure to narrow them is ignored and the write still counts as done.
        try { File.WriteAllBytes(FileFallback, blob); RestrictFile(); return null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    /// <summary>The store file gets the owner's permissions and no others, where the platform has them.</summary>
    private static void RestrictFile()
    {
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(FileFallback, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch (Exception) { }
    }
}

/// <summary>
/// What this NVR is allowed to run.
///
/// The machine's System ID is made from its hardware, so a license issued for one machine will
/// not check out on another.
///
/// A license is carried as a code (see <see cref="LicenseCodec"/>). The NVR may hold several at
/// once; the number of cameras it may run is the sum over the licenses that check out against
/// this machine. Without any, it runs a small built-in license so it can be tried and tested.
///
/// Removing a license (<see cref="Remove"/>) lowers the number of cameras allowed again. A removed
/// license's serial is recorded, and the NVR refuses to install that license again.
///
/// The list of installed licenses is encrypted with a key taken from the machine's fingerprint;
/// a store that does not decrypt, or was made for another System ID, is treated as though it were not there.
/// </summary>
public sealed class NvrLicensing
{
    /// <summary>The version of this program, recorded in the store.</summary>
    public static string Version => typeof(NvrLicensing).Assembly.GetName().Version?.ToString() ?? "?";

    /// <summary>The cameras a machine may run before a license is installed on it.</summary>
    public const int BuiltInCameras = 4;

    /// <summary>One license as it sits in the store: the text that was issued, and when it was installed.</summary>
    private sealed class InstalledLicense
    {
        public string Text { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
    }

    /// <summary>The store as it is saved, including the System ID it was made for.</summary>
    private sealed class StoreData
    {
        public string SystemId { get; set; } = "";
        public string Version { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
        public List<InstalledLicense> Licenses { get; set; } = [];
        /// <summary>The serials of licenses that were removed from this NVR by its user, so that they cannot be put back.</summary>
        public List<string> Removed { get; set; } = [];
    }

    /// <summary>Changes to the cameras allowed or to the list of licenses.</summary>
    public event Action? Changed;

    /// <summary>
    /// Changing this salt, or the info string in StoreKey, changes the key, and every existing
    /// store then fails to decrypt and falls back to the demo license.
    /// </summary>
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Ledger NVR license store 2026-11-11");

    private readonly ILogger _log;
    private readonly object _sync = new();
    /// <summary>
    /// Kept, not just the System ID, because the store key is derived from the full fingerprint.
    /// </summary>
    private readonly string Fingerprint;
    private StoreData _data = new();

    /// <summary>The System ID: what licenses are issued against.</summary>
    public string SystemId { get; }

    /// <summary>Why the licenses could not be checked, shown to the user; null when they could.</summary>
    public string? Problem { get; private set; }

    public NvrLicensing(ILogger log)
    {
        _log = log;
        Fingerprint = MachineFingerprint.Read(out var source);
        SystemId = MachineFingerprint.SystemIdFor(Fingerprint);
        log.LogInformation("Licensing: System ID {SystemId} (from {Source})", SystemId, source);
        Load();
    }

    /// <summary>How many cameras this machine may run: what its installed licenses sum to.</summary>
    public int CamerasAllowed { get { lock (_sync) return Allowed(Valid()); } }

    private void Load()
    {
        var blob = MachineStore.Read(out var where);
        // Null means no store at all, as opposed to an empty array, which is a store that could
        // not be unprotected and fails the check below.
        if (blob is null)
        {
            // No store yet: the first run here. Create it empty, so that later runs have a store to check.
            _data = new StoreData { SystemId = SystemId, InstalledUtc = DateTime.UtcNow, Version = Version };
            // A first-run store is written at once, so its InstalledUtc is the date reported as
            // RecordStarted from then on.
            Save();
            _log.LogInformation("Licensing: first run on this machine - the {Count}-camera demo / testing license ({Where})", BuiltInCameras, where);
            return;
        }
        var store = Decrypt(blob);
        // A store for another System ID is refused even when it decrypts; the ID check is
        // case-insensitive to match the comparisons elsewhere.
        if (store is null || !string.Equals(store.SystemId, SystemId, StringComparison.OrdinalIgnoreCase))
        {
            // A store that will not decrypt was made for another machine, or has been altered: only the demo / testing license counts.
            Problem = "The license store was made on another machine, or has been altered - only the demo / testing license counts. Install the licenses issued for this System ID again.";
            _log.LogError("Licensing: {Problem}", Problem);
            // The unreadable store is left as it is until the next Save, which overwrites it;
            // until then the demo allowance applies.
            _data = new StoreData { SystemId = SystemId, InstalledUtc = DateTime.UtcNow, Version = Version };
            return;
        }
        _data = store;
        if (_data.Version != Version)
        {
            _log.LogInformation("Licensing: Ledger {Old} -> {New}", _data.Version, Version);
            _data.Version = Version;
            // Saving on a version change also re-encrypts under a fresh nonce.
            Save();
        }
        _log.LogInformation("Licensing: {Allowed} camera(s) allowed - {What}",
            CamerasAllowed, _data.Licenses.Count > 0 ? $"{_data.Licenses.Count} license file(s) installed" : $"the {BuiltInCameras}-camera demo / testing license");
    }

    /// <summary>
    /// Installs a license and raises the camera limit by what it allows.
    /// Returns why it was not installed, or null when it was.
    /// </summary>
    public string? Install(string text, string byUser)
    {
        // The code is checked before taking the lock; a code that fails returns the codec's reason
        // untouched.
        var license = LicenseCodec.Read(text, SystemId, out var problem);
        if (license is null) return problem;

        int allowed;
        lock (_sync)
        {
            // Removed serials win over a valid code, so a removed license stays out even though it
            // still checks against this machine.
            if (_data.Removed.Contains(license.Serial, StringComparer.OrdinalIgnoreCase))
                return "That license was removed from this NVR and cannot be installed again.";
            // Duplicates are judged by serial among the licenses that still check, so two
            // different texts with the same serial are refused.
            if (Valid().Any(v => string.Equals(v.License.Serial, license.Serial, StringComparison.OrdinalIgnoreCase)))
                return "That license is already installed.";
            _data.Licenses.Add(new InstalledLicense { Text = text, InstalledUtc = DateTime.UtcNow });
            // A successful install clears a load Problem, since the store will now be rewritten
            // for this machine.
            Problem = null;
            Save();
            allowed = Allowed(Valid());
        }
        _log.LogInformation("Licensing: {User} installed license {Serial} - {Cameras} camera(s), issued to {IssuedTo} on {Issued:d}; {Allowed} camera(s) allowed now",
            byUser, license.Serial[..Math.Min(8, license.Serial.Length)], license.Cameras, license.IssuedTo, license.IssuedUtc, allowed);
        // Changed is raised outside the lock, so handlers can read CamerasAllowed without
        // deadlocking.
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Removes an installed license and runs the camera limit back by what it allowed.
    /// The license's serial is remembered, so the same license cannot be installed again.
    /// Returns why it was not removed, or null when it was.
    /// </summary>
    public string? Remove(string serial, string byUser)
    {
        // Blank serials and anything beginning DEMO are refused before any lookup, which also
        // keeps a real license whose serial starts with DEMO from being removed.
        if (string.IsNullOrWhiteSpace(serial) || serial.StartsWith("DEMO", StringComparison.OrdinalIgnoreCase))
            return "The demo / testing license cannot be removed.";
        LicensePayload license;
        int allowed;
        lock (_sync)
        {
            var match = Valid().FirstOrDefault(v => string.Equals(v.License.Serial, serial, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a tuple list gives a default tuple, so a null Stored means no
            // match.
            if (match.Item1 is null) return "That license is not installed.";
            license = match.License;
            // The stored entry is removed by reference; only the matched entry goes, even if
            // another text has the same serial.
            _data.Licenses.Remove(match.Stored);
            // Removed never holds the same serial twice, whatever case it was given in.
            if (!_data.Removed.Contains(license.Serial, StringComparer.OrdinalIgnoreCase)) _data.Removed.Add(license.Serial);
            Save();
            allowed = Allowed(Valid());
        }
        _log.LogWarning("Licensing: {User} removed license {Serial} - {Cameras} camera(s), issued to {IssuedTo}; it cannot be installed again; {Allowed} camera(s) allowed now",
            byUser, license.Serial[..Math.Min(8, license.Serial.Length)], license.Cameras, license.IssuedTo, allowed);
        Changed?.Invoke();
        return null;
    }

    /// <summary>What is installed and what it allows, for a readout. Each entry: serial, cameras, licensee, issued, installed, and whether it is the demo.</summary>
    public (List<LicenseInfo> Licenses, int Allowed, DateTime RecordStarted) Snapshot()
    {
        lock (_sync)
        {
            var valid = Valid();
            // The demo entry appears only when nothing checks, so the sum equals Allowed: 4 with
            // no licenses, else the licenses alone.
            var all = valid.Count == 0
                ? new List<LicenseInfo> { new("DEMO", BuiltInCameras, "Demo / testing license", null, null, true) }
                : [];
            all.AddRange(valid.Select(v => new LicenseInfo(v.License.Serial, v.License.Cameras, v.License.IssuedTo, v.License.IssuedUtc, v.Stored.InstalledUtc, false)));
            return (all, all.Sum(l => l.Cameras), _data.InstalledUtc);
        }
    }

    /// <summary>The licenses in the store that check out against this machine, together with what each allows.</summary>
    private List<(InstalledLicense Stored, LicensePayload License)> Valid() =>
        [.. _data.Licenses.Select(l => (Stored: l, License: LicenseCodec.Read(l.Text, SystemId, out _))).Where(x => x.License is not null).Select(x => (x.Stored, x.License!))];

    /// <summary>
    /// The demo allowance is replaced, not added to: licenses for 2 and 8 cameras give 10, none
    /// gives 4.
    /// </summary>
    private int Allowed(List<(InstalledLicense, LicensePayload)> valid) => valid.Count > 0 ? valid.Sum(l => l.Item2.Cameras) : BuiltInCameras;

    /// <summary>The key the store is encrypted with - derived from the machine's fingerprint, so a copied store cannot be read on another machine.</summary>
    private byte[] StoreKey() =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(Fingerprint), 32, Salt, Encoding.UTF8.GetBytes("license store v1"));

    /// <summary>Encrypts the store and saves it: to the registry on Windows, to a file elsewhere. Call with the lock held.</summary>
    private void Save()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(_data);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[json.Length];
        // A fresh random 12-byte nonce per save keeps the key from reusing a nonce.
        using (var aes = new AesGcm(StoreKey(), 16)) aes.Encrypt(nonce, json, cipher, tag);
        // Layout: nonce in bytes 0-11, tag in 12-27, ciphertext from 28; Decrypt reads the same
        // offsets.
        var blob = new byte[28 + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, 12);
        cipher.CopyTo(blob, 28);
        var error = MachineStore.Write(blob);
        // A failed save is only logged; the change stays in memory for this run, but is lost on
        // restart.
        if (error is not null) _log.LogError("Licensing: the license store could not be saved: {Problem}", error);
    }

    /// <summary>Decrypts a store. Returns null if it will not decrypt.</summary>
    private StoreData? Decrypt(byte[] blob)
    {
        // Fewer than 28 bytes cannot hold nonce and tag, which also covers the empty array from an
        // unreadable registry value.
        if (blob.Length < 28) return null;
        var plain = new byte[blob.Length - 28];
        try
        {
            using var aes = new AesGcm(StoreKey(), 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
            return JsonSerializer.Deserialize<StoreData>(plain);
        }
        catch (Exception e) when (e is CryptographicException or JsonException) { return null; }
    }
}
