namespace Broadcast.Core;

/// <summary>One entry of the Recorded list: a movie on its own, or a show with its episodes.</summary>
public abstract record LibraryEntry
{
    public sealed record Movie(LibraryRecording Recording) : LibraryEntry;

    public sealed record Show(string Name, IReadOnlyList<LibraryRecording> Episodes) : LibraryEntry;
}

/// <summary>The library as the panel lists it.</summary>
public static class LibraryRows
{
    /// <summary>A show's recordings under one entry, a movie on its own, in the library's order; at most
    /// <paramref name="cap"/> entries, and whether there are more than are listed.</summary>
    public static (IReadOnlyList<LibraryEntry>, bool) Recorded(IReadOnlyList<LibraryRecording> recordings, bool hasMore, int cap)
    {
        var entries = new List<LibraryEntry>();
        var shows = new Dictionary<string, List<LibraryRecording>>();
        foreach (var recording in recordings)
        {
            // Movies are never grouped, so two recordings of one movie make two entries.
            if (recording.Title.Type == TitleType.Movie) { entries.Add(new LibraryEntry.Movie(recording)); continue; }
            if (shows.TryGetValue(recording.TitleId, out var episodes)) { episodes.Add(recording); continue; }
            // The show entry holds this same list, so episodes found later join an entry already
            // placed where the title first appeared.
            shows[recording.TitleId] = episodes = [recording];
            entries.Add(new LibraryEntry.Show(recording.Title.Name, episodes));
        }
        // The cap counts entries, not recordings. With cap 2 and three entries built, two are
        // returned and the flag is true even when hasMore was false.
        return (entries.Take(cap).ToList(), hasMore || entries.Count > cap);
    }

    /// <summary>The art the library came with, once per title.</summary>
    public static IEnumerable<(string, TitleResponse.ArtInfo)> Art(IReadOnlyList<LibraryRecording> recordings) =>
        recordings
            .Where(r => r.Title.BackdropUrl is not null || r.Title.LogoUrl is not null)
            .DistinctBy(r => r.TitleId)
            .Select(r => (r.TitleId, new TitleResponse.ArtInfo(r.Title.BackdropUrl, r.Title.LogoUrl)));

    /// <summary>When the recording was made; null when the library doesn't say.</summary>
    public static DateTimeOffset? RecordedAt(LibraryRecording recording) =>
        Words.ParseDate(recording.CreatedAt) ?? Words.ParseDate(recording.UpdatedAt);
}

public static partial class ServiceRows
{
    /// <summary>The services the account lets this PC record.</summary>
    public static IReadOnlyList<ServiceId> PCMay(MeResponse? me) => me?.ComputerServices ?? [];
}
