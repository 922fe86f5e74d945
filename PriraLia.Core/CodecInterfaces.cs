/*
 * Declares the capture, codec and input contracts. A screen source exposes monitors and virtual
 * bounds and yields FrameBuffers, an encoder turns a frame into bytes and a decoder turns bytes
 * back into a frame. An input sink applies mouse and keyboard events after being told the selected
 * monitor rectangle and the whole virtual desktop.
 */
namespace PriraLia.Core;

public interface IScreenSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    IReadOnlyList<MonitorInfo> Monitors { get; }
    int CurrentMonitor { get; }

    /// <summary>Full pixel rectangle stitched across every monitor.</summary>
    ScreenRect VirtualBounds { get; }

    void SelectMonitor(int index);

    /// <summary>Acquires the next frame.</summary>
    FrameBuffer Capture();
}

public interface IFrameEncoder : IDisposable
{
    /// <summary>
    /// Returns the bytes sent as a Frame message payload.
    /// </summary>
    byte[] Encode(FrameBuffer frame);
}

public interface IFrameDecoder : IDisposable
{
    /// <summary>
    /// Takes what IFrameEncoder.Encode produced on the other end.
    /// </summary>
    FrameBuffer Decode(byte[] data);
}

/// <summary>Injects operator input into the host desktop.</summary>
public interface IInputSink
{
    /// <summary>Selected monitor and the whole virtual desktop.
    /// Input coordinates are relative to this monitor region inside the virtual desktop.
    /// </summary>
    void SetCaptureRegion(ScreenRect monitor, ScreenRect virtualDesktop);

    /// <summary>
    /// nx and ny are normalized coordinates, mapped through the region set by SetCaptureRegion.
    /// </summary>
    void MouseMove(int nx, int ny);

    void MouseButton(int button, bool down);
    /// <summary>Vertical wheel.</summary>
    void MouseWheel(int delta);
    void Key(ushort vk, bool down);
}
