/*
 * Immutable value record bundling a device's id, name, status, detail text and whether it is
 * connected.
 */
namespace FoldDeck.Windows.App;

public sealed record DeviceRow(string DeviceId, string Name, string Status, string Detail, bool Connected);
