using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PriraLia.Core;

namespace PriraLia.Core.Security;

/// <summary>
/// The long-lived identity key + device ID, persisted across runs.
///
/// Identity is the public key itself, not a name. From it anyone can derive the same two forms:
///   - a device ID like 7K2M-Q93A-P0XD — 12 Crockford base32 characters, 60 bits of SHA-256 of the key.
///   - a fingerprint — the first 8 bytes of the same hash, shown in hex groups.
///
/// Storage: the key is generated in-process and exported as PKCS#8; the blob is protected at rest by an
/// <see cref="ISecretProtector"/>, taken from <see cref="Backend"/> unless the caller supplies one.
/// </summary>
public sealed class IdentityKeyStore : IDisposable
{
    private readonly ECDsa _ecdsa;

    /// <summary>SubjectPublicKeyInfo (DER) — the canonical transmitted form.</summary>
    public byte[] PublicKey { get; }

    /// <summary>The human-facing ID, 12 Crockford characters in 3 groups of 4 — e.g. <c>7K2M-Q93A-P0XD</c>.</summary>
    public string DeviceId { get; }

    /// <summary>"XXXX XXXX XXXX XXXX" — 8 bytes of SHA-256, kept for verifying an out-of-band exchange.</summary>
    public string Fingerprint { get; }

    private IdentityKeyStore(ECDsa ecdsa)
    {
        _ecdsa = ecdsa;
        PublicKey = ecdsa.ExportSubjectPublicKeyInfo();
        var (id, fp) = DeriveId(PublicKey);
        DeviceId = id;
        Fingerprint = fp;
    }

    public static IdentityKeyStore LoadOrCreate(string? path = null, ISecretProtector? protector = null)
    {
        // Both the path and the protector default independently, so a caller can redirect the file
        // while still using the platform protector, or the reverse.
        path ??= DefaultPath();
        protector ??= Backend.Protector();

        if (File.Exists(path))
        {
            ECDsa? ecdsa = null;
            try
            {
                var blob = protector.Unprotect(File.ReadAllBytes(path));
                // The plaintext PKCS#8 blob is zeroed in the finally whether or not the import
                // succeeds, so a malformed key never lingers in memory.
                try { ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256); ecdsa.ImportPkcs8PrivateKey(blob, out _); }
                finally { CryptographicOperations.ZeroMemory(blob); }
                return new IdentityKeyStore(ecdsa);
            }
            catch (Exception ex)
            {
                // The key file is NOT overwritten — it may decode again later (roaming profile, transient
                // DPAPI failure) and rotating it silently changes this machine's ID. The caller must fail
                // closed rather than come up with a fresh, unrelated identity while sitting on a usable key.
                ecdsa?.Dispose();
                DiagLog.Write($"identity: existing key at {path} could not be loaded ({ex.GetType().Name}: {ex.Message}) — refusing to overwrite it");
                throw new IdentityUnreadableException(path, ex);
            }
        }

