namespace Broadcast.Core;

/// <summary>The result of a sign-in.</summary>
public sealed record SignInResult(
    string Outcome,
    IReadOnlyList<ServiceProfile>? Profiles = null,
    string? Preselected = null);
