using System;

namespace PriraLia.Core;

public interface IFrameEncoder : IDisposable
{
    /// <summary>
    /// Returns the bytes sent as a Frame message payload.
    /// </summary>
    byte[] Encode(FrameBuffer frame);
}
