/*
 * Builds the newline-terminated JSON requests the host sends to the engine, finds the Node runtime
 * and helper script that run the engine, and runs that engine as a child process that trades lines
 * over its standard streams. Find prefers an engine installed under the app directory and falls
 * back to paths named by environment variables. ChildTransport.Start launches Node with the helper
 * script, passes each stdout line through a LineBuffer to onLine, and reports the exit code
 * through onExit. Send writes request lines under a lock. Close stops any further sends, ends
 * stdin, and gives the child three seconds to exit before killing it and disposing the process.
 */
using System.Diagnostics;
using System.Text;

namespace Broadcast.Core;

/// <summary>Bounds of the recorder window, used to position a platform's sign-in window beside it.</summary>
public sealed record EngineWindowBounds(int Left, int Top, int Width, int Height);

public sealed record DeviceCredential(string Token, string RecorderId, string Email);

/// <summary>The messages the host sends to the engine, each ending in a single line feed.</summary>
public static class EngineRequest
{
    /// <summary>
    /// Compact JSON escapes any newline inside a string, so the appended line feed is the only one
    /// and each message stays on a single line.
    /// </summary>
    static string Line(System.Text.Json.Nodes.JsonObject o) => o.ToJsonString() + "\n";

    /// <summary>
    /// Names other than the two listed ones, including a null hold, map to an empty string.
    /// </summary>
    static string HoldName(EngineHold? hold) => hold switch
    {
        EngineHold.CoolingDown => "cooling_down",
        EngineHold.LowPower => "low_power",
        _ => "",
    };

    /// <summary>
    /// A null credential sends JSON null for both token and recorderId. The credential's Email is
    /// never sent.
    /// </summary>
    public static string Token(DeviceCredential? c) => Line(new()
        { ["type"] = "token", ["token"] = c?.Token, ["recorderId"] = c?.RecorderId });

    public static string Check(int id) => Line(new() { ["type"] = "check", ["id"] = id });

    /// <summary>
    /// If window is null, the message carries "window": null instead of a bounds object.
    /// </summary>
    public static string SignIn(int id, ServiceId service, EngineWindowBounds window) => Line(new()
    {
        ["type"] = "sign_in",
        ["id"] = id,
        ["service"] = service.Raw,
        ["window"] = window is { } w ? new System.Text.Json.Nodes.JsonObject
            { ["left"] = w.Left, ["top"] = w.Top, ["width"] = w.Width, ["height"] = w.Height } : null,
    });

    public static string CancelSignIn() => Line(new() { ["type"] = "cancel_sign_in" });
    public static string ConfirmSignIn() => Line(new() { ["type"] = "confirm_sign_in" });

    public static string ChooseProfile(int id, ServiceId service, string name) =>
        Line(new() { ["type"] = "choose_profile", ["id"] = id, ["service"] = service.Raw, ["name"] = name });

    public static string SignOut(int id) => Line(new() { ["type"] = "sign_out", ["id"] = id });
    public static string Disconnect(int id, ServiceId service) =>
        Line(new() { ["type"] = "disconnect", ["id"] = id, ["service"] = service.Raw });

    /// <summary>
    /// A null Hold is sent as JSON null, not as the empty string that HoldName returns.
    /// </summary>
    public static string Conditions(EngineConditions conditions) => Line(new()
    {
        ["type"] = "conditions",
        ["hold"] = conditions.Hold is { } h ? HoldName(h) : null,
        ["abort"] = conditions.Abort,
        ["uploads"] = conditions.Uploads,
    });

    public static string Sleep(int id) => Line(new() { ["type"] = "sleep", ["id"] = id });
    public static string Wake(int id) => Line(new() { ["type"] = "wake", ["id"] = id });
    public static string State() => Line(new() { ["type"] = "state" });
    public static string Quit() => Line(new() { ["type"] = "quit" });
}

/// <summary>A <see cref="EngineClient"/> failure the host showed as a plain message. <see cref="Refused"/> singles
/// out refusals the user caused by dismissing a window, which the host keeps out of its error log.</summary>
public sealed class EngineFailure(string message, bool refused = false) : Exception(message)
{
    /// <summary>
    /// Set only through the constructor and false by default, so a failure counts as a refusal only
    /// when the caller says so.
    /// </summary>
    public bool Refused { get; } = refused;
}

/// <summary>Where the native host finds its engine, separated from the child process so it can be tested.</summary>
public sealed record EngineLocation(string Node, string Helper, string StateDir, string? ToolsDir)
{
    /// <summary>
    /// The env delegate can be replaced so tests can supply variables. HOME_RECORDER_DIR wins when
    /// it is non-empty. Otherwise the folder is "Broadcast Home Recorder" under LOCALAPPDATA, or
    /// under the system's local app data folder when LOCALAPPDATA is empty or unset.
    /// </summary>
    public static string DefaultStateDir(Func<string, string?>? env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        return env("HOME_RECORDER_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(env("LOCALAPPDATA") is { Length: > 0 } local ? local
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Broadcast Home Recorder");
    }

    /// <summary>
    /// The installed layout wins only when both node.exe and helper.js exist, and it also sets
    /// ToolsDir so engine/bin is put on the child's PATH. The fallback needs both variables to be
    /// non-empty and both files to exist, and it leaves ToolsDir null. Returns null when neither
    /// case holds.
    /// </summary>
    public static EngineLocation? Find(string appDir,
        Func<string, string?>? env = null, Func<string, bool>? exists = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        exists ??= File.Exists;
        var stateDir = DefaultStateDir(env);
        var installedTools = Path.Combine(appDir, "engine", "bin");
        var installedNode = Path.Combine(installedTools, "node.exe");
        var installedHelper = Path.Combine(appDir, "engine", "app", "dist", "helper.js");
        if (exists(installedNode) && exists(installedHelper))
            return new EngineLocation(installedNode, installedHelper, stateDir, installedTools);
        if (env("BROADCAST_NODE") is { Length: > 0 } node
            && env("BROADCAST_ENGINE_HELPER") is { Length: > 0 } helper
            && exists(node) && exists(helper))
            return new EngineLocation(node, helper, stateDir, null);
        return null;
    }
}

/// <summary>Splits incoming text into newline-terminated lines. An unterminated remainder longer than a million
/// characters is discarded rather than kept.</summary>
public sealed class LineBuffer
{
    readonly StringBuilder pending = new();
    readonly object gate = new();

