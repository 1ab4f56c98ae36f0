namespace FoldDeck.Core.Vdd;

/// <summary>The registry's driver database (HKLM\...\DriverDatabase\DriverPackages).</summary>
public interface IDriverDatabase
{
    /// <summary>The driver package keys under HKLM\<paramref name="keyPath"/>; null when the key is absent.</summary>
    DriverPackagesView? Packages(string keyPath);
}
