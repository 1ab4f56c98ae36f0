namespace FoldDeck.Core.Vdd;

/// <summary>File access for the driver-store lookup.</summary>
public interface IDriverStoreFiles
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>The file's SHA-256 as lowercase hex.</summary>
    string Sha256(string path);

    /// <summary>The names (not paths) of the files in <paramref name="directory"/> matching <paramref name="pattern"/>.</summary>
    IReadOnlyList<string> EnumerateFiles(string directory, string pattern);
}
