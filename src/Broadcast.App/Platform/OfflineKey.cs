using System.Net.Http;
using System.Security.Cryptography;
using Broadcast.Core;

namespace Broadcast.App.Platform;

/// <summary>The saved copies' library: its files in Saved, its store in saved.json, sealed with a
/// 256-bit key made once and kept in saved.key, protected for this Windows user.</summary>
internal static class OfflineKey
{
    public static OfflineLibrary Library(string stateDir, HttpClient http, Action<string> log)
    {
        // The key is read or made first. Any failure throws to the caller, which then runs without
        // saved copies.
        var sealer = new AesGcmSealer(Key(stateDir, log));
        var saver = new OfflineSaver(Path.Combine(stateDir, "Saved"), http, sealer);
        return new OfflineLibrary(saver, new OfflineStore(Path.Combine(stateDir, "saved.json")));
    }

    /// <summary>The key, unprotected; a key that can't be read throws rather than being replaced,
    /// which would leave every saved copy unreadable.</summary>
    private static byte[] Key(string stateDir, Action<string> log)
    {
        var file = Path.Combine(stateDir, "saved.key");
        // An existing file that can't be unprotected, for example under another user, throws.
        if (File.Exists(file))
            return ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        // 32 bytes is the 256-bit key.
        var key = RandomNumberGenerator.GetBytes(32);
        // The state directory may not exist yet on a first run.
        Directory.CreateDirectory(stateDir);
        // Only the DPAPI-protected form ever reaches disk.
        File.WriteAllBytes(file, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        log("saved: new key");
        return key;
    }
}
