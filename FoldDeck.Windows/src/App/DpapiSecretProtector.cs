/*
 * Turns secrets into Base64 text encrypted with Windows DPAPI under the current user's scope, and
 * back again, so only that Windows account can recover them.
 */
using System.Security.Cryptography;
using System.Text;
using FoldDeck.Core.Pairing;

namespace FoldDeck.Windows.App;

public sealed class DpapiSecretProtector : ISecretProtector
{
    public string Scheme => "dpapi-user";

    /// <summary>
    /// Protect and Unprotect must use identical entropy, so changing this string leaves every
    /// previously stored secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FoldDeck.PairedDevices.v1");

    public string Protect(string secret)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedSecret)
    {
        var clear = ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(clear);
    }
}
