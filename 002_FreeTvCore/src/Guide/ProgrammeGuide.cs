namespace FreeTv.Core.Guide;

/// <summary>
/// What is on now and what is on next.
/// </summary>
/// <remarks>
/// Either side may be null: no guide downloaded yet, or a channel the guide
/// has nothing for.
/// </remarks>
public sealed record NowAndNext(Programme? Now, Programme? Next);

/// <summary>
/// Programme listings, indexed by channel and sorted by start time.
/// </summary>
/// <remarks>
/// Annotation only: the guide never adds, removes or reorders channels.
/// </remarks>
public sealed class ProgrammeGuide
{
    private readonly Dictionary<string, Programme[]> _byChannel;

    public ProgrammeGuide(IEnumerable<Programme> programmes)
    {
        ArgumentNullException.ThrowIfNull(programmes);

        // Grouping and lookup use Ordinal comparison, so channel ids that differ only in case are
        // separate channels.
        _byChannel = programmes
            .GroupBy(p => p.ChannelId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Start).ToArray(), StringComparer.Ordinal);
    }

    /// <summary>A guide with nothing in it — for configurations with no guide URL.</summary>
    public static ProgrammeGuide Empty { get; } = new([]);

    /// <summary>
    /// Several guides combined, each keeping its own channels.
    ///
    /// A channel that already has listings is not taken from a later guide,
    /// so schedules of different guides are never merged into one. Channels
    /// whose listings have all ended are left out.
    /// </summary>
    public static ProgrammeGuide Merge(IEnumerable<ProgrammeGuide> guides, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(guides);

        // Starts empty rather than copying the first guide, so each channel goes through the same
        // first-wins and not-ended checks.
        var merged = new ProgrammeGuide(Array.Empty<Programme>());
        foreach (var guide in guides)
        {
            // Guide order decides precedence: the first guide in the sequence with live listings
            // for a channel keeps it.
            foreach (var (channelId, programmes) in guide._byChannel)
            {
                // One that has listings still to come: a channel whose
                // whole guide ended is not added, so ChannelCount keeps
                // answering "how many channels will have something to show".
                if (programmes.Any(p => p.Stop > now) && !merged._byChannel.ContainsKey(channelId))
                    merged._byChannel[channelId] = programmes;
            }
        }
        // Arrays are shared with the source guides, not copied; no guide changes them after
        // construction.
        return merged;
    }

    /// <summary>How many channels the guide has listings for.</summary>
    public int ChannelCount => _byChannel.Count;

    /// <summary>
    /// True even for a channel whose listings have all ended; only Merge drops those.
    /// </summary>
    public bool HasChannel(string channelId) => _byChannel.ContainsKey(channelId);

    /// <summary>
    /// What <paramref name="channelId"/> is showing at <paramref name="time"/>
    /// and what it shows next.
    ///
    /// Overlaps are tolerated rather than treated as bad data: a channel whose
    /// guide says two things are on at once must still get an answer for "now".
    /// </summary>
    public NowAndNext NowAndNext(string channelId, DateTimeOffset time)
    {
        if (!_byChannel.TryGetValue(channelId, out var programmes))
            return new(null, null);

        Programme? now = null;
        foreach (var p in programmes)
        {
            // A listing that stops exactly at time is over, so one ending at 20:00 and the next
            // starting at 20:00 never both count as "now".
            if (p.Stop <= time)
                continue;
            if (p.Start <= time)
            {
                // The first that is still running: the earliest-starting
                // running entry is taken as the current programme.
                now ??= p;
                // Later running entries are skipped, not chosen as "next"; only an entry starting
                // after time is "next".
                continue;
            }
            // The list is sorted by start, so the first entry starting after time is the earliest
            // upcoming one.
            return new(now, p);
        }
        return new(now, null);
    }
}
