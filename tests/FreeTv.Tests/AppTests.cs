/*
 * Tests the window program's view models over the sample catalogue in a temporary folder, with
 * fake HTTP handlers standing in for stream servers and guide downloads. HomeAsync builds the
 * setup most tests share and returns the store and the guide fake so tests can read saved settings
 * and recorded requests directly. The tests cover browsing and search, the guide address, a health
 * scan, the player moving past a dead stream, and UserState saving through UserDataStore and
 * undoing a write the database refuses.
 */
using System.Net;
using System.Text;
using FreeTv.App.ViewModels;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;
using FreeTv.Core.Guide;
using FreeTv.Core.Health;
using Microsoft.Data.Sqlite;

namespace FreeTv.Tests;

public sealed class AppTests
{
    /// <summary>Stream addresses with "tres" or "high" in them are dead; every other one answers.</summary>
    private static readonly FakeHttp Streams = new(request => new HttpResponseMessage(
        request.RequestUri!.AbsolutePath.Contains("tres") || request.RequestUri.AbsolutePath.Contains("high") ? HttpStatusCode.NotFound : HttpStatusCode.OK));

    /// <summary>
    /// The prober's CheckAsync fits HealthScanner's check delegate as it stands, so the scan probes
    /// through the Streams fake. LoadAsync runs before returning, so the shelves are ready when a
    /// test starts.
    /// </summary>
    private static async Task<(HomeViewModel Home, UserState User, UserDataStore Store, FakeHttp Guides)> HomeAsync(TempDir dir)
    {
        var repository = await Sample.CatalogAsync(dir);
        var store = new UserDataStore(dir.File("user.db"));
        var user = new UserState(store);
        var prober = new StreamProber(new HttpClient(Streams));
        // Every guide request gets the same minimal "<tv/>" document.
        var guides = new FakeHttp(_ => FakeHttp.Ok(Encoding.UTF8.GetBytes("<tv/>")));
        var home = new HomeViewModel(repository, user, new HealthScanner(repository, store, prober.CheckAsync),
            new GuideService(new HttpClient(guides), dir.File("guides")));
        await home.LoadAsync();
        return (home, user, store, guides);
    }

    [Fact]
    public async Task Home_loads_the_catalogue_and_opens_pages_and_searches()
    {
        using var dir = new TempDir();
        var (home, user, _, _) = await HomeAsync(dir);

        // The sample catalogue has three channels, two of them in the US.
        Assert.Equal(3, home.Catalog.Channels.Count);
        // No favourites or recent channels yet, so the viewer's own shelves are absent.
        Assert.Equal(["Countries", "Categories", "Hidden gems"], home.Shelves.Select(s => s.Title));

        home.OpenPageCommand.Execute(new PageQuery(PageKind.Country, "US"));
        Assert.Equal("United States", home.Page?.Title);
        Assert.Equal("2 channels", home.Page?.CountText);

        // A star keeps an open country page where it was; the Favourites page shows it.
        var country = home.Page;
        await user.SetFavouriteAsync("Two.us", true);
        // Same reference: the star must not rebuild the country page that is open.
        Assert.Same(country, home.Page);
        home.OpenPageCommand.Execute(new PageQuery(PageKind.Favourites));
        await user.SetFavouriteAsync("One.us", true);
        // Order() sorts the ids, so the assertion does not depend on the page's own order; it
        // checks that a star given while the Favourites page is open still shows up on it.
        Assert.Equal(["One.us", "Two.us"], home.Page!.PlayList.Select(c => c.Id).Order());

        // Setting the text alone is expected to open a search page.
        home.SearchText = "tres";
        Assert.Equal(PageKind.Search, home.Page?.Query.Kind);
        Assert.Equal(["Tres.mx"], home.Page!.PlayList.Select(c => c.Id));
        home.CloseSearchOrPageCommand.Execute(null);
        Assert.Equal("", home.SearchText);
        Assert.Null(home.Page);
    }

