/*
 * Contract for typed message exchange, where Receive returns false once no further message can be
 * read.
 */
namespace PriraLia.Core;

/// <summary>Authenticated, encrypted message channel between controller and host.</summary>
public interface ISecureChannel : IDisposable
{
    void Send(MessageType type, ReadOnlySpan<byte> payload);

    bool Receive(out MessageType type, out byte[] payload);
}
