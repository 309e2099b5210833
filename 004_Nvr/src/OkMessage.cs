namespace Nvr;

/// <summary>The reply to a request that has nothing to return but its success.</summary>
public sealed record OkMessage(string Type = "ok");
