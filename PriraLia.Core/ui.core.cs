using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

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

/// Diagnostics: timestamped lines appended to host.log.
public static class DiagLog
{
    private static readonly object Lock = new();
    public static string Path => System.IO.Path.Combine(MachinePaths.Dir, "host.log");
    public static void Write(string msg)
    {
        try { lock (Lock) File.AppendAllText(Path, DateTime.Now.ToString("s") + "  " + msg + Environment.NewLine); }
        catch { }
    }
}

/// Direct TCP transport: Nagle off, session keepalive and send timeout applied.
public sealed class DirectTcpTransport : ITransport
{
    private readonly TcpClient _client;

    private DirectTcpTransport(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        NetTuning.TuneSession(_client.Client);
        Stream = client.GetStream();
    }

    public Stream Stream { get; }

    public static DirectTcpTransport Connect(string host, int port)
    {
        var c = new TcpClient();
        c.Connect(host, port);
        return new DirectTcpTransport(c);
    }

    /// Used by TcpTransportListener for incoming sessions.
    internal static DirectTcpTransport FromAccepted(TcpClient client) => new(client);

    public void Dispose()
    {
        try { _client.Close(); } catch { }
    }
}

/// Host-side listener on all interfaces. Accept returns null once the
/// listener fails or is stopped.
public sealed class TcpTransportListener : IDisposable
{
    private readonly TcpListener _listener;

    public TcpTransportListener(int port)
    {
        _listener = new TcpListener(System.Net.IPAddress.Any, port);
        _listener.Start();
    }

    public DirectTcpTransport Accept(out System.Net.IPEndPoint? remote)
    {
        remote = null;
        try
        {
            var client = _listener.AcceptTcpClient();
            remote = (System.Net.IPEndPoint?)client.Client.RemoteEndPoint;
            return DirectTcpTransport.FromAccepted(client);
        }
        catch (SocketException) { return null!; }
        catch (ObjectDisposedException) { return null!; } // Stop() raced the accept: shut down cleanly
    }

    public void Dispose()
    {
        try { _listener.Stop(); }
        catch { }
    }
}

/// File copy over the secure channel: an offer (name + length), the content
/// in chunks, then an end marker.
public static class FileTransfer
{
    public const int ChunkSize = 64 * 1024;

    /// The Desktop, or the user profile when there is no Desktop folder.
    public static string DefaultSaveFolder() =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        .Length > 0 ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// Where received files are saved; the host may replace this. A null
    /// result or a failure falls back to DefaultSaveFolder.
    public static Func<string?>? SaveFolder = DefaultSaveFolder;

    public static void Send(ISecureChannel channel, string path, Action<long, long>? progress = null)
    {
        var info = new FileInfo(path);
        long length = info.Length;
        string name = info.Name;
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        var offer = new byte[4 + nameBytes.Length + 8];
        BinaryPrimitives.WriteInt32LittleEndian(offer.AsSpan(0), nameBytes.Length);
        nameBytes.CopyTo(offer.AsSpan(4));
        BinaryPrimitives.WriteInt64LittleEndian(offer.AsSpan(4 + nameBytes.Length), length);
        channel.Send(MessageType.FileOffer, offer);

        using var fs = File.OpenRead(path);
        var buf = new byte[ChunkSize];
        long sent = 0;
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            channel.Send(MessageType.FileChunk, buf.AsSpan(0, n));
            sent += n;
            progress?.Invoke(sent, length);
        }
        channel.Send(MessageType.FileEnd, []);
    }
}

/// Receiving side of FileTransfer, one file at a time, saved to the save folder.
public sealed class FileReceiver
{
    private FileStream? _fs;
    private string? _tempPath, _name;
    private long _expected, _received;

    public event Action<string>? Completed;            // final path
    public event Action<string, long, long>? Progress; // name, received, expected

