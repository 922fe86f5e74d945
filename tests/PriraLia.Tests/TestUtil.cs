/*
 * Test helpers that create unique temporary directories, a connected pair of loopback TCP streams,
 * a free port number, a fresh identity key store and a pair of SecureChannels with mirrored keys.
 * ChannelPair builds on SocketPair, and NewIdentity on TempDir.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PriraLia.Core;
using PriraLia.Core.Security;

namespace PriraLia.Tests;

/// Tests that replace FileTransfer.SaveFolder run one at a time.
[CollectionDefinition("SaveFolder", DisableParallelization = true)]
public sealed class SaveFolderCollection { }

static class TestUtil
{
    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call names a distinct
        // directory.
        var d = Path.Combine(Path.GetTempPath(), "priralia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// Two ends of one loopback TCP connection.
    public static (NetworkStream A, NetworkStream B) SocketPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Connecting first leaves a pending connection in the listener's backlog, so the blocking
        // accept returns at once on this thread.
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = listener.AcceptTcpClient();
        // Stopping the listener leaves the accepted connection open.
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static IdentityKeyStore NewIdentity() => IdentityKeyStore.LoadOrCreate(Path.Combine(TempDir(), "identity.key"));

    /// Two SecureChannels over a socket pair, each one's send key the other's receive key.
    public static (SecureChannel A, SecureChannel B) ChannelPair()
    {
        var (a, b) = SocketPair();
        byte[] k1 = RandomNumberGenerator.GetBytes(32), k2 = RandomNumberGenerator.GetBytes(32);
        byte[] s1 = [1, 2, 3, 4], s2 = [5, 6, 7, 8];
        // The key and four-byte array pairs are swapped between the two constructors, so each
        // side's first pair is the other side's second.
        return (new SecureChannel(a, k1, s1, k2, s2), new SecureChannel(b, k2, s2, k1, s1));
    }
}
