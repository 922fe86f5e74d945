/*
 * STAND-IN: this stands in for the public rendezvous server that RelayTransport.Connect (viewer)
 * and RelayHostListener (host) dial; it is not that server. In RelayProtocol's frames:
 *   Register(id) on a control socket: Ok, and the id is held while that socket lives (a later
 *     Register of the same id replaces it).
 *   Connect(id): Error when no host holds the id; else Incoming(name) to that host's control
 *     socket, then a bounded wait for a data socket's Accept(name), Error if none comes.
 *   Accept(name): Ready to that data socket and to the waiting viewer, then bytes are copied both
 *     ways until either side closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PriraLia.Core;

namespace PriraLia.Stubs.Relay;

public sealed class RelayServer : IDisposable
{
    private const int AcceptWaitMs = 15_000;

    private sealed class Pending(TcpClient viewer)
    {
        public readonly TcpClient Viewer = viewer;
        public readonly ManualResetEventSlim Joined = new();
    }

    private readonly TcpListener _listener;
    private readonly Dictionary<string, Stream> _hosts = new();
    private readonly Dictionary<string, Pending> _pending = new();

    public RelayServer(IPAddress address, int port)
    {
        _listener = new TcpListener(address, port);
        _listener.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// Accepts until the server is disposed, each socket on its own thread.
    public void Run()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            new Thread(() => Handle(client)) { IsBackground = true }.Start();
        }
    }

    private void Handle(TcpClient client)
    {
        bool handedOn = false;
        try
        {
            var s = client.GetStream();
            var (op, body) = RelayProtocol.Read(s);
            var arg = Encoding.UTF8.GetString(body);
            switch (op)
            {
                case RelayProtocol.Register: HoldRegistration(s, arg); break;
                case RelayProtocol.Connect: handedOn = Join(client, arg); break;
                case RelayProtocol.Accept: Bridge(client, arg); break;
                default: Error(s, "Unknown request"); break;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        finally { if (!handedOn) client.Close(); }
    }

    private void HoldRegistration(Stream control, string id)
    {
        lock (_hosts) _hosts[id] = control;
        RelayProtocol.Write(control, RelayProtocol.Ok, []);
        try { while (true) RelayProtocol.Read(control); } // the host sends nothing more; this ends when it goes
        finally
        {
            lock (_hosts) if (_hosts.TryGetValue(id, out var held) && held == control) _hosts.Remove(id);
        }
    }

    /// Returns true when the viewer's socket was handed to a bridge.
    private bool Join(TcpClient viewer, string id)
    {
        var s = viewer.GetStream();
        Stream? control;
        lock (_hosts) _hosts.TryGetValue(id, out control);
        if (control is null) { Error(s, $"No host is registered as {id}"); return false; }

        var name = Guid.NewGuid().ToString("N");
        var pending = new Pending(viewer);
        lock (_pending) _pending[name] = pending;
        try { RelayProtocol.Write(control, RelayProtocol.Incoming, Encoding.UTF8.GetBytes(name)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        if (pending.Joined.Wait(AcceptWaitMs)) return true;
        lock (_pending)
        {
            // Accept may have taken it at the last moment: then it is the bridge's.
            if (!_pending.Remove(name)) return true;
        }
        Error(s, $"The host {id} did not answer");
        return false;
    }

    private void Bridge(TcpClient data, string name)
    {
        Pending? pending;
        lock (_pending)
            if (_pending.Remove(name, out pending)) pending.Joined.Set();
        if (pending is null) { Error(data.GetStream(), "No viewer is waiting for " + name); return; }

        using var viewer = pending.Viewer;
        Stream a = data.GetStream(), b = viewer.GetStream();
        RelayProtocol.Write(a, RelayProtocol.Ready, []);
        RelayProtocol.Write(b, RelayProtocol.Ready, []);
        var one = Task.Run(() => Copy(a, b));
        var other = Task.Run(() => Copy(b, a));
        Task.WaitAny(one, other);
        data.Close();
        viewer.Close();
    }

    private static void Copy(Stream from, Stream to)
    {
        try { from.CopyTo(to); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private static void Error(Stream s, string message) => RelayProtocol.Write(s, RelayProtocol.Error, Encoding.UTF8.GetBytes(message));

    public void Dispose() => _listener.Stop();
}
