namespace Broadcast.Core;

/// <summary>
/// Watches the battery level while recording on the charger: if it keeps
/// falling, the charger isn't keeping up (see <see cref="LidRules.PowerWarning"/>).
/// </summary>
public sealed class PowerDrainWatch
{
    /// <summary>Percentage points the battery must fall before it counts as draining.</summary>
    public const int Drop = 3;

    /// <summary>
    /// How much recent battery history to keep for <see cref="Sample"/> to
    /// compare against — short enough that a genuinely-just-started drain
    /// is reflected right away rather than waiting out a long window.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How often an unchanged battery level is added again — battery
    /// percentages only move slowly, and this keeps the list small. A
    /// changed level is always added.
    /// </summary>
    static readonly TimeSpan Spacing = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Samples are appended in time order, so the last entry is always the newest.
    /// </summary>
    readonly List<(DateTimeOffset At, int Percent)> samples = new();

    /// <summary>The recorded samples still inside <see cref="Window"/>.</summary>
    public IReadOnlyList<(DateTimeOffset At, int Percent)> Samples => samples;

    /// <summary>
    /// Clears recorded battery-level history.
    /// </summary>
    public void Reset() => samples.Clear();

    /// <summary>
    /// Feeds one observation and returns whether the battery has fallen by
    /// at least <see cref="Drop"/>% within <see cref="Window"/> while
    /// recording on the charger. Not recording, running on battery, or an
    /// unknown level resets the history.
    /// </summary>
    public bool Sample(DateTimeOffset now, int? percent, bool onAC, bool recording)
    {
        // Any break in recording, charging or a known level drops history. A drain is then only
        // measured over one unbroken stretch.
        if (!recording || !onAC || percent is null)
        {
            Reset();
            return false;
        }

        // Old samples are pruned before comparing, so the baseline is at most 30 minutes old.
        samples.RemoveAll(s => now - s.At > Window);
        // An unchanged level is added again at most every 20 seconds.
        if (samples.Count == 0 || now - samples[^1].At >= Spacing || samples[^1].Percent != percent)
            samples.Add((now, (int)percent));

        // The drop is measured from the highest level in the window. A peak of 80 with 77 now is a
        // drop of 3, so it counts.
        return samples.Count > 0 && samples.Max(s => s.Percent) - percent >= Drop;
    }
}