        // Only reached when no file exists. A fresh key is written before it is returned, so the
        // ID handed out is always the one that will load next run.
        var created = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pk = created.ExportPkcs8PrivateKey();
        var sealedBlob = protector.Protect(pk);
        // The unprotected export is wiped as soon as it is sealed; only the protected form reaches
        // disk.
        CryptographicOperations.ZeroMemory(pk);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, sealedBlob);
        return new IdentityKeyStore(created);
    }

    public byte[] Sign(ReadOnlySpan<byte> data) => _ecdsa.SignData(data, HashAlgorithmName.SHA256);

    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, byte[] signature)
    {
        try
        {
            // The curve comes from the SubjectPublicKeyInfo, so any key the import accepts can be
            // checked. Malformed keys and signatures report false rather than throw.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    // 0123456789ABCDEFGHJKMNPQRSTVWXYZ — no I/L/O/U, so ambiguity with digits is avoided and the result
    // can be dictated or typed from a screenshot.
    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int DeviceIdChars = 12;

    /// <summary>
    /// Derives both textual forms of the identity. The short form is what users actually see: 12 base32
    /// characters = 60 bits, which is what <see cref="DeviceIdChars"/> asserts. The fingerprint is the first
    /// 64 bits of the hash, in groups of two bytes.
    /// </summary>
    public static (string DeviceId, string Fingerprint) DeriveId(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);

        // 60 bits from the top of the digest.
        ulong bits = BinaryPrimitives.ReadUInt64BigEndian(hash) >> 4; // drops the low 4 bits, keeping 60

        Span<char> chars = stackalloc char[DeviceIdChars];
        // Fills from the right so that the lowest 5 bits become the last character and the top
        // bits lead the ID.
        for (int i = DeviceIdChars - 1; i >= 0; i--)
        {
            chars[i] = Crockford[(int)(bits & 0x1F)];
            bits >>= 5;
        }
        var raw = new string(chars);
        // Dashes after characters 4 and 8 give the 4-4-4 grouping that NormalizeDeviceId strips
        // again.
        var id = $"{raw[..4]}-{raw[4..8]}-{raw[8..]}";

        var fp = new StringBuilder();
        for (int i = 0; i < 8; i++)
        {
            fp.Append(hash[i].ToString("X2"));
            // A space follows every second byte except the last, e.g. "AB12 CD34 EF56 7890".
            if (i % 2 == 1 && i < 7) fp.Append(' ');
        }
        return (id, fp.ToString());
    }

    /// <summary>
    /// Read lookalikes rather than reject them — I and L are read as 1, O as 0. Returns the 12 canonical
    /// characters without dashes, or null if this isn't a full device ID at all (which is how the client
    /// tells an ID apart from a fingerprint).
    /// </summary>
    public static string? NormalizeDeviceId(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var clean = new StringBuilder(DeviceIdChars);
        foreach (var raw in input)
        {
            if (raw == '-' || char.IsWhiteSpace(raw)) continue;
            char c = char.ToUpperInvariant(raw);
            // Confusable letters are folded to the digit they most plausibly were.
            if (c is 'I' or 'L') c = '1';
            else if (c == 'O') c = '0';
            // A character outside the alphabet after folding, such as U, means the input is not an
            // ID.
            if (Crockford.IndexOf(c) < 0) return null; // not a device ID — try it as a fingerprint
            // Stops at once on a 13th character, so longer input is rejected instead of being
            // truncated to a valid-looking ID.
            if (clean.Length == DeviceIdChars) return null;
            clean.Append(c);
        }
        // Short input is also rejected; only exactly 12 characters count as a device ID.
        if (clean.Length != DeviceIdChars) return null;
        return clean.ToString();
    }

    public static bool IsDeviceId(string? input) => NormalizeDeviceId(input) != null;

    /// <summary>
    /// Formats an in-progress device ID for the dial box as the user types. Case is folded and the same
    /// dashes <see cref="DeviceId"/> uses are inserted. Returns null for anything that can't be part of a
    /// device ID, so a dotted IP still types normally.
    /// </summary>
    public static string? FormatPartialDeviceId(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // An IP address or a dotted fingerprint belongs to other dial paths — never reformat those.
        if (raw.IndexOf('.') >= 0 || raw.IndexOf(':') >= 0) return null;

        var clean = new StringBuilder(DeviceIdChars);
        foreach (var c0 in raw)
        {
            if (c0 == '-' || char.IsWhiteSpace(c0)) continue;
            char c = char.ToUpperInvariant(c0);
            // Unlike NormalizeDeviceId, no I/L/O folding happens here. A typed lookalike returns
            // null and the text is left as typed.
            if (Crockford.IndexOf(c) < 0) return null;
            if (clean.Length == DeviceIdChars) return null;
            clean.Append(c);
        }

        var sb = new StringBuilder(DeviceIdChars + 2);
        for (int i = 0; i < clean.Length; i++)
        {
            // Example: "7k2mq9" becomes "7K2M-Q9". A trailing dash is only added once a fifth
            // character exists.
            if (i is 4 or 8) sb.Append('-');
            sb.Append(clean[i]);
        }
        return sb.ToString();
    }

    private static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PriraLia", "identity.key");

    public void Dispose() => _ecdsa.Dispose();
}
