using System.Text.Json.Serialization;

namespace Nvr;

/// <summary>
/// One volume's entry in an answer to
/// <c>GET /api/storage/recording-volumes</c>.
/// </summary>
public sealed class StorageVolumeInfo
{
    public string Path { get; set; } = "";
    public long LimitBytes { get; set; }
    public long UsedBytes { get; set; }
    /// <summary>
    /// A value of -1 means the disk's free or total size was not read, unlike 0, which is a real
    /// reading.
    /// </summary>
    public long DiskFreeBytes { get; set; } = -1;
    public long DiskTotalBytes { get; set; } = -1;
    public long RoomBytes { get; set; }
    public string? NetworkUser { get; set; }
    public string? Problem { get; set; }
    public DateTime? OldestUtc { get; set; }
}
