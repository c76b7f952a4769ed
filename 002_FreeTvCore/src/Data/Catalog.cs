namespace FreeTv.Core.Data;

/// <summary>
/// A catalogue entry: a channel with its names, categories, logo and stream URLs.
/// </summary>
public sealed record CatalogChannel(string Id, string Name, string Country, IReadOnlyList<string> AltNames, IReadOnlyList<string> Categories, Uri? Logo, IReadOnlyList<string> StreamUrls)
{
    /// <summary>True if at least one stream is not in the failed-URL set.</summary>
    public bool HasWorkingStream(IReadOnlySet<string> failedUrls)
    {
        ArgumentNullException.ThrowIfNull(failedUrls);

        // A channel with no stream URLs has no working stream. URL comparison follows the comparer
        // of the set passed in.
        return StreamUrls.Any(url => !failedUrls.Contains(url));
    }
}

/// <summary>
/// The catalogue: its channels plus display names for countries and categories.
/// </summary>
public sealed record Catalog(IReadOnlyList<CatalogChannel> Channels, IReadOnlyDictionary<string, string> CountryNames, IReadOnlyDictionary<string, string> CategoryNames, int LanguageCount)
{
    /// <summary>
    /// Shared instance with no channels, no names and a language count of zero.
    /// </summary>
    public static Catalog Empty { get; } = new([], new Dictionary<string, string>(StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.Ordinal), 0);

    /// <summary>Display name for a country code, falling back to the code itself when no name is known.</summary>
    public string CountryName(string code) => CountryNames.GetValueOrDefault(code, code);

    /// <summary>Display name for a category id, falling back to the raw id when no name is known.</summary>
    public string CategoryName(string id) => CategoryNames.GetValueOrDefault(id, id);
}
