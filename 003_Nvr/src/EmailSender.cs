using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RTSPTools.Onvif;

namespace Nvr;

/// <summary>
/// Sends email about alarms, through a mail server such as Gmail.
///
/// A worker thread drains the queue, so the motion worker for the camera isn't left stalled while a mail
/// server is slow. To keep a noisy camera from sending one mail a second, and a camera that flickers going
/// on and off a hundred of them a minute, emails about the same camera and alarm are spaced out by
/// <see cref="EmailSettings.MinutesBetween"/>.
/// </summary>
public sealed class EmailSender : IDisposable
{
    /// <summary>How long to wait for a mail server's connection or reply, so none can hold up the queue.</summary>
    public static TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <param name="CameraId">The camera the alarm is about - emails about the same one and alarm are spaced out.</param>
    /// <param name="Utc">When - in UTC; the email shows it in local time.</param>
    /// <param name="Since">How many alarms came while emails about it were being spaced out, since the one before.</param>
    /// <param name="PreviousUtc">When the last email about it went out - for telling whoever gets the email about it.</param>
    private sealed record Mail(string CameraId, string CameraName, string AlarmName, string Text,
        DateTime Utc, int Since, DateTime? PreviousUtc);

    private readonly NvrConfig _config;
    private readonly ILogger _log;
    /// <summary>
    /// Holds up to 200 mails; AlarmOn uses TryAdd, so once 200 are waiting, further alarms are
    /// dropped and logged rather than blocking the motion worker.
    /// </summary>
    private readonly BlockingCollection<Mail> _queue = new(200);
    private readonly Thread _thread;
    /// <summary>
    /// Keyed "cameraId|ruleId": the time the last email went out, and how many alarms were held
    /// back since then.
    /// </summary>
    private readonly Dictionary<string, (DateTime Last, int Since)> _sent = new();
    private readonly object _sync = new();
    private DateTime _lastOffWarningUtc = DateTime.MinValue;

    /// <summary>What happened the last time an email was sent - so Events > Test email can say what.</summary>
    private volatile string? _lastResult;

    public EmailSender(NvrConfig config, ILogger log)
    {
        _config = config;
        _log = log;
        _thread = new Thread(Run) { IsBackground = true, Name = "Email" };
        _thread.Start();
    }

    /// <summary>What happened the last time an email was sent - for Events > Test email.</summary>
    public string? LastResult => _lastResult;

    /// <summary>
    /// Asks for an email about an alarm, if any are set up - never sends one itself, since that blocks on the
    /// network and this may be called on a motion worker's thread.
    /// </summary>
    public void AlarmOn(string cameraId, string cameraName, AlarmRule rule, string text)
    {
        // The server settings are read on their own, before the rest of them are taken a while later: the
        // timestamp, the snapshot from the camera and the credentials matched to it. Every write to the config
        // needs the same lock as everything else in this class is read under, so saving changes never tears
        // while an email about a different alarm is about to be queued.
        bool set;
        int minutes;
        lock (_config.Sync)
        {
            set = _config.Email.Recipients.Count > 0 && _config.Email.Server.Length > 0;
            // A negative MinutesBetween counts as 0, which leaves no spacing between emails at
            // all.
            minutes = Math.Max(0, _config.Email.MinutesBetween);
        }

        DateTime now = DateTime.UtcNow;
        if (!set)
        {
            lock (_sync)
            {
                // A busy camera would otherwise turn an advisory into thousands of lines.
                if (now - _lastOffWarningUtc < TimeSpan.FromHours(1))
                {
                    return;
                }
                _lastOffWarningUtc = now;
            }
            _log.LogWarning("Email: alarm \"{Alarm}\" on {Camera} asks for an email, but no mail server or recipients are set - Events > Email... in Manage NVRs",
                rule.Name, cameraName);
            return;
        }

        string key = $"{cameraId}|{rule.Id}";
        int nextSince;
        DateTime? previous;
        lock (_sync)
        {
            // With minutes at 0 this is never true, so every alarm is queued. With 10, an alarm at
            // 12:04 after an email at 12:00 only adds to the count.
            if (_sent.TryGetValue(key, out var last) && now - last.Last < TimeSpan.FromMinutes(minutes))
            {
                // Turning over quickly is the camera being busy, not things going wrong enough to tell someone yet.
                _sent[key] = (last.Last, last.Since + 1);
                return;
            }
            // The held-back count is carried into this email and then reset to 0. Say 3 alarms
            // were held back: this email says "3 more time(s)" and the next one counts afresh.
            nextSince = _sent.TryGetValue(key, out var earlier) ? earlier.Since : 0;
            previous = _sent.ContainsKey(key) ? _sent[key].Last : null;
            // The key is stamped even if the queue below turns out to be full, so a dropped email
            // still starts a new spacing period.
            _sent[key] = (now, 0);
        }

        if (!_queue.TryAdd(new Mail(cameraId, cameraName, string.IsNullOrWhiteSpace(rule.Name) ? "Alarm" : rule.Name, text,
            now, nextSince, previous)))
        {
            _log.LogWarning("Email: too many waiting to be sent - the alarm email for {Camera} is dropped", cameraName);
        }
    }

