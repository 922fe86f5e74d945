using System;
using System.Collections.Generic;

namespace PriraLia.Core;

public interface IScreenSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    IReadOnlyList<MonitorInfo> Monitors { get; }
    int CurrentMonitor { get; }
    ScreenRect VirtualBounds { get; }
    void SelectMonitor(int index);
    FrameBuffer Capture();
}
