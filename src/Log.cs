/*
 * Writes UTC-timestamped lines to the console and to a file named after the start time. Line
 * writes to both places and FileOnly writes to the file alone. Both take one lock, so lines from
 * different threads never interleave and keep the same order.
 */
using System.Text;

/// <summary>One log line: time, then the message. Goes to the console and the log file.</summary>
internal sealed class Log : IDisposable
{
    private readonly StreamWriter _w;
    private readonly object _lock = new();
    public readonly bool Text;
    public readonly string Path;

    public Log(bool text)
    {
        Text = text;
        Path = $"nattest-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log";
        // Append is off, so a run started in the same second replaces the file. AutoFlush puts
        // each line on disk as it is written.
        _w = new StreamWriter(Path, false, Encoding.UTF8) { AutoFlush = true };
        Console.WriteLine("log file: " + System.IO.Path.GetFullPath(Path));
    }

    /// <summary>Writes one line to both console and log file.</summary>
    public void Line(string s)
    {
        var line = $"{DateTime.UtcNow:HH:mm:ss.fff}Z {s}";
        lock (_lock) { Console.WriteLine(line); _w.WriteLine(line); }
    }

    /// <summary>Writes one line to the log file only.</summary>
    public void FileOnly(string s)
    { lock (_lock) _w.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff}Z {s}"); }

    public void Dispose() { lock (_lock) _w.Dispose(); }
}
