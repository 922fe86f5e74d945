/*
 * Declares a byte-array Protect and Unprotect pair for stored secrets.
 */
namespace PriraLia.Core;

/// <summary>Protects secrets at rest.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