    public void OnOffer(byte[] p)
    {
        Abort();
        int nameLen = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0));
        _name = Encoding.UTF8.GetString(p, 4, nameLen);
        _expected = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(4 + nameLen));
        _received = 0;
        _tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rd-" + Guid.NewGuid().ToString("N"));
        _fs = File.Create(_tempPath);
    }

    public void OnChunk(byte[] p)
    {
        if (_fs is null) return;
        _fs.Write(p, 0, p.Length);
        _received += p.Length;
        Progress?.Invoke(_name!, _received, _expected);
    }

    public void OnEnd()
    {
        if (_fs is null) return;
        _fs.Dispose();
        _fs = null;

        string saveDir;
        try { saveDir = FileTransfer.SaveFolder?.Invoke() ?? FileTransfer.DefaultSaveFolder(); }
        catch { saveDir = FileTransfer.DefaultSaveFolder(); }
        try { Directory.CreateDirectory(saveDir); } catch { }
        string final = UniquePath(System.IO.Path.Combine(saveDir, SafeName(_name!)));
        try { File.Move(_tempPath!, final); }
        catch
        {
            // Fallback: copy + delete. When that fails too nothing was saved: no Completed.
            try { File.Copy(_tempPath!, final, true); }
            catch (Exception ex) { DiagLog.Write($"file: could not save {_name} in {saveDir} — {ex.Message}"); Abort(); return; }
            try { File.Delete(_tempPath!); } catch { }
        }
        Completed?.Invoke(final);
    }

    /// Drops a file still arriving: closes and deletes its temp file.
    internal void Abort()
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
        if (_tempPath is not null)
        {
            try { File.Delete(_tempPath); } catch { }
        }
    }

    private static string SafeName(string name)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "file" : name;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = System.IO.Path.GetDirectoryName(path)!, stem = System.IO.Path.GetFileNameWithoutExtension(path),
               ext = System.IO.Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            string p = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p)) return p;
        }
    }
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

/// Host side of a viewer session: streams captured frames, reports the
/// capture state, and applies the viewer's input, file copies, monitor
/// switches and quality presets.
public sealed class HostSession : IDisposable
{
    private readonly IScreenSource _screen;
    private readonly IFrameEncoder _encoder;
    private readonly IInputSink _input;
    private readonly FileReceiver _fileReceiver = new();
    private volatile int _frameIntervalMs;
    private volatile bool _forceNextFrame;

    public event Action<string>? FileReceived;  // final saved path

    public HostSession(IScreenSource screen, IFrameEncoder encoder, IInputSink input, int fps = 30)
    {
        _screen = screen;
        _encoder = encoder;
        _input = input;
        _frameIntervalMs = Math.Max(1, 1000 / Math.Max(1, fps));
        _fileReceiver.Completed += p =>
        {
            FileReceived?.Invoke(p);
            // Tell the viewer where the file landed.
            try { _channel?.Send(MessageType.FileSaved, Encoding.UTF8.GetBytes(p)); }
            catch { }
        };
    }

    /// Viewer-driven quality presets: FAST (JPEG 40 / 12fps), BALANCED
    /// (JPEG 75 / 20fps), SHARP (JPEG 95 / 30fps). The next frame is forced
    /// so the change is visible at once.
    private void ApplyQuality(int level)
    {
        int quality, fps;
        switch (level)
        {
            case 0: (quality, fps) = (40, 12); break; // FAST
            case 2: (quality, fps) = (95, 30); break; // SHARP
            default: (quality, fps) = (75, 20); break; // BALANCED
        }
        if (_encoder is JpegFrameEncoder jpeg) jpeg.Quality = quality;
        _frameIntervalMs = Math.Max(1, 1000 / fps);
        _forceNextFrame = true;
        DiagLog.Write($"host: applied quality {level} -> jpeg q={quality} fps={fps} (encoder={_encoder is JpegFrameEncoder})");
    }

    private ISecureChannel? _channel; // held so FileReceived can ack the saved path

