namespace FoldDeck.Core.Vdd;

/// <summary>The display driver's command pipe: one text command out, its reply back.</summary>
public interface IVddPipe
{
    /// <summary>Sends <paramref name="command"/> and returns the driver's reply, or null when it
    /// sent none. Throws when the pipe cannot be reached within <paramref name="timeout"/>.</summary>
    Task<string?> SendAsync(string command, TimeSpan timeout, CancellationToken token);
}
