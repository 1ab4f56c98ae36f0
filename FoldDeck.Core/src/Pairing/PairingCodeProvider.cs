using System.Security.Cryptography;

namespace FoldDeck.Core.Pairing;

/// <summary>
/// The 6-digit code the desktop shows to pair a new phone.
///
/// Policy:
/// - a code is a SINGLE-USE admission ticket, so every successful pairing rotates it immediately;
/// - 5 consecutive failed attempts rotate it too, so it can't be brute-forced
///   against the same code;
/// - changes are broadcast through <see cref="Changed"/>.
/// </summary>
public sealed class PairingCodeProvider
{
    /// <summary>
    /// With 6 digits (900,000 codes), 5 guesses per code give about 1 in 180,000 per rotation.
    /// </summary>
    public const int MaxFailures = 5;

    private readonly object _gate = new();
    private readonly Func<string> _generator;
    private int _failures;

    public PairingCodeProvider(Func<string>? generator = null)
    {
        _generator = generator ?? PairingCrypto.NewPairingCode;
        // Generator must return at least 6 characters or FormattedCurrent throws.
        Current = _generator();
    }

    public string Current { get; private set; }

    /// <summary>"123 456", the grouping used for display.</summary>
    public string FormattedCurrent { get { var code = Current; return code[..3] + " " + code[3..]; } }

    /// <summary>Generates a new code, resets the failure count, and broadcasts. Returns the new code.</summary>
    public string Rotate()
    {
        string code;
        lock (_gate)
        {
            // Resetting the counter together with the code keeps old failures from counting
            // against the new code.
            Current = _generator();
            _failures = 0;
            code = Current;
        }
        // Raised outside the lock; a handler may read Current or rotate again.
        Changed?.Invoke(code);
        return code;
    }

    /// <summary>Call after each pairing attempt; success or <see cref="MaxFailures"/> failures in a row rotate the code.</summary>
    public void ReportAttempt(bool success)
    {
        var rotate = false;
        lock (_gate)
        {
            // A success rotates even with failures pending, so a code never admits twice.
            if (success) rotate = true;
            else if (++_failures >= MaxFailures) rotate = true;
        }
        // Rotate takes the lock again, so it is called after the lock is released.
        if (rotate) Rotate();
    }

    /// <summary>
    /// Whether the current code may be handed out; false on an unattended host.
    /// </summary>
    public bool AcceptingCodes { get; set; } = true;

    /// <summary>Fires on every rotation with the new code.</summary>
    public event Action<string>? Changed;
}
