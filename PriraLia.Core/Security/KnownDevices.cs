using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PriraLia.Core.Security;

/// <summary>
/// Pinned peers, keyed by device ID. The public key itself is what's stored — the ID is derived from it, so
/// the key is the identity and the ID is only a convenient handle for it.
///
/// If a peer comes back with a different key for a pinned ID you're looking at either a reinstall or an
/// impersonation. Either way the host should see it loudly, which is why Check distinguishes Changed from New.
/// </summary>
public sealed class KnownDevices
{
    /// <summary>
    /// Values are uppercase hex from Convert.ToHexString; comparisons ignore case anyway, so
    /// hand-edited lowercase values still match.
    /// </summary>
    private readonly Dictionary<string, string> _map = new(StringComparer.Ordinal); // deviceId → hex pubkey
    private readonly object _lock = new();
    private readonly string _sharedPath;
    private readonly string _userPath;
    private readonly ISecretProtector _protector;
    private string _writePath;
    private bool _loggedFallback;
    private readonly HashSet<string> _undecryptable = new(StringComparer.Ordinal); // stores left as they are

    /// <summary>
    /// Set when an on-disk store existed but could not be decrypted, so some pins were not loaded. The
    /// failing file is left untouched on disk.
    /// </summary>
    public bool TamperSuspected { get; private set; }

    private KnownDevices(string sharedPath, string userPath, ISecretProtector protector)
    {
        // Writes target the shared store first; _writePath only ever moves to the user path, never
        // back.
        _sharedPath = sharedPath; _userPath = userPath; _protector = protector; _writePath = sharedPath;
    }

    /// <summary>
    /// Loads pins from BOTH the machine-wide store and the current user's. Pins are written to the shared
    /// store, and to the per-user one when the shared store isn't writable or failed to decrypt. Entries
    /// from both are merged; a conflicting key for the same ID is logged and the machine-wide entry wins.
    /// </summary>
    public static KnownDevices Load(string? path = null, ISecretProtector? protector = null)
    {
        var sharedPath = path ?? Path.Combine(MachinePaths.Dir, "known_devices.dat");
        var userPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PriraLia", "known_devices.dat");
        var store = new KnownDevices(sharedPath, userPath, protector ?? Backend.Protector());
        store.MergeFrom(userPath);
        // The merge order is what makes the later file win, because MergeFrom overwrites on
        // conflict.
        store.MergeFrom(sharedPath); // machine-wide wins on a key conflict
        return store;
    }

    private void MergeFrom(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return;
            var blob = _protector.Unprotect(File.ReadAllBytes(path));
            // Lines are plain "id=hexkey". The blob is cleared after decoding, but the string
            // copies remain in memory.
            lines = Encoding.UTF8.GetString(blob).Split('\n');
            Array.Clear(blob, 0, blob.Length);
        }
        catch (Exception ex)
        {
            // Include the failure class. "Could not read" and "this machine is not me" send an operator to
            // completely different places.
            TamperSuspected = true;
            _undecryptable.Add(path);
            DiagLog.Write($"known-devices: {path} failed its integrity check ({ex.GetType().Name}) — " +
                          $"discarding those pins. Devices from it will be treated as new.");
            // This returns before touching _map, so an undecryptable file adds nothing while
            // entries already merged from the other file stay.
            return; // corrupt / wrong identity / tampered — starts fresh rather than crashing
        }
        try
        {
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' or an empty ID. Everything after the first '=' is taken
                // as the key.
                if (eq <= 0) continue;
                var id = line[..eq];
                var key = line[(eq + 1)..];
                if (_map.TryGetValue(id, out var existing) &&
                    !string.Equals(existing, key, StringComparison.OrdinalIgnoreCase))
                {
                    // The same ID pinned to two different keys across the shared and user stores; the store
                    // merged later (machine-wide) wins.
                    DiagLog.Write($"known-devices: conflicting pinned key for device {id}; keeping the one from {path}");
                }
                _map[id] = key;
            }
        }
        catch (Exception ex) { DiagLog.Write($"known-devices: could not read {path} — {ex.Message}"); }
    }

    public TrustStatus Check(string deviceId, byte[] publicKey)
    {
        // Hex is computed outside the lock; only the map lookup needs to be serialized.
        var hex = Convert.ToHexString(publicKey);
        lock (_lock)
        {
            // Comparison is by ID, so a matching key under a different ID still reports New.
            if (!_map.TryGetValue(deviceId, out var stored)) return TrustStatus.New;
            return string.Equals(stored, hex, StringComparison.OrdinalIgnoreCase) ? TrustStatus.Known : TrustStatus.Changed;
        }
    }

    public void Remember(string deviceId, byte[] publicKey)
    {
        // Persist runs under the same lock, so the file snapshot always matches the map at that
        // moment.
        lock (_lock) { _map[deviceId] = Convert.ToHexString(publicKey); Persist(); }
    }

    private void Persist()
    {
        // Pins are what stop someone who knows an ID from impersonating it, so the store is only ever written
        // through the secret protector, never as plain text.
        var sb = new StringBuilder();
        // The whole merged map is written, including pins that came from the other store.
        foreach (var kv in _map) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
        byte[] blob;
        try
        {
            var plain = Encoding.UTF8.GetBytes(sb.ToString());
            blob = _protector.Protect(plain);
            Array.Clear(plain, 0, plain.Length);
        }
        catch (Exception ex) { DiagLog.Write($"known-devices: could not protect the store, pins NOT saved — {ex.Message}"); return; }
        try
        {
            // A store that failed to decrypt is never overwritten: writes go to the other store.
            if (_undecryptable.Contains(_writePath)) throw new IOException($"{_writePath} failed its integrity check");
            Directory.CreateDirectory(Path.GetDirectoryName(_writePath)!);
            File.WriteAllBytes(_writePath, blob);
        }
        catch (Exception ex)
        {
            // Can't write the shared store — fall back to the per-user one so pins still stick for that user.
            // Logged once so the degradation is visible.
            if (_writePath == _userPath) { DiagLog.Write($"known-devices: could not persist pins — {ex.Message}"); return; }
            if (!_loggedFallback) { _loggedFallback = true; DiagLog.Write($"known-devices: shared store not writable ({ex.Message}) — falling back to per-user pins"); }
            _writePath = _userPath;
            if (_undecryptable.Contains(_writePath)) { DiagLog.Write($"known-devices: could not persist pins at all — {_writePath} failed its integrity check"); return; }
            try { Directory.CreateDirectory(Path.GetDirectoryName(_writePath)!); File.WriteAllBytes(_writePath, blob); }
            catch (Exception ex2) { DiagLog.Write($"known-devices: could not persist pins at all — {ex2.Message}"); }
        }
    }
}
