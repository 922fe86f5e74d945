using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.IO;
using PriraLia.Core;

namespace PriraLia.Core.Security;

/// <summary>
/// Per-direction symmetric contexts over an established stream.
///
/// Frame format: [4 bytes: payload length][N bytes: ciphertext][16 bytes: GCM tag]
///
/// The nonce is [4-byte direction salt][8-byte counter]. It is never transmitted: both ends derive it from
/// the message's position in the stream, so there is nothing to forge or replay and no nonce overhead.
/// </summary>
public sealed class SecureChannel : ISecureChannel
{
    private readonly Stream _stream;
    private readonly AesGcm _send, _recv;
    private readonly byte[] _sendSalt, _recvSalt;
    /// <summary>
    /// The counters start at zero and are never sent. Both ends must process frames in the same
    /// order or every later decrypt fails.
    /// </summary>
    private ulong _sendCtr, _recvCtr;
    private readonly object _writeLock = new();
    private readonly byte[] _lenBuf = new byte[4];

    public SecureChannel(
        Stream stream,
        byte[] sendKey, byte[] sendSalt,
        byte[] recvKey, byte[] recvSalt)
    {
        _stream = stream;
        // A 16-byte tag is fixed here and must match the 16 bytes read and written per frame.
        _send = new AesGcm(sendKey, 16);
        _recv = new AesGcm(recvKey, 16);
        _sendSalt = sendSalt;
        _recvSalt = recvSalt;
    }

    public void Send(MessageType type, ReadOnlySpan<byte> payload)
    {
        // The plaintext length includes the type byte, so an empty payload still yields a 1-byte
        // frame.
        var plaintextLen = payload.Length + 1;
        var plaintext = new byte[plaintextLen];
        plaintext[0] = (byte)type;
        payload.CopyTo(plaintext.AsSpan(1));

        var ciphertext = new byte[plaintextLen];
        var tag = new byte[16];
        var nonce = new byte[12];
        var aad = new byte[8];

        lock (_writeLock)
        {
            MakeNonce(_sendSalt, _sendCtr, nonce);
            // The counter is also authenticated as associated data, binding each frame to its
            // position.
            BinaryPrimitives.WriteUInt64BigEndian(aad, _sendCtr);
            _send.Encrypt(nonce, plaintext, ciphertext, tag, aad);
            _sendCtr++;

            Span<byte> lenBytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(lenBytes, plaintextLen);
            _stream.Write(lenBytes);
            _stream.Write(ciphertext);
            _stream.Write(tag);
        }
    }

    public bool Receive(out MessageType type, out byte[] payload)
    {
        type = default;
        payload = Array.Empty<byte>();

        if (!ReadExact(_lenBuf, 4)) return false;
        var plaintextLen = BinaryPrimitives.ReadInt32LittleEndian(_lenBuf);
        // Reject before allocating: 0 cannot hold a type byte, and the 64 MiB cap bounds memory
        // per frame.
        if (plaintextLen < 1 || plaintextLen > (64 * 1024 * 1024)) return false;

        var ciphertext = new byte[plaintextLen];
        var tag = new byte[16];
        if (!ReadExact(ciphertext, plaintextLen) || !ReadExact(tag, 16)) return false;

        var plaintext = new byte[plaintextLen];
        var nonce = new byte[12];
        var aad = new byte[8];
        MakeNonce(_recvSalt, _recvCtr, nonce);
        BinaryPrimitives.WriteUInt64BigEndian(aad, _recvCtr);
        try { _recv.Decrypt(nonce, ciphertext, tag, plaintext, aad); }
        catch (CryptographicException) { return false; }
        // On a false return the stream position is already past the frame, so callers should treat
        // false as fatal.
        _recvCtr++; // only advance on success — a forged frame mustn't move the counter

        type = (MessageType)plaintext[0];
        payload = plaintextLen > 1 ? plaintext.AsSpan(1).ToArray() : Array.Empty<byte>();
        return true;
    }

    private static void MakeNonce(byte[] salt4, ulong ctr, Span<byte> nonce12)
    {
        salt4.CopyTo(nonce12);
        // The counter is big-endian after the 4-byte salt. The two directions must use different
        // salts if the keys are shared.
        BinaryPrimitives.WriteUInt64BigEndian(nonce12[4..], ctr);
    }

    /// <summary>Reads exactly <paramref name="count"/> bytes, or returns false on EOF / disconnect.</summary>
    private bool ReadExact(byte[] buf, int count)
    {
        int offset = 0;
        while (offset < count)
        {
            int read = _stream.Read(buf, offset, count - offset);
            // A zero read means end of stream; a partial frame is reported as a disconnect.
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }

    public void Dispose()
    {
        // Disposing also closes the underlying stream, so the channel owns it.
        _send.Dispose();
        _recv.Dispose();
        _stream.Dispose();
    }
}
