using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// A message the engine sends — a line of its JSON protocol, for the app to act on. The wire
/// tag picks the kind; anything unknown comes back from <see cref="Parse"/> as null.
/// </summary>
public abstract record EngineMessage
{
    /// <summary>
    /// Only JSON strings count; a number or bool here yields null rather than its text.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    internal static bool? Bool(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Read as a double so that a value written as 3.0 still counts. Fractions and magnitudes of
    /// int.MaxValue or more give null, so 42.0 gives 42 and 42.5 gives null.
    /// </summary>
    internal static int? Int(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < int.MaxValue
            ? (int)d : null;

    /// <summary>
    /// A null input falls to the discard arm, so callers may pass Str's result straight in.
    /// </summary>
    internal static SignInState? SignIn(string s) => s switch
    {
        "signed_in" => SignInState.SignedIn,
        "needs_sign_in" => SignInState.NeedsSignIn,
        _ => null
    };

    /// <summary>
    /// Null means the line had no array. Entries that are not objects or have a blank name are
    /// dropped, and missing flags read as false.
    /// </summary>
    internal static IReadOnlyList<ServiceProfile>? ProfilesOf(JsonNode? n) =>
        n is not JsonArray a ? null :
        a.OfType<JsonObject>()
         .Where(p => !string.IsNullOrWhiteSpace(Str(p["name"])))
         .Select(p => new ServiceProfile(Str(p["name"])!, Bool(p["kids"]) ?? false, Bool(p["locked"]) ?? false))
         .ToList();

    internal static EngineHold? HoldOf(string s) => s switch
    {
        "cooling_down" => EngineHold.CoolingDown,
        "low_power" => EngineHold.LowPower,
        _ => null
    };

    /// <summary>
    /// Reads one protocol line; null if it is not one of the engine's lines.
    /// </summary>
    public static EngineMessage? Parse(string line)
    {
        JsonObject? o;
        // Malformed text and top-level values that are not objects, such as an array or a bare
        // null, both end as null.
        try { o = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { return null; }
        if (o is null) return null;

        switch (Str(o["type"]))
        {
            case "hello":
                // Non-string entries in supported are skipped, and a missing list becomes empty.
                return new Hello(Str(o["version"]) ?? "",
                    (o["supported"] as JsonArray)?.Select(Str).OfType<string>()
                        .Select(s => new ServiceId(s)).ToList() ?? new List<ServiceId>(),
                    Bool(o["chromeInstalled"]) ?? false);

            case "state":
                var services = new Dictionary<ServiceId, SignInState>();
                if (o["services"] is JsonObject sv)
                    foreach (var (k, v) in sv)
                        if (SignIn(Str(v)!) is { } st) services[new ServiceId(k)] = st;
                EngineJob? current = null;
                if (o["current"] is JsonObject cur)
                    try { current = JsonSerializer.Deserialize<EngineJob>(cur, Json.Options); }
                    catch (JsonException) { }
                return new State(new EngineState
                {
                    Paired = Bool(o["paired"]) ?? false,
                    Busy = Bool(o["busy"]) ?? false,
                    Services = services,
                    Current = current,
                    Hold = HoldOf(Str(o["hold"])!),
                    UploadWaiting = Bool(o["uploadWaiting"]) ?? false,
                });

            case "event":
                // An event without a string type is dropped. Outcome kind and error stay null when
                // outcome is absent.
                if (o["event"] is not JsonObject e || Str(e["type"]) is not { } type) return null;
                var kind = Str((e["outcome"] as JsonObject)?["kind"]);
                return new Event(new EngineEvent(
                    type, kind,
                    Str(e["recordingId"]), Str(e["title"]),
                    Str(e["service"]) is { } svc ? new ServiceId(svc) : null,
                    Str(e["step"]), Int(e["pid"]),
                    Str((e["outcome"] as JsonObject)?["error"])));

            // A reply whose id is missing or not a whole number matches no case and ends as the
            // final null.
            case "reply" when Int(o["id"]) is int rid:
                return new Reply(rid, Bool(o["ok"]) ?? false, Str(o["outcome"]), Str(o["message"]),
                    ProfilesOf(o["profiles"]), Str(o["preselected"]));

            case "log":
                return new Log(Str(o["message"]) ?? "");
        }
        return null;
    }

    // ── the lines ──────────────────────────────────────────────────

    public sealed record Hello(string Version, IReadOnlyList<ServiceId> Supported, bool ChromeInstalled) : EngineMessage;

    /// <summary>The engine's state.</summary>
    public sealed record State(EngineState Value) : EngineMessage;

    public sealed record Event(EngineEvent Value) : EngineMessage;

    /// <summary>Answer to a request, by its id. Optional fields are null when the line omits them.</summary>
    public sealed record Reply(
        int Id, bool Ok, string? Outcome, string? Message,
        IReadOnlyList<ServiceProfile>? Profiles = null, string? Preselected = null) : EngineMessage;

    public sealed record Log(string Text) : EngineMessage;
}

/// <summary>
/// What the engine knows that can stop it uploading. <see cref="Hold"/> is null when the
/// engine said nothing about it.
/// </summary>
public sealed record EngineConditions(EngineHold? Hold = null, bool Abort = false, bool Uploads = true);