    private void Run()
    {
        // Ends only once Dispose calls CompleteAdding and the queue is empty. One failed mail is
        // logged and the loop moves on to the next.
        foreach (var m in _queue.GetConsumingEnumerable())
        {
            try
            {
                SendAlarm(m);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Email: sending failed");
            }
        }
    }

    private void SendAlarm(Mail m)
    {
        byte[]? jpeg;
        EmailSettings settings;
        string password;
        string nvr;
        string address;
        int port;
        string user;
        string pass;
        lock (_config.Sync)
        {
            // Everything is copied under the lock so a save made while this is sending can't
            // change it halfway through. The password is kept apart because Copy leaves it out.
            settings = Copy(_config.Email);
            password = _config.Email.Password ?? "";
            nvr = _config.Name;
            // The camera may have been removed since the alarm was queued; an empty address then
            // skips the snapshot.
            CameraConfig? cam = _config.FindCamera(m.CameraId);
            if (cam != null)
            {
                address = cam.Address.Trim();
                port = cam.OnvifPort;
                user = cam.Username;
                pass = cam.Password;
            }
            else
            {
                address = "";
                port = 0;
                user = "";
                pass = "";
            }
        }

        // Outside the lock: the camera and the mail server may both be slow.
        jpeg = settings.AttachSnapshot && address.Length > 0 ? Snapshot(address, port, user, pass) : null;

        DateTime when = m.Utc.ToLocalTime();
        // A blank Subject setting falls back to a fixed name; the alarm and camera names are
        // always appended after the colon.
        string subject = $"{(string.IsNullOrWhiteSpace(settings.Subject) ? "Ledger Video alarm" : settings.Subject.Trim())}: " +
                         $"{m.AlarmName} - {m.CameraName}";
        string body = $"{m.Text}\r\n\r\n" +
                      $"Camera: {m.CameraName}\r\n" +
                      $"When: {when:dddd, MMMM d, yyyy h:mm:ss tt}\r\n" +
                      $"NVR: {nvr}\r\n" +
                      (m.Since > 0 && m.PreviousUtc is { } prev
                          ? $"\r\n{m.Since} more time(s) since the last email about it, at {prev.ToLocalTime():h:mm tt}.\r\n"
                          : "") +
                      (jpeg == null && settings.AttachSnapshot ? "\r\n(The camera gave no snapshot.)\r\n" : "");
        string? sentProblem = Send(settings, password,
            subject, body, jpeg, $"{SafeFile(m.CameraName)}-{when:yyyyMMdd-HHmmss}.jpg");
        // Written on the worker thread and read from LastResult on other threads; _lastResult is
        // volatile so the new string is seen.
        this._lastResult = sentProblem == null ? $"Sent \"{subject}\" at {when:g}." : $"Could not send \"{subject}\" at {when:g}: {sentProblem}";
        if (sentProblem == null)
        {
            _log.LogInformation("Email sent: {Subject} (to {Count} recipient(s))", subject, settings.Recipients.Count);
        }
        else
        {
            _log.LogWarning("Email could not be sent ({Subject}): {Problem}", subject, sentProblem);
        }
    }

