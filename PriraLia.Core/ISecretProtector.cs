/*
 * Declares a byte-array Protect and Unprotect pair for stored secrets.
 */
namespace PriraLia.Core;

/// <summary>
/// At-rest protection for secrets such as the identity key and the pinned-device store.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);

    /// <summary>
    /// Must reverse Protect. Callers treat any exception as an unreadable store.
    /// </summary>
    byte[] Unprotect(byte[] data);
}
