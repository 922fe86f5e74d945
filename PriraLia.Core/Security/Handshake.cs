/*
 * Keys a SecureChannel over a fresh transport. Each side sends its identity public key and a fresh
 * ephemeral ECDH P-256 key, signs the hash of all four keys (the transcript) with its identity and
 * checks the other's signature. Both derive, with HKDF-SHA256 over the ECDH secret and the
 * transcript hash, a key and a salt for each direction. Inside the channel the viewer sends its
 * PIN, the host checks it against the PinGate, asks for consent and answers with the granted
 * permissions (Hello) or the reason for a refusal (Disconnect).
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PriraLia.Core.Security;

public static class Handshake
{
    private const int MaxKeyBytes = 1024, MaxSignatureBytes = 512;
    private static readonly byte[] ViewerToHost = Encoding.ASCII.GetBytes("PriraLia viewer->host");
    private static readonly byte[] HostToViewer = Encoding.ASCII.GetBytes("PriraLia host->viewer");

    /// <summary>Viewer side. With <paramref name="expectedDeviceId"/> (a dial by device ID) the
    /// host's key must derive to that ID, so a relay cannot stand in for the host.</summary>
    public static SecureChannel Connect(ITransport transport, IdentityKeyStore identity, string? expectedDeviceId,
        string? pin, out PeerInfo host)
    {
        return Run(transport, identity, isHost: false, expectedDeviceId, (channel, peer) =>
        {
            channel.Send(MessageType.Hello, Encoding.UTF8.GetBytes(pin ?? ""));
            if (!channel.Receive(out var type, out var payload))
                throw new HandshakeException("The host closed the connection during the handshake");
            if (type == MessageType.Disconnect) throw new HandshakeException(Encoding.UTF8.GetString(payload));
            if (type != MessageType.Hello || payload.Length < 4) throw new HandshakeException("Unexpected handshake message");
            peer.Permissions = (SessionPermissions)BinaryPrimitives.ReadUInt32LittleEndian(payload);
        }, out host);
    }

    /// <summary>Host side. A host with a <paramref name="pin"/> checks it through the gate; then
    /// <paramref name="consent"/> decides, and an allowed device is pinned.</summary>
    public static SecureChannel Accept(ITransport transport, IdentityKeyStore identity, KnownDevices known, PinGate gate,
        string? pin, Func<PeerInfo, ConsentDecision> consent, out PeerInfo viewer)
    {
        return Run(transport, identity, isHost: true, null, (channel, peer) =>
        {
            if (!channel.Receive(out _, out var offered))
                throw new HandshakeException("The viewer closed the connection during the handshake");
            if (!string.IsNullOrEmpty(pin))
            {
                if (gate.IsLocked(out var remaining))
                    Refuse(channel, $"Too many wrong PINs: try again in {Math.Ceiling(remaining.TotalSeconds)} s");
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(offered), SHA256.HashData(Encoding.UTF8.GetBytes(pin))))
                {
                    gate.RecordFailure();
                    Refuse(channel, "Wrong PIN");
                }
                gate.RecordSuccess();
            }
            peer.Trust = known.Check(peer.DeviceId, peer.PublicKey);
            var decision = consent(peer);
            if (!decision.Allowed) Refuse(channel, "The host declined the connection");
            known.Remember(peer.DeviceId, peer.PublicKey);
            peer.Permissions = decision.Permissions;
            var granted = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(granted, (uint)peer.Permissions);
            channel.Send(MessageType.Hello, granted);
        }, out viewer);
    }

    private static SecureChannel Run(ITransport transport, IdentityKeyStore identity, bool isHost,
        string? expectedDeviceId, Action<SecureChannel, PeerInfo> inside, out PeerInfo peer)
    {
        var stream = transport.Stream;
        int savedTimeout = stream.CanTimeout ? stream.ReadTimeout : 0;
        if (stream.CanTimeout) stream.ReadTimeout = Protocol.HandshakeTimeoutMs;
        SecureChannel? channel = null;
        try
        {
            using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var myEphemeral = ephemeral.ExportSubjectPublicKeyInfo();
            WriteBlob(stream, identity.PublicKey);
            WriteBlob(stream, myEphemeral);
            var theirIdentity = ReadBlob(stream, MaxKeyBytes);
            var theirEphemeral = ReadBlob(stream, MaxKeyBytes);

            var (id, fingerprint) = IdentityKeyStore.DeriveId(theirIdentity);
            peer = new PeerInfo { DeviceId = id, Fingerprint = fingerprint, PublicKey = theirIdentity };
            if (expectedDeviceId is not null &&
                IdentityKeyStore.NormalizeDeviceId(expectedDeviceId) != IdentityKeyStore.NormalizeDeviceId(id))
                throw new HandshakeException($"The host answered as {id}, not {expectedDeviceId}");

            // The transcript is always viewer keys first, then host keys.
            var transcript = isHost
                ? Transcript(theirIdentity, theirEphemeral, identity.PublicKey, myEphemeral)
                : Transcript(identity.PublicKey, myEphemeral, theirIdentity, theirEphemeral);
            WriteBlob(stream, identity.Sign(transcript));
            if (!IdentityKeyStore.Verify(theirIdentity, transcript, ReadBlob(stream, MaxSignatureBytes)))
                throw new HandshakeException("The peer's signature does not match its key");

            byte[] secret;
            try
            {
                using var other = ECDiffieHellman.Create();
                other.ImportSubjectPublicKeyInfo(theirEphemeral, out _);
                secret = ephemeral.DeriveRawSecretAgreement(other.PublicKey);
            }
            catch (CryptographicException ex) { throw new HandshakeException("Unusable ephemeral key: " + ex.Message); }
            var v2h = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 36, transcript, ViewerToHost);
            var h2v = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 36, transcript, HostToViewer);
            CryptographicOperations.ZeroMemory(secret);
            var (send, recv) = isHost ? (h2v, v2h) : (v2h, h2v);
            channel = new SecureChannel(stream, send[..32], send[32..], recv[..32], recv[32..]);

            inside(channel, peer);
            return channel;
        }
        catch (EndOfStreamException)
        {
            channel?.Dispose();
            throw new HandshakeException("The connection closed during the handshake");
        }
        catch
        {
            channel?.Dispose();
            throw;
        }
        finally
        {
            try { if (stream.CanTimeout) stream.ReadTimeout = savedTimeout; } catch (ObjectDisposedException) { }
        }
    }

    /// Tells the viewer why it was refused, then fails the host side with the same reason.
    private static void Refuse(SecureChannel channel, string reason)
    {
        try { channel.Send(MessageType.Disconnect, Encoding.UTF8.GetBytes(reason)); } catch (IOException) { }
        throw new HandshakeException(reason);
    }

    private static byte[] Transcript(params byte[][] keys)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> len = stackalloc byte[4];
        foreach (var k in keys)
        {
            BinaryPrimitives.WriteInt32LittleEndian(len, k.Length);
            hash.AppendData(len);
            hash.AppendData(k);
        }
        return hash.GetHashAndReset();
    }

    private static void WriteBlob(Stream s, byte[] blob)
    {
        var frame = new byte[4 + blob.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, blob.Length);
        blob.CopyTo(frame, 4);
        s.Write(frame);
    }

    private static byte[] ReadBlob(Stream s, int max)
    {
        var len = new byte[4];
        s.ReadExactly(len);
        int n = BinaryPrimitives.ReadInt32LittleEndian(len);
        if (n < 1 || n > max) throw new HandshakeException("Bad handshake field length");
        var blob = new byte[n];
        s.ReadExactly(blob);
        return blob;
    }
}
