/*
 * Tests CatalogBrowser's Home shelves and Page chips against a fixed in-memory catalogue of nine
 * channels. Alive, passed as the show predicate, treats m2 as dead. Every channel has one stream
 * at streams.example under its own id and no logo, and "w" has no country. The final 3 in the
 * catalogue is the language count the country shelf's subtitle reports.
 */
using FreeTv.Core.Browse;
using FreeTv.Core.Data;

namespace FreeTv.Tests;

public sealed class BrowseTests
{
    private static CatalogChannel Channel(string id, string name, string? country, params string[] categories) =>
        new(id, name, country!, [], categories, null, ["https://streams.example/" + id]);

    /// <summary>Six US channels, two Mexican ones (one dead), one without a country.</summary>
    private static readonly Catalog Catalog = new(
        [
            Channel("m1", "Canal Uno", "MX", "news") with { AltNames = ["Uno MX"] },
            Channel("m2", "Muerto", "MX", "news"),
            Channel("u1", "US 1", "US", "news"),
            Channel("u2", "US 2", "US", "news", "sports"),
            Channel("u3", "US 3", "US", "movies"),
            Channel("u4", "US 4", "US", "movies"),
            Channel("u5", "US 5", "US", "movies"),
            Channel("u6", "US 6", "US", "movies"),
            Channel("w", "World", null, "sports"),
        ],
        new Dictionary<string, string> { ["US"] = "United States", ["MX"] = "Mexico" },
        new Dictionary<string, string> { ["news"] = "News", ["movies"] = "Movies", ["sports"] = "Sports" },
        3);

    private static bool Alive(CatalogChannel channel) => channel.Id != "m2";

    private static string[] Ids(IEnumerable<CatalogChannel> channels) => [.. channels.Select(c => c.Id)];

    [Fact]
    public void Home_has_the_viewers_shelves_then_countries_categories_and_hidden_gems()
    {
        // "gone" is in no channel, so it is left out; the favourites keep the order they are given
        // in.
        var shelves = CatalogBrowser.Home(Catalog, ["m1", "u3", "gone"], ["u2"], Alive);

        Assert.Equal(["Favourites", "Recently watched", "Countries", "Categories", "Hidden gems"], shelves.Select(s => s.Title));
        var favourites = Assert.IsType<ChannelShelf>(shelves[0]);
        Assert.Equal(["m1", "u3"], Ids(favourites.Channels));
        Assert.Equal(new PageQuery(PageKind.Favourites), favourites.SeeAll);
        Assert.Equal(["u2"], Ids(Assert.IsType<ChannelShelf>(shelves[1]).Channels));
        var countries = Assert.IsType<CountryShelf>(shelves[2]);
        // Mexico counts one channel because the predicate hides m2.
        Assert.Equal([("US", 6), ("MX", 1)], countries.Countries.Select(c => (c.Code, c.Count)));
        // Eight of nine channels are shown once m2 is hidden; "w" counts as a channel but adds no
        // country.
        Assert.Equal("8 channels from 2 countries in 3 languages", countries.Subtitle);
        var categories = Assert.IsType<CategoryShelf>(shelves[3]).Categories;
        // Expected largest first: movies 4 (u3–u6), news 3 (m1, u1, u2, with m2 hidden), sports 2
        // (u2, w).
        Assert.Equal([("movies", 4), ("news", 3), ("sports", 2)], categories.Select(c => (c.Id, c.Count)));
        Assert.Equal(2, categories[2].CountryCount);
        var gems = Assert.IsType<ChannelShelf>(shelves[4]);
        Assert.Equal(["m1"], Ids(gems.Channels));
        Assert.Equal(new PageQuery(PageKind.HiddenGems), gems.SeeAll);

        // With no favourites and no recent channels, those two shelves are left out.
        Assert.Equal(["Countries", "Categories", "Hidden gems"], CatalogBrowser.Home(Catalog, [], [], Alive).Select(s => s.Title));
    }

    [Fact]
    public void Each_page_kind_has_its_title_and_chips()
    {
        // u3 and m1 are passed as favourites, in that order.
        Page Open(PageKind kind, string value = "") => CatalogBrowser.Page(Catalog, new PageQuery(kind, value), ["u3", "m1"], Alive);
        static (string, string[])[] Chips(Page page) => [.. page.Chips.Select(c => (c.Label, Ids(c.Channels)))];

        var country = Open(PageKind.Country, "US");
        Assert.Equal("United States", country.Title);
        Assert.Equal([("All", ["u1", "u2", "u3", "u4", "u5", "u6"]), ("Movies", ["u3", "u4", "u5", "u6"]), ("News", ["u1", "u2"]), ("Sports", ["u2"])], Chips(country));
        var category = Open(PageKind.Category, "sports");
        Assert.Equal("Sports", category.Title);
        // "w" has no country, so it appears only under "All".
        Assert.Equal([("All", ["u2", "w"]), ("United States", ["u2"])], Chips(category));
        Assert.Equal([("All", ["m1"]), ("Mexico", ["m1"])], Chips(Open(PageKind.HiddenGems)));
        // The padded, lower-case text is expected to match m1's alternative name "Uno MX".
        Assert.Equal([("All", ["m1"]), ("Mexico", ["m1"])], Chips(Open(PageKind.Search, " uno mx ")));
        // Favourites keep the order they were given in and get no chip other than "All".
        Assert.Equal([("All", ["u3", "m1"])], Chips(Open(PageKind.Favourites)));
        // Nothing found keeps the "All" chip, empty.
        Assert.Equal([("All", Array.Empty<string>())], Chips(Open(PageKind.Search, "zzz")));
    }

    [Fact]
    public void The_predicate_leaves_a_dead_channel_out_of_every_list()
    {
        // m2 is both favourite and recent, so every shelf that could hold it is offered it.
        string[] favourites = ["m2"];
        // Every page kind, each with a value that would select m2: its country, its category and
        // its name.
        var pages = Enum.GetValues<PageKind>()
            .Select(kind => new PageQuery(kind, kind switch { PageKind.Country => "MX", PageKind.Category => "news", PageKind.Search => "muerto", _ => "" }))
            .ToList();
        IEnumerable<CatalogChannel> Everything(Func<CatalogChannel, bool> show) =>
            CatalogBrowser.Home(Catalog, favourites, favourites, show)
                .SelectMany(s => s switch
                {
                    ChannelShelf c => c.Channels,
                    CountryShelf c => c.Countries.SelectMany(g => g.Channels),
                    CategoryShelf c => c.Categories.SelectMany(g => g.Channels),
                    _ => [],
                })
                .Concat(pages.SelectMany(q => CatalogBrowser.Page(Catalog, q, favourites, show).Chips.SelectMany(c => c.Channels)));

        Assert.Contains("m2", Ids(Everything(_ => true)));
        // Showing everything puts m2 somewhere; Alive keeps it out of every shelf and page.
        Assert.DoesNotContain("m2", Ids(Everything(Alive)));
    }
}
