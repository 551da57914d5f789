/*
 * Keeps one device credential as JSON in the Windows Credential Manager under a fixed target, with
 * the credential's email as the user name. Load returns null when nothing is stored, the secret is
 * empty or the JSON doesn't parse, so a damaged entry reads as signed out.
 */
using System.Text.Json;
using Broadcast.Core;
using Meziantou.Framework.Win32;

namespace Broadcast.App.Platform;

/// <summary>The device credential in the Windows Credential Manager, for this user only.</summary>
internal sealed class CredentialManagerStore : ICredentialStore
{
    private const string Target = "Broadcast Home Recorder";

    public DeviceCredential? Load()
    {
        var saved = CredentialManager.ReadCredential(Target);
        if (saved?.Password is not { Length: > 0 } secret) return null;
        try { return JsonSerializer.Deserialize<DeviceCredential>(secret, Json.Options); }
        catch (JsonException) { return null; }
    }

    public void Save(DeviceCredential credential) =>
        CredentialManager.WriteCredential(Target, credential.Email, JsonSerializer.Serialize(credential, Json.Options),
            CredentialPersistence.LocalMachine);

    public void Delete() => CredentialManager.TryDeleteCredential(Target);
}
