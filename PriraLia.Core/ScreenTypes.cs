namespace PriraLia.Core;

/// <summary>A monitor's extent in virtual-desktop (origin top-left) pixel coordinates.</summary>
public readonly struct ScreenRect(int x, int y, int width, int height)
{
    public readonly int X = x, Y = y, Width = width, Height = height;
}

/// <summary>One monitor, and stable enough to show in the viewer's picker.</summary>
public sealed class MonitorInfo
{
    public int Index { get; init; }
    public ScreenRect Bounds { get; init; }
    public bool Primary { get; init; }
}

/// A decoded image: top-down, byte order B,G,R,A, alpha forced to 255.
public sealed class FrameBuffer(int width, int height, byte[] bgra)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Bgra { get; } = bgra;
    public int Stride => Width * 4;

    public FrameBuffer(int width, int height) : this(width, height, new byte[width * height * 4]) { }
}
