namespace FoldDeck.Core.Vdd;

/// <summary>The CCD calls <see cref="VddDetachProcedure"/> drives; each <c>int</c> is 0 or the CCD error.</summary>
public interface ICcdDetachOps
{
    /// <summary>The active paths before anything is applied; the snapshot a restore puts back.</summary>
    IReadOnlyList<CcdPathState> SnapshotBefore();

    /// <summary>Applies the supplied config without the VDD path, no changes allowed.</summary>
    int ApplyStrict();

    /// <summary>Applies it again with ALLOW_CHANGES, not saved.</summary>
    int ApplyFallback();

    /// <summary>The active paths as they are now.</summary>
    IReadOnlyList<CcdPathState> DescribeActive();

    /// <summary>Saves the current layout to the database.</summary>
    int PersistCurrent();

    /// <summary>Puts the <see cref="SnapshotBefore"/> layout back.</summary>
    int RestoreSnapshot();
}
