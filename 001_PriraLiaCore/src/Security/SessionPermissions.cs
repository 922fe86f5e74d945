using System;

namespace PriraLia.Core.Security;

/// <summary>
/// What a client is allowed to do once the host has let it in.
/// </summary>
[Flags]
public enum SessionPermissions : uint
{
    None = 0,
    /// <summary>Screen capture.</summary>
    View = 1 << 0,
    /// <summary>Act on behalf of the remote user — inject keyboard and mouse.</summary>
    Control = 1 << 1,
    /// <summary>Set this machine's clipboard.</summary>
    Clipboard = 1 << 2,
    /// <summary>Get files onto this machine (push).</summary>
    FileTransfer = 1 << 3,

    Default = View | Control,
}
