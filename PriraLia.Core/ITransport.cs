/*
 * Exposes a single Stream that carries both directions of traffic.
 */
using System.IO;

namespace PriraLia.Core;

/// <summary>
/// A bidirectional byte pipe between controller and host.
/// </summary>
public interface ITransport : IDisposable
{
    Stream Stream { get; }
}
