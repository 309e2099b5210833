namespace Nvr;

/// <summary>
/// A user account as the administration window reads and saves it. The hash never leaves the
/// NVR; Password is write-only, and a save with none keeps the one already set.
/// </summary>
public sealed class UserSettings
{
    public string Name { get; set; } = "";
    public string? Password { get; set; }
    public bool MustChangePassword { get; set; }
    /// <summary>'*' means every camera.</summary>
    public List<string> Cameras { get; set; } = new();
    public string Role { get; set; } = "viewer";
    public bool CanControlPtz { get; set; } = true;
    public bool CanTalk { get; set; } = true;
}
