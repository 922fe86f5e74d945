/*
 * Sends and receives typed messages over a stream with AES-GCM, using separate keys, 4-byte salts
 * and 64-bit counters for each direction. Send builds a type byte plus payload and encrypts it
 * under the nonce salt||counter, with the counter also bound as associated data. It then writes
 * the length, the ciphertext and the tag. Receive reads the same layout and decrypts with its own
 * expected counter, so both ends must start at zero and process frames in order; a dropped,
 * reordered or repeated frame fails authentication. Send is serialized by a lock, while Receive
 * shares _lenBuf without one and expects a single reader.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PriraLia.Core.Security;

/// <summary>
/// AES-256-GCM framing over a byte stream. Each direction has its own key and
/// an implicit counter nonce, so no frame is encrypted under a repeated nonce.
///
/// Wire format per message:  i32 LE length | ciphertext | 16-byte GCM tag
/// where the plaintext is 1 type byte + payload.
///
/// Every message authenticates; a tampered frame ends the receive.
///
/// The nonce is never transmitted: both ends derive it from the message's position in the
/// stream, so there is nothing to forge or replay and no nonce overhead.
/// </summary>
public sealed class SecureChannel : ISecureChannel
{
    private const int TagSize = 16;

    private readonly Stream _stream;
    private readonly AesGcm _send;
    private readonly AesGcm _recv;
    /// <summary>
    /// MakeNonce keeps the first 4 bytes of this salt and writes the counter after them.
    /// </summary>
    private readonly byte[] _sendSalt;
    private readonly byte[] _recvSalt;
    private ulong _sendCtr;
    private ulong _recvCtr;
    private readonly object _writeLock = new();
    private readonly byte[] _lenBuf = new byte[sizeof(int)];

    public SecureChannel(Stream stream, byte[] sendKey, byte[] sendSalt, byte[] recvKey, byte[] recvSalt)
    {
        _stream = stream;
        _send = new AesGcm(sendKey, TagSize);
        _recv = new AesGcm(recvKey, TagSize);
        _sendSalt = sendSalt;
        _recvSalt = recvSalt;
    }

    public void Send(MessageType type, ReadOnlySpan<byte> payload)
    {
        int plainLen = payload.Length + 1;
        byte[] plain = new byte[plainLen];
        plain[0] = (byte)type;
        payload.CopyTo(plain.AsSpan(1));

        byte[] cipher = new byte[plainLen];
        byte[] tag = new byte[TagSize];

        lock (_writeLock)
        {
            Span<byte> nonce = stackalloc byte[12];
            Span<byte> aad = stackalloc byte[8];
            MakeNonce(_sendSalt, _sendCtr, nonce);
            BinaryPrimitives.WriteUInt64BigEndian(aad, _sendCtr);
            _send.Encrypt(nonce, plain, cipher, tag, aad);
            // The counter advances only after Encrypt succeeds, so a throwing Encrypt leaves it
            // unchanged.
            _sendCtr++;

            Span<byte> len = stackalloc byte[sizeof(int)];
            // The length prefix counts only type byte plus payload, since GCM ciphertext has the
            // plaintext's length. For example, an empty payload gives plainLen 1 and a 4+1+16 = 21
            // byte frame.
            BinaryPrimitives.WriteInt32LittleEndian(len, plainLen);
            _stream.Write(len);
            _stream.Write(cipher);
            _stream.Write(tag);
        }
    }

    /// <summary>Blocks until a message arrives. Returns false on disconnect or tampering.</summary>
    public bool Receive(out MessageType type, out byte[] payload)
    {
        type = default;
        payload = Array.Empty<byte>();

        if (!ReadExact(_lenBuf, sizeof(int))) return false;
        int plainLen = BinaryPrimitives.ReadInt32LittleEndian(_lenBuf);
        // The bounds are checked before allocating: at least the type byte and at most 64 MiB.
        if (plainLen < 1 || plainLen > 64 * 1024 * 1024) return false;

        byte[] cipher = new byte[plainLen];
        byte[] tag = new byte[TagSize];
        if (!ReadExact(cipher, plainLen) || !ReadExact(tag, TagSize)) return false;

        byte[] plain = new byte[plainLen];
        Span<byte> nonce = stackalloc byte[12];
        Span<byte> aad = stackalloc byte[8];
        MakeNonce(_recvSalt, _recvCtr, nonce);
        BinaryPrimitives.WriteUInt64BigEndian(aad, _recvCtr);
        try
        {
            _recv.Decrypt(nonce, cipher, tag, plain, aad);
        }
        catch (CryptographicException)
        {
            return false;
        }
        // A failed decrypt returns before this line, so it never advances the counter. On a false
        // return the stream position is already past the frame, so callers should treat false as
        // fatal.
        _recvCtr++;

        // Any byte value is returned as the type, including values that MessageType does not name.
        type = (MessageType)plain[0];
        payload = plainLen > 1 ? plain.AsSpan(1).ToArray() : Array.Empty<byte>();
        return true;
    }

    private static void MakeNonce(byte[] salt4, ulong ctr, Span<byte> nonce12)
    {
        salt4.CopyTo(nonce12);
        // Nonce layout: bytes 0–3 hold the salt and bytes 4–11 the big-endian counter, so counter
        // 1 ends in 00 00 00 00 00 00 00 01. The two directions must use different salts if the
        // keys are shared.
        BinaryPrimitives.WriteUInt64BigEndian(nonce12[4..], ctr);
    }

    private bool ReadExact(byte[] buf, int count)
    {
        int off = 0;
        while (off < count)
        {
            int read = _stream.Read(buf, off, count - off);
            // A zero-byte read means end of stream, so a frame cut off partway returns false.
            if (read <= 0) return false;
            off += read;
        }
        return true;
    }

    public void Dispose()
    {
        _send.Dispose();
        _recv.Dispose();
        // The channel owns the stream and closes it together with both ciphers.
        _stream.Dispose();
    }
}
