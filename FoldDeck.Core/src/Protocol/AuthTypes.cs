/*
 * Carries the SRP login exchange: SrpChallenge from the server, AuthResponse from the client,
 * AuthResult back. JsonPropertyName keeps the uppercase keys A, B and M1 exact under any naming
 * policy.
 */
using System.Text.Json.Serialization;

namespace FoldDeck.Core.Protocol
{
    // SRP challenge from server → client.
    public sealed record SrpChallenge(
        string Group,
        string Salt,
        [property: JsonPropertyName("B")] string B);

    // Client → server.
    public sealed record AuthResponse(
        string? Proof = null,
        SrpResponse? Srp = null);

    /// <summary>
    /// Sent inside AuthResponse.Srp, with or instead of Proof, since both default to null.
    /// </summary>
    public sealed record SrpResponse(
        [property: JsonPropertyName("A")] string A,
        [property: JsonPropertyName("M1")] string M1);

    // Server → client.
    public sealed record AuthResult(
        bool Ok,
        string? Token = null,
        string? Error = null,
        string? SrpM2 = null);
}
