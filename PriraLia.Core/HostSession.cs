using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace PriraLia.Core;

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
        if (now - _lastRecvTick > Protocol.PeerTimeoutMs)
        {
            Log("session: viewer went silent for " + (now - _lastRecvTick) + "ms — ending the session");
            return false;
        }
        if (now - _lastSendTick > Protocol.HeartbeatIntervalMs)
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
        bool keepalive = state != CaptureState.Active && now - _lastStatusTick > Protocol.HeartbeatIntervalMs;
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
