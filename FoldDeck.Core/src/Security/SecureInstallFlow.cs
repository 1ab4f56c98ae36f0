using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Security;

/// <summary>
/// The preflight every elevated driver command runs before it touches anything: refuse over a
/// foreign virtual display driver, then secure the ProgramData directories, and only then hand
/// over to the command itself.
/// </summary>
public static class SecureInstallFlow
{
    /// <summary>Exit code when a foreign VDD is installed (same code the installer uses).</summary>
    public const int ForeignVddExit = 7;
    /// <summary>Exit code when the ProgramData directories could not be made safe.</summary>
    public const int InsecureProgramDataExit = 10;

    /// <summary>
    /// Returns a non-zero exit code when refused (the reason is written to <paramref name="log"/>),
    /// else whatever <paramref name="proceed"/> returns for the prepared directories.
    /// </summary>
    public static int Run(Func<VddOwnershipResult> detectOwnership, ISecureDirFs fs, string programData,
        DateTime now, TextWriter log, Func<SecureDirResult, int> proceed)
    {
        // Ownership is checked first: it only reads, so a refusal here leaves ProgramData untouched.
        var ownership = detectOwnership();
        if (ownership.Owner == VddOwner.Foreign)
        {
            log.WriteLine($"preflight: BLOCKED: another virtual display driver is installed ({ownership.Reason}). Nothing was changed.");
            return ForeignVddExit;
        }
        var secured = SecureProgramData.Prepare(fs, programData, now, log);
        if (!secured.Ok)
        {
            log.WriteLine($"preflight: refused (exit {InsecureProgramDataExit}): the FoldDeck ProgramData directories could not be secured");
            return InsecureProgramDataExit;
        }
        return proceed(secured);
    }
}
