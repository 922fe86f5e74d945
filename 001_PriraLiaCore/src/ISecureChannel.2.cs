using System;

namespace PriraLia.Core;

/// <summary>
/// Encrypted, authenticated, ordered message transport.
/// </summary>
public interface ISecureChannel : IDisposable
{
    /// <summary>
    /// Implementations must keep messages in order, since the receiver depends on sequence.
    /// </summary>
    void Send(MessageType type, ReadOnlySpan<byte> payload);

    /// <summary>Blocks until a message arrives; false on disconnect.</summary>
    bool Receive(out MessageType type, out byte[] payload);
}
