using FreeTv.Core.Data;

namespace FreeTv.Core.Browse;

/// Channels within one country that all share a single category — a genre row
/// like "Sports · United States" feeding the Browse page's category sections.
public sealed record CategoryGroup(
    string Id,
    string Name,
    IReadOnlyList<CatalogChannel> Channels)
{
    /// Channel count — the number rendered on the tile's meta line.
    public int Count => Channels.Count;

    /// Distinct country codes among the member channels. Global-catalog
    /// categories (e.g. "Showing Animal World") are used by channels from many
    /// countries, so <see cref="Count"/> alone would misreport how many shows a
    /// tile covers.
    /// A single-country category gives 1 here for any channel count.
    public int CountryCount => Channels.Select(c => c.Country).Distinct(StringComparer.Ordinal).Count();
}
