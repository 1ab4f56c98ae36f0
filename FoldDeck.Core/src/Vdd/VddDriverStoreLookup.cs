using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace FoldDeck.Core.Vdd;

/// <summary>
/// Resolves a VDD publication's INF to its driver-store copy through SetupAPI
/// (SetupGetInfDriverStoreLocationW, SetupQueryInfOriginalFileInformationW), falling back
/// to the registry's driver database when the location cannot be resolved.
/// </summary>
public static class VddDriverStoreLookup
{
    /// <summary>
    /// The fixed probe (<c>%windir%\INF\machine.inf</c>) used to make the driver database load.
    /// </summary>
    public const string WarmUpInf = "machine.inf";

    /// <summary>
    /// <c>ERROR_FILE_NOT_FOUND</c>, <c>ERROR_PATH_NOT_FOUND</c> or <c>ERROR_NOT_FOUND</c> (1168):
    /// the errors of SetupGetInfDriverStoreLocationW that are taken as a not-found result.
    /// </summary>
    public static bool IsNotFoundError(int error)
    {
        return error is 2 or 3 or 1168;
    }

    /// <summary>
    /// The registry fallback when SetupGetInfDriverStoreLocationW could not resolve the INF:
    /// scans the driver packages under each root in <see cref="DriverPackagesKeys"/> for a key
    /// whose published name matches. A root that cannot be read makes the result unknown
    /// rather than absent; the first root present decides.
    /// </summary>
    public static PackageMatch FindPackage(IDriverDatabase db, string publishedName, TextWriter log)
    {
        foreach (string root in DriverPackagesKeys)
        {
            DriverPackagesView? view;
            try
            {
                view = db.Packages(root);
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                log.WriteLine($"vdd: HKLM\\{root} not readable ({ex.Message}); registry result unknown");
                // Returns on the first unreadable root rather than trying the next one, so a later
                // root can never turn an unreadable first root into a not-found.
                return new PackageMatch(Registered: false, MaybeOurs: true, Key: null, KeyPath: root);
            }
            if (view is null)
            {
                log.WriteLine($@"vdd: HKLM\{root} absent");
                continue;
            }
            if (!view.RootReadable)
            {
                // A root that cannot be listed says nothing about absence.
                log.WriteLine($@"vdd: HKLM\{root} not listable; registry result unknown");
                return new PackageMatch(Registered: false, MaybeOurs: true, Key: null, KeyPath: root);
            }
            List<string> maybeOurs = [];
            int seen = 0;
            foreach (DriverPackageKey key in view.Keys)
            {
                seen++;
                if (!key.Readable)
                {
                    // The values of this key could not be read; its name alone may show it to be ours.
                    if (VddInfText.UnreadableKeyMayBeOurs(key.Id))
                    {
                        maybeOurs.Add(key.Id);
                    }
                    continue;
                }
                if (key.Published is not null && VddOwnership.SameDriverName(key.Published, publishedName))
                {
                    log.WriteLine($@"vdd: {publishedName}: HKLM\{root}\{key.Id} maps to it (registry fallback)");
                    // Only a readable key with a published name that matches counts as registered;
                    // unreadable keys can at most set MaybeOurs.
                    return new PackageMatch(Registered: true, MaybeOurs: false, Key: key, KeyPath: root);
                }
            }
            if (maybeOurs.Count > 0)
            {
                log.WriteLine($@"vdd: {publishedName}: unreadable driver package key(s) {string.Join(", ", maybeOurs)} under HKLM\{root}");
            }
            log.WriteLine($@"vdd: {publishedName}: no key maps to it under HKLM\{root} ({seen} keys); a registry not-found is unknown, never absent");
            // The first root that exists decides: a not-found here returns without reading the
            // later roots in DriverPackagesKeys.
            return new PackageMatch(Registered: false, MaybeOurs: maybeOurs.Count > 0, Key: null, KeyPath: root);
        }
        // No root's DriverPackages key was present, so the registry can only answer "unknown".
        log.WriteLine($@"vdd: {publishedName}: neither HKLM\DRIVERS nor HKLM\SYSTEM has a DriverDatabase\DriverPackages key; registry result unknown");
        // Reached only when every root returned null; with nothing listed, absence cannot be
        // proven, so MaybeOurs is set.
        return new PackageMatch(Registered: false, MaybeOurs: true, Key: null, KeyPath: null);
    }

