/*
 * Viewer and host each open outbound TCP connections to a rendezvous server and trade small opcode
 * frames until the server answers Ready. After that the socket is handed over as an ordinary
 * session stream. The viewer sends Connect with its canonical device ID and gets Ready or Error
 * back on the same socket. The host registers once over a control socket; for each Incoming notice
 * it dials a fresh data socket, sends Accept with the name it was given, and waits for Ready.
 * Every frame goes through RelayProtocol, which length-prefixes and bounds each message.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;

namespace PriraLia.Core;

/// <summary>
/// A PC Far session carried through the rendezvous relay. Unlike a direct TCP
/// connection, both machines dial OUTWARD to a public rendezvous server; the server then joins
/// their two sockets byte-for-byte. From there the stream is identical to a direct one, so the
/// handshake, encryption and everything above it are unchanged — the relay sees only
/// ciphertext. This fits deployments where the host has no public IP or cannot open a port.
/// </summary>
public sealed class RelayTransport : ITransport
{
    private readonly TcpClient _client;
    public Stream Stream { get; }

    /// <summary>
    /// Both callers reach this constructor only after Ready, so Stream carries nothing but session
    /// bytes. NoDelay turns off Nagle batching so small input messages are not held back.
    /// </summary>
    private RelayTransport(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        NetTuning.TuneSession(_client.Client);
        Stream = client.GetStream();
    }

    /// <summary>Viewer side: ask the relay for the machine registered under a code and wait for
    /// it to bridge the two of us. Throws if the code is unknown or the host doesn't answer.</summary>
    public static RelayTransport Connect(string serverHost, int serverPort, string deviceId)
    {
        var client = new TcpClient();
        client.Connect(serverHost, serverPort);
        var s = client.GetStream();

        // The device ID is canonicalised before it goes out, so a lookup made in another
        // format still finds the host.
        var canonical = Security.IdentityKeyStore.NormalizeDeviceId(deviceId) ?? throw new IOException("Not a valid device ID: " + deviceId);
        RelayProtocol.Write(s, RelayProtocol.Connect, System.Text.Encoding.UTF8.GetBytes(canonical));
        var (op, body) = RelayProtocol.Read(s);
        // An Error body is the server's UTF-8 message and becomes the exception text. The socket
        // is closed before throwing, so a failed lookup does not leave it open.
        if (op == RelayProtocol.Error) { client.Close(); throw new IOException(Str(body)); }
        if (op != RelayProtocol.Ready) { client.Close(); throw new IOException("Unexpected relay response"); }
        return new RelayTransport(client);
    }

    /// <summary>A channel whose READY handshake already happened (used by the host once the
    /// facing rendezvous directions have been spliced).</summary>
    internal static RelayTransport FromReadyChannel(TcpClient client) => new(client);

    public void Dispose() { try { _client.Close(); } catch { } }
    private static string Str(byte[] b) => System.Text.Encoding.UTF8.GetString(b);
}

/// <summary>
/// Host side: keeps ONE long-lived control connection to the relay, holding a registered
/// rendezvous code. When a viewer connects using that code, the relay tells this host over the
/// control channel; the host dials back and the two are joined. Returning one RelayTransport per
/// incoming viewer keeps the host's accept loop unchanged.
/// </summary>
public sealed class RelayHostListener : IDisposable
{
    private readonly string _serverHost;
    private readonly int _serverPort;
    private readonly TcpClient _control;
    private readonly Stream _controlStream;

    public RelayHostListener(string serverHost, int serverPort, string deviceId)
    {
        _serverHost = serverHost;
        _serverPort = serverPort;
        _control = new TcpClient();
        _control.Connect(serverHost, serverPort);
        _control.NoDelay = true;
        NetTuning.TuneControl(_control.Client);
        _controlStream = _control.GetStream();

        var canonical = Security.IdentityKeyStore.NormalizeDeviceId(deviceId) ?? throw new IOException("Not a valid device ID: " + deviceId);
        // Registration must succeed before the object exists: any reply other than Ok throws from
        // the constructor, with the body text when there is one.
        RelayProtocol.Write(_controlStream, RelayProtocol.Register, System.Text.Encoding.UTF8.GetBytes(canonical));
        var (op, body) = RelayProtocol.Read(_controlStream);
        if (op != RelayProtocol.Ok)
            throw new IOException("Rendezvous registration failed: " + (body.Length > 0 ? System.Text.Encoding.UTF8.GetString(body) : "unexpected response"));
    }

    /// <summary>Blocks until a viewer has paired with this device and the bridge is live. Returns
    /// a <see cref="RelayTransport"/> indistinguishable from a direct connection.</summary>
    public RelayTransport Accept()
    {
        // A failed read on the control channel returns null instead of throwing, so the caller's
        // accept loop must treat null as the end of listening.
        while (true)
        {
            (byte op, byte[] body) msg;
            try { msg = RelayProtocol.Read(_controlStream); }
            catch { return null!; }   // control link gone

            // "A viewer wants to connect. Open a data channel and tell me its name."
            if (msg.op != RelayProtocol.Incoming) continue;
            // The Incoming body is echoed back unchanged in the Accept frame on the new data
            // socket.
            var name = System.Text.Encoding.UTF8.GetString(msg.body);

            TcpClient? data = null;
            NetworkStream? ds;
            try
            {
                data = new TcpClient();
                data.Connect(_serverHost, _serverPort);
                data.NoDelay = true;
                ds = data.GetStream();
                RelayProtocol.Write(ds, RelayProtocol.Accept, System.Text.Encoding.UTF8.GetBytes(name));
                var (op, _) = RelayProtocol.Read(ds);
                // A non-Ready reply or any connection error drops only this attempt. The loop goes
                // back to waiting on the control channel, which stays registered.
                if (op != RelayProtocol.Ready) { data.Close(); continue; }
            }
            catch { continue; }   // this attempt failed — a later one may succeed
            return RelayTransport.FromReadyChannel(data!);
        }
    }

    public void Dispose() { try { _control.Close(); } catch { } }
}

/// <summary>Relay wire format: a one-byte opcode followed by a 32-bit little-endian length
/// and that many bytes.</summary>
internal static class RelayProtocol
{
    public const byte Register = 1, Connect = 2, Accept = 3;
    public const byte Ok = 10, Error = 11, Incoming = 12, Ready = 13;

    public static void Write(Stream s, byte op, byte[] arg)
    {
        // The header is byte 0 for the opcode and bytes 1–4 for the body length, little-endian.
        // For example, Connect with a 12-byte body writes 02 0C 00 00 00 and then the 12 bytes.
        var header = new byte[5];
        header[0] = op;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), arg.Length);
        // Locking on the stream keeps one frame's header and body together when several threads
        // write to the same stream.
        lock (s)
        {
            s.Write(header, 0, 5);
            if (arg.Length > 0) s.Write(arg, 0, arg.Length);
        }
    }

    public static (byte op, byte[] body) Read(Stream s)
    {
        var header = ReadExact(s, 5);
        int len = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        // Negative lengths and lengths above 1 << 20 (1,048,576 bytes) are rejected before any
        // allocation, so a corrupt header cannot request a huge buffer.
        if (len < 0 || len > 1 << 20) throw new IOException("Bad relay frame length");
        return (header[0], len > 0 ? ReadExact(s, len) : Array.Empty<byte>());
    }

    private static byte[] ReadExact(Stream s, int count)
    {
        var buf = new byte[count];
        int got = 0;
        // Stream.Read may return fewer bytes than asked, so this loops until count is filled. A
        // zero return means the peer closed mid-frame.
        while (got < count)
        {
            int read = s.Read(buf, got, count - got);
            if (read <= 0) throw new IOException("Relay connection closed");
            got += read;
        }
        return buf;
    }
}
