using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.Win32;

namespace Nvr;

/// <summary>
/// What ties a licence to one computer: its hardware.
///
/// On Windows the fingerprint is made from the firmware's system UUID and the motherboard's
/// serial number. Values that firmware reports when none was set - all ones, all zeroes, or
/// filler text - are swept out. Where neither is usable, Windows' machine GUID is used instead.
/// Elsewhere the DMI product UUID or the machine ID is used, and the machine name as a last resort.
/// </summary>
internal static class MachineFingerprint
{
    /// <summary>Values that mean "the firmware did not report one" - the all-ones and all-zeroes GUIDs and the Windows SMBIOS placeholder.</summary>
    private static readonly string[] Junk = ["", "none", "default string", "to be filled by o.e.m.", "not applicable",
        "0", "system serial number", "ffffffff-ffff-ffff-ffff-ffffffffffff", "00000000-0000-0000-0000-000000000000", "03000200-0400-0500-0006-000700080009"];

    /// <summary>
    /// Values are compared trimmed and lower-cased, so "Default String " counts as junk.
    /// </summary>
    private static bool Useful(string? s) => s is not null && Junk.Contains(s.Trim().ToLowerInvariant()) is false;

    /// <summary>
    /// Reads the machine's fingerprint, and tells where it came from.
    /// </summary>
    public static string Read(out string source)
    {
        var hardware = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            var uuid = Wmi("Win32_ComputerSystemProduct", "UUID");
            // The UUID is upper-cased so its casing in WMI does not change the System ID.
            if (Useful(uuid)) hardware.Add("uuid:" + uuid!.Trim().ToUpperInvariant());

            var serial = Wmi("Win32_BaseBoard", "SerialNumber");
            // Manufacturer and product are added only alongside a usable serial, and a missing one
            // leaves an empty field between the bars.
            if (Useful(serial))
                hardware.Add("board:" + Wmi("Win32_BaseBoard", "Manufacturer")?.Trim() + "|" + Wmi("Win32_BaseBoard", "Product")?.Trim() + "|" + serial!.Trim());

            // Either part alone is enough, but the ID changes if a part later becomes readable or
            // unreadable, such as after a board swap.
            if (hardware.Count > 0) { source = "the motherboard"; return string.Join(";", hardware); }

            var guid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            source = "Windows' machine GUID";
            // With neither the GUID nor hardware, the machine name is used, so renaming the
            // machine changes the System ID.
            return "machine:" + (guid ?? Environment.MachineName);
        }
        foreach (var file in new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            // The files are tried in order and the first usable one wins; unreadable files are
            // skipped silently.
            try { var id = File.ReadAllText(file).Trim(); if (Useful(id)) { source = file; return "linux:" + id.ToUpperInvariant(); } }
            catch (Exception) { }
        }
        source = "the machine name";
        return "name:" + Environment.MachineName;
    }

    /// <summary>The first instance of a class's property in WMI.</summary>
    private static string? Wmi(string cls, string property)
    {
        if (OperatingSystem.IsWindows() is false) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + cls);
            // Only the first instance is read; the using disposes it before returning.
            foreach (var o in searcher.Get()) using (o) return o[property]?.ToString();
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// The System ID as it is given to licensees: twenty unambiguous characters from
    /// SHA-256 of the fingerprint, in four five-character groups.
    /// </summary>
    public static string SystemIdFor(string fingerprint)
    {
        // The prefix separates this hash from other uses of the same fingerprint; changing it
        // changes every System ID.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Ledger system id v1|" + fingerprint));
        var sb = new StringBuilder();
        ulong acc = 0; int bits = 0, i = 0;
        while (sb.Length < 20)
        {
            // 20 characters take 100 bits, so 13 of the 32 hash bytes are read; acc never holds
            // more than 12 bits.
            if (bits < 5) { acc = (acc << 8) | hash[i++]; bits += 8; }
            // The 32-character alphabet drops I, O, 0 and 1, so each character carries exactly 5
            // bits.
            sb.Append("ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[(int)((acc >> (bits - 5)) & 31)]);
            bits -= 5;
        }
        // Gives four groups of five, such as ABCDE-FGHJK-LMNPQ-RSTUV.
        return string.Join("-", Enumerable.Range(0, 4).Select(g => sb.ToString(g * 5, 5)));
    }
}
