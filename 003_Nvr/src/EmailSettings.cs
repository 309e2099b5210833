namespace Nvr;

/// <summary>Where alarm e-mail goes and how it is sent (nvr.json "email").</summary>
public sealed class EmailSettings
{
    public bool Enabled { get; set; }
    public string Server { get; set; } = "";
    /// <summary>0 or below means 587.</summary>
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    /// <summary>Only in a copy handed out without the password: whether one is set.</summary>
    public bool HasPassword { get; set; }
    public string FromAddress { get; set; } = "";
    public string FromName { get; set; } = "";
    public string Subject { get; set; } = "";
    public List<string> Recipients { get; set; } = new();
    /// <summary>At most one e-mail per camera and alarm in this many minutes.</summary>
    public int MinutesBetween { get; set; } = 10;
    public bool AttachSnapshot { get; set; } = true;
}
