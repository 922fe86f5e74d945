/*
 * Defines trust states and a flags enum of session permissions. The flags combine bitwise, and
 * Default grants View and Control but not Clipboard or FileTransfer.
 */
namespace PriraLia.Core.Security;

public enum TrustStatus { New, Known, Changed }

/// <summary>
/// What a controller is allowed to do over a session.
/// </summary>
[Flags]
public enum SessionPermissions : uint
{
    None         = 0,
    View         = 1 << 0,
    Control      = 1 << 1,
    Clipboard    = 1 << 2,
    FileTransfer = 1 << 3,

    Default      = View | Control,
}
