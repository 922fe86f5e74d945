/*
 * Lists the one-byte message type codes, grouped into numeric ranges by purpose, and the
 * heartbeat, timeout and handshake constants both ends share.
 */
namespace PriraLia.Core;

/// <summary>
/// The first byte of every message's plaintext. These values are the first plaintext byte on the
/// wire. Changing one breaks compatibility with the peer.
/// </summary>
public enum MessageType : byte
{
    /// <summary>
    /// Hello is 0, the default value, so a failed SecureChannel.Receive leaves its out type reading
    /// as Hello.
    /// </summary>
    Hello      = 0x00,
    Frame      = 0x01,
    Disconnect = 0x02,
    Ping       = 0x03,
    Pong       = 0x04,
    HostStatus = 0x05,

    // controller -> host (binary payloads)
    MouseMove   = 0x10,
    MouseButton = 0x11,
    MouseWheel  = 0x12,
    Key         = 0x13,

    // chunked file transfer
    FileOffer  = 0x30,
    FileChunk  = 0x31,
    FileEnd    = 0x32,
    FileSaved  = 0x33,

    // host -> controller
    MonitorList = 0x40,

    // controller -> host
    SelectMonitor = 0x41,

    // controller -> host
    SetQuality    = 0x50,
}

/// <summary>Wire constants shared by both ends.</summary>
public static class Protocol
{
    /// <summary>Heartbeat interval.</summary>
    public const int HeartbeatIntervalMs = 3_000;

    /// <summary>No inbound traffic for this long means the link is dead.</summary>
    public const int PeerTimeoutMs = 12_000;

    /// <summary>Socket timeout.</summary>
    public const int SocketTimeoutMs = 20_000;

    /// <summary>How long either side waits for the other to authenticate.</summary>
    public const int HandshakeTimeoutMs = 120_000;

    /// <summary>The TCP port a host listens on for direct connections.</summary>
    public const int DefaultPort = 47420;
}
