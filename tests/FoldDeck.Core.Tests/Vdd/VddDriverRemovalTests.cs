/*
 * Tests the identity check and the cleanup of the installed VDD driver package.
 * VddPackageIdentity.Verify turns a DriverStoreEntry into Ours, Foreign, Unverified or Absent.
 * VerifiedRecordedInf applies that verdict to the name recorded in the marker, and RemovePackages
 * applies it to the recorded and staged packages, deleting only those proven ours. Each test
 * starts with an empty store and a marker holding a space-padded oem5.inf, then adds just the
 * entries it needs.
 */
using FoldDeck.Core.Vdd;
using static FoldDeck.Core.Tests.VddTests.FakeStore;

namespace FoldDeck.Core.Tests.VddTests;

public class VddDriverRemovalTests
{
    private readonly FakeStore _store = new();
    /// <summary>
    /// The surrounding spaces check that the recorded name is trimmed before lookup, since the
    /// store key is the bare name.
    /// </summary>
    private readonly FakeMarker _marker = new() { PublishedInf = " oem5.inf " };

    private static PublishedInfVerdict Verdict(DriverStoreEntry e) => VddPackageIdentity.Verify(e).Verdict;

    [Fact]
    public void IdentityIsOursOnlyWithAllFourFieldsPinned()
    {
        // Original-name matching ignores case and surrounding spaces, while a catalog hash that
        // differs makes the entry foreign.
        Assert.Equal(PublishedInfVerdict.Ours, Verdict(Ours("oem5.inf") with { OriginalName = " MTTVDD.INF " }));
        Assert.Equal(PublishedInfVerdict.Foreign, Verdict(Ours("oem5.inf") with { CatalogSha256 = "00" }));
    }

    [Fact]
    public void IdentityMismatchOutranksAnUnreadableField()
    {
        // A field shown to be wrong makes the entry foreign even when another field could not be
        // read; with only the unreadable field, it is unverified.
        Assert.Equal(PublishedInfVerdict.Foreign, Verdict(Ours("oem5.inf") with { Provider = "Other", InfSha256 = null }));
        Assert.Equal(PublishedInfVerdict.Unverified, Verdict(Ours("oem5.inf") with { InfSha256 = null }));
    }

    [Fact]
    public void IdentityAbsentOnlyWhenBothAreConfirmedGone()
    {
        // Absent requires a missing entry whose registration is known. Unknown registration, a
        // missing INF with a registered package, or a present INF with no registration all stay
        // unverified.
        Assert.Equal(PublishedInfVerdict.Absent, Verdict(DriverStoreEntry.Missing("oem5.inf")));
        Assert.Equal(PublishedInfVerdict.Unverified, Verdict(DriverStoreEntry.Missing("oem5.inf") with { RegistrationUnknown = true }));
        Assert.Equal(PublishedInfVerdict.Unverified, Verdict(Ours("oem5.inf") with { InfPresent = false }));
        Assert.Equal(PublishedInfVerdict.Unverified, Verdict(Ours("oem5.inf") with { PackageRegistered = false, RegistrationUnknown = true }));
        Assert.Equal(PublishedInfVerdict.Unverified, Verdict(Ours("oem5.inf") with { PackageRegistered = false }));
    }

    [Fact]
    public void RecordedInfProvenOursIsReturned()
    {
        _store.Entries["oem5.inf"] = Ours("oem5.inf");
        Assert.Equal("oem5.inf", VddDriverRemoval.VerifiedRecordedInf(_store, _marker, TextWriter.Null, "t"));
    }

    [Fact]
    public void RecordedNameThatIsNotPublishedIsDroppedAsForeign()
    {
        // A recorded name that is not a published name is treated as foreign, and the record is
        // dropped.
        _marker.PublishedInf = "mttvdd.inf";
        Assert.Null(VddDriverRemoval.VerifiedRecordedInf(_store, _marker, TextWriter.Null, "t"));
        Assert.Null(_marker.PublishedInf);
    }

