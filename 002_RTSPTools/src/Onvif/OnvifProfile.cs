namespace RTSPTools.Onvif;

/// <summary>One media profile a camera offers: its stream and whether PTZ goes with it.</summary>
public sealed record OnvifProfile(string Token, string Name, string StreamUri, string Encoding, int Width, int Height,
	int FrameRate, bool Ptz);
