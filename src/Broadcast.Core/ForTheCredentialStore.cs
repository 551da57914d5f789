using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>Where the device credential lives between runs.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// A null result means no credential is stored to use.
    /// </summary>
    DeviceCredential? Load();
    void Save(DeviceCredential credential);
    void Delete();
}
