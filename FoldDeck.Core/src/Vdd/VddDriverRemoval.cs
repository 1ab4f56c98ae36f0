namespace FoldDeck.Core.Vdd;

/// <summary>
/// Removal of FoldDeck's MttVDD driver packages: the recorded PublishedInf and
/// staged copies are re-verified against the four-field identity, and only
/// packages proven ours are deleted.
/// </summary>
public static class VddDriverRemoval
{
    public const int ExitDriverNotInstalled = 9;

    /// <summary>
    /// Mirrors <c>resolve_publish_xml</c>: the recorded PublishedInf
    /// only counts when it still names a package whose metadata says Ours. A
    /// recorded name that is not a published name (<see cref="VddInfText.IsPublishedInfName"/>)
    /// or now belongs to another package is Foreign; one that can no longer be
    /// re-verified is Unverified. Neither is a basis for deleting anything.
    /// Stale <b>Foreign</b> and <b>Absent</b> are <b>dropped</b>; stale
    /// <b>Unverified</b> is ignored but <b>kept</b> (unknown state must not
    /// erase last-known evidence).
    /// <para/>
    /// Ours = Original Name, Provider, INF hash, catalog hash and registration
    /// state all confirmed.
    /// </summary>
    /// <param name="write">false for a dry run: decide and log, change nothing.</param>
    public static string? VerifiedRecordedInf(IVddDriverStore store, IVddMarkerStore marker, TextWriter log, string prefix, bool write = true)
    {
        var recorded = marker.PublishedInf;
        if (string.IsNullOrWhiteSpace(recorded))
        {
            return null;
        }

        PublishedInfVerdict verdict;
        string reason;
        if (!VddInfText.IsPublishedInfName(recorded.Trim()))
        {
            verdict = PublishedInfVerdict.Foreign;
            reason = $"'{recorded}' is not a published INF name (oemNN.inf)";
        }
        else
        {
            var entry = store.Lookup(recorded.Trim());
            (verdict, reason) = VddPackageIdentity.Verify(entry);
        }

        switch (verdict)
        {
            case PublishedInfVerdict.Ours:
                log.WriteLine(prefix + ": recorded PublishedInf verified: " + reason);

                return recorded.Trim();
            case PublishedInfVerdict.Unverified:
                log.WriteLine(prefix + ": recorded PublishedInf NOT verified, ignoring it (key kept, unknown state): " + reason);

                return null;
            default:
                if (write)
                {
                    marker.DropPublishedInf();
                    log.WriteLine($"{prefix}: stale PublishedInf dropped ({verdict}): {reason}. pnputil is never run on it.");
                }
                else
                {
                    log.WriteLine($"{prefix}: recorded PublishedInf is stale ({verdict}), ignoring it: {reason}");
                }

                return null;
        }
    }

