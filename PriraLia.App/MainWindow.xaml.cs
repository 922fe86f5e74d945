// PriraLia.App — the dial window. A device ID is dialled through the relay server named in
// MachinePaths.Config (a "relay=host:port" line); anything else is an address, "host" or
// "host:port", dialled directly.
using System.IO;
using System.Windows;
using PriraLia.Core;
using PriraLia.Core.Security;

namespace PriraLia.App;

public partial class MainWindow : Window
{
    /// <summary>One live session with what carries it.</summary>
    public sealed class SessionBundle
    {
        public required ViewerSession Session { get; init; }
        public required ISecureChannel Channel { get; init; }
        public required ITransport Transport { get; init; }
    }

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Turns off the button for the whole attempt. Dialling and the handshake run on a thread-pool
    /// thread so the UI stays responsive. Any failure shows its message on the status line, and
    /// finally turns the button back on.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        string target = TargetBox.Text.Trim(), pin = PinBox.Password;
        ConnectButton.IsEnabled = false;
        StatusText.Text = "Connecting to " + target + " …";
        try
        {
            var bundle = await Task.Run(() => Open(target, pin));
            // The window gets a closure that reopens the same target with the same PIN, and it
            // uses that closure to reconnect. The window is built before Start so its handlers are
            // wired before the session raises any event.
            var window = new RemoteSessionWindow(bundle, target, () => Open(target, pin));
            bundle.Session.Start(bundle.Channel, bundle.Transport);
            window.Show();
            StatusText.Text = "Connected to " + target;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { ConnectButton.IsEnabled = true; }
    }

    /// <summary>Dials the target, runs the handshake and makes the viewer half of the session,
    /// not yet started. Throws with a message for the status line.</summary>
    private static SessionBundle Open(string target, string pin)
    {
        // A target that passes the device-ID check is dialled through the relay. Anything else is
        // treated as an address.
        string? deviceId = IdentityKeyStore.IsDeviceId(target) ? target : null;
        ITransport transport;
        if (deviceId is not null)
        {
            var relay = ConfiguredRelay()
                ?? throw new InvalidOperationException($"No relay server is set: add a line relay=host:port to {MachinePaths.Config}");
            transport = RelayTransport.Connect(relay.Host, relay.Port, deviceId);
        }
        else
        {
            var (host, port) = SplitHostPort(target);
            transport = DirectTcpTransport.Connect(host, port);
        }
        try
        {
            using var identity = IdentityKeyStore.LoadOrCreate();
            var channel = Handshake.Connect(transport, identity, deviceId, pin, out _);
            return new SessionBundle { Session = new ViewerSession(new JpegFrameDecoder()), Channel = channel, Transport = transport };
        }
        catch
        {
            // If loading the identity or the handshake throws, the transport opened above is
            // closed before the error is passed on, so a failed attempt leaves no connection open.
            transport.Dispose();
            throw;
        }
    }

    private static (string Host, int Port)? ConfiguredRelay()
    {
        // A missing file gives null, and Open turns that into an error naming the file. The first
        // trimmed line that starts with "relay=", in any letter case, is used, and later lines are
        // ignored.
        if (!File.Exists(MachinePaths.Config)) return null;
        foreach (var line in File.ReadAllLines(MachinePaths.Config))
            if (line.Trim().StartsWith("relay=", StringComparison.OrdinalIgnoreCase))
                return SplitHostPort(line.Trim()["relay=".Length..]);
        return null;
    }

    private static (string Host, int Port) SplitHostPort(string text)
    {
        // For example, "example.org:5900" gives port 5900 and "example.org" gives
        // Protocol.DefaultPort. Text with more than one colon, such as "::1", is kept whole with
        // the default port. "host:abc" and "host:" both throw.
        int colon = text.LastIndexOf(':');
        if (colon < 0 || text.IndexOf(':') != colon) return (text, Protocol.DefaultPort);
        return int.TryParse(text[(colon + 1)..], out int port)
            ? (text[..colon], port)
            : throw new FormatException($"\"{text[(colon + 1)..]}\" is not a port number");
    }
}
