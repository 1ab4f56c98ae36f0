namespace FoldDeck.Core.Host;

/// <summary>
/// Where host events are sent.
/// Nothing here is UI, so the core stays testable without a window system.
/// </summary>
public interface IHostLog
{
    /// <summary>
    /// Tag names the subsystem, for example "server".
    /// </summary>
    void Info(string tag, string message);
    void Warn(string tag, string message);
    void Error(string tag, string message, Exception? exception = null);
}

/// <summary>Log that writes each event as one console line.</summary>
public sealed class ConsoleHostLog : IHostLog
{
    public void Info(string tag, string message) => Console.WriteLine($"[{tag}] {message}");
    public void Warn(string tag, string message) => Console.WriteLine($"[{tag}] WARN {message}");
    /// <summary>
    /// A null exception prints as an empty trailing field.
    /// </summary>
    public void Error(string tag, string message, Exception? exception = null) => Console.WriteLine($"[{tag}] ERROR {message} {exception}");
}
