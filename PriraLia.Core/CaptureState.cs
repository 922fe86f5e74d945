/*
 * Defines the capture health states and an optional interface a screen source can implement.
 * Through it the host can learn which state applies, plus a text detail for display.
 */
namespace PriraLia.Core;

/// <summary>
/// What the host's screen capture can actually see right now, so the control
/// view does not mistake a stale picture for a live one.
/// </summary>
public enum CaptureState : byte
{
    /// <summary>Capturing the real desktop.</summary>
    Active,
    /// <summary>The interactive desktop is not capturable: LockWorkStation / Win+L,
    /// UAC prompt, Ctrl+Alt+Del.</summary>
    SecureDesktop,
    /// <summary>Capture is failing for some other reason.</summary>
    Unavailable,
}

/// <summary>
/// Optional interface an <see cref="IScreenSource"/> may implement so the host
/// can report capture health to the controller.
/// </summary>
public interface ICaptureHealth
{
    /// <summary>
    /// The enum is byte-backed, and its zero value is Active.
    /// </summary>
    CaptureState State { get; }
    /// <summary>Human-readable detail for the banner.</summary>
    string Detail { get; }
}
