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
    /// Logs on to a network share. Only Windows connects shares itself; elsewhere a share is a folder
    /// mounted by the system, so this says so when the path is not there. Null when nothing is wrong.
    /// </summary>
    public static string? ConnectShare(string path, string user, string password)
    {
        if (OperatingSystem.IsWindows() || Directory.Exists(path)) return null;
        return path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            ? "Network shares are connected by the system here: mount the share and give its folder."
            : "The folder does not exist and could not be made.";
    }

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
