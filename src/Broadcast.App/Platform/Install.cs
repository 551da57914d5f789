using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Broadcast.Core;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;

namespace Broadcast.App.Platform;

/// <summary>Registry work the installer runs as the user: starting with Windows and the sign-in
/// link handler.</summary>
internal static class Install
{
    public const string Scheme = "broadcast-recorder";

    /// <summary>The sign-in links: drops any app-lifecycle protocol registration for this binary and
    /// writes a URL-protocol handler under the user's own classes. Best-effort throughout.</summary>
    public static void RegisterLinks()
    {
        // Drop any app-lifecycle protocol registration first so the registry handler written below
        // is the one that handles the scheme. It is ignored when there is none to remove.
        try { ActivationRegistrationManager.UnregisterForProtocolActivation(Scheme, Environment.ProcessPath); }
        catch (Exception) { }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)!;
            key.SetValue("", "URL:Broadcast Home Recorder");
            // An empty "URL Protocol" value is what marks this key as a URL protocol handler.
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", "\"" + Path.Combine(AppContext.BaseDirectory, "Assets", "Broadcast.ico") + "\"");
            using var command = key.CreateSubKey(@"shell\open\command")!;
            // Both parts are quoted so that paths with spaces, and links containing spaces, arrive
            // as single arguments.
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception) { }
    }

    /// <summary>The installer's post-install hook: turns on starting with Windows and registers the links.</summary>
    public static void Installed()
    {
        // Each step has its own try, so a failed run entry still lets the links register.
        try { WindowsSystem.WriteStartWithWindows(true); }
        catch (Exception) { }
        RegisterLinks();
    }

    /// <summary>The uninstaller's undo: removes the links, the run entry, the stored sign-in and saved
    /// locations. Best-effort throughout.</summary>
    public static void Uninstall()
    {
        // Passing false means an absent key is not treated as an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Scheme, false); }
        catch (Exception) { }
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // A missing Run key gives null here. A missing value is ignored because of false.
            run?.DeleteValue("Broadcast Home Recorder", false);
        }
        catch (Exception) { }
        try { new CredentialManagerStore().Delete(); }
        catch (Exception) { }
        // Every removal below is tried on its own, so one failure leaves the rest to run.
        var state = EngineLocation.DefaultStateDir();
        try { Directory.Delete(Path.Combine(state, "Saved"), true); } catch (Exception) { }
        foreach (var file in new[] { "saved.json", "saved-removes.json", "saved.key" })
            try { File.Delete(Path.Combine(state, file)); } catch (Exception) { }
    }

    /// <summary>The key/value pairs in the config.json beside the app. Values that are not strings are null.</summary>
    public static Dictionary<string, string?> ConfigValues()
    {
        var result = new Dictionary<string, string?>();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root)
                foreach (var (key, node) in root)
                    result[key] = node is not null && node.GetValueKind() == JsonValueKind.String ? (string?)node! : null;
        }
        catch (Exception) { }
        // A missing or malformed file gives an empty dictionary.
        return result;
    }
}

/// <summary>One rolling log file, moved aside to a .1 file once it passes 1 MB.</summary>
internal sealed class AppLog(string stateDir)
{
    /// <summary>
    /// The limit is in bytes, a decimal megabyte.
    /// </summary>
    private const long Limit = 1_000_000;
    private readonly string file = Path.Combine(stateDir, "app.log");
    private readonly Lock gate = new();

    public void Write(string line)
    {
        // Writers in this process are serialised so a rotation cannot race an append.
        using var _ = gate.EnterScope();
        try
        {
            // The folder is recreated on every write in case it was removed while running.
            Directory.CreateDirectory(stateDir);
            var info = new FileInfo(file);
            // The size is checked before appending, so the file can pass the limit by one line.
            // Only one old file is kept, and the move overwrites the previous .1.
            if (info.Exists && info.Length > Limit)
                File.Move(file, file + ".1", overwrite: true);
            File.AppendAllText(file, $"{DateTimeOffset.Now:O} {line}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}

/// <summary>Appends an exception's details to crash.log in the recorder's state folder.</summary>
internal static class Crash
{
    /// <summary>Exceptions swallowed at runtime boundaries leave this trail instead of vanishing.</summary>
    public static void Write(string where, Exception e, string? message = null)
    {
        try
        {
            // The folder is resolved on each call, so logging depends on no earlier setup.
            var dir = Broadcast.Core.EngineLocation.DefaultStateDir();
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"{DateTimeOffset.Now:O} [{where}] {message}{Environment.NewLine}{e}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