    public void Run(ISecureChannel channel)
    {
        _running = true;
        _channel = channel;
        byte[]? last = null;
        int blackRun = 0;
        _lastSendTick = _lastRecvTick = _lastStatusTick = Environment.TickCount64;

        ApplyInputRegion();
        SendHello(channel);
        SendMonitorList(channel);
        new Thread(() => InputLoop(channel)) { IsBackground = true }.Start(); // reads, mouse, files, monitor switching
        while (_running)
        {
            byte[]? frame = null;
            CaptureState state = CaptureState.Active;
            string? detail = null;
            try
            {
                FrameBuffer f = _screen.Capture();
                (state, detail) = ReadCaptureHealth();
                // A capture can briefly hand back black frames: keep the last
                // good frame for a while instead of sending them.
                if (IsMostlyBlack(f.Bgra) && last is not null && blackRun < 60)
                {
                    if (++blackRun == 3) Log("suppressing transient black frames (keeping last good)");
                    ReportStatus(channel, state, detail); // still say what IS known this pass
                    if (!Tick(channel)) break;
                    continue;
                }
                if (!IsMostlyBlack(f.Bgra) && blackRun > 0) { Log("recovered from black"); blackRun = 0; }

                if (last is null || !f.Bgra.SequenceEqual(last) || _forceNextFrame)
                {
                    _forceNextFrame = false;
                    last = f.Bgra;
                    frame = _encoder.Encode(f);
                }
            }
            catch (Exception ex)
            {
                Log("capture exception: " + ex.Message);
                last = null; // UAC/secure desktop/GPU game fullscreen/minimized
                ReportStatus(channel, CaptureState.Unavailable, ShortReason(ex));
                if (!Tick(channel)) break;
                continue;
            }
            ReportStatus(channel, state, detail);

            if (frame is not null)
            {
                try { channel.Send(MessageType.Frame, frame); _lastSendTick = Environment.TickCount64; }
                catch { break; }
            }
            if (!Tick(channel)) break;
        }
        _running = false; // unblock input loop too
        Log("session: frame loop exited — Run() returning, channel will be disposed");
    }

    /// End the session if the viewer has gone silent; otherwise pace the next
    /// frame. While nothing else goes out, a ping is sent every 3s so a viewer
    /// watching an unchanging screen still sees a live link.
    private bool Tick(ISecureChannel channel)
    {
        long now = Environment.TickCount64;
        if (now - _lastRecvTick > 12_000)
        {
            Log("session: viewer went silent for " + (now - _lastRecvTick) + "ms — ending the session");
            return false;
        }
        if (now - _lastSendTick > 3_000)
        {
            try { channel.Send(MessageType.Ping, []); _lastSendTick = now; }
            catch { return false; }
        }
        Thread.Sleep(_frameIntervalMs);
        return true;
    }

    private (CaptureState State, string? Detail) ReadCaptureHealth()
    {
        if (_screen is ICaptureHealth health)
        {
            try { return (health.State, health.Detail); }
            catch { /* a faulted capture path must never take the session down with it */ }
        }
        return (CaptureState.Active, null);
    }

    /// Reports the capture state when it changes, plus a keepalive every 3s
    /// while degraded (so the viewer can recover even if one transition was
    /// lost).
    private void ReportStatus(ISecureChannel channel, CaptureState state, string? detail)
    {
        detail ??= "";
        long now = Environment.TickCount64;
        bool changed = state != _reportedState || detail != _reportedDetail;
        bool keepalive = state != CaptureState.Active && now - _lastStatusTick > 3_000;
        if (!changed && !keepalive) return;

        if (changed)
        {
            Log($"capture state: {_reportedState} -> {state}" + (detail.Length > 0 ? " (" + detail + ")" : ""));
            // Whatever was captured before a recovery is stale: make the next
            // frame go out even when the pixels happen to be identical.
            if (_reportedState != CaptureState.Active && state == CaptureState.Active)
                _forceNextFrame = true;
        }
        _reportedState = state;
        _reportedDetail = detail;
        _lastStatusTick = now;

        byte[] text = Encoding.UTF8.GetBytes(detail);
        var p = new byte[1 + text.Length];
        p[0] = (byte)state;
        Buffer.BlockCopy(text, 0, p, 1, text.Length);
        try { channel.Send(MessageType.HostStatus, p); _lastSendTick = now; }
        catch { /* the next Tick() pass owns the dead-channel decision */ }
    }

    private static string ShortReason(Exception ex)
    {
        string m = ex.Message ?? "";
        int nl = m.IndexOf('\n');
        if (nl >= 0) m = m[..nl];
        return m.Length > 120 ? m[..120] : m;
    }

