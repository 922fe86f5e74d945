using System;
using System.IO;
using System.Net.Sockets;

namespace PriraLia.Core;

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
