/*
 * Builds the host identity from an id kept in host-id.txt and reused across runs, plus the machine
 * name and the given OS.
 */
namespace FoldDeck.Core.Host;

public static class HostIdentityStore
{
    public static HostIdentity LoadOrCreate(string appFolder, string os)
    {
        Directory.CreateDirectory(appFolder);
        var idFile = Path.Combine(appFolder, "host-id.txt");
        string hostId;
        try { hostId = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : ""; }
        catch (IOException) { hostId = ""; }
        // If the id is missing, unreadable or under 8 characters, a new one is made; if saving it
        // fails, the next run makes another.
        if (hostId.Length < 8)
        {
            hostId = Guid.NewGuid().ToString("N");
            try { File.WriteAllText(idFile, hostId); } catch (IOException) { }
        }
        var name = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(name)) name = os.Equals("windows", StringComparison.OrdinalIgnoreCase) ? "Windows PC" : "Mac";
        return new HostIdentity(hostId, name, os);
    }
}