    private void SendHello(ISecureChannel channel)
    {
        var p = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(0), _screen.Width);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(4), _screen.Height);
        channel.Send(MessageType.Hello, p);
    }

    /// The monitor catalog: bounds + the host's current pick (viewer cursor math
    /// is relative to the chosen one, so it needs to know which one it is).
    private void SendMonitorList(ISecureChannel channel)
    {
        IReadOnlyList<MonitorInfo> all = _screen.Monitors;
        var p = new byte[2 + all.Count * 9];
        p[0] = (byte)all.Count;
        p[1] = (byte)_screen.CurrentMonitor;
        int o = 2;
        foreach (MonitorInfo m in all)
        {
            BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(o), m.Bounds.Width);
            o += 4;
            BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(o), m.Bounds.Height);
            o += 4;
            p[o++] = (byte)(m.Primary ? 1 : 0);
        }
        channel.Send(MessageType.MonitorList, p);
    }

    /// Tells the input sink which monitor the viewer sees, within the
    /// virtual desktop, so input lands where the captured pixels are.
    private void ApplyInputRegion()
    {
        MonitorInfo cur = _screen.Monitors[_screen.CurrentMonitor];
        _input.SetCaptureRegion(cur.Bounds, _screen.VirtualBounds);
    }

    /// Host→viewer file: ships the file over the live channel on a
    /// background thread. Safe alongside Run().
    public void SendFile(string path)
    {
        ISecureChannel? ch = _channel;
        if (ch is null) return;
        new Thread(() => { try { FileTransfer.Send(ch, path); } catch { } }) { IsBackground = true }.Start();
    }

    private void InputLoop(ISecureChannel channel)
    {
        try
        {
            while (_running && channel.Receive(out MessageType type, out byte[] payload))
            {
                _lastRecvTick = Environment.TickCount64;
                switch (type)
                {
                    case MessageType.Ping:
                        try { channel.Send(MessageType.Pong, []); _lastSendTick = Environment.TickCount64; }
                        catch { /* next Tick() decides */ }
                        break;
                    case MessageType.Pong: break; // receipt already refreshed the deadline
                    case MessageType.MouseMove:
                        _input.MouseMove(ReadInt(payload, 0), ReadInt(payload, 4)); break;
                    case MessageType.MouseButton:
                        _input.MouseButton(payload[0], payload[1] != 0); break;
                    case MessageType.MouseWheel:
                        _input.MouseWheel(ReadInt(payload, 0)); break;
                    case MessageType.Key:
                        _input.Key((ushort)(payload[0] | payload[1] << 8), payload[2] != 0); break;
                    case MessageType.FileOffer: _fileReceiver.OnOffer(payload); break;
                    case MessageType.FileChunk: _fileReceiver.OnChunk(payload); break;
                    case MessageType.FileEnd: _fileReceiver.OnEnd(); break;
                    case MessageType.SelectMonitor:
                        _screen.SelectMonitor(payload[0]);
                        ApplyInputRegion();
                        SendHello(channel);
                        SendMonitorList(channel);
                        break;
                    case MessageType.SetQuality:
                        // Payload: level byte (0 FAST / 1 BALANCED / 2 SHARP); an
                        // empty payload (legacy viewer) means BALANCED.
                        ApplyQuality(payload.Length > 0 ? payload[0] : 1);
                        break;
                }
            }
        }
        catch
        {
            // Socket teardown surfaces as an exception here. Never let it
            // escape the background thread — that would take the whole hosting
            // process (and every session with it) down as an unhandled fault.
        }
        finally { _running = false; }
    }

    private static int ReadInt(byte[] b, int o)
        => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));

    // ---- keepalive + silent-client watchdog ------------------------------
    private long _lastSendTick, _lastRecvTick;
    private volatile bool _running;

    // ---- viewer-visible capture state ------------------------------------
    private CaptureState _reportedState = CaptureState.Active;
    private long _lastStatusTick;
    private string _reportedDetail = "";

    /// True when a sampled capture is almost entirely near-black, the way a
    /// UAC/secure-desktop capture looks.
    private static bool IsMostlyBlack(byte[] bgra)
    {
        // Dark screens exist, but a FULL capture being >=99% near-black
        // sampled pixels is taken as a failed capture, not content.
        int step = Math.Max(4, bgra.Length / 4 / 2000) * 4; // ~2000 samples
        int n = 0, dark = 0;
        for (int i = 0; i + 2 < bgra.Length; i += step)
        {
            n++;
            if (bgra[i] < 16 && bgra[i + 1] < 16 && bgra[i + 2] < 16) dark++;
        }
        return n > 0 && dark >= n * 0.99;
    }

    private static void Log(string msg) => DiagLog.Write(msg);

    public void Stop()
    {
        bool was = _running;
        _running = false;
        if (!was) return;
        Log("session: Stop() requested — notifying viewer, then closing");
        try { _channel?.Send(MessageType.Disconnect, []); }
        catch (Exception ex) { Log("session: couldn't send Disconnect: " + ex.Message); }
    }

    public void Dispose()
    {
        Stop();
        _fileReceiver.Abort();
        _screen.Dispose();
        _encoder.Dispose();
    }
}

