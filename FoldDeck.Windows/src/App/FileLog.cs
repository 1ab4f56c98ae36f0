/*
 * Writes timestamped, level-padded, tagged lines to folddeck.log in the given folder and echoes
 * each line to LineWritten subscribers. The size check runs only in the constructor, so a
 * long-running instance keeps appending past the limit. Append separately keeps a caller's
 * observable collection trimmed to its newest lines.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using FoldDeck.Core.Host;

namespace FoldDeck.Windows.App;

// Plain-text log, rolled over on open once it exceeds MaxBytes. Thread-safe; raises
// LineWritten for every written line.
public sealed class FileLog : IHostLog, IDisposable
{
    private const long MaxBytes = 2_097_152;
    private const int MaxLines = 400;
    private readonly string _path;
    private StreamWriter? _writer;
    private readonly object _gate = new();

    public FileLog(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "folddeck.log");
        Open();
    }

    public event Action<string>? LineWritten;

    public string FilePath => _path;

    private void Open()
    {
        try
        {
            if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
            {
                // Copying with overwrite and then deleting keeps a single older generation; any
                // earlier .1 file is replaced.
                File.Copy(_path, _path + ".1", true);
                File.Delete(_path);
            }
            // FileShare.ReadWrite lets other processes read the log while it is open, and
            // AutoFlush pushes each line to disk at once.
            _writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), System.Text.Encoding.UTF8)
            {
                AutoFlush = true,
            };
        }
        catch (Exception)
        {
            // If opening fails, the writer stays null, so file writes are silently skipped while
            // LineWritten still fires.
            _writer = null;
        }
    }

    public void Info(string tag, string message) => Write("INFO", tag, message);

    public void Warn(string tag, string message) => Write("WARN", tag, message);

    public void Error(string tag, string message, Exception? exception = null)
        => Write("ERROR", tag, exception is null ? message : $"{message}\n{exception}");

    private void Write(string level, string tag, string message)
    {
        var line = $"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level,-5} [{tag}] {message}";
        lock (_gate)
        {
            try { _writer?.WriteLine(line); } catch (Exception) { }
        }
        // Raised outside the lock, so slow handlers do not hold up other writers; handlers run on
        // whichever thread logged.
        LineWritten?.Invoke(line);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    public static void Append(ObservableCollection<string> target, string line)
    {
        target.Add(line);
        // Drops entries from the front until at most 400 remain; for example, adding a 401st line
        // removes index 0.
        while (target.Count > MaxLines)
        {
            target.RemoveAt(0);
        }
    }
}
