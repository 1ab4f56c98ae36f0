namespace FoldDeck.Core.Vdd;

/// <summary>The SetupAPI INF queries; each returns its value, or null with the error code.</summary>
public interface ISetupApiInf
{
    /// <summary>SetupGetInfDriverStoreLocationW: the driver-store copy of the INF.</summary>
    (string? Location, int Error) DriverStoreLocation(string infPath);

    /// <summary>SetupQueryInfOriginalFileInformationW: the INF's original name and catalog.</summary>
    (InfOriginalFileInfo? Info, int Error) OriginalFileInformation(string infPath);

    /// <summary>The INF's [Version] Provider.</summary>
    (string? Provider, int Error) Provider(string infPath);
}
