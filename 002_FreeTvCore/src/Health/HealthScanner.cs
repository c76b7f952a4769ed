using FreeTv.Core.Data;

namespace FreeTv.Core.Health;

/// <summary>
/// Checks every checkable stream of the catalogue once, the viewer's own channels first, and
/// reports each result. It records nothing itself: the caller decides what a result means.
/// </summary>
public sealed class HealthScanner(
    ChannelRepository repository,
    UserDataStore userData,
    Func<ChannelStream, CancellationToken, Task<StreamHealth>> check)
{
    /// <summary>A few at a time: enough to finish a large catalogue, few enough not to flood the link.</summary>
    private const int Parallelism = 4;

    public async Task ScanAsync(IProgress<HealthScanProgress> progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(progress);

        var streams = await Task.Run(() =>
        {
            // Favourites, then recently watched: the channels the viewer is likely to open next.
            var first = userData.GetFavourites().Concat(userData.GetRecent())
                .Select((id, rank) => (id, rank))
                .DistinctBy(p => p.id, StringComparer.Ordinal)
                .ToDictionary(p => p.id, p => p.rank, StringComparer.Ordinal);
            return repository.GetCheckableStreams()
                .DistinctBy(s => s.Url.OriginalString, StringComparer.Ordinal)
                .OrderBy(s => first.GetValueOrDefault(s.ChannelId, int.MaxValue))
                .ToList();
        }, ct).ConfigureAwait(false);

        var done = 0;
        await Parallel.ForEachAsync(streams, new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct }, async (stream, token) =>
        {
            var health = await check(stream, token).ConfigureAwait(false);
            progress.Report(new HealthScanProgress(Interlocked.Increment(ref done), streams.Count, stream.Url, health));
        }).ConfigureAwait(false);
    }
}
