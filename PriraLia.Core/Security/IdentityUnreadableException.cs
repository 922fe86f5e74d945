namespace PriraLia.Core.Security;

/// <summary>
/// An identity key file exists but could not be read. The file is left as it was; the caller must
/// fail closed rather than come up with a fresh identity.
/// </summary>
public sealed class IdentityUnreadableException(string path, Exception inner)
    : Exception($"The identity key at {path} could not be read: {inner.Message}", inner)
{
    public string Path { get; } = path;
}
