namespace FoldDeck.Core.Vdd;

/// <summary>The driver store as <see cref="VddDriverRemoval"/> sees it.</summary>
public interface IVddDriverStore
{
    /// <summary>What the driver store knows about one published INF (oemNN.inf).</summary>
    DriverStoreEntry Lookup(string publishedName);

    /// <summary>The staged MttVDD packages: (published name, INF SHA-256).</summary>
    IReadOnlyList<(string, string)> StagedVddInfs();

    /// <summary>Runs <c>pnputil /delete-driver</c> on <paramref name="publishedName"/>; returns its exit code.</summary>
    int DeleteDriver(string publishedName);
}

/// <summary>FoldDeck's install marker: the PublishedInf it recorded for its own package.</summary>
public interface IVddMarkerStore
{
    /// <summary>The recorded published INF name, or null when none is recorded.</summary>
    string? PublishedInf { get; }

    /// <summary>Forgets the recorded published INF name.</summary>
    void DropPublishedInf();
}
