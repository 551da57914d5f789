namespace Broadcast.Core;

/// <summary>A snapshot of the engine: what is recording, what it holds for, who is signed in.</summary>
public sealed record EngineJob
{
    /// <summary>
    /// Empty-string defaults mean a missing field reads as "" rather than null.
    /// </summary>
    public string RecordingId { get; init; } = "";
    public string Title { get; init; } = "";
    public ServiceId Service { get; init; }
    public int? Season { get; init; }
    public int? Episode { get; init; }
    public double StartedAt { get; init; }
    public double? ExpectedRuntimeSeconds { get; init; }
    public bool Live { get; init; }
    public JobProgress? Progress { get; init; }
}

/// <summary>One progress measurement from a running recording.</summary>
public sealed record JobProgress
{
    public double ProgrammeSeconds { get; init; }
    public double? RuntimeSeconds { get; init; }
    public bool Ad { get; init; }
    public double At { get; init; }
}

/// <summary>A change the engine reports as it records. Type decides which fields mean anything.</summary>
public sealed record EngineEvent(
    string Type, string? Outcome = null, string? RecordingId = null,
    string? Title = null, ServiceId? Service = null, string? Step = null,
    int? Pid = null, string? Error = null);

/// <summary>Everything both platforms derive what they show from.</summary>
public sealed record EngineState
{
    public bool Paired { get; init; }
    public bool Busy { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so Services is never null when absent.
    /// </summary>
    public IReadOnlyDictionary<ServiceId, SignInState> Services { get; init; } =
        new Dictionary<ServiceId, SignInState>();
    public EngineJob? Current { get; init; }
    public EngineHold? Hold { get; init; }
    /// <summary>
    /// ChildExited clears Current, Busy and this flag once the recorder is gone.
    /// </summary>
    public bool UploadWaiting { get; init; }
}
