using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// An <see cref="ILoggerProvider"/> that writes the log to a file in the NVR folder.
///
/// It is the only place anything about the NVR is kept long enough to be useful: the console is gone by the time the
/// computer is rebooted, and however far off the computer is from the operator it is relied upon to have written what
/// it saw before it died.
///
/// Lines are handed to a thread that owns the file, opening a new file for each day - so a line is only ever written by
/// one thread, and nothing waits on a slow disk.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>How many days' logs are kept before being deleted - enough to tell whether something has been going on for a while.</summary>
    public static int KeepDays { get; set; } = 14;

    private readonly string _directory;
    private readonly LogLevel _minimum;
    /// <summary>
    /// Bounded at 100,000 lines. Once it is full, Add drops lines rather than blocking the caller.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new(new ConcurrentQueue<string>(), 100_000);
    /// <summary>
    /// Cleared while the writer holds a batch and set when it is done, so Flush can wait for lines
    /// taken off the queue but not yet written.
    /// </summary>
    private readonly ManualResetEventSlim _idle = new(initialState: true);
    /// <summary>
    /// Lines handed over and not yet written: counted before they are queued and until the writer is done with
    /// them, so Flush cannot miss a line the writer has taken but not yet marked as held.
    /// </summary>
    private int _pending;
    private readonly Thread _writer;
    private StreamWriter? _file;
    private DateTime _fileDay;

    public FileLoggerProvider(string directory, LogLevel minimum = LogLevel.Information)
    {
        _directory = directory;
        _minimum = minimum;
        Directory.CreateDirectory(directory);
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Log file" };
        _writer.Start();
    }

    /// <summary>Where the logs are written, so the window can say so and offer to show it.</summary>
    public string LogDirectory => _directory;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Writes an unhandled exception that is about to end the process to the log, and waits a moment for it to reach
    /// the file.
    /// </summary>
    public void WatchForCrashes()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Add(LogLevel.Critical, "Nvr", $"The NVR is ending: unhandled exception{(e.IsTerminating ? "" : " (not terminating)")}{Environment.NewLine}{e.ExceptionObject}");
            // Blocks the crashing thread for up to 3 seconds so the line can reach the disk before
            // the process ends.
            Flush(TimeSpan.FromSeconds(3));
        };
    }

    internal void Add(LogLevel level, string category, string message)
    {
        // After Dispose, adding would throw, so lines are ignored instead.
        if (level < _minimum || _lines.IsAddingCompleted)
        {
            return;
        }
        // Local time, to match the file's day. Lines stamped just before midnight can land in the
        // next day's file if the writer picks them up after midnight.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Short(level)} {category}: {message}";
        Interlocked.Increment(ref _pending);
        try
        {
            // Dropping a line when the queue is jammed is better than the logger holding up whatever was logged.
            if (_lines.TryAdd(line)) return;
        }
        catch (InvalidOperationException)
        {
            // Dispose completed adding after the check above; the line is ignored like any after it.
        }
        Interlocked.Decrement(ref _pending);
    }

    private static string Short(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "FAIL",
        LogLevel.Critical => "CRIT",
        _ => "    "
    };

    /// <summary>Waits for what has been handed to the file to be written - so it is complete if the computer is about to be turned off.</summary>
    public void Flush(TimeSpan timeout)
    {
        DateTime stop = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < stop)
        {
            Thread.Sleep(10);
        }
        // Whatever is left of the timeout goes to the wait for the last batch. Once the deadline
        // has passed this waits zero and returns.
        _idle.Wait(stop - DateTime.UtcNow > TimeSpan.Zero ? stop - DateTime.UtcNow : TimeSpan.Zero);
    }

    private void WriteLoop()
    {
        foreach (string first in _lines.GetConsumingEnumerable())
        {
            _idle.Reset();
            int taken = 1;
            try
            {
                StreamWriter file = FileFor(DateTime.Now);
                file.WriteLine(first);
                // Drains everything queued after the first line, so a burst costs one Flush and
                // not one per line.
                while (_lines.TryTake(out string? next))
                {
                    taken++;
                    file.WriteLine(next);
                }
                file.Flush(); // A crash often comes a line or two after the thought that was about to be logged.
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Add(ref _pending, -taken);
                _idle.Set();
            }
        }
        // Reached only after CompleteAdding, once the queue is empty.
        _file?.Dispose();
    }

    private StreamWriter FileFor(DateTime now)
    {
        // Comparing by date means the first line after midnight opens a new file.
        if (_file != null && now.Date == _fileDay)
        {
            return _file;
        }

        _file?.Dispose();
        // Cleared first, so a new file that fails to open is tried again on the next line rather
        // than the disposed one being kept for the rest of the day.
        _file = null;
        _fileDay = now.Date;
        string path = Path.Combine(_directory, $"nvr-{now:yyyyMMdd}.log");
        _file = new StreamWriter(
            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false));
        // Old files are only cleared when a file is opened, which is at startup and once a day
        // after that.
        DeleteOld(now);
        return _file;
    }

    private void DeleteOld(DateTime now)
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(_directory, "nvr-*.log"))
            {
                // Goes by last write time, not the date in the name. With KeepDays at 14, a file
                // last written 15 days ago is deleted.
                if (File.GetLastWriteTime(file) < now.AddDays(-KeepDays))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        _lines.CompleteAdding();
        _writer.Join(TimeSpan.FromSeconds(3));
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _owner;
        private readonly string _category;

        public FileLogger(FileLoggerProvider owner, string category)
        {
            _owner = owner;
            // "Microsoft.Hosting.Lifetime" names what is logged (that it started and is stopping) less well than the program does.
            _category = category.StartsWith("Microsoft.Hosting.Lifetime", StringComparison.Ordinal) ? "Host" : category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= _owner._minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            string message = formatter(state, exception);
            if (exception != null)
            {
                message += $"{Environment.NewLine}{exception}";
            }
            _owner.Add(logLevel, _category, message);
        }
    }
}
