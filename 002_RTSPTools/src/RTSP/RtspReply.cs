/*
 * Reads one RTSP answer from a stream whose first byte the caller has already consumed. It takes
 * the head byte by byte up to the blank line, then splits it into the status line and headers. It
 * then reads exactly Content-Length bytes as a UTF-8 body. Header lookups ignore case, and a
 * missing header reads as "", so CSeq is null when it is absent or not a number.
 */
using System.Text;

namespace RTSP;

/// <summary>One RTSP answer: status, headers (first of each name, Digest preferred) and body.</summary>
internal sealed class RtspReply
{
    private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);

    public int Status { get; private init; }
    public string Phrase { get; private init; } = "";
    public string Body { get; private set; } = "";
    public int? CSeq => int.TryParse(Header("cseq"), out var n) ? n : null;

    public string Header(string name) => _headers.TryGetValue(name, out var v) ? v : "";

    /// <summary>Reads the rest of an answer whose first byte has been read.</summary>
    public static RtspReply Read(Stream stream, byte first)
    {
        var head = new StringBuilder().Append((char)first);
        // The head is read one byte at a time so that no byte of the body or of a following
        // message is taken. Each byte becomes one char.
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var b = stream.ReadByte();
            if (b < 0) throw new IOException("The camera closed the connection.");
            // A head longer than 16384 chars without its blank line throws instead of growing
            // without bound.
            if (head.Length > 16384) throw new InvalidDataException("An RTSP answer without an end to its head.");
            head.Append((char)b);
        }
        var lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // A limit of three keeps a phrase with spaces whole: "RTSP/1.0 454 Session Not Found"
        // gives 454 and "Session Not Found".
        var status = lines[0].Split(' ', 3);
        if (status.Length < 2 || !status[0].StartsWith("RTSP/", StringComparison.Ordinal) || !int.TryParse(status[1], out var code))
            throw new InvalidDataException("Not an RTSP answer: " + lines[0]);
        var reply = new RtspReply { Status = code, Phrase = status.Length > 2 ? status[2] : "" };
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Lines with no colon, or with the colon first, have no name and are skipped.
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // A Digest challenge is kept over any Basic one offered beside it.
            if (reply._headers.TryGetValue(name, out var prior)
                && (!name.Equals("www-authenticate", StringComparison.OrdinalIgnoreCase)
                    || prior.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)))
                continue;
            reply._headers[name] = value;
        }
        // A missing, unparsable, zero or negative length leaves Body empty.
        if (int.TryParse(reply.Header("content-length"), out var length) && length > 0)
        {
            var body = new byte[length];
            // This throws if the stream ends before the whole body arrives.
            stream.ReadExactly(body, 0, length);
            reply.Body = Encoding.UTF8.GetString(body);
        }
        return reply;
    }
}
