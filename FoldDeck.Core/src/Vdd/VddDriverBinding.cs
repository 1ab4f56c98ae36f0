namespace FoldDeck.Core.Vdd;

/// <summary>
/// The VDD driver identity.
///
/// <see cref="Equals(VddDriverBinding?)"/> compares all four fields, so a driver upgrade
/// with the same device id still counts as a different binding.
/// </summary>
public sealed record VddDriverBinding(
    string InfName,
    string MatchingDeviceId,
    string DriverVersion,
    string InfSha256);
