/*
 * Runs the full handshake between a host and a viewer over loopback TCP, and checks both the keyed
 * channel and each way a handshake can be refused. Shake runs the host's Handshake.Accept on a
 * pool task and the viewer's Handshake.Connect on the calling thread. It catches each side's
 * exception into a result tuple, so a test can assert on both sides of a refused handshake.
 */
using PriraLia.Core;
using PriraLia.Core.Security;

namespace PriraLia.Tests;

public class HandshakeTests
{
    /// <summary>
    /// Bundles the host's settings. Tests change Pin, Consent, the gate file and the known-devices
    /// store between shakes.
    /// </summary>
    sealed class Host
    {
        public IdentityKeyStore Identity = TestUtil.NewIdentity();
        public KnownDevices Known = KnownDevices.Load(Path.Combine(TestUtil.TempDir(), "known.dat"));
        public string GatePath = Path.Combine(TestUtil.TempDir(), "pin-gate.txt");
        /// <summary>
        /// Each read makes a new PinGate over the same file, so failures recorded through one
        /// instance are what the next handshake's gate sees.
        /// </summary>
        public PinGate Gate => new(5, GatePath);
        public string? Pin = "4321";
        public Func<PeerInfo, ConsentDecision> Consent = _ => ConsentDecision.Allow(SessionPermissions.Default);
    }

    /// One handshake over loopback TCP: the host side's result or error, then the viewer's.
    static ((SecureChannel? Channel, PeerInfo? Peer, Exception? Error) Host, (SecureChannel? Channel, PeerInfo? Peer, Exception? Error) Viewer)
        Shake(Host host, IdentityKeyStore viewer, string? pin, string? expectedDeviceId = null)
    {
        int port = TestUtil.FreePort();
        using var listener = new TcpTransportListener(port);
        var hostSide = Task.Run(() =>
        {
            var transport = listener.Accept(out _);
            // On a refusal, each side disposes its own transport and returns the exception in
            // place of a channel.
            try { return ((SecureChannel?)Handshake.Accept(transport, host.Identity, host.Known, host.Gate, host.Pin, host.Consent, out var p), (PeerInfo?)p, (Exception?)null); }
            catch (Exception ex) { transport.Dispose(); return (null, null, ex); }
        });
        var t = DirectTcpTransport.Connect("localhost", port);
        (SecureChannel?, PeerInfo?, Exception?) viewerSide;
        try { viewerSide = (Handshake.Connect(t, viewer, expectedDeviceId, pin, out var p), p, null); }
        catch (Exception ex) { t.Dispose(); viewerSide = (null, null, ex); }
        // Result blocks until the host side has also finished.
        return (hostSide.Result, viewerSide);
    }

    [Fact]
    public void Handshake_KeysAChannelBothWays()
    {
        var host = new Host();
        using var viewer = TestUtil.NewIdentity();
        var (h, v) = Shake(host, viewer, "4321", host.Identity.DeviceId);
        Assert.Null(h.Error);
        Assert.Null(v.Error);
        Assert.Equal(viewer.DeviceId, h.Peer!.DeviceId);
        // On first contact the viewer's key is New to the host.
        Assert.Equal(TrustStatus.New, h.Peer.Trust);
        Assert.Equal(host.Identity.DeviceId, v.Peer!.DeviceId);
        Assert.Equal(SessionPermissions.Default, v.Peer.Permissions);
        v.Channel!.Send(MessageType.Frame, [1, 2]);
        Assert.True(h.Channel!.Receive(out var t1, out var p1));
        Assert.Equal((MessageType.Frame, 2), (t1, p1.Length));
        h.Channel.Send(MessageType.Ping, []);
        Assert.True(v.Channel.Receive(out var t2, out _));
        Assert.Equal(MessageType.Ping, t2);
        // A successful handshake leaves the viewer's key pinned in the host's store.
        Assert.Equal(TrustStatus.Known, host.Known.Check(viewer.DeviceId, viewer.PublicKey));
    }

    [Fact]
    public void Refusals_ReachTheViewerWithTheirReason()
    {
        var host = new Host();
        using var viewer = TestUtil.NewIdentity();

        // A wrong PIN: refused on both sides, one failure counted.
        var (h, v) = Shake(host, viewer, "0000");
        Assert.Equal("Wrong PIN", Assert.IsType<HandshakeException>(h.Error).Message);
        Assert.Equal("Wrong PIN", Assert.IsType<HandshakeException>(v.Error).Message);
        // The gate file now records one failure.
        Assert.StartsWith("fails=1;", File.ReadAllText(host.GatePath));

        // A locked gate refuses even the right PIN.
        for (int i = 0; i < 4; i++) host.Gate.RecordFailure();
        (h, v) = Shake(host, viewer, "4321");
        Assert.StartsWith("Too many wrong PINs", Assert.IsType<HandshakeException>(v.Error).Message);
        Assert.NotNull(h.Error);

        // Consent denied.
        host.Gate.RecordSuccess();
        host.Consent = _ => ConsentDecision.Deny;
        (h, v) = Shake(host, viewer, "4321");
        Assert.Equal("The host declined the connection", Assert.IsType<HandshakeException>(v.Error).Message);

        // A device whose pinned key changed reaches consent as Changed.
        host.Known.Remember(viewer.DeviceId, [1, 2, 3]);
        PeerInfo? seen = null;
        host.Consent = p => { seen = p; return ConsentDecision.Allow(SessionPermissions.View); };
        (h, v) = Shake(host, viewer, "4321");
        Assert.Equal(TrustStatus.Changed, seen!.Trust);

        // A dial by device ID refuses a host with another key.
        using var other = TestUtil.NewIdentity();
        (h, v) = Shake(host, viewer, "4321", other.DeviceId);
        Assert.IsType<HandshakeException>(v.Error);
        Assert.Null(v.Channel);
    }
}
