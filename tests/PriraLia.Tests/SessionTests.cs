/*
 * Runs a HostSession and a ViewerSession joined by a real handshake over loopback TCP, with
 * FakeDesktop supplying screen capture and recording input. Open starts the host on its own thread
 * and turns every viewer event into a string in one queue. Await and AwaitInput then wait for
 * expected strings. The tests cover frames, input, files in both directions, monitor switches,
 * capture health and quality changes. These tests and FileTransferTests both change
 * FileTransfer.SaveFolder, so they share the SaveFolder collection.
 */
using System.Collections.Concurrent;
using PriraLia.Core;
using PriraLia.Core.Security;

namespace PriraLia.Tests;

/// Screen and input for HostSession: monitors of solid colour, input recorded as text.
sealed class FakeDesktop(params (int W, int H)[] sizes) : IScreenSource, ICaptureHealth, IInputSink
{
    public Func<FrameBuffer>? CaptureOverride;
    public CaptureState State { get; set; }
    public string Detail { get; set; } = "";
    public readonly ConcurrentQueue<string> Input = new();
    public int Width => sizes[CurrentMonitor].W;
    public int Height => sizes[CurrentMonitor].H;
    /// <summary>
    /// Monitors lie side by side, left to right, at Y 0, and each one's X is the sum of the widths
    /// before it. With (96, 64) and (48, 32), monitor 1 is at X 96 with width 48, and VirtualBounds
    /// is 144 by 64.
    /// </summary>
    public IReadOnlyList<MonitorInfo> Monitors => sizes.Select((s, i) => new MonitorInfo
        { Index = i, Bounds = new ScreenRect(sizes.Take(i).Sum(p => p.W), 0, s.W, s.H), Primary = i == 0 }).ToList();
    public int CurrentMonitor { get; private set; }
    public ScreenRect VirtualBounds => new(0, 0, sizes.Sum(s => s.W), sizes.Max(s => s.H));
    public void SelectMonitor(int index) => CurrentMonitor = index;
    /// <summary>
    /// Unless overridden, each capture is a full frame of the current monitor's size with every
    /// byte set to 200.
    /// </summary>
    public FrameBuffer Capture() => CaptureOverride?.Invoke() ?? Solid(Width, Height, 200);
    public static FrameBuffer Solid(int w, int h, byte level)
    {
        var f = new FrameBuffer(w, h);
        Array.Fill(f.Bgra, level);
        return f;
    }
    /// <summary>
    /// Only the monitor's X and width are recorded, which is enough to tell which monitor was
    /// chosen.
    /// </summary>
    public void SetCaptureRegion(ScreenRect monitor, ScreenRect virtualDesktop) => Input.Enqueue($"region {monitor.X} {monitor.Width}");
    public void MouseMove(int nx, int ny) => Input.Enqueue($"move {nx} {ny}");
    public void MouseButton(int button, bool down) => Input.Enqueue($"button {button} {down}");
    public void MouseWheel(int delta) => Input.Enqueue($"wheel {delta}");
    public void Key(ushort vk, bool down) => Input.Enqueue($"key {vk} {down}");
    public void Dispose() { }
}

[Collection("SaveFolder")]
public class SessionTests
{
    sealed class Link
    {
        /// <summary>
        /// Assigned on the host thread. Open waits for ready before returning so that tests can
        /// read it.
        /// </summary>
        public HostSession Host = null!;
        public ViewerSession Viewer = null!;
        public JpegFrameEncoder Encoder = new();
        public readonly BlockingCollection<string> Events = new();
    }

