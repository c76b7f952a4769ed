/*
 * Tests how the catalogue is synced from a fake API into FreeTvDatabase and how ChannelRepository
 * reads it back, using the Sample lists and a Clock whose time a test can move. The sync tests
 * cover staleness, skipping a fresh catalogue, keeping the old catalogue when a download fails,
 * and dropping channels the new lists no longer hold. The read tests cover search filters, option
 * lists, stream order and which streams are checkable.
 */
using FreeTv.Core.Data;

namespace FreeTv.Tests;

public sealed class CatalogTests
{
    [Fact]
    public async Task Sync_fills_the_catalogue_and_a_failed_download_keeps_it()
    {
        using var dir = new TempDir();
        var database = new FreeTvDatabase(dir.File("data/freetv.db"));
        var repository = new ChannelRepository(database);
        var clock = new Clock(Sample.Now);
        var api = Sample.Api(Sample.Lists());
        var sync = Sample.Sync(api, database, clock);

        Assert.Empty(repository.GetCatalog().Channels);
        // An empty database has no sync time, so it counts as stale.
        Assert.True(sync.IsStale(TimeSpan.FromHours(24)));
        Assert.True(await sync.SyncIfStaleAsync(TimeSpan.FromHours(24)));

        var catalog = repository.GetCatalog();
        // Channels come back ordered by name.
        Assert.Equal(["One TV", "Tres", "Two 50% Off"], catalog.Channels.Select(c => c.Name));
        var one = catalog.Channels[0];
        Assert.Equal(["Uno"], one.AltNames);
        Assert.Equal(new Uri("https://logos.example/one.png"), one.Logo);
        Assert.Equal(["https://streams.example/5f8ed1ff.m3u8", "rtmp://live.example/one"], one.StreamUrls);
        Assert.Equal(["movies", "news"], catalog.Channels[2].Categories);
        Assert.Equal("Mexico", catalog.CountryName("MX"));
        Assert.Equal("News", catalog.CategoryName("news"));
        // English and Spanish.
        Assert.Equal(2, catalog.LanguageCount);

        Assert.False(sync.IsStale(TimeSpan.FromHours(24)));
        var requests = api.Requests.Count;
        Assert.False(await sync.SyncIfStaleAsync(TimeSpan.FromHours(24)));
        // A fresh catalogue makes no requests at all.
        Assert.Equal(requests, api.Requests.Count);

        // A day later the lists cannot be had: the old catalogue and its time stay.
        clock.Now += TimeSpan.FromHours(25);
        var broken = Sample.Lists();
        // Without the logos list the download fails, so the sync throws before anything is
        // replaced.
        broken.Remove("logos.json");
        var failing = Sample.Sync(Sample.Api(broken), database, clock);
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.SyncIfStaleAsync(TimeSpan.FromHours(24)));
        Assert.Equal(Sample.Now, database.GetLastSyncedAt());
        Assert.Equal(3, repository.GetCatalog().Channels.Count);
    }

    [Fact]
    public async Task Replacing_the_catalogue_drops_what_the_new_lists_no_longer_hold()
    {
        using var dir = new TempDir();
        var database = new FreeTvDatabase(dir.File("freetv.db"));
        await Sample.Sync(Sample.Api(Sample.Lists()), database, new Clock(Sample.Now)).SyncAsync();
        var lists = Sample.Lists();
        // The new lists lack One TV, so replacing the catalogue removes it and keeps the other
        // two.
        lists["channels.json"] = lists["channels.json"][1..];
        await Sample.Sync(Sample.Api(lists), database, new Clock(Sample.Now.AddDays(1))).SyncAsync();

        Assert.Equal(["Tres", "Two 50% Off"], new ChannelRepository(database).GetCatalog().Channels.Select(c => c.Name));
        Assert.Equal(Sample.Now.AddDays(1), database.GetLastSyncedAt());
    }

    [Fact]
    public async Task Search_takes_text_literally_and_narrows_by_each_filter()
    {
        using var dir = new TempDir();
        var repository = await Sample.CatalogAsync(dir);
        string[] Search(ChannelFilter filter) => [.. repository.SearchChannels(filter).Select(c => c.Id)];

        Assert.Equal(["One.us", "Tres.mx", "Two.us"], Search(new ChannelFilter()));
        // "%" is matched as a plain character, not a LIKE wildcard, so only "Two 50% Off" matches.
        Assert.Equal(["Two.us"], Search(new ChannelFilter(Text: " % ")));
        // "uno" is found through One TV's alternative name.
        Assert.Equal(["One.us"], Search(new ChannelFilter(Text: "uno")));
        Assert.Equal(["Tres.mx"], Search(new ChannelFilter(Country: "MX")));
        Assert.Equal(["One.us", "Two.us"], Search(new ChannelFilter(Category: "news")));
        Assert.Equal(["Tres.mx"], Search(new ChannelFilter(Language: "spa")));
        // An id outside the catalogue is ignored.
        Assert.Equal(["One.us"], Search(new ChannelFilter(ChannelIds: ["One.us", "Adult.us"])));
        // An empty id list matches nothing, unlike no list at all.
        Assert.Empty(Search(new ChannelFilter(ChannelIds: [])));
        // Tres.mx's only stream is in the failed set, so it drops out.
        Assert.Equal(["One.us", "Two.us"], Search(new ChannelFilter(FailedUrls: ["https://streams.example/tres.m3u8"])));
        // Filters combine: each one narrows what the others leave.
        Assert.Equal(["Two.us"], Search(new ChannelFilter(Text: "t", Country: "US", Category: "movies")));
    }

    [Fact]
    public async Task Options_and_streams_come_in_their_order()
    {
        using var dir = new TempDir();
        var repository = await Sample.CatalogAsync(dir);

        Assert.Equal(["Mexico", "United States"], repository.GetCountries().Select(o => o.Name));
        Assert.Equal([new FilterOption("movies", "Movies"), new FilterOption("news", "News")], repository.GetCategories());
        Assert.Equal(["English", "Spanish"], repository.GetLanguages().Select(o => o.Name));
        // The better quality first, though the snapshot lists it second.
        Assert.Equal(["high.m3u8", "low.m3u8"], repository.FindStreams("Two.us").Select(s => s.Url.Segments[^1]));
        Assert.Empty(repository.FindStreams("Adult.us"));
        var checkable = repository.GetCheckableStreams().Select(s => s.Url.OriginalString).ToList();
        // The rtmp address is not checkable; the four https streams are.
        Assert.Equal(4, checkable.Count);
        Assert.All(checkable, url => Assert.StartsWith("https://streams.example/", url));
    }
}
