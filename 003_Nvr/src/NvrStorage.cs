using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Nvr;

/// <summary>What the NVR asks of a recordings folder: can it be written, how much room has its disk.</summary>
public static class NvrStorage
{
    /// <summary>Null when a file can be written in the folder (made if missing), otherwise why not.</summary>
    public static string? TestWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".nvr-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, [1]);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Logs on to a network share. Only Windows connects shares itself, to the share a UNC path is on,
    /// with the user and password given; elsewhere a share is a folder mounted by the system, so this
    /// says so when the path is not there. Null when nothing is wrong.
    /// </summary>
    public static string? ConnectShare(string path, string user, string password)
    {
        var unc = path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        if (OperatingSystem.IsWindows()) return unc ? LogOn(path, user, password) : null;
        if (Directory.Exists(path)) return null;
        return unc
            ? "Network shares are connected by the system here: mount the share and give its folder."
            : "The folder does not exist and could not be made.";
    }

    /// <summary>Connects \\server\share, the share the path is on, with no drive letter: null, or the system's message.</summary>
    private static string? LogOn(string path, string user, string password)
    {
        var parts = path.Replace('/', '\\').TrimStart('\\').Split('\\');
        var share = new NetResource { Type = ResourceTypeDisk, RemoteName = $@"\\{parts[0]}\{(parts.Length > 1 ? parts[1] : "")}" };
        var error = WNetAddConnection2(share, string.IsNullOrEmpty(password) ? null : password, string.IsNullOrEmpty(user) ? null : user, 0);
        return error == 0 ? null : new Win32Exception(error).Message;
    }

    private const int ResourceTypeDisk = 1;

    /// <summary>NETRESOURCE, as WNetAddConnection2 takes it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public int Scope, Type, DisplayType, Usage;
        public string? LocalName, RemoteName, Comment, Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string? password, string? userName, int flags);

    /// <summary>Free and total bytes of the disk the folder is on; null when that cannot be read.</summary>
    public static (long Free, long Total)? Space(string path)
    {
        try
        {
            var drive = new DriveInfo(Path.GetFullPath(path));
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
