using FreeTv.Core.Data;

namespace FreeTv.Core.Health;

/// <summary>
/// Asks a stream's address whether it answers, reading the response's headers only.
/// </summary>
public sealed class StreamProber(HttpClient http)
{
    /// <summary>
    /// Ok on a success status, Failed on an error status or a failed connection, Unknown when the
    /// request times out. A cancelled <paramref name="ct"/> is rethrown, not answered.
    /// </summary>
    public async Task<StreamHealth> CheckAsync(ChannelStream stream, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var request = new HttpRequestMessage(HttpMethod.Get, stream.Url);
        // Some streams answer only the player they were published for.
        if (!string.IsNullOrEmpty(stream.UserAgent))
            request.Headers.TryAddWithoutValidation("User-Agent", stream.UserAgent);
        if (!string.IsNullOrEmpty(stream.Referrer))
            request.Headers.TryAddWithoutValidation("Referer", stream.Referrer);

        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? StreamHealth.Ok : StreamHealth.Failed;
        }
        catch (HttpRequestException)
        {
            return StreamHealth.Failed;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The client's Timeout: a slow server is not a dead one.
            return StreamHealth.Unknown;
        }
    }
}