    /// <summary>
    /// Example: if "ab" is pending and the chunk is "c\r\nde", this returns ["abc"] and keeps "de"
    /// for the next call. The lock keeps concurrent callers from mixing up the pending text.
    /// </summary>
    public IReadOnlyList<string> Append(string chunk)
    {
        lock (gate)
        {
            pending.Append(chunk);
            var lines = new List<string>();
            var text = pending.ToString();
            var start = 0;
            int newline;
            while ((newline = text.IndexOf('\n', start)) >= 0)
            {
                // TrimEnd strips every trailing carriage return, so both CRLF and LF line ends
                // give the same line.
                lines.Add(text[start..newline].TrimEnd('\r'));
                start = newline + 1;
            }
            pending.Clear();
            if (text.Length - start <= 1_000_000)
                pending.Append(text, start, text.Length - start);
            return lines;
        }
    }
}

/// <summary>The engine running as a Node child process.</summary>
public sealed class ChildTransport : IEngineTransport
{
    readonly Process process;
    bool closed;
    readonly object gate = new();

    /// <summary>
    /// Private, so Start is the only way to get an instance, and only after the process has
    /// started.
    /// </summary>
    ChildTransport(Process process) => this.process = process;

    public static ChildTransport? Start(EngineLocation location, Uri apiUrl,
        Action<string> onLine, Action<int> onExit)
    {
        // UTF8Encoding(false) writes no byte-order mark, which would otherwise come before the
        // first JSON line on stdin.
        var startInfo = new ProcessStartInfo(location.Node)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        startInfo.ArgumentList.Add(location.Helper);
        // The trailing slash is trimmed, so the engine receives the base URL without a closing
        // slash.
        startInfo.Environment["HOME_RECORDER_API_URL"] = apiUrl.ToString().TrimEnd('/');
        startInfo.Environment["HOME_RECORDER_DIR"] = location.StateDir;
        startInfo.Environment["NODE_ENV"] = "production";
        startInfo.Environment["NODE_COMPILE_CACHE"] = Path.Combine(location.StateDir, "node-cache");
        // Putting the bundled tools directory first on PATH makes the engine find the bundled
        // binaries before any system copies.
        if (location.ToolsDir is { } tools)
            startInfo.Environment["PATH"] = tools + Path.PathSeparator
                + Environment.GetEnvironmentVariable("PATH");

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var lines = new LineBuffer();
        var channel = new ChildTransport(process);

        // Handlers are attached before Start so no output or exit event is missed.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // Data arrives without its line terminator, so the line feed is added back for
            // LineBuffer to split. Null Data marks the end of the stream.
            foreach (var line in lines.Append(e.Data + "\n")) onLine(line);
        };
        // Reading stderr and throwing it away still drains the pipe, so the child cannot block on
        // a full stderr buffer.
        process.ErrorDataReceived += (_, _) => { /* the child's commentary is collected nowhere */ };
        process.Exited += (_, _) =>
        {
            int code;
            // ExitCode can throw InvalidOperationException, and in that case the exit is reported
            // as -1.
            try { code = process.ExitCode; } catch (InvalidOperationException) { code = -1; }
            onExit(code);
        };

        try
        {
            // Whether Start returns false or throws one of the listed errors, the process is
            // disposed and the caller gets null.
            if (!process.Start())
            {
                process.Dispose();
                return null;
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException)
        {
            process.Dispose();
            return null;
        }

        // Asynchronous reading can only begin after the process has started.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return channel;
    }

    /// <summary>
    /// Becomes a no-op after Close. Write errors are swallowed, and Flush makes sure the child gets
    /// each line as soon as it is sent.
    /// </summary>
    public void Send(string line)
    {
        lock (gate)
        {
            if (closed) return;
            try
            {
                process.StandardInput.Write(line);
                process.StandardInput.Flush();
            }
            catch (Exception error) when (error is IOException or InvalidOperationException)
            {
                /* The child exited; its exit is reported separately. */
            }
        }
    }

    /// <summary>
    /// The closed flag makes repeated calls harmless. Closing stdin gives the child end-of-file,
    /// which is its cue to exit.
    /// </summary>
    public void Close()
    {
        lock (gate)
        {
            if (closed) return;
            closed = true;
            try { process.StandardInput.Close(); }
            catch (Exception error) when (error is IOException or InvalidOperationException) { }
        }
        // This runs in the background, so Close returns without waiting. If the child has not
        // exited after three seconds, its whole process tree is killed, and the process is
        // disposed in every case.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            }
            finally { process.Dispose(); }
        });
    }
}
