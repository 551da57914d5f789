namespace Broadcast.Core;

/// <summary>
/// Small leaf collaborators the design kept inline in the screens. Still
/// pseudo-code; the C# implementation may decompose further.
/// </summary>
public sealed record NetworkState(
    bool Online = true,
    // Windows says "cost is fixed": a phone hotspot, or pay-per-GB Wi-Fi.
    // Nothing automatically big goes through such a connection.
    bool Metered = false);
