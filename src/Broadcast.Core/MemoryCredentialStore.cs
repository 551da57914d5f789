namespace Broadcast.Core;

/// <summary>
/// Holds the credential in memory only.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    DeviceCredential? value;

    public MemoryCredentialStore(DeviceCredential? value = null) => this.value = value;

    public DeviceCredential? Load() => value;

    public void Save(DeviceCredential credential) => value = credential;

    /// <summary>
    /// After Delete, Load returns null until Save stores a credential again.
    /// </summary>
    public void Delete() => value = null;
}
