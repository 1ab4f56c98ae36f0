using System.IO.Pipes;
using System.Text;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Windows.Display;

/// <summary>
/// The driver's control pipe (\\.\pipe\MTTVirtualDisplayPipe): one UTF-16 command per
/// connection; the driver answers (PING gets PONG) and closes its end.
/// </summary>
public sealed class VddPipeClient : IVddPipe
{
    public const string PipeName = "MTTVirtualDisplayPipe";

    public async Task<string?> SendAsync(string command, TimeSpan timeout, CancellationToken token)
    {
        // One deadline covers connect, write and the reply.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            await pipe.WriteAsync(Encoding.Unicode.GetBytes(command), deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            // The reply ends when the driver disconnects.
            using var reply = new MemoryStream();
            await pipe.CopyToAsync(reply, deadline.Token).ConfigureAwait(false);
            string text = Encoding.Unicode.GetString(reply.ToArray()).TrimEnd('\0', '\r', '\n', ' ');
            return text.Length == 0 ? null : text;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"the VDD pipe did not answer '{command}' within {timeout.TotalSeconds:0.#} s");
        }
    }
}
