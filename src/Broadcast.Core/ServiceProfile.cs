namespace Broadcast.Core;

/// <summary>
/// One profile on a service account.
/// </summary>
public sealed record ServiceProfile(string Name, bool Kids = false, bool Locked = false);