/// JPEG encoding of BGRA frames via SkiaSharp.
public sealed class JpegFrameEncoder : IFrameEncoder
{
    private volatile int _quality;

    public JpegFrameEncoder(int quality = 75) => _quality = quality;

    /// Live-adjustable; the setter clamps to 10..95.
    public int Quality
    {
        get => _quality;
        set => _quality = Math.Clamp(value, 10, 95);
    }

    public byte[] Encode(FrameBuffer frame)
    {
        var info = new SkiaSharp.SKImageInfo(
            frame.Width, frame.Height,
            SkiaSharp.SKColorType.Bgra8888,
            SkiaSharp.SKAlphaType.Opaque);

        using var bitmap = new SkiaSharp.SKBitmap();
        var handle = GCHandle.Alloc(frame.Bgra, GCHandleType.Pinned);
        try
        {
            bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, _quality);
            return data.ToArray();
        }
        finally { handle.Free(); }
    }

    public void Dispose() { }
}

/// JPEG → BGRA via SkiaSharp.
public sealed class JpegFrameDecoder : IFrameDecoder
{
    public FrameBuffer Decode(byte[] data)
    {
        using var codecImage = SkiaSharp.SKBitmap.Decode(data)
            ?? throw new InvalidOperationException("JPEG decode failed");
        // Normalize to Bgra8888 if the codec hands back something else.
        using var img = codecImage.ColorType == SkiaSharp.SKColorType.Bgra8888
            ? codecImage
            : codecImage.Copy(SkiaSharp.SKColorType.Bgra8888);
        var bgra = new byte[img.Width * img.Height * 4];
        Marshal.Copy(img.GetPixels(), bgra, 0, bgra.Length);
        return new FrameBuffer(img.Width, img.Height, bgra);
    }

    public void Dispose() { }
}

/// Known locations for the app's files: the shared application-data folder
/// on Windows, the user's local application data on macOS and Linux.
public static class MachinePaths
{
    public static string Dir
    {
        get
        {
            string root = OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var d = System.IO.Path.Combine(root, "PriraLia");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    public static string Config => System.IO.Path.Combine(Dir, "config.txt");
    public static string Identity => System.IO.Path.Combine(Dir, "identity.key");
    public static string DeviceId => System.IO.Path.Combine(Dir, "device-id.txt");
}

/// Connection-health tuning for live sessions.
internal static class NetTuning
{
    /// Session sockets (host→viewer, viewer→host, file pushes).
    public static void TuneSession(Socket? s) => Apply(s, keepAlive: true, timeouts: true);

    /// Short-lived control connections: keepalive only, so a peer that loses
    /// power is noticed instead of idling forever.
    public static void TuneControl(Socket? s) => Apply(s, keepAlive: true, timeouts: false);

    private static void Apply(Socket? s, bool keepAlive, bool timeouts)
    {
        if (s is null) return;
        if (keepAlive)
        {
            Try(() => s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true));
            // First probe after 10 s idle, then every 5 s, giving up after 4
            // missed probes. (The OS default — 2 hours — is far too slow.)
            Try(() => s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10));
            Try(() => s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, 5));  // same option id as TCP_KEEPINTVL on Windows
            Try(() => s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, 4));    // TCP_KEEPCNT = 4
        }
        if (timeouts)
        {
            // A send blocking this long means a peer that stopped reading (or a
            // dead path the socket hasn't noticed) — fail, never hang.
            Try(() => s.SendTimeout = 20_000);
        }
    }

    private static void Try(Action a) { try { a(); } catch { /* best effort; never block connect on tuning */ } }
}
