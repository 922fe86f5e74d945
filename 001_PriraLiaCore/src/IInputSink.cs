namespace PriraLia.Core;

public interface IInputSink
{
    /// <summary>
    /// Input coordinates are relative to this monitor region inside the virtual desktop.
    /// </summary>
    void SetCaptureRegion(ScreenRect monitor, ScreenRect virtualDesktop);
    /// <summary>
    /// nx and ny are normalized coordinates, mapped through the region set by SetCaptureRegion.
    /// </summary>
    void MouseMove(int nx, int ny);
    void MouseButton(int button, bool down);
    void MouseWheel(int delta);
    void Key(ushort vk, bool down);
}