    [Fact]
    public async Task Guide_address_is_refused_unless_absolute_http_and_saved_when_it_is()
    {
        using var dir = new TempDir();
        var (home, _, store, guides) = await HomeAsync(dir);
        // Completes when Guide changes, that is, once the guide at the accepted address has
        // loaded.
        var loaded = new TaskCompletionSource();
        home.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HomeViewModel.Guide))
                loaded.TrySetResult();
        };

        // A non-null result is the refusal message: text that is not a URL, then a scheme other
        // than http or https, and GuideUrl stays empty.
        Assert.NotNull(home.SetGuideUrl("not a url"));
        Assert.NotNull(home.SetGuideUrl("ftp://guide.example/all.xml"));
        Assert.Equal("", home.GuideUrl);
        // Surrounding spaces are trimmed before the address is accepted and saved.
        Assert.Null(home.SetGuideUrl(" https://guide.example/mine.xml "));

        // The bound turns a guide that never loads into a failure rather than a hung test.
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("https://guide.example/mine.xml", store.GetSetting("guide_url"));
        Assert.Equal(new Uri("https://guide.example/mine.xml"), guides.Requests[0]);
    }

    [Fact]
    public async Task Scan_marks_a_dead_channel_which_hides_while_dead_channels_are_hidden()
    {
        using var dir = new TempDir();
        var (home, user, store, _) = await HomeAsync(dir);
        var results = new List<ScanResultEventArgs>();
        home.ScanResult += (_, e) => results.Add(e);
        home.HideDeadChannels = true;

        await home.ScanAsync();

        // One result for each of the four checkable streams.
        Assert.Equal(4, results.Count);
        Assert.Equal(StreamStatus.Failed, results.Single(r => r.Url.AbsolutePath.EndsWith("tres.m3u8")).Status);
        // The scan's failure reaches UserState as a failed URL.
        Assert.True(user.IsFailed("https://streams.example/tres.m3u8"));
        Assert.Null(home.ScanProgress);
        var countries = Assert.IsType<CountryShelf>(home.Shelves.Single(s => s is CountryShelf));
        // Tres.mx's only checkable stream is dead, so Mexico drops out while dead channels are
        // hidden.
        Assert.Equal(["US"], countries.Countries.Select(c => c.Code));
        // Two still has its second stream.
        Assert.Contains(countries.Countries[0].Channels, c => c.Id == "Two.us");
        // The choice is saved as bool.TrueString, "True".
        Assert.Equal(bool.TrueString, store.GetSetting("hide_dead_channels"));

        home.HideDeadChannels = false;
        // Showing dead channels again brings Mexico back: two countries.
        Assert.Equal(2, Assert.IsType<CountryShelf>(home.Shelves.Single(s => s is CountryShelf)).Countries.Count);
    }

    [Fact]
    public async Task Player_passes_over_a_dead_stream_and_the_channel_it_plays_is_recent()
    {
        using var dir = new TempDir();
        var repository = await Sample.CatalogAsync(dir);
        var user = new UserState(new UserDataStore(dir.File("user.db")));
        await user.LoadAsync();
        var list = repository.GetCatalog().Channels;
        // The catalogue list is ordered by name (One TV, Tres, Two 50% Off), so index 2 is Two.us
        // and the channel before it is Tres.
        using var player = new PlayerViewModel(repository, user, new StreamProber(new HttpClient(Streams)), list, 2, "United States", () => ProgrammeGuide.Empty);

        await player.StartAsync();

        // FindStreams puts high.m3u8 first; the fake answers 404 for it, so the player falls back
        // to low.m3u8.
        Assert.Equal("low.m3u8", player.Stream?.Url.Segments[^1]);
        Assert.True(user.IsFailed("https://streams.example/two/high.m3u8"));
        player.StreamPlaying();
        Assert.Equal(StreamStatus.Ok, player.Status);
        // The channel counts as watched only once the window reports that it is playing.
        Assert.Equal("Two.us", user.Recent[0]);

        // The window failing on the last stream leaves the channel without one.
        player.StreamFailed();
        Assert.Equal(StreamStatus.Failed, player.Status);
        Assert.Null(player.Stream);
        // Previous steps back one place in the list, to Tres.
        Assert.Equal("Tres", player.Previous?.Name);
    }

    [Fact]
    public async Task UserState_keeps_the_viewers_data_and_undoes_a_refused_write()
    {
        using var dir = new TempDir();
        // The nested "user" folder does not exist yet; UserDataStore.Open creates it on first use.
        var store = new UserDataStore(dir.File("user/user.db"));
        var user = new UserState(store);
        await user.LoadAsync();
        foreach (var id in new[] { "a", "b", "c" })
            await user.SetFavouriteAsync(id, true);
        await user.SetFavouriteAsync("b", false);
        // Twenty-two distinct channels against the store's limit of 20, so the two oldest, c0 and
        // c1, are dropped.
        for (var i = 0; i < 22; i++)
            await user.StreamPlayedAsync(new ChannelStream("c" + i, "C", "C", new Uri("https://s.example/" + i), "", "", null));
        await user.StreamFailedToPlayAsync(new ChannelStream("x", "X", "X", new Uri("https://s.example/x"), "", "", null));
        // A check that finds it answering does not call it working while the player's failure stands.
        Assert.Null(user.ApplyCheck(new Uri("https://s.example/x"), StreamHealth.Ok, userAction: false));

        // A new UserState on the same store shows what was written to disk, not what the first one
        // holds in memory.
        var again = new UserState(store);
        await again.LoadAsync();
        Assert.Equal(["a", "c"], again.Favourites);
        Assert.Equal(20, again.Recent.Count);
        // Newest first: c21 was played last.
        Assert.Equal(["c21", "c20"], again.Recent.Take(2));
        Assert.True(again.IsFailed("https://s.example/x"));

        using (var connection = new SqliteConnection("Data Source=" + dir.File("user/user.db")))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // A trigger that aborts every insert into favourites stands for a write the disk
            // refuses.
            command.CommandText = "CREATE TRIGGER refuse BEFORE INSERT ON favourites BEGIN SELECT RAISE(ABORT, 'the disk is full'); END";
            command.ExecuteNonQuery();
        }
        // The refused write returns false and the star is undone in memory; SaveError carries
        // SQLite's message.
        Assert.False(await again.SetFavouriteAsync("d", true));
        Assert.False(again.IsFavourite("d"));
        Assert.Contains("the disk is full", again.SaveError);
        // Removing a favourite is a DELETE, which the insert trigger does not touch, so it
        // succeeds and clears SaveError.
        Assert.True(await again.SetFavouriteAsync("a", false));
        Assert.Null(again.SaveError);
    }
}
