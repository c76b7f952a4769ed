/*
 * Shared scaffolding for the tests: a temporary folder, a clock the test moves, an HTTP handler
 * that records requests and answers through a supplied function, and small sample iptv-org lists.
 * Sample.Api serves those lists by the last segment of the request path. Sample.Sync builds an
 * IptvApiClient over that handler and passes it to a SyncService together with a database and a
 * clock. CatalogAsync runs one sync into a database file inside a TempDir and returns a
 * ChannelRepository over it, with stream URLs optionally pointed at a local test server.
 */
using System.Net;
using System.Text.Json;
using FreeTv.Core.Api;
using FreeTv.Core.Data;
using FreeTv.Core.Sync;

namespace FreeTv.Tests;

/// <summary>A folder of the test's own, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named subfolder of the system temp folder, prefixed
    /// "freetv-", when it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("freetv-").FullName;

    /// <summary>
    /// Only combines the path and creates nothing; a name with a subfolder such as "user/user.db"
    /// is combined as given.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// The recursive delete also removes database files and guide copies that the tests wrote under
    /// the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>A clock the test moves.</summary>
internal sealed class Clock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Settable, so a test can move time between calls, for example by adding GuideService.MaxAge.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;

    /// <summary>
    /// Every read returns Now unchanged, so time stands still until the test sets it.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Answers every request through the test's function, as a server would.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The URI is recorded before the answer function runs, so each request is listed whatever
        // the answer is.
        Requests.Add(request.RequestUri!);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// A 500 with no body, used wherever a test needs the download to fail.
    /// </summary>
    public static HttpResponseMessage Fail() => new(HttpStatusCode.InternalServerError);
}

/// <summary>
/// Small iptv-org lists: three playable channels (One, Two, Tres) and an adult, a blocklisted and
/// a stream-less one that the catalogue must leave out.
/// </summary>
internal static class Sample
{
    /// <summary>
    /// This instant is both the sync time and the "now" that the guide tests read; the sample
    /// programmes run around 12:00 UTC on that day.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 7, 3, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The streams prefix lets the health tests point the https stream URLs at a loopback server;
    /// the rtmp and logo URLs stay fixed. Two.us has two streams, One.us has an https and an rtmp
    /// stream, and Silent.us has none.
    /// </summary>
    public static Dictionary<string, object[]> Lists(string streams = "https://streams.example/") => new()
    {
        ["channels.json"] =
        [
            new { id = "One.us", name = "One TV", alt_names = new[] { "Uno" }, country = "US", categories = new[] { "news" }, is_nsfw = false },
            new { id = "Two.us", name = "Two 50% Off", alt_names = Array.Empty<string>(), country = "US", categories = new[] { "movies", "news" }, is_nsfw = false },
            new { id = "Tres.mx", name = "Tres", alt_names = Array.Empty<string>(), country = "MX", categories = new[] { "movies" }, is_nsfw = false },
            new { id = "Adult.us", name = "Adult", alt_names = Array.Empty<string>(), country = "US", categories = new[] { "xxx" }, is_nsfw = true },
            new { id = "Blocked.us", name = "Blocked", alt_names = Array.Empty<string>(), country = "US", categories = new[] { "news" }, is_nsfw = false },
            new { id = "Silent.us", name = "Silent", alt_names = Array.Empty<string>(), country = "US", categories = new[] { "news" }, is_nsfw = false },
        ],
        ["feeds.json"] =
        [
            new { channel = "One.us", id = "SD", is_main = true, languages = new[] { "eng" } },
            new { channel = "Two.us", id = "SD", is_main = true, languages = new[] { "eng" } },
            new { channel = "Tres.mx", id = "SD", is_main = true, languages = new[] { "spa" } },
        ],
        ["streams.json"] =
        [
            new { channel = "Two.us", url = streams + "two/low.m3u8", quality = "480p" },
            new { channel = "Two.us", feed = "SD", url = streams + "two/high.m3u8", quality = "1080p" },
            new { channel = "One.us", url = streams + "5f8ed1ff.m3u8", quality = "720p" },
            new { channel = "One.us", url = "rtmp://live.example/one", quality = "720p" },
            new { channel = "Tres.mx", url = streams + "tres.m3u8", quality = "720p" },
            new { channel = "Adult.us", url = streams + "adult.m3u8", quality = "720p" },
            new { channel = "Blocked.us", url = streams + "blocked.m3u8", quality = "720p" },
        ],
        ["logos.json"] = [new { channel = "One.us", in_use = true, width = 512, format = "PNG", url = "https://logos.example/one.png" }],
        ["blocklist.json"] = [new { channel = "Blocked.us", reason = "dmca" }],
        ["countries.json"] = [new { code = "US", name = "United States" }, new { code = "MX", name = "Mexico" }],
        ["categories.json"] = [new { id = "news", name = "News" }, new { id = "movies", name = "Movies" }],
        ["languages.json"] = [new { code = "eng", name = "English" }, new { code = "spa", name = "Spanish" }],
    };

    /// <summary>Serves the lists by file name; a missing list answers an error.</summary>
    public static FakeHttp Api(Dictionary<string, object[]> lists) => new(request =>
        lists.TryGetValue(request.RequestUri!.Segments[^1], out var list)
            ? FakeHttp.Ok(JsonSerializer.SerializeToUtf8Bytes(list))
            : FakeHttp.Fail());

    /// <summary>
    /// Each call gets its own HttpClient over the given handler, so all of its requests land in
    /// that handler's Requests list.
    /// </summary>
    public static SyncService Sync(FakeHttp api, FreeTvDatabase database, TimeProvider clock) =>
        new(new IptvApiClient(new HttpClient(api)), database, clock);

    /// <summary>A catalogue synced from <see cref="Lists"/>, as the window program syncs it.</summary>
    public static async Task<ChannelRepository> CatalogAsync(TempDir dir, string streams = "https://streams.example/")
    {
        // The database lives in the TempDir, so its Dispose removes it along with everything else.
        var database = new FreeTvDatabase(dir.File("freetv.db"));
        // The clock is fixed at Sample.Now, so the sync time is the same on every run.
        await Sync(Api(Lists(streams)), database, new Clock(Now)).SyncAsync();
        // The returned repository reads the same database the sync just filled.
        return new ChannelRepository(database);
    }
}
