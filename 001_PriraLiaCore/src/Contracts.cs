using System;
using System.IO;

namespace PriraLia.Core;

/// <summary>
/// One connection's underlying stream.
/// </summary>
public interface ITransport : IDisposable
{
    Stream Stream { get; }
}

/// <summary>
/// The first byte of every message's plaintext.
/// </summary>
public enum MessageType : byte
{
    /// <summary>
    /// These values are the first plaintext byte on the wire. Changing one breaks compatibility
    /// with the peer.
    /// </summary>
    Hello = 0x00,
    Frame = 0x01,
    Disconnect = 0x02,

    MouseMove = 0x10,
    MouseButton = 0x11,
    MouseWheel = 0x12,
    Key = 0x13,

    FileOffer = 0x30,
    FileChunk = 0x31,
    FileEnd = 0x32,
    FileSaved = 0x33,

    MonitorList = 0x40,
    SelectMonitor = 0x41,

    SetQuality = 0x50,
}
