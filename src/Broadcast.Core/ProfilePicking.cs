namespace Broadcast.Core;

/// <summary>The step both connect flows run through, so Windows and Linux cannot disagree about
/// when the picker appears or what the primary button says.</summary>
public sealed record ConnectFlow
{
    public ServiceId Service { get; }
    public ConnectOrigin Origin { get; }
    public IReadOnlyList<ServiceProfile> Profiles { get; }
    public ConnectStage Stage { get; init; }
    public string? Chosen { get; init; }
    public bool Saving { get; init; }
    public string? Error { get; init; }

    public ConnectFlow(ServiceId service, ConnectOrigin origin,
        IReadOnlyList<ServiceProfile> profiles, string? preselected)
    {
        Service = service;
        Origin = origin;
        // A null list is treated as empty, which ends in Done with nothing chosen.
        Profiles = profiles ?? Array.Empty<ServiceProfile>();
        var unlocked = Profiles.Where(p => !p.Locked).ToList();
        Stage = unlocked.Count > 1 ? ConnectStage.ChooseProfile : ConnectStage.Done;
        // A preselected name is kept only if it exactly matches an unlocked profile. Otherwise the
        // first non-kids unlocked profile is used, falling back to the first unlocked one. For
        // example, with A (kids), B, C (locked) and C preselected, B is chosen.
        Chosen = unlocked.Count == 0 ? null
            : preselected is not null && unlocked.Any(p => p.Name == preselected)
                ? preselected
                : (unlocked.FirstOrDefault(p => !p.Kids) ?? unlocked[0]).Name;
    }
}