    /// Joins a host and a viewer the way the example host and the App do.
    static Link Open(FakeDesktop desktop)
    {
        var link = new Link();
        int port = TestUtil.FreePort();
        // The listener is disposed right after the first accept, so it serves one connection only.
        var listener = new TcpTransportListener(port);
        var hostIdentity = TestUtil.NewIdentity();
        var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            using var transport = listener.Accept(out _);
            listener.Dispose();
            // Neither side uses a PIN or an expected device ID, and consent always allows the
            // default permissions.
            using var channel = Handshake.Accept(transport, hostIdentity, KnownDevices.Load(Path.Combine(TestUtil.TempDir(), "k")),
                new PinGate(5, Path.Combine(TestUtil.TempDir(), "g")), null, _ => ConsentDecision.Allow(SessionPermissions.Default), out _);
            link.Host = new HostSession(desktop, link.Encoder, desktop);
            link.Host.FileReceived += p => link.Events.Add("host got " + p);
            // Set before Run because Run blocks for the whole session.
            ready.Set();
            link.Host.Run(channel);
        }) { IsBackground = true }.Start();

        var t = DirectTcpTransport.Connect("localhost", port);
        var ch = Handshake.Connect(t, TestUtil.NewIdentity(), null, null, out _);
        var v = link.Viewer = new ViewerSession(new JpegFrameDecoder());
        v.RemoteSizeKnown += (w, h) => link.Events.Add($"size {w}x{h}");
        v.MonitorsKnown += (c, p) => link.Events.Add($"monitors {c} {p}");
        v.FrameReceived += f => link.Events.Add($"frame {f.Width}x{f.Height}");
        v.HostStatusChanged += (s, d) => link.Events.Add($"status {s} {d}");
        v.FileReceived += p => link.Events.Add("viewer got " + p);
        v.FileSentConfirmed += p => link.Events.Add("confirmed " + p);
        v.Closed += r => link.Events.Add("closed " + v.EndedByHost);
        v.Start(ch, t);
        ready.Wait(5000);
        return link;
    }

    /// <summary>
    /// Takes events in order until one matches and discards the rest, so a later Await can't find
    /// an event an earlier one skipped. Each wait for the next event lasts up to 5 s.
    /// </summary>
    static string Await(Link link, Func<string, bool> match)
    {
        var seen = new List<string>();
        while (link.Events.TryTake(out var e, 5000))
        {
            if (match(e)) return e;
            seen.Add(e);
        }
        throw new Xunit.Sdk.XunitException("not seen; got: " + string.Join(" | ", seen));
    }

    static void AwaitInput(FakeDesktop d, string line)
    {
        // Polls up to 100 × 50 ms, about 5 s, before asserting.
        for (int i = 0; i < 100 && !d.Input.Contains(line); i++) Thread.Sleep(50);
        Assert.Contains(line, d.Input);
    }

    [Fact]
    public void Session_CarriesFramesInputFilesAndMonitorSwitches()
    {
        var dir = TestUtil.TempDir();
        var saved = FileTransfer.SaveFolder;
        FileTransfer.SaveFolder = () => dir;
        try
        {
            var desktop = new FakeDesktop((96, 64), (48, 32));
            var link = Open(desktop);
            Await(link, e => e == "size 96x64");
            Await(link, e => e == "monitors 2 0");
            Await(link, e => e == "frame 96x64");

            // A y of 70000 arrives as 65535, clamped to that ceiling.
            link.Viewer.SendMouseMove(100, 70000);
            link.Viewer.SendMouseButton(1, true);
            link.Viewer.SendKey(0x0141, false);
            link.Viewer.SendMouseWheel(-120);
            AwaitInput(desktop, "move 100 65535");
            AwaitInput(desktop, "button 1 True");
            AwaitInput(desktop, "key 321 False");
            AwaitInput(desktop, "wheel -120");

            var src = Path.Combine(TestUtil.TempDir(), "note.txt");
            File.WriteAllText(src, "from the viewer");
            link.Viewer.SendFile(src);
            var landed = Path.Combine(dir, "note.txt");
            Await(link, e => e == "host got " + landed);
            Await(link, e => e == "confirmed " + landed);
            Assert.Equal("from the viewer", File.ReadAllText(landed));
            // Both sessions save into the same folder, so the host's copy sent back to the viewer
            // lands as note (1).txt.
            link.Host.SendFile(src);
            Await(link, e => e == "viewer got " + Path.Combine(dir, "note (1).txt"));

            // Switching to monitor 1 resizes the stream to 48x32 and sets the capture region to
            // that monitor's X of 96 and width of 48.
            link.Viewer.SelectMonitor(1);
            Await(link, e => e == "size 48x32");
            AwaitInput(desktop, "region 96 48");
            Await(link, e => e == "frame 48x32");

            link.Host.Stop();
            // Stopping the host closes the viewer with EndedByHost true.
            Await(link, e => e == "closed True");
        }
        finally { FileTransfer.SaveFolder = saved; }
    }

    [Fact]
    public void HostSession_ReportsCaptureHealthAndAppliesQuality()
    {
        var desktop = new FakeDesktop((64, 48));
        var link = Open(desktop);
        Await(link, e => e == "frame 64x48");

        desktop.State = CaptureState.SecureDesktop;
        desktop.Detail = "UAC prompt";
        // The capture state and its detail reach the viewer as a status event.
        Await(link, e => e == "status SecureDesktop UAC prompt");

        // A capture that throws is reported as Unavailable with only the first line of the
        // exception message.
        desktop.CaptureOverride = () => throw new InvalidOperationException("GPU lost\nmore detail");
        Await(link, e => e == "status Unavailable GPU lost");

        // Mostly-black frames after a good one are held back.
        desktop.State = CaptureState.Active;
        desktop.Detail = "";
        desktop.CaptureOverride = null;
        Await(link, e => e.StartsWith("frame"));
        // Drains the earlier events, so only frames sent after the black override are checked.
        while (link.Events.TryTake(out _)) { }
        desktop.CaptureOverride = () => FakeDesktop.Solid(64, 48, 0);
        Thread.Sleep(500);
        Assert.DoesNotContain(link.Events.ToArray(), e => e.StartsWith("frame"));

        link.Viewer.SetQuality(0);
        // The test expects a quality setting of 0 to put the encoder at 40. The polling allows
        // time for the message to reach the host.
        for (int i = 0; i < 100 && link.Encoder.Quality != 40; i++) Thread.Sleep(50);
        Assert.Equal(40, link.Encoder.Quality);
        link.Host.Stop();
    }
}
