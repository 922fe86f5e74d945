/*
 * Plain data carriers for the security layer: a peer's identity, key and trust after the
 * handshake, the result of a consent prompt, and the exception a failed handshake throws.
 */
using System;
using System.Security.Cryptography;

namespace PriraLia.Core.Security;

public sealed class PeerInfo
{
    public string DeviceId;
    public string Fingerprint;
    public byte[] PublicKey;
    public TrustStatus Trust;
    public SessionPermissions Permissions;
    public bool PostQuantum;
}

public sealed class ConsentDecision
{
    public bool Allowed;
    public SessionPermissions Permissions;
    public static ConsentDecision Deny => new() { Allowed = false };
    public static ConsentDecision Allow(SessionPermissions p) => new() { Allowed = true, Permissions = p };
}

public sealed class HandshakeException : Exception
{
    public HandshakeException(string message) : base(message) { }
}