    /// <summary>
    /// The registry roots the fallback reads, in order.
    /// </summary>
    public static readonly string[] DriverPackagesKeys =
    [
        @"DRIVERS\DriverDatabase\DriverPackages",
        @"SYSTEM\DriverDatabase\DriverPackages",
    ];

    /// <summary>
    /// The result of the registry scan: whether the package is registered, whether an
    /// unreadable key may be ours, the matching key and the root it was read under.
    /// </summary>
    public sealed record PackageMatch(bool Registered, bool MaybeOurs, DriverPackageKey? Key, string? KeyPath);

    /// <summary>
    /// Makes the driver database load by probing <see cref="WarmUpInf"/>; the result is only logged.
    /// </summary>
    public static void WarmUp(ISetupApiInf api, string windowsDir, TextWriter log)
    {
        // Trailing separators are trimmed so that "C:\Windows\" and "C:\Windows" both give
        // C:\Windows\INF\machine.inf.
        string inf = windowsDir.TrimEnd('\\', '/') + @"\INF\" + WarmUpInf;
        (string? location, int error) = Safe(() => api.DriverStoreLocation(inf));
        log.WriteLine(location is not null
            ? $"vdd: driver database warm-up: SetupGetInfDriverStoreLocationW({WarmUpInf}) -> {location}"
            : $"vdd: driver database warm-up: SetupGetInfDriverStoreLocationW({WarmUpInf}) failed (error {FormatError(error)}); HKLM\\DRIVERS may not be loaded");
    }

    /// <summary>Decimal for <c>ERROR_*</c> values, hex for an HRESULT.</summary>
    public static string FormatError(int error)
        => error is >= 0 and < 65536
            ? error.ToString(CultureInfo.InvariantCulture)
            : $"0x{unchecked((uint)error):X8}";

    /// <summary>
    /// Runs a call that returns its error code but can still throw (the native library not
    /// loading, a bad argument); such an exception becomes error -1.
    /// </summary>
    private static (T? Value, int Error) Safe<T>(Func<(T? Value, int Error)> call) where T : class
    {
        try
        {
            return call();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or ExternalException or ArgumentException or IOException)
        {
            return (null, -1);
        }
    }

