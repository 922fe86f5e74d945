using System;

namespace PriraLia.Core;

public interface IFrameDecoder : IDisposable
{
    /// <summary>
    /// Takes what IFrameEncoder.Encode produced on the other end.
    /// </summary>
    FrameBuffer Decode(byte[] data);
}
