/*
 * Runs RelayServer in-process and checks two things. First, that a host registered through
 * RelayHostListener and a viewer dialing through RelayTransport are bridged, so a complete
 * handshake and messages pass through. Second, how unknown and malformed IDs fail.
 */
using System.Net;
using PriraLia.Core;
using PriraLia.Core.Security;
using PriraLia.Stubs.Relay;

namespace PriraLia.Tests;

public class RelayTests
{
    static RelayServer StartRelay()
    {
        // Port 0 lets the OS choose a free port, read back through Port. Run loops on a background
        // thread until the using disposes the server.
        var server = new RelayServer(IPAddress.Loopback, 0);
        new Thread(server.Run) { IsBackground = true }.Start();
        return server;
    }

    [Fact]
    public async Task RelayJoinsViewerAndHost_ForTheHandshakeAndMessages()
    {
        using var relay = StartRelay();
        using var hostIdentity = TestUtil.NewIdentity();
        using var registration = new RelayHostListener("localhost", relay.Port, hostIdentity.DeviceId);
        var hostSide = Task.Run(() =>
        {
            var transport = registration.Accept();
            return Handshake.Accept(transport, hostIdentity, KnownDevices.Load(Path.Combine(TestUtil.TempDir(), "k")),
                new PinGate(5, Path.Combine(TestUtil.TempDir(), "g")), "77", _ => ConsentDecision.Allow(SessionPermissions.View), out _);
        });

        // The lower-case ID still finds the host, because the ID is normalized before the lookup,
        // as the next test's error text shows.
        using var viewerTransport = RelayTransport.Connect("localhost", relay.Port, hostIdentity.DeviceId.ToLowerInvariant());
        using var viewer = Handshake.Connect(viewerTransport, TestUtil.NewIdentity(), hostIdentity.DeviceId, "77", out var host);
        using var hostChannel = await hostSide;
        Assert.Equal(SessionPermissions.View, host.Permissions);
        viewer.Send(MessageType.Key, [65, 0, 1]);
        Assert.True(hostChannel.Receive(out var t1, out _));
        Assert.Equal(MessageType.Key, t1);
        hostChannel.Send(MessageType.Frame, [9]);
        Assert.True(viewer.Receive(out var t2, out var p2));
        Assert.Equal((MessageType.Frame, 9), (t2, p2[0]));
    }

    [Fact]
    public void Connect_FailsForUnknownIdsAndNonIds()
    {
        using var relay = StartRelay();
        var unknown = Assert.Throws<IOException>(() => RelayTransport.Connect("localhost", relay.Port, "AAAA-BBBB-CCCC"));
        // The server puts the ID it received into this message. That ID has no dashes, so
        // RelayTransport normalized it before asking.
        Assert.Equal("No host is registered as AAAABBBBCCCC", unknown.Message);
        var notAnId = Assert.Throws<IOException>(() => RelayTransport.Connect("localhost", relay.Port, "192.168.0.1"));
        // RelayServer has no such message, so a non-ID is refused before the server is asked.
        Assert.StartsWith("Not a valid device ID", notAnId.Message);
    }
}