    /// <summary>Sends one email and returns null, or what went wrong - so Events > Test email can say what, not only that there is a problem.</summary>
    public static string? Send(EmailSettings s, string password, string subject, string body, byte[]? jpeg = null,
        string attachmentName = "snapshot.jpg")
    {
        if (string.IsNullOrWhiteSpace(s.Server))
        {
            return "No mail server is set.";
        }
        if (s.Recipients.Count == 0)
        {
            return "There are no recipients.";
        }
        try
        {
            using var message = new MailMessage
            {
                From = new MailAddress(s.FromAddress.Trim(), string.IsNullOrWhiteSpace(s.FromName) ? Product.Name : s.FromName.Trim())
            };
            // Blank entries are skipped. If every entry is blank, no recipient is added and the
            // send fails inside the try.
            foreach (string to in s.Recipients.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                message.To.Add(new MailAddress(to.Trim()));
            }
            message.Subject = subject;
            message.Body = body;
            if (jpeg != null)
            {
                message.Attachments.Add(new Attachment(new MemoryStream(jpeg), attachmentName, "image/jpeg"));
            }

            // A Port of 0 or below means the usual submission port, 587.
            using var client = new SmtpClient(s.Server.Trim(), s.Port <= 0 ? 587 : s.Port)
            {
                EnableSsl = s.UseSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                // Without these, a mail server that is slow to reply or simply gone away leaves Send blocked for
                // the OS's own - and very long - TCP timeout, which would hold up every other alarm email queued
                // behind it.
                Timeout = (int)SendTimeout.TotalMilliseconds
            };
            // Credentials are only set when both the username and the password are given;
            // otherwise the message is sent without logging in.
            if (!string.IsNullOrEmpty(s.Username) && !string.IsNullOrEmpty(password))
            {
                client.Credentials = new NetworkCredential(s.Username.Trim(), password);
            }
            client.Send(message);
            return null;
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException or ArgumentException or IOException)
        {
            // SmtpException carries the mail server's own reply, which is what names the actual failure - a bad
            // username or app password - so the inner exceptions' messages are added to it.
            string message = ex.Message;
            // Each inner message is added once, only when the text so far doesn't already hold it,
            // so wrapped exceptions that repeat a message don't print it twice.
            for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                if (!message.Contains(inner.Message, StringComparison.Ordinal))
                {
                    message += $" - {inner.Message}";
                }
            }
            return CameraManager.OneLine(message);
        }
    }

    /// <summary>The camera's own snapshot, if it makes one and will give up one - null otherwise, without blocking any longer than the camera takes to make up its mind.</summary>
    private byte[]? Snapshot(string address, int port, string user, string password)
    {
        try
        {
            // A port out of range is clamped into 1-65535 before the cast, so 0 becomes 1 and not
            // some wrapped value.
            using var client = new OnvifSoapClient(address, (ushort)Math.Clamp(port, 1, 65535), user, password);
            client.Open();
            return client.Snapshot();
        }
        catch (Exception ex)
        {
            _log.LogDebug("Email: no snapshot from {Address}: {Message}", address, ex.Message);
            return null;
        }
    }

    /// <summary>A camera can be named anything, so characters a file name can't hold, and spaces, become underscores.</summary>
    private static string SafeFile(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));

    /// <summary>Everything apart from the password, so a save can keep the one already there if none is given and its length is never handed back to the window.</summary>
    public static EmailSettings Copy(EmailSettings e) => new()
    {
        Enabled = e.Enabled,
        Server = e.Server,
        Port = e.Port,
        UseSsl = e.UseSsl,
        Username = e.Username,
        HasPassword = !string.IsNullOrEmpty(e.Password),
        FromAddress = e.FromAddress,
        FromName = e.FromName,
        Subject = e.Subject,
        Recipients = e.Recipients.ToList(),
        MinutesBetween = e.MinutesBetween,
        AttachSnapshot = e.AttachSnapshot
    };

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Waits up to 2 seconds. A send still blocked by then is left behind, which is fine
        // because the thread is a background thread.
        _thread.Join(TimeSpan.FromSeconds(2)); // A send with no network up shouldn't hold the app open.
    }
}
