/*
 * STAND-IN: this stands in for the host machine's screen capture and input injection, which these
 * machines lack. It is not a capture driver. Each image file (*.png, *.jpg) in a folder, in name
 * order, is one monitor, laid left to right in the virtual desktop; the first is primary. Capture
 * decodes the current monitor's file afresh, so replacing the file changes the next frame. A file
 * named "locked" in the folder makes the state SecureDesktop, with its text as the detail. Input
 * events are appended, one line each, to input.log in the folder.
 */
using PriraLia.Core;

namespace PriraLia.Stubs.Desktop;

public sealed class FolderDesktop : IScreenSource, ICaptureHealth, IInputSink
{
    private readonly string _folder;
    private readonly string[] _files;
    private readonly MonitorInfo[] _monitors;
    private readonly object _logLock = new();
    private ScreenRect _region;

    public FolderDesktop(string folder)
    {
        _folder = folder;
        _files = Directory.GetFiles(folder, "*.png").Concat(Directory.GetFiles(folder, "*.jpg"))
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        if (_files.Length == 0) throw new FileNotFoundException("No *.png or *.jpg monitor image in " + folder);
        _monitors = new MonitorInfo[_files.Length];
        int x = 0, height = 0;
        for (int i = 0; i < _files.Length; i++)
        {
            var frame = Decode(_files[i]);
            _monitors[i] = new MonitorInfo { Index = i, Bounds = new ScreenRect(x, 0, frame.Width, frame.Height), Primary = i == 0 };
            x += frame.Width;
            height = Math.Max(height, frame.Height);
        }
        VirtualBounds = new ScreenRect(0, 0, x, height);
        _region = _monitors[0].Bounds;
    }

    public int Width => _monitors[CurrentMonitor].Bounds.Width;
    public int Height => _monitors[CurrentMonitor].Bounds.Height;
    public IReadOnlyList<MonitorInfo> Monitors => _monitors;
    public int CurrentMonitor { get; private set; }
    public ScreenRect VirtualBounds { get; }

    public void SelectMonitor(int index)
    {
        if (index >= 0 && index < _monitors.Length) CurrentMonitor = index;
    }

    public FrameBuffer Capture() => Decode(_files[CurrentMonitor]);

    private static FrameBuffer Decode(string path)
    {
        using var decoder = new JpegFrameDecoder();
        return decoder.Decode(File.ReadAllBytes(path));
    }

    private string LockedPath => Path.Combine(_folder, "locked");
    public CaptureState State => File.Exists(LockedPath) ? CaptureState.SecureDesktop : CaptureState.Active;
    public string Detail => File.Exists(LockedPath) ? File.ReadAllText(LockedPath).Trim() : "";

    public void SetCaptureRegion(ScreenRect monitor, ScreenRect virtualDesktop) => _region = monitor;

    public void MouseMove(int nx, int ny)
    {
        long x = _region.X + (long)nx * Math.Max(0, _region.Width - 1) / 65535;
        long y = _region.Y + (long)ny * Math.Max(0, _region.Height - 1) / 65535;
        Log($"move {x} {y}");
    }

    public void MouseButton(int button, bool down) => Log($"button {button} {(down ? "down" : "up")}");
    public void MouseWheel(int delta) => Log($"wheel {delta}");
    public void Key(ushort vk, bool down) => Log($"key {vk} {(down ? "down" : "up")}");

    private void Log(string line)
    {
        lock (_logLock) File.AppendAllText(Path.Combine(_folder, "input.log"), line + Environment.NewLine);
    }

    public void Dispose() { }
}
