/*
 * Defines trust states and a flags enum of session permissions. The flags combine bitwise, and
 * Default grants View and Control but not Clipboard or FileTransfer.
 */
namespace PriraLia.Core.Security;

public enum TrustStatus { New, Known, Changed }

/// <summary>
/// What a client is allowed to do once the host has let it in.
/// </summary>
[Flags]
public enum SessionPermissions : uint
{
    None         = 0,
    /// <summary>Screen capture.</summary>
    View         = 1 << 0,
    /// <summary>Act on behalf of the remote user — inject keyboard and mouse.</summary>
    Control      = 1 << 1,
    /// <summary>Set this machine's clipboard.</summary>
    Clipboard    = 1 << 2,
    /// <summary>Get files onto this machine (push).</summary>
    FileTransfer = 1 << 3,

    Default      = View | Control,
}
