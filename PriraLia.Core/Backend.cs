/*
 * The platform services Core takes by default. Protector() is the per-user at-rest protector that
 * IdentityKeyStore, KnownDevices and SavedConnections fall back to when no protector is passed:
 * DPAPI with CurrentUser scope on Windows; elsewhere AES-GCM under a random 256-bit key kept in a
 * file in MachinePaths.Dir that only the user can read, made on first use.
 */
using System.Security.Cryptography;

namespace PriraLia.Core;

public static class Backend
{
    public static ISecretProtector Protector() =>
        OperatingSystem.IsWindows() ? new DpapiProtector() : new KeyFileProtector(Path.Combine(MachinePaths.Dir, "protector.key"));

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class DpapiProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    /// Layout of a protected blob: 12-byte nonce | 16-byte tag | ciphertext.
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private sealed class KeyFileProtector(string keyPath) : ISecretProtector
    {
        private const int NonceSize = 12, TagSize = 16;

        public byte[] Protect(byte[] data)
        {
            var blob = new byte[NonceSize + TagSize + data.Length];
            RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
            using var aes = new AesGcm(Key(), TagSize);
            aes.Encrypt(blob.AsSpan(0, NonceSize), data, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
            return blob;
        }

        public byte[] Unprotect(byte[] data)
        {
            if (data.Length < NonceSize + TagSize) throw new CryptographicException("Protected data is too short");
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }

        private byte[] Key()
        {
            if (File.Exists(keyPath)) return File.ReadAllBytes(keyPath);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite };
            try { using var fs = new FileStream(keyPath, options); fs.Write(key); }
            catch (IOException) when (File.Exists(keyPath)) { return File.ReadAllBytes(keyPath); } // another caller made it first
            return key;
        }
    }
}
