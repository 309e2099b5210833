namespace RTSPTools.Onvif;

/// <summary>A position the camera has saved, by the token it keeps it under.</summary>
public sealed record PtzPresetEntry(string Token, string Name);
