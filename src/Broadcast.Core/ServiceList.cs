namespace Broadcast.Core;

/// <summary>
/// One service in the list, with how it stands to the library.
/// </summary>
public sealed record ServiceRow(ServiceId Service, ServiceRow.Kind Status, bool SignsInHere = false)
{
    public enum Kind { Connected, Connect, Reconnect, ComingSoon, Free, Checking }
    /// <summary>
    /// Only ComingSoon, Free and Connect carry a line, and the first two need a price line to have
    /// one. The flag is true only for the Free line.
    /// </summary>
    public (string, bool)? Detail => Status switch
    {
        Kind.ComingSoon => Service.PriceLine is { } t ? (t, false) : null,
        Kind.Free       => ("Ready to record", true),
        Kind.Connect    => Service.PriceLine is { } r ? (r, false) : null,
        _               => null,
    };

    /// <summary>
    /// Reconnect gets the smallest number and Connect the next; ComingSoon and Checking share the
    /// largest.
    /// </summary>
    internal static int Rank(Kind k) => k switch
    {
        Kind.Reconnect => 0,
        Kind.Connect   => 1,
        Kind.Connected => 2,
        Kind.Free      => 3,
        _              => 4,
    };

    public const string FreeFootnote = "Free with ads and ready to record. Nothing to sign in to.";
}

/// <summary>
/// The services, laid out in groups: the ones signed into, the free ones,
/// the ones to add, and the library's own.
/// </summary>
public sealed record ServiceList(
    IReadOnlyList<ServiceRow> Connected,
    IReadOnlyList<ServiceRow> Free,
    IReadOnlyList<ServiceRow> Add,
    IReadOnlyList<ServiceRow> Yours)
{
    public static readonly ServiceList Empty = new(Array.Empty<ServiceRow>(), Array.Empty<ServiceRow>(), Array.Empty<ServiceRow>(), Array.Empty<ServiceRow>());
    /// <summary>The connected, free and addable rows, in that order.</summary>
    public IReadOnlyList<ServiceRow> All => Connected.Concat(Free).Concat(Add).ToArray();
    /// <summary>The same lists narrowed to the query.</summary>
    public ServiceList Matching(string query)
    {
        // Searchable drops case, spaces and punctuation. A query of only spaces or punctuation
        // ends up empty and leaves every group unfiltered.
        var q = Searchable(query);
        if (q.Length == 0) return this;
        return new ServiceList(
            Connected.Where(r => Searchable(r.Service.Name).Contains(q) || Searchable(r.Service.Raw ?? "").Contains(q)).ToArray(),
            Free.Where(r => Searchable(r.Service.Name).Contains(q) || Searchable(r.Service.Raw ?? "").Contains(q)).ToArray(),
            Add.Where(r => Searchable(r.Service.Name).Contains(q) || Searchable(r.Service.Raw ?? "").Contains(q)).ToArray(),
            Yours.Where(r => Searchable(r.Service.Name).Contains(q) || Searchable(r.Service.Raw ?? "").Contains(q)).ToArray());
    }

    /// <summary>
    /// The "+" becomes "plus" before non-alphanumerics are removed, so "Disney+" and "disney plus"
    /// both match as "disneyplus". Reversing the order would strip the "+" first.
    /// </summary>
    private static string Searchable(string text) =>
        new(text.ToLowerInvariant().Replace("+", "plus").Where(char.IsLetterOrDigit).ToArray());
}
