/*
 * Parses host, port, user and password from the command line, plus an optional pinned certificate
 * fingerprint, connects once through NvrClient.Connect with the Trust callback, and runs one
 * command chosen by the next word. Trust accepts only the pinned fingerprint; otherwise it prints
 * the one the NVR showed and refuses it, so a first run without a pin ends with the value to pass
 * next time. Live viewing and timed playback both go through Watch, which counts frames until a
 * timer disposes the stream. The exit code is 0 on success, 1 for too few arguments or an unknown
 * command, and 2 when the library throws NvrException.
 */
using System.Text;
using System.Text.Json;
using Nvr;

// A small viewer on the client library (004): connects to an NVR, then does one thing by a command word.
//   NvrExample HOST PORT USER PASSWORD [--fingerprint HEX] COMMAND [ARGUMENTS]
// Without --fingerprint it says which certificate the NVR showed, so it can be checked and given next time.

if (args.Length < 5)
{
    Console.WriteLine("""
        NvrExample HOST PORT USER PASSWORD [--fingerprint HEX] COMMAND [ARGUMENTS]
          cameras                          the cameras this user may see
          live CAMERA [SECONDS]            watch a camera live and say what arrives (default 5 s)
          recordings CAMERA                the recorded spans of the last day
          play CAMERA FROM TO [SPEED]      play a span back (times in UTC, ISO 8601; speed 0 fetches it at once)
          request JSON                     send any request and print the reply
          password NEW                     change this user's own password
          tunnel CAMERA [PORT]             open a tunnel to the camera's web page and fetch it
        """);
    return 1;
}

var (host, port, user, password) = (args[0], int.Parse(args[1]), args[2], args[3]);
// rest holds everything after the password, so rest[0] is the command word; with only
// "--fingerprint HEX" given, rest becomes empty after the skip below and the command falls back to
// "cameras".
var rest = args.Skip(4).ToList();
string? pinned = null;
// The flag is taken only when a value follows it; a lone "--fingerprint" stays in rest and is then
// read as the command, which reaches the default branch.
if (rest.Count > 1 && rest[0] == "--fingerprint")
{
    pinned = rest[1];
    rest = rest.Skip(2).ToList();
}
bool Trust(string fingerprint)
{
    // The comparison ignores case, so a hex fingerprint matches in upper or lower case; with no
    // pin, pinned is null and no fingerprint string equals it.
    if (string.Equals(fingerprint, pinned, StringComparison.OrdinalIgnoreCase)) return true;
    Console.WriteLine($"The NVR's certificate has the SHA-256 fingerprint {fingerprint}.");
    Console.WriteLine("If that is the NVR's, run again with --fingerprint " + fingerprint);
    return false;
}

