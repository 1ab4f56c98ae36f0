/*
 * Keeps paired devices and their tokens in a dictionary guarded by one lock, and mirrors every
 * change to a JSON file. The constructor loads that file, decoding each token with the configured
 * protector or accepting plain ones, and rewrites the file when any record needs converting or
 * dropping. Save, TouchLastSeen and Forget change the dictionary and persist it while holding the
 * lock, then raise Changed after releasing it. Persist protects every token again on each write.
 */
namespace FoldDeck.Core.Pairing;

/// <summary>
/// A paired device and the token it authenticates with. The store below keeps them in memory and
/// persists them, so a restart doesn't log every phone out.
/// </summary>
public sealed record PairedDevice(
    string DeviceId,
    string DeviceName,
    string Token,
    DateTimeOffset PairedAt,
    DateTimeOffset LastSeen);

public sealed class PairedDeviceStore
{
    /// <summary>Fires after any change (pair / rename / forget) so the UI can refresh.</summary>
    public event Action? Changed;

    private readonly object _gate = new();
    private readonly Dictionary<string, PairedDevice> _devices = new();
    private readonly string _path;
    private readonly ISecretProtector _protector;

    public PairedDeviceStore(string path, ISecretProtector? protector = null)
    {
        _path = path;
        // Without a protector, tokens are stored under the plain scheme.
        _protector = protector ?? PlainSecretProtector.Instance;
        // Load runs before the constructor returns, so no other thread can see the store yet.
        Load();
    }

    public static string DefaultPath(string appFolder) => Path.Combine(appFolder, "paired-devices.json");

    /// <summary>
    /// Most recently seen first. Copies, so holding the
    /// result while the store changes never exposes mutation.
    /// </summary>
    public IReadOnlyList<PairedDevice> All
    {
        get { lock (_gate) return _devices.Values.OrderByDescending(static d => d.LastSeen).ToList(); }
    }

    public PairedDevice? Find(string deviceId)
    {
        lock (_gate) return _devices.GetValueOrDefault(deviceId);
    }

    public PairedDevice Save(string deviceId, string deviceName, string token)
    {
        PairedDevice stored;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var existing = _devices.GetValueOrDefault(deviceId);
            // Saving an id that already exists keeps its first PairedAt, while LastSeen and the
            // token become new.
            stored = new PairedDevice(deviceId, deviceName, token, existing?.PairedAt ?? now, now);
            _devices[deviceId] = stored;
            Persist();
        }
        // Raised after the lock is released, so handlers don't run while holding _gate.
        Changed?.Invoke();
        return stored;
    }

    public void TouchLastSeen(string deviceId, string deviceName)
    {
        lock (_gate)
        {
            // An unknown id is ignored, with no write and no event.
            if (!_devices.TryGetValue(deviceId, out var d)) return;
            _devices[deviceId] = d with { DeviceName = deviceName, LastSeen = DateTimeOffset.UtcNow };
            Persist();
        }
        Changed?.Invoke();
    }

    /// <summary>Revokes a paired device.</summary>
    public bool Forget(string deviceId)
    {
        bool removed;
        lock (_gate)
        {
            removed = _devices.Remove(deviceId);
            if (removed) Persist();
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    private void Load()
    {
        var migrate = false;
        try
        {
            if (!File.Exists(_path)) return;
            var stored = System.Text.Json.JsonSerializer
                .Deserialize<List<StoredDevice>>(File.ReadAllText(_path)) ?? [];
            foreach (var s in stored)
            {
                // Records without an id are skipped and don't trigger a rewrite.
                if (string.IsNullOrEmpty(s.DeviceId)) continue;
                string? token = null;
                if (!string.IsNullOrEmpty(s.ProtectedToken))
                {
                    try
                    {
                        // A stored scheme that matches the current protector is decoded. A
                        // plain-scheme value is taken as it is. Any other scheme yields null,
                        // which drops the record.
                        token = s.Scheme == _protector.Scheme ? _protector.Unprotect(s.ProtectedToken)
                            : s.Scheme == PlainSecretProtector.Instance.Scheme ? s.ProtectedToken
                            : null;
                        // For example, a plain record loaded under a non-plain protector sets
                        // migrate, so the rewrite below stores it protected.
                        migrate |= s.Scheme != _protector.Scheme;
                    }
                    catch (Exception)
                    {
                        migrate = true;
                        // A token that fails to decode is dropped, and the rewrite leaves it out
                        // of the file.
                        continue;
                    }
                }
                else if (!string.IsNullOrEmpty(s.Token))
                {
                    // This handles the plaintext Token field, used when no ProtectedToken is
                    // present.
                    token = s.Token;
                    migrate |= _protector.Scheme != PlainSecretProtector.Instance.Scheme;
                }

                if (token is null) migrate = true;
                else _devices[s.DeviceId] = new PairedDevice(s.DeviceId, s.DeviceName ?? "", token, s.PairedAt, s.LastSeen);
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Unreadable or tampered registry fails closed to an empty list.
            _devices.Clear();
            return;
        }
        // Rewrite records stored under another scheme with the current protector.
        if (migrate)
        {
            // Persist expects _gate to be held. A failed write is only retried by the next change.
            try { lock (_gate) Persist(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next change retries */ }
        }
    }

    /// <summary>Caller holds _gate.</summary>
    private void Persist()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // Token is always written as null, so WhenWritingNull omits it from the file.
        var list = _devices.Values.Select(d => new StoredDevice(
            d.DeviceId,
            d.DeviceName,
            null,
            _protector.Scheme,
            _protector.Protect(d.Token),
            d.PairedAt,
            d.LastSeen)).ToList();
        var json = System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        });
        // Writing a temp file and then moving it over the target means readers see either the old
        // file or the new one.
        File.WriteAllText(tmp, json);
        // Atomic replace so a crash mid-write can't corrupt the registry.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// Both Token and ProtectedToken exist here so Load can read either field.
    /// </summary>
    private sealed record StoredDevice(
        string DeviceId, string? DeviceName, string? Token, string Scheme,
        string ProtectedToken, DateTimeOffset PairedAt, DateTimeOffset LastSeen);
}
