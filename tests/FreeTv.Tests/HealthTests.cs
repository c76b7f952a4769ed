/*
 * Tests the stream health scanner and the prober against a real loopback HTTP listener.
 * StreamServer starts listening on construction and serves in a background loop. The scan test
 * syncs the sample catalogue with its stream URLs pointed at that server, marks Tres.mx as a
 * favourite, wraps the prober to record which channel is checked first, and collects the progress
 * reports. The second test probes a port that has no listener.
 */
using System.Net;
using System.Net.Sockets;
using FreeTv.Core.Data;
using FreeTv.Core.Health;

namespace FreeTv.Tests;

/// <summary>
/// A loopback HTTP server of the test's own: "two" streams answer 200, "tres" 404, and any other
/// address never answers.
/// </summary>
internal sealed class StreamServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public StreamServer()
    {
        // FreePort releases its port before the listener binds it, so the address is only known to
        // be free at probe time.
        Address = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        // The loop runs in the background until Dispose closes the listener.
        _ = ServeAsync();
    }

    public string Address { get; }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 makes the operating system pick a free port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes GetContextAsync throw one of these, which ends the
                // loop.
                return;
            }
            var path = context.Request.Url!.AbsolutePath;
            // Any other request is never answered, so the client waits until its own timeout.
            if (path.Contains("two", StringComparison.Ordinal) || path.Contains("tres", StringComparison.Ordinal))
            {
                context.Response.StatusCode = path.Contains("two", StringComparison.Ordinal) ? 200 : 404;
                // Close sends the status with an empty body.
                context.Response.Close();
            }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Keeps every report, on the reporting thread.</summary>
internal sealed class Reports<T> : IProgress<T>
{
    public List<T> Items { get; } = [];

    public void Report(T value)
    {
        // The lock is needed because the scanner may report from several threads at once.
        lock (Items)
            Items.Add(value);
    }
}

public sealed class HealthTests
{
    [Fact]
    public async Task Scan_checks_every_stream_once_the_viewers_channels_first()
    {
        using var dir = new TempDir();
        using var server = new StreamServer();
        var repository = await Sample.CatalogAsync(dir, server.Address);
        var userData = new UserDataStore(dir.File("user/user.db"));
        userData.SetFavourite("Tres.mx", true);
        // The 5 second timeout limits how long the scan waits on the unanswered 5f8ed1ff stream.
        var prober = new StreamProber(new HttpClient { Timeout = TimeSpan.FromSeconds(5) });
        var started = new List<string>();
        // The wrapper records each started check and then delegates to the real prober.
        var scanner = new HealthScanner(repository, userData, (stream, ct) =>
        {
            lock (started)
                started.Add(stream.ChannelId);
            return prober.CheckAsync(stream, ct);
        });
        var reports = new Reports<HealthScanProgress>();

        await scanner.ScanAsync(reports);

        // Tres.mx is the only favourite, so its stream is expected to start first.
        Assert.Equal("Tres.mx", started[0]);
        // Four streams are checked (Two.us low and high, One.us's https stream and Tres.mx);
        // reports may arrive out of order, so the counts are sorted before comparing.
        Assert.Equal([1, 2, 3, 4], reports.Items.Select(r => r.Checked).Order());
        Assert.All(reports.Items, r => Assert.Equal(4, r.Total));
        // ToDictionary throws on a repeated path, so this also asserts that each stream is
        // reported once.
        var health = reports.Items.ToDictionary(r => r.Url.AbsolutePath, r => r.Health);
        Assert.Equal(StreamHealth.Ok, health["/two/low.m3u8"]);
        Assert.Equal(StreamHealth.Ok, health["/two/high.m3u8"]);
        Assert.Equal(StreamHealth.Failed, health["/tres.m3u8"]);
        // The request that gets no answer is expected to be Unknown, not Failed.
        Assert.Equal(StreamHealth.Unknown, health["/5f8ed1ff.m3u8"]);
    }

    [Fact]
    public async Task Prober_answers_failed_for_a_refused_connection_and_rethrows_a_cancel()
    {
        // Nothing listens on this port, so the connection is refused.
        var closed = new Uri($"http://127.0.0.1:{StreamServer.FreePort()}/live.m3u8");
        var prober = new StreamProber(new HttpClient());
        var stream = new ChannelStream("A", "A", "A", closed, "720p", "", null);

        Assert.Equal(StreamHealth.Failed, await prober.CheckAsync(stream));
        // A token that is already cancelled must surface as a cancellation, not as a Failed
        // result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => prober.CheckAsync(stream, new CancellationToken(true)));
    }
}
