/*
 * Runs the viewer half of a session over an already-established secure channel. Start launches two
 * background threads. ReceiveLoop reads messages, decodes frames and raises events; HeartbeatLoop
 * pings when the viewer has been quiet and tears down the transport when the host has been silent.
 * The two threads share the send and receive ticks and the _running and _timedOut flags, and
 * Closed is raised once, from ReceiveLoop's finally. Input methods build small little-endian
 * payloads and all pass through one Send that swallows errors.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PriraLia.Core.Security;

namespace PriraLia.Core
{
    public sealed class ViewerSession : IDisposable
    {
        private readonly IFrameDecoder _decoder;
        private ISecureChannel? _channel;
        private ITransport? _transport;
        private volatile bool _running;
        /// <summary>
        /// These hold the TickCount64 milliseconds of the last message received and of the last
        /// send that did not throw; the heartbeat thread reads them.
        /// </summary>
        private long _lastRecvTick, _lastSendTick;
        private volatile bool _timedOut;
        public bool EndedByHost { get; private set; }
        public CaptureState HostCapture { get; private set; }

        public event Action<FrameBuffer>? FrameReceived;
        public event Action<int, int>? RemoteSizeKnown;
        public event Action<string>? Closed;
        public event Action<string>? FileReceived;           // absolute path of a saved file
        public event Action<string>? FileSentConfirmed;       // the host saved a file we sent — its path
        public event Action<int, int>? MonitorsKnown;         // monitor count, primary index
        public event Action<CaptureState, string>? HostStatusChanged;
        private readonly FileReceiver _fileReceiver = new();
        public ViewerSession(IFrameDecoder decoder)
        {
            _decoder = decoder;
            _fileReceiver.Completed += p => FileReceived?.Invoke(p);
        }
        public void Start(ISecureChannel channel, ITransport? transport = null)
        {
            _channel = channel; _transport = transport; _running = true;
            _lastRecvTick = _lastSendTick = Environment.TickCount64;
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            new Thread(HeartbeatLoop) { IsBackground = true }.Start();
        }

        private void ReceiveLoop()
        {
            string reason = "closed";
            try
            {
                // Receive returning false ends the loop normally with reason "closed". Events run
                // on this thread, so a slow handler delays the next message and with it the
                // receive tick.
                while (_running && _channel!.Receive(out var type, out var payload))
                {
                    _lastRecvTick = Environment.TickCount64;
                    switch (type)
                    {
                        case MessageType.Hello: RemoteSizeKnown?.Invoke(ReadInt(payload, 0), ReadInt(payload, 4)); break;
                        case MessageType.Frame: FrameReceived?.Invoke(_decoder.Decode(payload)); break;
                        // Host pings are answered here, and every message, Pong included,
                        // refreshes the receive tick above.
                        case MessageType.Ping: Send(MessageType.Pong, Array.Empty<byte>()); break;
                        case MessageType.Pong: break;
                        case MessageType.HostStatus: OnHostStatus(payload); break;
                        case MessageType.FileOffer: _fileReceiver.OnOffer(payload); break;
                        case MessageType.FileChunk: _fileReceiver.OnChunk(payload); break;
                        case MessageType.FileEnd: _fileReceiver.OnEnd(); break;
                        case MessageType.FileSaved: FileSentConfirmed?.Invoke(Encoding.UTF8.GetString(payload)); break;
                        case MessageType.MonitorList: MonitorsKnown?.Invoke(payload[0], payload[1]); break;
                        case MessageType.Disconnect: EndedByHost = true; reason = "the host disconnected this session"; return;
                    }
                }
            }
            catch (Exception ex) { reason = _timedOut ? "timed out" : _running ? ex.GetType().Name : "closed"; }
            finally
            {
                // A timeout reaches this point as an exception from the disposed transport, which
                // the catch above reports as "timed out" instead of the exception name; an exception
                // after a local Stop or Dispose (a disposed decoder, say) is reported as "closed".
                _running = false;
                if (_timedOut) DiagLog.Write("viewer: link went silent — treating the session as dropped");
                Closed?.Invoke(reason);
            }
        }

        private void OnHostStatus(byte[] p)
        {
            if (p.Length < 1) return;
            // Byte 0 is the capture state and the rest is an optional UTF-8 reason; an empty
            // payload is ignored.
            var state = (CaptureState)p[0];
            string reason = p.Length > 1 ? Encoding.UTF8.GetString(p, 1, p.Length - 1) : "";
            HostCapture = state;
            HostStatusChanged?.Invoke(state, reason);
        }

        // Silence IS failure: a dead link must announce itself promptly instead of
        // leaving a dead screen with controls that appear to work.
        private void HeartbeatLoop()
        {
            while (_running)
            {
                Thread.Sleep(500);
                if (!_running) return;
                long now = Environment.TickCount64;
                // For example, with the host silent, pings go out every three seconds. After more
                // than 12,000 ms with no message, the link is declared dead, which lands 12 to
                // 12.5 s after the last message because of the 500 ms polling. Disposing the
                // transport is what unblocks ReceiveLoop.
                if (now - _lastRecvTick > Protocol.PeerTimeoutMs) { _timedOut = true; _running = false; try { _transport?.Dispose(); } catch { } return; }
                if (now - _lastSendTick > Protocol.HeartbeatIntervalMs) Send(MessageType.Ping, Array.Empty<byte>());
            }
        }
        public void SendMouseMove(int nx, int ny) { var b = new byte[8]; WriteInt(b, 0, Math.Clamp(nx, 0, 65535)); WriteInt(b, 4, Math.Clamp(ny, 0, 65535)); Send(MessageType.MouseMove, b); }
        public void SendMouseButton(int button, bool down) => Send(MessageType.MouseButton, new[] { (byte)button, (byte)(down ? 1 : 0) });
        public void SendMouseWheel(int delta) { var b = new byte[4]; WriteInt(b, 0, delta); Send(MessageType.MouseWheel, b); }
        /// <summary>
        /// vk goes low byte first, so 0x0141 becomes 41 01, followed by 1 for down or 0 for up.
        /// </summary>
        public void SendKey(ushort vk, bool down) => Send(MessageType.Key, new[] { (byte)(vk & 0xFF), (byte)(vk >> 8), (byte)(down ? 1 : 0) });
        public void SelectMonitor(int index) => Send(MessageType.SelectMonitor, new[] { (byte)index });
        public void SetQuality(int level)
        {
            DiagLog.Write($"viewer: sending SetQuality {level} (channel={_channel != null})");
            Send(MessageType.SetQuality, new[] { (byte)Math.Clamp(level, 0, 2) });
        }

        /// <summary>Send a local file to the host. Runs on its own thread.</summary>
        public void SendFile(string path)
        {
            var ch = _channel; if (ch == null) return;
            // The channel is captured at call time and the transfer runs on its own thread. Its
            // errors are dropped, so a failed transfer raises no event.
            new Thread(() => { try { FileTransfer.Send(ch, path, null); } catch { } }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Exceptions are swallowed so input calls never throw. A failed send leaves _lastSendTick
        /// unchanged, so the heartbeat keeps trying to ping.
        /// </summary>
        private void Send(MessageType t, byte[] p) { try { _channel?.Send(t, p); _lastSendTick = Environment.TickCount64; } catch { } }
        private static int ReadInt(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));
        private static void WriteInt(byte[] b, int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);
        /// <summary>
        /// Stop only clears the flag, and each thread notices on its next pass. ReceiveLoop notices
        /// only after its next message or the end of the stream.
        /// </summary>
        public void Stop() => _running = false;
        public void Dispose() { Stop(); _fileReceiver.Abort(); _decoder.Dispose(); }
    }
}
