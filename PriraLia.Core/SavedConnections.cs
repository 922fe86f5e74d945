/*
 * Keeps an in-memory list of saved targets keyed by canonical device ID and mirrors it to one
 * protector-sealed file. Load builds the store and reads the file once. After that, every
 * AddOrUpdate or Remove rewrites the whole file under the same lock that guards the list, so the
 * file follows the last completed change. The plaintext holds one line per entry, with fields
 * split by Sep: ID, name, then optional PIN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PriraLia.Core.Security;

namespace PriraLia.Core;

/// <summary>
/// Locally-saved connection targets: a device ID, a friendly name, and (optionally) the PIN, so
/// reconnecting is one click. Lives in the viewing user's profile, encrypted at rest with the same
/// per-user protector as the identity key — a saved PIN is as sensitive as the identity itself, and
/// it must live encrypted at rest like the identity key, never as plaintext.
///
/// Deliberately its own small store: the identity keystore is the trust root and has no business
/// holding arbitrary user data.
/// </summary>
public sealed class SavedConnections
{
    private const char Sep = '\x1F';
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly List<Entry> _entries = new();
    private readonly object _lock = new();

    private SavedConnections(string path, ISecretProtector protector) { _path = path; _protector = protector; }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraLia", "connections.dat");

    public static SavedConnections Load(string? path = null, ISecretProtector? protector = null)
    {
        var s = new SavedConnections(path ?? DefaultPath, protector ?? Backend.Protector());
        s.ReadFile();
        return s;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while others edit. The Entry
    /// objects inside are still shared.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get { lock (_lock) return _entries.ToArray(); } }

    /// <summary>The saved connection for a device ID, or null.</summary>
    public Entry? Find(string? id)
    {
        var key = NormalizeOrNull(id);
        if (key is null) return null;
        lock (_lock) return _entries.Find(e => e.Id == key);
    }

    public void AddOrUpdate(string id, string? name, string? pin)
    {
        var key = NormalizeOrNull(id);
        if (key is null) return;
        lock (_lock)
        {
            var existing = _entries.Find(e => e.Id == key);
            if (existing is null) { existing = new Entry { Id = key }; _entries.Add(existing); }
            // A blank name falls back to the dashed ID form. A null or empty pin clears any saved
            // PIN rather than keeping the old one.
            existing.Name = string.IsNullOrWhiteSpace(name) ? Display(key) : name.Trim();
            existing.Pin = string.IsNullOrEmpty(pin) ? null : pin;
            // The write happens inside the lock. A failed write is only logged, so the in-memory
            // change stays even when the file does not.
            WriteFile();
        }
    }

    public void Remove(string id)
    {
        var key = NormalizeOrNull(id);
        if (key is null) return;
        lock (_lock) { _entries.RemoveAll(e => e.Id == key); WriteFile(); }
    }

    /// <summary>
    /// Only 12-character IDs are grouped, so "ABCDEFGHIJKL" becomes "ABCD-EFGH-IJKL". Any other
    /// length, empty or null, is returned unchanged.
    /// </summary>
    public static string Display(string? canonicalId)
        => string.IsNullOrEmpty(canonicalId) || canonicalId.Length != IdentityKeyStore.DeviceIdChars ? canonicalId!
         : canonicalId[..4] + "-" + canonicalId.Substring(4, 4) + "-" + canonicalId.Substring(8, 4);

    private static string? NormalizeOrNull(string? id) => IdentityKeyStore.NormalizeDeviceId(id);

    // ------- persistence ---------------------------------------------------

    private void ReadFile()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // Any failure, including Unprotect rejecting the bytes, lands in the catch, which
            // empties the list so a partial parse is never kept.
            var plain = _protector.Unprotect(File.ReadAllBytes(_path));
            foreach (var line in Encoding.UTF8.GetString(plain).Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.TrimEnd('\r').Split(Sep);
                // Lines with fewer than two fields, or whose ID does not normalise, are skipped. A
                // third field, when present and non-empty, is the PIN. An ID that appears twice is
                // loaded twice, and Find then returns the first copy.
                if (parts.Length < 2) continue;
                var id = NormalizeOrNull(parts[0]);
                if (id is null) continue;
                _entries.Add(new Entry { Id = id, Name = parts[1], Pin = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null });
            }
            Array.Clear(plain, 0, plain.Length);
        }
        catch (Exception ex)
        {
            // Unreadable (wrong user, corrupt, first run) → start empty rather than crash.
            _entries.Clear();
            DiagLog.Write("connections: could not read saved connections — " + ex.Message);
        }
    }

    private void WriteFile()
    {
        try
        {
            var sb = new StringBuilder();
            // A missing PIN is written as an empty third field, which ReadFile turns back into
            // null.
            foreach (var e in _entries) sb.Append(e.Id).Append(Sep).Append(e.Name).Append(Sep).Append(e.Pin ?? "").Append('\n');
            var plain = Encoding.UTF8.GetBytes(sb.ToString());
            var sealed_ = _protector.Protect(plain);
            Array.Clear(plain, 0, plain.Length);
            // Protect has already run and the plaintext buffer is wiped before the parent folder
            // is created and the file written.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, sealed_);
        }
        catch (Exception ex)
        {
            DiagLog.Write("connections: could not save connections — " + ex.Message);
        }
    }

    public sealed class Entry
    {
        public string Id;
        public string Name;
        public string? Pin;
        public bool HasPin => !string.IsNullOrEmpty(Pin);
        /// <summary>"Name  ID" line for dropdowns; falls back to the bare ID when unnamed.</summary>
        public string Display => (string.IsNullOrWhiteSpace(Name) || Name == SavedConnections.Display(Id) ? "" : Name + "  ")
                                 + SavedConnections.Display(Id) + (HasPin ? "  · PIN saved" : "");
        /// <summary>
        /// For example, Name "Office", Id "ABCDEFGHIJKL" and a PIN give "Office  ABCD-EFGH-IJKL  ·
        /// PIN saved". A name equal to the dashed ID, which AddOrUpdate assigns by default, is
        /// dropped so the ID is not shown twice.
        /// </summary>
        public override string ToString() => Display;
    }
}
