namespace FoldDeck.Core.Vdd;

/// <summary>What <see cref="VddPackageIdentity.Verify"/> says about one published driver package.</summary>
public enum PublishedInfVerdict
{
    /// <summary>Every identity field matches FoldDeck's package.</summary>
    Ours,

    /// <summary>A readable field does not match: someone else's package.</summary>
    Foreign,

    /// <summary>The identity cannot be established; nothing may be done with it.</summary>
    Unverified,

    /// <summary>Gone from %windir%\INF and from the driver store, both confirmed.</summary>
    Absent,
}
