/*
 * Tests the guide service and the channel matcher against a small gzip-compressed XMLTV document
 * that FakeHttp serves. The first test syncs the sample catalogue and builds a ChannelMatcher from
 * its channels. It then loads the guide through a GuideService with a cache folder in the temp dir
 * and a movable clock, and checks now-and-next lookups, falling back to the cached copy when a
 * download fails past MaxAge, and the refusal of a copy from another address. The second test
 * checks the matcher's order (id, stream URL word, name) and its refusal of ambiguous matches.
 */
using System.IO.Compression;
using System.Text;
using FreeTv.Core.Guide;

namespace FreeTv.Tests;

public sealed class GuideTests
{
    /// <summary>Three source channels: one by feed id, one by a stream URL word, one by name.</summary>
    private const string Xmltv = """
        <tv>
          <channel id="Tres.mx@SD"><display-name>Canal Tres</display-name></channel>
          <channel id="5f8ed1ff"><display-name>Something Else</display-name></channel>
          <channel id="x-42"><display-name>TWO 50% OFF HD [Geo]</display-name></channel>
          <channel id="nobody"><display-name>Nobody</display-name></channel>
          <programme channel="Tres.mx@SD" start="20260703110000 +0000" stop="20260703130000 +0000"><title>Noticias</title></programme>
          <programme channel="5f8ed1ff" start="20260703113000 +0000" stop="20260703123000 +0000"><title>Morning</title></programme>
          <programme channel="5f8ed1ff" start="20260703123000 +0000" stop="20260703133000 +0000"><title>Noon</title></programme>
          <programme channel="x-42" start="20260703100000 +0000"><title>Film</title></programme>
          <programme channel="x-42" start="20260703140000 +0000" stop="20260703160000 +0000"><title>Late Film</title></programme>
          <programme channel="nobody" start="20260703110000 +0000" stop="20260703130000 +0000"><title>Lost</title></programme>
        </tv>
        """;

    /// <summary>
    /// The inner using closes the GZipStream before ToArray, which flushes the gzip trailer;
    /// reading the buffer earlier would give truncated data.
    /// </summary>
    private static byte[] Gzip(string text)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest))
            gzip.Write(Encoding.UTF8.GetBytes(text));
        return buffer.ToArray();
    }

    [Fact]
    public async Task A_downloaded_guide_matches_catalogue_channels_and_falls_back_to_its_copy()
    {
        using var dir = new TempDir();
        var catalog = (await Sample.CatalogAsync(dir)).GetCatalog();
        var matcher = new ChannelMatcher(catalog.Channels);
        // The answer lambda captures this flag, so clearing it later makes the same handler fail.
        var online = true;
        var http = new FakeHttp(_ => online ? FakeHttp.Ok(Gzip(Xmltv)) : FakeHttp.Fail());
        var clock = new Clock(Sample.Now);
        // The "guides" folder holds the downloaded copy that the later fallback reads.
        using var service = new GuideService(new HttpClient(http), dir.File("guides"), clock);
        var source = new GuideSource("Test Guide", new Uri("https://guide.example/all.xml.gz"));

        var result = await service.LoadAsync(source, matcher);

        Assert.Null(result.DownloadError);
        var guide = result.Guide;
        // Three of the four source channels match: Tres.mx@SD by id, 5f8ed1ff by a word of
        // One.us's stream URL, and x-42 by the name of Two 50% Off despite " HD [Geo]" and the
        // change of case; "nobody" matches none.
        Assert.Equal(3, guide.ChannelCount);
        // Noticias runs from 11:00 to 13:00, which covers 12:00.
        Assert.Equal("Noticias", guide.NowAndNext("Tres.mx", Sample.Now).Now?.Title);
        var one = guide.NowAndNext("One.us", Sample.Now);
        // Morning runs from 11:30 to 12:30, which covers 12:00, and Noon starts at 12:30.
        Assert.Equal(("Morning", "Noon"), (one.Now?.Title, one.Next?.Title));
        // A programme without a stop ends where the next one starts.
        Assert.Equal(("Film", "Late Film"), (guide.NowAndNext("Two.us", Sample.Now).Now?.Title, guide.NowAndNext("Two.us", Sample.Now).Next?.Title));

        // Past its age the copy is downloaded again; a failure then falls back to it.
        online = false;
        // Advancing the clock by exactly MaxAge makes the copy old enough that it is downloaded
        // again, and that download now fails.
        clock.Now += GuideService.MaxAge;
        var fallback = await service.LoadAsync(source, matcher);
        Assert.NotNull(fallback.DownloadError);
        // Lookups still use Sample.Now, not the moved clock, so the same programme is expected
        // from the copy.
        Assert.Equal("Morning", fallback.Guide.NowAndNext("One.us", Sample.Now).Now?.Title);

        // Not under another address: that copy is of another provider.
        var moved = source with { Url = new Uri("https://other.example/all.xml") };
        // With the download failing and no copy for this URL, the HttpRequestException reaches the
        // caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.LoadAsync(moved, matcher));
    }

    [Fact]
    public void Matcher_tries_id_then_stream_url_then_name_and_refuses_ambiguity()
    {
        // The two channels share the alt name "First" and the URL words "cdn", "live" and "index";
        // only abc123 and def456 tell them apart.
        var matcher = new ChannelMatcher(
        [
            new("A.us", "Alpha HD", "US", ["First"], [], null, ["https://cdn.example/live/abc123/index.m3u8"]),
            new("B.us", "Beta", "US", ["First"], [], null, ["https://cdn.example/live/def456/index.m3u8"]),
        ]);

        // The id part before "@" decides, even though "Beta" would have matched B.us by name.
        Assert.Equal(new ChannelMatch("A.us", MatchKind.Id), matcher.Find("A.us@West", ["Beta"]));
        // The stream word wins over the name "Alpha", which would have matched A.us.
        Assert.Equal(new ChannelMatch("B.us", MatchKind.StreamUrl), matcher.Find("def456", ["Alpha"]));
        // The expected result shows that case and an "HD" suffix don't stop a name match, and that
        // when two names point at different channels the first one given decides.
        Assert.Equal(new ChannelMatch("A.us", MatchKind.Name), matcher.Find("x", ["alpha", "Beta"]));
        // Words and names that two channels share name neither.
        Assert.Null(matcher.Find("index", ["First", "HD"]));
        // Identity returns the source id itself as an Id match, without a channel list.
        Assert.Equal(new ChannelMatch("anything", MatchKind.Id), ChannelMatcher.Identity.Find("anything", []));
    }
}
