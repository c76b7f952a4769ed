using System.Globalization;
using FreeTv.Core.Data;

namespace FreeTv.Core.Browse;

/// <summary>
/// Builds the home's shelves and the browse pages from the catalogue. The catalogue is searched
/// locally, so every list here is a view over <see cref="Catalog.Channels"/> in its order, and the
/// <c>show</c> predicate (the viewer's "hide dead channels") applies to each of them.
/// </summary>
public static class CatalogBrowser
{
    /// <summary>A country with at most this many channels shown has hidden gems.</summary>
    private const int HiddenGemCountrySize = 5;

    public static IReadOnlyList<Shelf> Home(
        Catalog catalog, IReadOnlyList<string> favourites, IReadOnlyList<string> recent, Func<CatalogChannel, bool> show)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var shown = catalog.Channels.Where(show).ToList();
        var shelves = new List<Shelf>();

        var favouriteChannels = ByIds(shown, favourites);
        if (favouriteChannels.Count > 0)
            shelves.Add(new ChannelShelf("Favourites", Count(favouriteChannels.Count), favouriteChannels, new PageQuery(PageKind.Favourites)));

        var recentChannels = ByIds(shown, recent);
        if (recentChannels.Count > 0)
            shelves.Add(new ChannelShelf("Recently watched", "Newest first", recentChannels));

        var countries = CountryGroups(catalog, shown);
        shelves.Add(new CountryShelf(
            "Countries",
            string.Create(CultureInfo.CurrentCulture,
                $"{Count(shown.Count)} from {countries.Count:N0} countries in {catalog.LanguageCount:N0} languages"),
            [.. countries.OrderByDescending(g => g.Count).ThenBy(g => g.Name, StringComparer.CurrentCulture)]));

        var categories = GroupBy(shown, c => c.Categories)
            .Select(g => new CategoryGroup(g.Key, catalog.CategoryName(g.Key), g.Channels))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Name, StringComparer.CurrentCulture)
            .ToList();
        shelves.Add(new CategoryShelf("Categories", string.Create(CultureInfo.CurrentCulture, $"{categories.Count:N0} kinds of channel"), categories));

        var gems = HiddenGems(countries, shown);
        shelves.Add(new ChannelShelf("Hidden gems", "From countries with few channels", gems, new PageQuery(PageKind.HiddenGems)));
        return shelves;
    }

    public static Page Page(Catalog catalog, PageQuery query, IReadOnlyList<string> favourites, Func<CatalogChannel, bool> show)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(query);
        var shown = catalog.Channels.Where(show).ToList();

        switch (query.Kind)
        {
            case PageKind.Country:
            {
                var channels = shown.Where(c => c.Country == query.Value).ToList();
                return new(catalog.CountryName(query.Value), Chips(channels, c => c.Categories, catalog.CategoryName));
            }
            case PageKind.Category:
            {
                var channels = shown.Where(c => c.Categories.Contains(query.Value, StringComparer.Ordinal)).ToList();
                return new(catalog.CategoryName(query.Value), Chips(channels, CountryOf, catalog.CountryName));
            }
            case PageKind.HiddenGems:
                return new("Hidden gems", Chips(HiddenGems(CountryGroups(catalog, shown), shown), CountryOf, catalog.CountryName));
            case PageKind.Search:
            {
                var text = query.Value.Trim();
                var channels = shown
                    .Where(c => c.AltNames.Prepend(c.Name).Any(name => name.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
                    .ToList();
                return new("Search: " + text, Chips(channels, CountryOf, catalog.CountryName));
            }
            case PageKind.Favourites:
                return new("Favourites", [new Chip("All", ByIds(shown, favourites))]);
            default:
                throw new ArgumentOutOfRangeException(nameof(query), query.Kind, "Unknown page kind.");
        }
    }

    /// <summary>The channels of <paramref name="ids"/> in that order; ids not shown are left out.</summary>
    private static List<CatalogChannel> ByIds(List<CatalogChannel> shown, IReadOnlyList<string> ids)
    {
        var byId = shown.ToDictionary(c => c.Id, StringComparer.Ordinal);
        return [.. ids.Select(id => byId.GetValueOrDefault(id)).OfType<CatalogChannel>()];
    }

    /// <summary>Channels without a country stay out of country groups.</summary>
    private static List<CountryGroup> CountryGroups(Catalog catalog, List<CatalogChannel> shown) =>
        [.. GroupBy(shown, CountryOf).Select(g => new CountryGroup(g.Key, catalog.CountryName(g.Key), g.Channels))];

    private static List<CatalogChannel> HiddenGems(List<CountryGroup> countries, List<CatalogChannel> shown)
    {
        var small = countries
            .Where(g => g.Count <= HiddenGemCountrySize)
            .Select(g => g.Code)
            .ToHashSet(StringComparer.Ordinal);
        return [.. shown.Where(c => c.Country is not null && small.Contains(c.Country))];
    }

    private static IEnumerable<string> CountryOf(CatalogChannel channel) =>
        channel.Country is null ? [] : [channel.Country];

    /// <summary>The channels under each of their keys, in the channels' order; a channel can stand under several.</summary>
    private static IEnumerable<(string Key, List<CatalogChannel> Channels)> GroupBy(
        IEnumerable<CatalogChannel> channels, Func<CatalogChannel, IEnumerable<string>> keys) =>
        channels
            .SelectMany(keys, (channel, key) => (channel, key))
            .GroupBy(p => p.key, StringComparer.Ordinal)
            .Select(g => (g.Key, g.Select(p => p.channel).ToList()));

    /// <summary>"All", then one chip a key, by name.</summary>
    private static List<Chip> Chips(List<CatalogChannel> channels, Func<CatalogChannel, IEnumerable<string>> keys, Func<string, string> name) =>
        [
            new Chip("All", channels),
            .. GroupBy(channels, keys)
                .Select(g => new Chip(name(g.Key), g.Channels))
                .OrderBy(c => c.Label, StringComparer.CurrentCulture),
        ];

    private static string Count(int count) =>
        count == 1 ? "1 channel" : string.Create(CultureInfo.CurrentCulture, $"{count:N0} channels");
}
