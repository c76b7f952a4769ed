using FreeTv.Core.Data;
using FreeTv.Core.Metadata;

namespace FreeTv.Core.Guide;

/// <summary>
/// Ties a guide's source channel id to a catalogue channel, trying the ways in
/// <see cref="MatchKind"/>'s order.
/// </summary>
public sealed class ChannelMatcher
{
    /// <summary>Every source id is the channel of that id; for guides written against the catalogue.</summary>
    public static ChannelMatcher Identity { get; } = new();

    /// <summary>Null for <see cref="Identity"/>.</summary>
    private readonly HashSet<string>? _ids;

    // Word or name → the one channel that has it; null once a second channel has it too, because
    // a word or name shared by two channels says nothing about which one is meant.
    private readonly Dictionary<string, string?> _urlWords = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> _names = new(StringComparer.Ordinal);

    private ChannelMatcher()
    {
    }

    public ChannelMatcher(IEnumerable<CatalogChannel> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);

        _ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var channel in channels)
        {
            _ids.Add(channel.Id);
            foreach (var word in channel.StreamUrls.SelectMany(ChannelMetadataParser.UrlWords))
                Claim(_urlWords, word, channel.Id);
            foreach (var name in channel.AltNames.Prepend(channel.Name).Select(ChannelMetadataParser.Normalize))
            {
                // A name made only of quality words and punctuation names nothing.
                if (name.Length > 0)
                    Claim(_names, name, channel.Id);
            }
        }
    }

    /// <summary>The channel <paramref name="sourceId"/> stands for, or null when none fits.</summary>
    public ChannelMatch? Find(string sourceId, IEnumerable<string> displayNames)
    {
        ArgumentNullException.ThrowIfNull(sourceId);
        ArgumentNullException.ThrowIfNull(displayNames);

        if (_ids is null || _ids.Contains(sourceId))
            return new(sourceId, MatchKind.Id);
        // "Channel.us@East" is a feed of "Channel.us".
        var at = sourceId.IndexOf('@', StringComparison.Ordinal);
        if (at > 0 && _ids.Contains(sourceId[..at]))
            return new(sourceId[..at], MatchKind.Id);

        if (_urlWords.GetValueOrDefault(sourceId) is { } byUrl)
            return new(byUrl, MatchKind.StreamUrl);

        foreach (var name in displayNames.Select(ChannelMetadataParser.Normalize))
        {
            if (_names.GetValueOrDefault(name) is { } byName)
                return new(byName, MatchKind.Name);
        }

        return null;
    }

    private static void Claim(Dictionary<string, string?> owners, string key, string channelId)
    {
        if (!owners.TryGetValue(key, out var owner))
            owners[key] = channelId;
        else if (owner is not null && !string.Equals(owner, channelId, StringComparison.Ordinal))
            owners[key] = null;
    }
}
