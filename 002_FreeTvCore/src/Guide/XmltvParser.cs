using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace FreeTv.Core.Guide;

/// <summary>
/// Parses XMLTV channel guides into a programme guide.
/// Handles gzip compression transparently and streams the document with XmlReader.
/// </summary>
public static class XmltvParser
{
    /// <summary>
    /// Streams the document once; the stream must be seekable because the gzip check peeks at two
    /// bytes and rewinds. Listings that have already ended at now are dropped.
    /// </summary>
    public static ProgrammeGuide Parse(Stream stream, DateTimeOffset now,
        ChannelMatcher? matcher = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        matcher ??= ChannelMatcher.Identity;
        // Leaves the caller's stream open, so disposing the parser's readers never closes it.
        using var compressed = IsGzip(stream) ? new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true) : null;
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore, // no DTD fetching, no entity expansion (DoS hardening)
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            CloseInput = false
        };
        using var reader = XmlReader.Create(compressed ?? stream, settings);

        // The matcher decides which source ids we care about, from the id and
        // the <channel> display names. Programmes, which are most of the bytes
        // by far, are buffered only for channels we could match.
        var channels = new Dictionary<string, ChannelMatch?>(StringComparer.Ordinal);
        // Records first-seen order of source ids so that, when two feeds tie on match kind, the
        // one declared earlier keeps the channel.
        var order = new List<string>();
        var candidates = new List<(string Source, DateTimeOffset Start, DateTimeOffset? Stop, string Title, string? Description)>();

        reader.MoveToContent();
        while (!reader.EOF)
        {
            // Only direct children of the root (channel, programme) are handled; every other node
            // is stepped over one at a time.
            if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1)
            {
                reader.Read();
                continue;
            }

            if (reader.Name == "channel")
            {
                var sourceId = reader.GetAttribute("id");
                // ReadTexts consumes the whole channel element and leaves the reader past it, so
                // no extra Read is needed here.
                var names = ReadTexts(reader, "display-name");
                // A programme may name a source id before its channel element appears; Resolve
                // then caches a match made without display names, and the later channel element
                // does not redo it.
                if (!string.IsNullOrWhiteSpace(sourceId)) Resolve(sourceId, names);
            }
            else if (reader.Name == "programme")
            {
                var sourceId = reader.GetAttribute("channel");
                var start = ParseTime(reader.GetAttribute("start"));
                var stop = ParseTime(reader.GetAttribute("stop"));
                var (title, description) = ReadText(reader);
                // ReadText leaves the reader on the closing tag of the programme; without this
                // Read the loop would not advance past it.
                reader.Read(); // move past </programme>

                if (!string.IsNullOrWhiteSpace(sourceId) && start is not null
                    && !string.IsNullOrWhiteSpace(title)
                    && Resolve(sourceId, Array.Empty<string>()) is not null)
                {
                    candidates.Add((sourceId, start.Value, stop, title.Trim(), description?.Trim()));
                }
            }
            else
            {
                // Skips the whole subtree of unknown top-level elements in one step.
                reader.Skip();
            }
        }

        // A channel can be reachable as more than one source id
        // (regional feeds, mirrors); when that happens the strongest
        // match carries the guide.
        var best = new Dictionary<string, (string Source, MatchKind Kind)>(StringComparer.Ordinal);
        foreach (var sourceId in order)
        {
            var match = channels[sourceId];
            // Lower MatchKind values are stronger; strict less-than keeps the first source id on a
            // tie.
            if (match is not null && (!best.TryGetValue(match.ChannelId, out var current) || match.Kind < current.Kind))
                best[match.ChannelId] = (sourceId, match.Kind);
        }

        // Inverts best so each winning source id maps to the one channel it carries; losing feeds'
        // listings are discarded.
        var ownedBy = best.ToDictionary(pair => pair.Value.Source, pair => pair.Key, StringComparer.Ordinal);
        var programmes = new List<Programme>(candidates.Count);
        foreach (var group in candidates.Where(p => ownedBy.ContainsKey(p.Source)).GroupBy(p => p.Source, StringComparer.Ordinal))
        {
            var channelId = ownedBy[group.Key];
            // Sorting by start is what lets a missing stop be taken from the next listing.
            var listed = group.OrderBy(p => p.Start).ToList();
            for (var i = 0; i < listed.Count; i++)
            {
                var (_, start, stop, title, description) = listed[i];
                // Programmes without an end ("stop" is optional) end where the
                // next one begins; a discontinuous guide leaves them unknown.
                var end = stop ?? (i + 1 < listed.Count ? listed[i + 1].Start : (DateTimeOffset?)null);
                // Drops listings with no known end, with an end not after the start, or already
                // over at now.
                if (end is null || end.Value <= start || end.Value <= now) continue;
                // An empty or all-whitespace description is stored as null.
                programmes.Add(new Programme(channelId, start, end.Value, title, description is { Length: > 0 } ? description : null));
            }
        }

        return new ProgrammeGuide(programmes);

        // Calls the matcher at most once per source id.
        ChannelMatch? Resolve(string sourceId, IEnumerable<string> names)
        {
            if (!channels.TryGetValue(sourceId, out var known))
            {
                channels[sourceId] = known = matcher.Find(sourceId, names);
                order.Add(sourceId);
            }
            return known;
        }
    }

    /// <summary>"20260703093000 +0200" -> Offset; the date is the local wall clock.</summary>
    public static DateTimeOffset? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "20260703" has no time and is padded to "20260703000000", midnight on that day.
        var digits = parts[0];
        // yyyyMMddHHmmss, with optional truncation ("yyyyMMdd" is valid XMLTV).
        if (digits.Length < 8 || digits.Length > 14 || digits.Length % 2 != 0 || !digits.All(char.IsAsciiDigit))
            return null;
        // An absent offset means UTC.
        digits = digits.PadRight(14, '0');

        var offset = TimeSpan.Zero;
        if (parts.Length > 1)
        {
            var tz = parts[1];
            // "+HHmm": sign, four digits, minutes inside the hour. Anything
            // else ("EST", "25:99") is rejected rather than guessed at.
            if (tz.Length != 5 || tz[0] is not ('+' or '-') || !tz[1..].All(char.IsAsciiDigit) || Two(tz, 3) > 59)
                return null;
            offset = new TimeSpan(Two(tz, 1), Two(tz, 3), 0);
            if (tz[0] == '-') offset = -offset;
        }

        // Offsets beyond 14 hours are outside what DateTimeOffset accepts and are rejected.
        if (!DateTime.TryParseExact(digits, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local) || offset.Duration() > TimeSpan.FromHours(14))
            return null;
        // A date near the representable range minus an offset overflows ticks;
        // that is malformed guide data, not a crash.
        var utcTicks = local.Ticks - offset.Ticks;
        // With "99991231235959 -0100" the UTC instant passes DateTime.MaxValue, so null is
        // returned instead of an exception.
        if (utcTicks < DateTime.MinValue.Ticks || utcTicks > DateTime.MaxValue.Ticks)
            return null;
        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// Reads two ASCII digits at i; callers check beforehand that they are digits.
    /// </summary>
    private static int Two(string s, int i) => (s[i] - '0') * 10 + (s[i + 1] - '0');

    /// <summary>Reads every child element with the given name.</summary>
    private static List<string> ReadTexts(XmlReader reader, string name)
    {
        var texts = new List<string>();
        using (var inner = reader.ReadSubtree())
        {
            // The first Read puts the subtree reader on the outer element, the second on its first
            // child.
            inner.Read(); // position on the outer element
            inner.Read();
            while (!inner.EOF)
            {
                // ReadElementContentAsString moves past the element, so no extra Read follows it.
                if (inner.NodeType == XmlNodeType.Element && inner.Name == name)
                    texts.Add(inner.ReadElementContentAsString());
                else
                    inner.Read();
            }
        }
        reader.Read(); // past the outer element
        return texts;
    }

    /// <summary>Reads the first title and desc children of a programme.</summary>
    private static (string? Title, string? Description) ReadText(XmlReader reader)
    {
        string? title = null, description = null;
        using (var inner = reader.ReadSubtree())
        {
            inner.Read();
            inner.Read();
            while (!inner.EOF)
            {
                // Only the first title and first desc are kept; later ones, such as other
                // languages, are ignored.
                if (inner.NodeType == XmlNodeType.Element && title is null && inner.Name == "title")
                    title = inner.ReadElementContentAsString();
                else if (inner.NodeType == XmlNodeType.Element && description is null && inner.Name == "desc")
                    description = inner.ReadElementContentAsString();
                else
                    inner.Read();
            }
        }
        return (title, description);
    }

    private static bool IsGzip(Stream stream)
    {
        // Peeking and rewinding need seeking; a non-seekable stream is rejected before any byte is
        // read.
        if (!stream.CanSeek) throw new ArgumentException("The stream must be seekable.", nameof(stream));
        var position = stream.Position;
        var first = stream.ReadByte();
        var second = stream.ReadByte();
        stream.Position = position;
        // 0x1f 0x8b is the gzip magic number; anything else is read as plain XML.
        return first == 0x1f && second == 0x8b;
    }
}
