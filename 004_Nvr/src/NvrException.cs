namespace Nvr;

/// <summary>A failure of the client library, in words a viewer's user can read.</summary>
public sealed class NvrException : Exception
{
    public NvrException(string message) : base(message) { }
}