try
{
    using var client = NvrClient.Connect(host, port, user, password, Trust);
    var command = rest.FirstOrDefault() ?? "cameras";
    // Arg(i) indexes rest, where index 0 is the command word, so Arg(1) is the first argument
    // after it; a missing argument yields the fallback, the empty string by default.
    string Arg(int i, string fallback = "") => rest.Count > i ? rest[i] : fallback;
    switch (command)
    {
        case "cameras":
            if (client.PasswordChangeRequired) Console.WriteLine("This user's password must be changed first (password NEW).");
            foreach (var camera in client.Cameras.Cameras)
                Console.WriteLine($"{camera.Id}: {camera.Name} - {(camera.Online ? "online" : "offline")}{(camera.Recording ? ", recording" : "")}; "
                    + string.Join(", ", camera.Profiles.Select(p => $"{p.Name} {p.Encoding} {p.Width}x{p.Height}")));
            break;
        case "live":
            using (var stream = client.OpenStream(Arg(1)))
                Watch(stream, TimeSpan.FromSeconds(double.Parse(Arg(2, "5"))));
            break;
        case "recordings":
            var list = client.Request<RecordingListMessage>(new ListRecordingsRequest("listRecordings", Arg(1)));
            foreach (var span in list.Recordings)
                Console.WriteLine($"{span.StartUtc:u} - {span.EndUtc:u}  {span.Bytes / 1e6:0.0} MB");
            foreach (var clip in list.Clips ?? [])
                Console.WriteLine($"  {clip.Kind}: {clip.StartUtc:u} - {clip.EndUtc:u}");
            break;
        case "play":
            // The times are parsed, then converted to UTC with ToUniversalTime, and the speed
            // defaults to 1 when no fourth argument is given.
            var (from, to, speed) = (DateTime.Parse(Arg(2)).ToUniversalTime(), DateTime.Parse(Arg(3)).ToUniversalTime(), double.Parse(Arg(4, "1")));
            // Watch gets the span length plus ten seconds, so a 60-second span is read for at most
            // 70 seconds before the timer disposes the stream.
            if (speed > 0)
                using (var playback = NvrStream.OpenPlayback(host, port, user, password, Trust, Arg(1), from, to, speed))
                    Watch(playback, to - from + TimeSpan.FromSeconds(10));
            else
            {
                using var pool = new NvrRecordings(host, port, user, password, Trust);
                int frames = 0, keys = 0;
                // With speed 0 the recordings pool fetches the span at once: the first callback
                // prints the stream's format, the second counts frames and key frames, and a null
                // result means no reason is added to the summary.
                var why = pool.Fetch(Arg(1), "", from, to, start => Console.WriteLine($"{start.Codec} {start.Width}x{start.Height}"),
                    (in NvrVideoFrame f) => { frames++; if (f.IsKeyFrame) keys++; });
                Console.WriteLine($"{frames} frames ({keys} key frames) fetched{(why is null ? "" : ": " + why)}");
            }
            break;
        case "request":
            // The single argument is parsed as JSON and sent unchanged; the reply document is
            // printed indented and disposed once printed.
            using (var reply = client.RequestRaw(JsonDocument.Parse(Arg(1)).RootElement))
                Console.WriteLine(JsonSerializer.Serialize(reply.RootElement, new JsonSerializerOptions { WriteIndented = true }));
            break;
        case "password":
            // The password used to log in is passed along with the new one.
            client.ChangeOwnPassword(Arg(1), password);
            Console.WriteLine("Password changed.");
            break;
        case "tunnel":
            // The camera port is optional; when no third word follows the command, null is passed
            // in its place.
            using (var tunnel = client.OpenTunnel(Arg(1), rest.Count > 2 ? int.Parse(Arg(2)) : null))
            {
                Console.WriteLine($"Tunnel to {tunnel.Open.Address}:{tunnel.Open.Port}");
                // An HTTP/1.0 request lets the camera close the connection after its reply, which
                // is what allows ReadToEnd below to return.
                tunnel.Stream.Write(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: camera\r\n\r\n"));
                tunnel.Stream.Flush();
                Console.WriteLine(new StreamReader(tunnel.Stream, Encoding.ASCII).ReadToEnd());
            }
            break;
        default:
            Console.WriteLine("Unknown command: " + command);
            return 1;
    }
    return 0;
}
catch (NvrException ex)
{
    Console.WriteLine(ex.Message);
    return 2;
}

// Reads video for a while and says what arrived.
static void Watch(NvrStream stream, TimeSpan forHowLong)
{
    Console.WriteLine($"{stream.Start.Codec} {stream.Start.Width}x{stream.Start.Height} from {stream.Camera.Name} ({stream.OpenInfo})");
    long frames = 0, keys = 0, bytes = 0;
    // The timer fires once, after forHowLong, since its period is infinite, and disposes the
    // stream; the value Run returns is printed as the reason it ended.
    using var stop = new Timer(_ => stream.Dispose(), null, forHowLong, Timeout.InfiniteTimeSpan);
    var why = stream.Run((in NvrVideoFrame f) =>
    {
        frames++;
        // Bytes sum the Annex B payloads and are printed in whole KB by integer division, so
        // 150000 bytes shows as 146.
        bytes += f.AnnexB.Length;
        if (f.IsKeyFrame) keys++;
    });
    Console.WriteLine($"{frames} frames, {keys} key frames, {bytes / 1024} KB: {why}");
}
