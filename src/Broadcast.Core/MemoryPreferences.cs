namespace Broadcast.Core;

/// <summary>
/// Preferences that live only for this run. Keeping awake, waking to record
/// and notifying are on from the first launch.
/// </summary>
public sealed class MemoryPreferences : IPreferences
{
    public bool KeepAwake { get; set; } = true;
    public bool WakeToRecord { get; set; } = true;
    public bool NotifyWhenReady { get; set; } = true;
    public PanelTab PanelTab { get; set; }
    public bool KeepOpenShown { get; set; }
    /// <summary>
    /// Starts empty, so no service counts as ever signed in until a caller assigns a set.
    /// </summary>
    public IReadOnlySet<ServiceId> EverSignedIn { get; set; } = new HashSet<ServiceId>();
}
