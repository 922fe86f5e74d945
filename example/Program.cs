// The short example of Core: a host that serves the folder stand-in desktop over direct TCP and,
// when a relay server is given, through the rendezvous relay too.
// Usage: <folder> [port] [pin] [relay host:port]
using PriraLia.Core;
using PriraLia.Core.Security;
using PriraLia.Stubs.Desktop;

// Runs a host that parses its arguments, loads or creates the machine identity, and accepts
// viewers over TCP and, when a relay is given, over the relay as well. Each accepted transport is
// served on its own background thread, which runs the handshake and then a host session over a
// desktop read from the image folder. The identity, the known-device list and one PinGate are
// shared by all connections, so failed PIN attempts count across them.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <folder of monitor images> [port] [pin] [relay host:port]");
    return 2;
}
string folder = args[0];
int port = args.Length > 1 ? int.Parse(args[1]) : Protocol.DefaultPort;
// An empty third argument counts as no PIN at all.
string? pin = args.Length > 2 && args[2].Length > 0 ? args[2] : null;
string? relay = args.Length > 3 ? args[3] : null;

using var identity = IdentityKeyStore.LoadOrCreate(MachinePaths.Identity);
Console.WriteLine($"Device ID:   {identity.DeviceId}");
Console.WriteLine($"Fingerprint: {identity.Fingerprint}");
File.WriteAllText(MachinePaths.DeviceId, identity.DeviceId);
var known = KnownDevices.Load();
// There is one gate for the whole process, so opening a new connection does not reset the failure
// count.
var gate = new PinGate();

using var listener = new TcpTransportListener(port);
Console.WriteLine($"Listening on port {port}" + (pin is null ? " (no PIN)" : ""));
if (relay is not null)
{
    int colon = relay.LastIndexOf(':');
    var relayListener = new RelayHostListener(relay[..colon], int.Parse(relay[(colon + 1)..]), identity.DeviceId);
    Console.WriteLine($"Registered {identity.DeviceId} with the relay at {relay}");
    new Thread(() =>
    {
        while (relayListener.Accept() is { } relayed)
            new Thread(() => Serve(relayed, "the relay")) { IsBackground = true }.Start();
        Console.WriteLine("The relay's control link closed");
    }) { IsBackground = true }.Start();
}
// When Accept returns null the loop ends and the program exits with code 0, because background
// serve threads do not keep the process alive.
while (listener.Accept(out var remote) is { } transport)
    new Thread(() => Serve(transport, remote?.ToString() ?? "?")) { IsBackground = true }.Start();
return 0;

void Serve(ITransport transport, string from)
{
    try
    {
        SecureChannel channel;
        PeerInfo viewer;
        // A failed handshake is logged and ends only this connection, and the finally below still
        // disposes the transport.
        try { channel = Handshake.Accept(transport, identity, known, gate, pin, Consent, out viewer); }
        catch (Exception ex) { Console.WriteLine($"Handshake with {from} failed: {ex.Message}"); return; }
        using (channel)
        {
            Console.WriteLine($"Session started: {viewer.DeviceId} from {from}");
            var desktop = new FolderDesktop(folder);
            using var session = new HostSession(desktop, new JpegFrameEncoder(), desktop);
            session.FileReceived += p => Console.WriteLine("File received: " + p);
            session.Run(channel);
            Console.WriteLine($"Session ended: {viewer.DeviceId}");
        }
    }
    catch (Exception ex) { Console.WriteLine($"Session with {from} failed: {ex.Message}"); }
    finally { transport.Dispose(); }
}

static ConsentDecision Consent(PeerInfo viewer)
{
    // Every trust status except Changed is allowed with the default permissions.
    if (viewer.Trust != TrustStatus.Changed) return ConsentDecision.Allow(SessionPermissions.Default);
    Console.WriteLine($"!!! DENIED {viewer.DeviceId}: its key is not the one pinned for it (fingerprint {viewer.Fingerprint}) — a reinstall or an impersonation");
    return ConsentDecision.Deny;
}