    public static DriverStoreEntry Lookup(
        string publishedName,
        string windowsDir,
        ISetupApiInf api,
        IDriverDatabase db,
        IDriverStoreFiles fs,
        TextWriter log)
    {
        if (!VddInfText.IsPublishedInfName(publishedName))
        {
            return DriverStoreEntry.Missing(publishedName);
        }

        string dirWin = windowsDir.TrimEnd('\\', '/');
        string infPath = dirWin + @"\INF\" + publishedName;
        bool infFileExists;
        try
        {
            infFileExists = fs.FileExists(infPath);
        }
        catch (Exception ex)
        {
            log.WriteLine($"vdd: {publishedName}: INF not readable ({ex.GetType().Name}: {ex.Message})");
            // Treating an unreadable INF as present sends the lookup down the full path, so it
            // never reports the publication as missing on a read error.
            infFileExists = true; // unknown — take the more conservative reading
        }

        (string? location, int locationError) = Safe(() => api.DriverStoreLocation(infPath));
        if (location is not null)
        {
            log.WriteLine($"vdd: {publishedName} resolves to {location} (SetupGetInfDriverStoreLocationW)");
        }
        else
        {
            log.WriteLine(
                $"vdd: {publishedName}: SetupGetInfDriverStoreLocationW failed (error {FormatError(locationError)})"
                + (infFileExists ? "" : @"; INF not in %windir%\INF"));
        }

        if (!infFileExists)
        {
            // The publication INF is missing: a location the API resolved still counts as registered.
            if (location is not null)
            {
                return new DriverStoreEntry(publishedName, InfPresent: false, InfSha256: null,
                    PackageRegistered: true, OriginalName: null, Provider: null, CatalogSha256: null,
                    RegistrationUnknown: false, DriverStorePath: location);
            }
            // Only file-not-found, path-not-found and not-found lead on to the registry scan; any
            // other failure, such as -1 from a thrown call, returns unknown at once.
            if (!IsNotFoundError(locationError))
            {
                // Any other error is not absence: the driver store stays unknown, without a registry scan.
                return new DriverStoreEntry(publishedName, InfPresent: false, InfSha256: null,
                    PackageRegistered: false, OriginalName: null, Provider: null, CatalogSha256: null,
                    RegistrationUnknown: true, DriverStorePath: null);
            }
            // The registry fallback reads HKLM\DRIVERS, so the warm-up probe runs first to make
            // that hive load; its result is only logged.
            WarmUp(api, dirWin, log);
            PackageMatch fallback = FindPackage(db, publishedName, log);
            return new DriverStoreEntry(publishedName, InfPresent: false, InfSha256: null,
                PackageRegistered: fallback.Registered, OriginalName: null, Provider: null, CatalogSha256: null,
                RegistrationUnknown: fallback.MaybeOurs && !fallback.Registered, DriverStorePath: null);
        }

        (InfOriginalFileInfo? original, int originalError) = Safe(() => api.OriginalFileInformation(infPath));
        if (original is not null)
        {
            log.WriteLine($"vdd: {publishedName}: OriginalInfName={original.OriginalInfName ?? "(none)"} OriginalCatalogName={original.OriginalCatalogName ?? "(none)"} (SetupQueryInfOriginalFileInformationW)");
        }
        else
        {
            log.WriteLine($"vdd: {publishedName}: SetupQueryInfOriginalFileInformationW failed (error {FormatError(originalError)}); Original Name unreadable");
        }

        bool registered = false;
        bool unknown = false;
        string? storeFolder = null;
        string? storeInf = null;
        if (location is not null)
        {
            registered = true;
            // A location is used only if it sits under the FileRepository package folder of this
            // Windows directory; otherwise the package still counts as registered but gets no
            // hashes.
            storeFolder = VddInfText.DriverStoreFolderOf(dirWin, location);
            if (storeFolder is null)
            {
                log.WriteLine($"vdd: {publishedName}: driver-store location {location} is not %windir%\\System32\\DriverStore\\FileRepository\\<package id>\\<file>.inf; not used");
            }
            else
            {
                storeInf = location;
            }
        }
        else
        {
            WarmUp(api, dirWin, log);
            PackageMatch match = FindPackage(db, publishedName, log);
            if (match.Registered && match.Key is not null)
            {
                registered = true;
                storeFolder = VddInfText.DriverStoreFolder(dirWin, match.Key.Id);
                // The SetupAPI original name comes first, and the registry key's INF name is used
                // only when it is missing.
                string? name = original?.OriginalInfName ?? match.Key.InfName;
                if (storeFolder is null)
                {
                    log.WriteLine($"vdd: {publishedName}: driver package key '{match.Key.Id}' is not a driver-store package id; not used");
                }
                else if (!VddInfText.IsPlainFileName(name))
                {
                    log.WriteLine($"vdd: {publishedName}: no usable original INF name for the driver-store copy");
                }
                else
                {
                    storeInf = storeFolder + @"\" + name;
                    log.WriteLine($"vdd: {publishedName} resolves to {storeInf} (registry fallback HKLM\\{match.KeyPath})");
                }
            }
            else
            {
                // Neither SetupAPI nor the registry mapped the INF, so the result is marked
                // unknown and the caller treats it as not absent.
                unknown = true;
                log.WriteLine($"vdd: {publishedName}: driver-store location unknown (SetupAPI failed, no registry mapping); fail closed");
            }
        }

        string? storeInfSha256 = null;
        string? catalogSha256 = null;
        string? provider = null;
        // Hashes are taken only when both a store INF and its folder are known, so the catalog is
        // always looked for next to the INF.
        if (storeInf is not null && storeFolder is not null)
        {
            try
            {
                if (!fs.FileExists(storeInf))
                {
                    log.WriteLine($"vdd: {publishedName}: driver-store INF {storeInf} missing; not verifiable");
                }
                else
                {
                    storeInfSha256 = fs.Sha256(storeInf);
                    (provider, int providerError) = Safe(() => api.Provider(storeInf));
                    if (provider is null)
                    {
                        log.WriteLine($"vdd: {publishedName}: Provider unreadable from {storeInf} (SetupGetLineTextW error {FormatError(providerError)})");
                    }

                    string? catalog = original?.OriginalCatalogName;
                    // When SetupAPI gave no usable catalog name, the CatalogFile entry of the
                    // store INF is read instead; the second check covers the case where both fail.
                    if (!VddInfText.IsPlainFileName(catalog))
                    {
                        catalog = VddInfText.CatalogFile(VddInfText.Decode(fs.ReadAllBytes(storeInf)));
                    }
                    if (!VddInfText.IsPlainFileName(catalog))
                    {
                        log.WriteLine($"vdd: {publishedName}: no catalog name (OriginalCatalogName / CatalogFile); catalog not verifiable");
                    }
                    else
                    {
                        string cat = storeFolder + @"\" + catalog;
                        if (fs.FileExists(cat))
                        {
                            catalogSha256 = fs.Sha256(cat);
                        }
                        else
                        {
                            log.WriteLine($"vdd: {publishedName}: catalog {cat} missing; catalog not verifiable");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.WriteLine($"vdd: {publishedName}: driver-store files not readable ({ex.GetType().Name}: {ex.Message})");
            }
        }

        // Unlike the missing-INF paths, this one passes most arguments by position; their
        // order must match the DriverStoreEntry constructor.
        return new DriverStoreEntry(publishedName, InfPresent: true, storeInfSha256,
            registered, original?.OriginalInfName, provider, catalogSha256, unknown, storeInf);
    }

    /// <summary>
    /// Every <c>oem*.inf</c> under <c>%windir%\INF</c> whose Original Name is
    /// <c>mttvdd.inf</c>, with its hash. INFs whose original file information could not be
    /// read land in <see cref="OemInfScan.Unreadable"/>; an unlistable directory yields "*".
    /// </summary>
    public static OemInfScan ScanOemInfs(string windowsDir, ISetupApiInf api, IDriverStoreFiles fs, TextWriter log)
    {
        string infDir = windowsDir.TrimEnd('\\', '/') + @"\INF";
        var matches = new List<(string Name, string? Sha256)>();
        var unreadable = new List<string>();
        IReadOnlyList<string> candidates;
        try
        {
            candidates = fs.EnumerateFiles(infDir, "oem*.inf");
        }
        catch (Exception ex)
        {
            log.WriteLine($"vdd: {infDir} not listable ({ex.GetType().Name}: {ex.Message})");
            // "*" stands for every INF, because with the folder unlistable no entry can be ruled
            // out.
            return new OemInfScan(matches, ["*"]);
        }
        // Sorting ignores case, so the log order and the order of results stay the same from run
        // to run.
        foreach (string name in candidates.Where(VddInfText.IsPublishedInfName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            string path = infDir + @"\" + name;
            (InfOriginalFileInfo? info, int error) = Safe(() => api.OriginalFileInformation(path));
            if (info is null)
            {
                // An INF whose original name could not be read is listed apart from the others, so
                // a caller can see it may be a leftover copy.
                unreadable.Add(name);
                log.WriteLine($"vdd: scan: {name}: SetupQueryInfOriginalFileInformationW failed (error {FormatError(error)})");
                continue;
            }
            if (!VddOwnership.SameDriverName(info.OriginalInfName, VddPackageIdentity.OriginalInfName))
            {
                continue;
            }
            string? sha = null;
            try
            {
                // A hash failure keeps the entry with a null hash, so a leftover copy is still
                // listed even when it cannot be hashed.
                sha = fs.Sha256(path);
            }
            catch (Exception)
            {
            }
            log.WriteLine($"vdd: scan: {name}: OriginalInfName {info.OriginalInfName}");
            matches.Add((name, sha));
        }
        return new OemInfScan(matches, unreadable);
    }

}