    [Fact]
    public void UnverifiedRecordIsIgnoredButKept()
    {
        // A missing original name leaves the verdict unverified, so the record is neither used nor
        // cleared.
        _store.Entries["oem5.inf"] = Ours("oem5.inf") with { OriginalName = null };
        Assert.Null(VddDriverRemoval.VerifiedRecordedInf(_store, _marker, TextWriter.Null, "t"));
        Assert.NotNull(_marker.PublishedInf);
    }

    [Fact]
    public void DryRunKeepsAStaleRecord()
    {
        // The store is empty, so oem5.inf is stale, but with write set to false the marker is left
        // untouched.
        Assert.Null(VddDriverRemoval.VerifiedRecordedInf(_store, _marker, TextWriter.Null, "t", write: false));
        Assert.NotNull(_marker.PublishedInf);
    }

    [Fact]
    public void RemoveDeletesOnlyPackagesProvenOurs()
    {
        _store.Entries["oem5.inf"] = Ours("oem5.inf");
        _store.Entries["oem7.inf"] = Ours("oem7.inf");
        _store.Entries["oem8.inf"] = Ours("oem8.inf") with { Provider = "Other" };
        _store.Entries["oem9.inf"] = Ours("oem9.inf");
        // Each staged pair is a name and its INF hash. oem9's hash differs from the bundle and
        // oem8's provider differs, so only oem5 and oem7 are deleted, in that order.
        _store.Staged.AddRange([("oem5.inf", InfSha), ("oem7.inf", InfSha), ("oem8.inf", InfSha), ("oem9.inf", "ab12")]);
        var result = VddDriverRemoval.RemovePackages(_store, _marker, TextWriter.Null);
        Assert.Equal(new[] { "oem5.inf", "oem7.inf" }, _store.Deleted);
        Assert.Equal(_store.Deleted, result.Deleted);
        // Nothing unverified is left, so the exit code is 0.
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public void RemoveDropsAForeignRecordWithoutDeletingIt()
    {
        // The recorded package has a different original name, which makes it foreign: the record
        // is dropped, nothing is deleted, and the exit code is 0.
        _store.Entries["oem5.inf"] = Ours("oem5.inf") with { OriginalName = "other.inf" };
        var result = VddDriverRemoval.RemovePackages(_store, _marker, TextWriter.Null);
        Assert.Empty(_store.Deleted);
        Assert.Null(_marker.PublishedInf);
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public void RemoveLeavesUnverifiedPackagesAndIsNotProven()
    {
        _store.Entries["oem5.inf"] = Ours("oem5.inf") with { CatalogSha256 = null };
        _store.Entries["oem7.inf"] = Ours("oem7.inf") with { Provider = null };
        _store.Staged.Add(("oem7.inf", InfSha));
        var result = VddDriverRemoval.RemovePackages(_store, _marker, TextWriter.Null);
        Assert.Empty(_store.Deleted);
        Assert.NotNull(_marker.PublishedInf);
        // Both packages are unverified and kept, and the result is exit code 3 instead of 0.
        Assert.Equal(3, result.ExitCode);
    }

    [Fact]
    public void FailedDeleteCountsOnlyWhenThePackageIsConfirmedAbsent()
    {
        _store.Entries["oem5.inf"] = Ours("oem5.inf");
        _store.Entries["oem7.inf"] = Ours("oem7.inf");
        _store.Staged.Add(("oem7.inf", InfSha));
        // Both deletes return failure codes. oem5 has still left the store and counts as deleted,
        // while stuck oem7 remains, which gives exit code 3.
        _store.Codes["oem5.inf"] = _store.Codes["oem7.inf"] = 1;
        _store.Stuck.Add("oem7.inf");
        var result = VddDriverRemoval.RemovePackages(_store, _marker, TextWriter.Null);
        Assert.Equal(["oem5.inf"], result.Deleted);
        Assert.Equal(3, result.ExitCode);
    }
}
