using System;
using System.Net.Sockets;

namespace PriraLia.Core;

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
            Try(() => s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5));
            Try(() => s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 4));
        }
        if (timeouts)
        {
            // A send blocking this long means a peer that stopped reading (or a
            // dead path the socket hasn't noticed) — fail, never hang.
            Try(() => s.SendTimeout = Protocol.SocketTimeoutMs);
        }
    }

    private static void Try(Action a) { try { a(); } catch { /* best effort; never block connect on tuning */ } }
}