    /// <summary>
    /// The uninstall flow: the recorded PublishedInf
    /// (re-verified against the four-field identity first) plus every staged
    /// oemNN whose INF hash matches pinned material and whose identity Verify
    /// proves is OURS, each deleted via
    /// <c>pnputil /delete-driver /uninstall /force</c>. Foreign packages are
    /// never touched. Exit: 0 when every targeted package counts as removed and
    /// nothing was left unverified, 3 otherwise
    /// (see <see cref="VddRemovalResult"/>).
    /// </summary>
    public static VddRemovalResult RemovePackages(IVddDriverStore store, IVddMarkerStore marker, TextWriter log)
    {
        var publishedNames = new List<string>();
        var unverifiedSeen = false;
        var recorded = marker.PublishedInf?.Trim();
        if (!string.IsNullOrEmpty(recorded))
        {
            PublishedInfVerdict verdict;
            string reason;
            if (!VddInfText.IsPublishedInfName(recorded))
            {
                verdict = PublishedInfVerdict.Foreign;
                reason = $"'{recorded}' is not a published INF name (oemNN.inf)";
            }
            else
            {
                (verdict, reason) = VddPackageIdentity.Verify(store.Lookup(recorded));
            }

            switch (verdict)
            {
                case PublishedInfVerdict.Ours:
                    log.WriteLine("vdd-uninstall: recorded PublishedInf verified: " + reason);
                    publishedNames.Add(recorded);

                    break;
                case PublishedInfVerdict.Absent:
                    marker.DropPublishedInf();
                    log.WriteLine("vdd-uninstall: recorded PublishedInf " + recorded + " is already gone from the driver store; stale value dropped, nothing to delete");

                    break;
                case PublishedInfVerdict.Foreign:
                    marker.DropPublishedInf();
                    log.WriteLine("vdd-uninstall: recorded PublishedInf now belongs to another package, NOT deleting it; stale value dropped: " + reason);

                    break;
                default:
                    unverifiedSeen = true;
                    log.WriteLine("vdd-uninstall: recorded PublishedInf NOT verified, NOT deleting it (unknown state, key kept): " + reason);

                    break;
            }
        }

        foreach (var (publishedName, infSha) in store.StagedVddInfs())
        {
            // A pinned INF hash alone is not enough to act on a staged oemNN:
            // the bytes can match while the metadata says the package belongs
            // to someone else, so Verify decides whether it is OURS.
            if (!VddOwnership.IsKnownPinned(infSha) ||
                !VddInfText.IsPublishedInfName(publishedName) || publishedNames.Contains(publishedName, StringComparer.OrdinalIgnoreCase) ||
                VddOwnership.SameDriverName(publishedName, recorded))
            {
                continue;
            }

            var (verdict, reason) = VddPackageIdentity.Verify(store.Lookup(publishedName));
            switch (verdict)
            {
                case PublishedInfVerdict.Ours:
                    log.WriteLine("vdd-uninstall: other copy of our package: " + reason);
                    publishedNames.Add(publishedName);

                    break;
                case PublishedInfVerdict.Unverified:
                    unverifiedSeen = true;

                    log.WriteLine("vdd-uninstall: MttVDD package with pinned INF bytes NOT verified, NOT deleting it: " + reason);

                    break;
                case PublishedInfVerdict.Foreign:
                    log.WriteLine("vdd-uninstall: leaving another VDD package untouched: " + reason);

                    break;
            }
        }

        var deleted = new List<string>();
        var allConfirmed = true;
        foreach (var publishedName in publishedNames)
        {
            var code = store.DeleteDriver(publishedName);
            log.WriteLine($"vdd-uninstall: pnputil /delete-driver {publishedName} /uninstall /force exit {code}");
            // Any other exit than 0 or 3010 (reboot required) does not always
            // mean the package survived: re-verify before counting it as a failure.
            var exitCodeSucceeded = false;
            if (code is 0 or 3010)
            {
                exitCodeSucceeded = true;
            }
            else
            {
                var (verdict, reason) = VddPackageIdentity.Verify(store.Lookup(publishedName));
                if (verdict == PublishedInfVerdict.Absent)
                {
                    deleted.Add(publishedName);
                    log.WriteLine($"vdd-uninstall: {publishedName} confirmed absent from the driver store after exit {code}; treated as removed");
                }
                else
                {
                    allConfirmed = false;
                    log.WriteLine($"vdd-uninstall: {publishedName} still in the driver store after exit {code} ({verdict}): {reason}");
                }
            }

            if (exitCodeSucceeded)
            {
                deleted.Add(publishedName);
            }
        }

        var ok = allConfirmed && !unverifiedSeen;

        return new VddRemovalResult(ok ? 0 : 3, ok, deleted);
    }

    /// <summary>The published INFs that VddOwnership.OurPublishedInfs picks from the staged set and that Verify confirms as Ours.</summary>
    public static IReadOnlyList<string> VerifiedOurPublishedInfs(IVddDriverStore store)
    {
        return VddOwnership.OurPublishedInfs(store.StagedVddInfs())
            .Where(n => VddPackageIdentity.Verify(store.Lookup(n)).Verdict == PublishedInfVerdict.Ours).ToList();
    }

    /// <summary>
    /// True for the three SetupAPI Authenticode trust codes 0xE0000241,
    /// 0xE0000242 and 0xE0000243: the driver package's signature or publisher
    /// is not trusted.
    /// </summary>
    public static bool IsDriverTrustRefusal(int exitCode)
    {
        return exitCode is unchecked((int)0xE0000241) or unchecked((int)0xE0000242) or unchecked((int)0xE0000243);
    }
}

/// <summary>
/// Result of <see cref="VddDriverRemoval.RemovePackages"/>. ExitCode 0 = every
/// targeted package counts as removed and none was left unverified; 3 = removal
/// is NOT proven. <see cref="Deleted"/> lists the packages counted as removed.
/// </summary>
public sealed record VddRemovalResult(int ExitCode, bool AllConfirmed, IReadOnlyList<string> Deleted);
