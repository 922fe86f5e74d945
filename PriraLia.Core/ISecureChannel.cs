/*
 * Contract for typed message exchange, where Receive returns false once no further message can be
 * read.
 */
namespace PriraLia.Core;

/// <summary>
/// Authenticated, encrypted, ordered message channel between controller and host.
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
