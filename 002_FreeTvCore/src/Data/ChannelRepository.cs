/*
 * Reads the channel catalogue from SQLite through connections opened by FreeTvDatabase, keeping
 * channel results to channels that are not NSFW, not blocklisted and have at least one stream.
 * SearchChannels builds its WHERE clause from whichever ChannelFilter fields are set, binding each
 * value as a named parameter and passing lists as JSON arrays for json_each to expand. The option
 * lists, stream lookups and full catalogue share private helpers: ReadOptions appends the sort,
 * ReadStreams appends a caller-supplied WHERE and ORDER BY to a fixed stream query, and ReadRows
 * with GroupValuesByKey turn raw rows into per-channel lists. Every public read opens its own
 * connection and returns an empty result when none can be opened.
 */
namespace FreeTv.Core.Data;

using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>
/// Reads catalogue projections ready for the interface. SQL stays in one data-access layer
/// and callers receive plain domain records rather than database rows.
/// </summary>
public sealed class ChannelRepository(FreeTvDatabase database)
{
    private const string Playable = "c.is_nsfw = 0\r\nAND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)\r\nAND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)";
    private const string StreamLanguages = "streams s\r\nJOIN feeds f ON f.channel_id = s.channel_id AND (f.id = s.feed_id OR (s.feed_id IS NULL AND f.is_main = 1))\r\nJOIN json_each(f.languages) l";

    public IReadOnlyList<ChannelSummary> SearchChannels(ChannelFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // An empty id list means nothing can match, so it returns before touching the database,
        // while a null list means no id restriction at all.
        if (filter.ChannelIds?.Count == 0)
        {
            return [];
        }

        using var connection = database.OpenForRead();
        if (connection is null)
        {
            return [];
        }

        using var command = connection.CreateCommand();
        // The playable conditions are always present, so the joined WHERE clause is never empty
        // and later conditions can simply be joined with AND.
        var conditions = new List<string>
        {
            """
            c.is_nsfw = 0
            AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
            AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
            """,
        };
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            conditions.Add("""
                (c.name LIKE $text ESCAPE '\'
                 OR EXISTS (SELECT 1 FROM json_each(c.alt_names) a WHERE a.value LIKE $text ESCAPE '\'))
                """);
            // The trimmed text is escaped and wrapped in % so it matches anywhere in a name or
            // alternative name, for example "50%" becomes "%50\%%" and only matches a literal
            // percent sign, using the backslash declared by ESCAPE above.
            command.Parameters.AddWithValue("$text", $"%{EscapeLike(filter.Text.Trim())}%");
        }

        if (!string.IsNullOrEmpty(filter.Country))
        {
            conditions.Add("c.country = $country");
            command.Parameters.AddWithValue("$country", filter.Country);
        }

        if (!string.IsNullOrEmpty(filter.Category))
        {
            conditions.Add("EXISTS (SELECT 1 FROM channel_categories cc WHERE cc.channel_id = c.id AND cc.category_id = $category)");
            command.Parameters.AddWithValue("$category", filter.Category);
        }

        if (!string.IsNullOrEmpty(filter.Language))
        {
            // A stream's languages come from its own feed, or from the channel's main feed when
            // the stream has no feed, and the JSON language array is expanded so any one language
            // can match.
            conditions.Add("""
                EXISTS (SELECT 1 FROM streams s
                JOIN feeds f ON f.channel_id = s.channel_id AND (f.id = s.feed_id OR (s.feed_id IS NULL AND f.is_main = 1))
                JOIN json_each(f.languages) l WHERE s.channel_id = c.id AND l.value = $language)
                """);
            command.Parameters.AddWithValue("$language", filter.Language);
        }

        if (filter.ChannelIds is not null)
        {
            // Serialising the ids to one JSON array lets a single parameter carry any number of
            // ids instead of building a variable-length IN list.
            conditions.Add("c.id IN (SELECT value FROM json_each($ids))");
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(filter.ChannelIds));
        }

        // The channel survives only if at least one of its stream URLs is outside the failed set,
        // so a channel whose every URL has failed drops out; a null or empty set adds no
        // condition.
        if (filter.FailedUrls is { Count: > 0 })
        {
            conditions.Add("EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id AND s.url NOT IN (SELECT value FROM json_each($failed)))");
            command.Parameters.AddWithValue("$failed", JsonSerializer.Serialize(filter.FailedUrls));
        }

        // Sorting by the display name without case, then by id, gives a stable order when two
        // channels share a name; the name falls back to the id so column 1 is never null.
        command.CommandText = "SELECT c.id, COALESCE(c.name, c.id), c.country\nFROM channels c\nWHERE "
            + string.Join("\nAND ", conditions)
            + "\nORDER BY COALESCE(c.name, c.id) COLLATE NOCASE, c.id";

        var results = new List<ChannelSummary>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new ChannelSummary(reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
        }
        return results;
    }

    /// <summary>
    /// Countries with no row in the countries table still appear, labelled by their code; the sort
    /// is appended by ReadOptions, so this SQL must not end with its own ORDER BY.
    /// </summary>
    public IReadOnlyList<FilterOption> GetCountries() => ReadOptions("""
        SELECT DISTINCT c.country, COALESCE(co.name, c.country)
        FROM channels c
        LEFT JOIN countries co ON co.code = c.country
        WHERE c.country IS NOT NULL AND c.is_nsfw = 0
        AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
        AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
        """);

    /// <summary>
    /// Only categories attached to at least one playable channel are offered, and an unknown
    /// category id is shown as its own label.
    /// </summary>
    public IReadOnlyList<FilterOption> GetCategories() => ReadOptions("""
        SELECT DISTINCT cc.category_id, COALESCE(ca.name, cc.category_id)
        FROM channel_categories cc
        JOIN channels c ON c.id = cc.channel_id
        LEFT JOIN categories ca ON ca.id = cc.category_id
        WHERE c.is_nsfw = 0
        AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
        AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
        """);

    /// <summary>
    /// Languages use the same stream-to-feed rule as the language filter in SearchChannels, so
    /// every option offered can match at least one channel there.
    /// </summary>
    public IReadOnlyList<FilterOption> GetLanguages() => ReadOptions("""
        SELECT DISTINCT l.value, COALESCE(la.name, l.value)
        FROM streams s
        JOIN feeds f ON f.channel_id = s.channel_id AND (f.id = s.feed_id OR (s.feed_id IS NULL AND f.is_main = 1))
        JOIN json_each(f.languages) l
        JOIN channels c ON c.id = s.channel_id
        LEFT JOIN languages la ON la.code = l.value
        WHERE l.value IS NOT NULL AND c.is_nsfw = 0
        AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
        AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
        """);

    /// <summary>
    /// Reads a complete, playable catalogue in one pass for applications that search locally.
    /// Each channel is included once even when the source publishes several live streams.
    /// </summary>
    public Catalog GetCatalog()
    {
        using var connection = database.OpenForRead();
        if (connection is null)
        {
            return Catalog.Empty;
        }

        // The channel list fixes the catalogue's contents and order; the lookups below are only
        // read by id for these channels.
        var channels = new List<(string Id, string Name, string? Country)>();
        foreach (var row in ReadRows(connection, """
            SELECT c.id, COALESCE(c.name, c.id), c.country
            FROM channels c
            WHERE c.is_nsfw = 0
            AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
            AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
            ORDER BY COALESCE(c.name, c.id) COLLATE NOCASE, c.id
            """))
        {
            channels.Add((row[0]!, row[1]!, row[2]));
        }

        // Alternative names are read from the JSON array column, one row per name, with null
        // entries dropped before grouping.
        var altNames = GroupValuesByKey(ReadRows(connection, """
            SELECT c.id, a.value FROM channels c JOIN json_each(c.alt_names) a WHERE c.is_nsfw = 0
            AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
            AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id) AND a.value IS NOT NULL
            """));
        var categories = GroupValuesByKey(ReadRows(connection, """
            SELECT cc.channel_id, cc.category_id FROM channel_categories cc JOIN channels c ON c.id = cc.channel_id WHERE c.is_nsfw = 0
            AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
            AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id) ORDER BY 1, 2
            """));
        // Streams are not filtered for playability here because only entries for channels already
        // in the list are used; ordering by id keeps each channel's URLs in table order.
        var streams = GroupValuesByKey(ReadRows(connection, "SELECT channel_id, url FROM streams WHERE channel_id IS NOT NULL ORDER BY id"));
        // One portable, non-SVG logo per channel keeps the shared catalogue small and renderable
        // without an image decoder for vector artwork.
        var logos = new Dictionary<string, Uri>(StringComparer.Ordinal);
        // Rows are ordered so the first one per channel is the preferred logo: in-use logos first,
        // then channel-wide ones with no feed, then the widest, with id breaking ties.
        foreach (var row in ReadRows(connection, """
            SELECT channel_id, url FROM logos
            WHERE COALESCE(format, '') NOT IN ('SVG', 'AVIF') AND url NOT LIKE '%.svg'
            ORDER BY channel_id, in_use DESC, feed_id IS NULL DESC, width DESC, id
            """))
        {
            // Only the first row that parses as an absolute URI is kept, so a malformed URL falls
            // through to the next candidate for that channel.
            if (!logos.ContainsKey(row[0]!) && Uri.TryCreate(row[1], UriKind.Absolute, out var uri))
            {
                logos[row[0]!] = uri;
            }
        }
        // ToDictionary throws if a code appears twice, and rows with a null code were already
        // skipped by ReadRows.
        var countries = ReadRows(connection, "SELECT code, COALESCE(name, code) FROM countries").ToDictionary(r => r[0]!, r => r[1]!, StringComparer.Ordinal);
        var categoryNames = ReadRows(connection, "SELECT id, COALESCE(name, id) FROM categories").ToDictionary(r => r[0]!, r => r[1]!, StringComparer.Ordinal);
        using var languageCommand = connection.CreateCommand();
        languageCommand.CommandText = """
            SELECT count(DISTINCT l.value)
            FROM streams s
            JOIN feeds f ON f.channel_id = s.channel_id AND (f.id = s.feed_id OR (s.feed_id IS NULL AND f.is_main = 1))
            JOIN json_each(f.languages) l
            JOIN channels c ON c.id = s.channel_id
            WHERE l.value IS NOT NULL AND c.is_nsfw = 0
            AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
            AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
            """;
        // SQLite returns count as a 64-bit integer, so it is converted explicitly with the
        // invariant culture.
        var languageCount = Convert.ToInt32(languageCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // Channels with no alternative names, categories or streams get empty lists and a channel
        // with no usable logo gets null, so consumers never see missing collections.
        return new Catalog(
            [.. channels.Select(c => new CatalogChannel(c.Id, c.Name, c.Country, altNames.GetValueOrDefault(c.Id) ?? [], categories.GetValueOrDefault(c.Id) ?? [], logos.GetValueOrDefault(c.Id), streams.GetValueOrDefault(c.Id) ?? []))],
            countries, categoryNames, languageCount);
    }

    /// <summary>
    /// Reads every column as a nullable string and skips any row whose first column is null, which
    /// lets callers treat column 0 as a non-null key.
    /// </summary>
    private static List<string?[]> ReadRows(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string?[]>();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }
            var row = new string?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetString(i);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Returns all published streams for a channel in source-provided quality order.</summary>
    public IReadOnlyList<ChannelStream> FindStreams(string channelId) => ReadStreams("""
        WHERE c.id = $id AND c.is_nsfw = 0
        AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
        AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
        ORDER BY CASE WHEN s.feed_id IS NULL THEN 1 ELSE COALESCE(f.is_main, 0) END DESC,
                 CAST(RTRIM(COALESCE(s.quality, '0'), 'pi') AS INTEGER) DESC,
                 s.id
        """, ("$id", channelId));

    /// <summary>
    /// LIKE compares ASCII case-insensitively in SQLite, so both http and https URLs in any letter
    /// case are returned, ordered by stream id.
    /// </summary>
    public IReadOnlyList<ChannelStream> GetCheckableStreams() => ReadStreams("""
        WHERE (s.url LIKE 'http://%' OR s.url LIKE 'https://%') AND c.is_nsfw = 0
        AND NOT EXISTS (SELECT 1 FROM blocklist b WHERE b.channel_id = c.id)
        AND EXISTS (SELECT 1 FROM streams s WHERE s.channel_id = c.id)
        ORDER BY s.id
        """);

    /// <summary>
    /// The where argument is appended after a newline and must supply both the filter and the ORDER
    /// BY, and each named parameter it uses must be passed in parameters.
    /// </summary>
    private List<ChannelStream> ReadStreams(string where, params (string Name, string Value)[] parameters)
    {
        using var connection = database.OpenForRead();
        if (connection is null)
        {
            return [];
        }

        using var command = connection.CreateCommand();
        // The feed join matches only the stream's own feed, so f.is_main is null for streams
        // without one, which FindStreams handles in its ordering.
        command.CommandText = """
            SELECT c.id, COALESCE(c.name, c.id), COALESCE(s.title, c.name, c.id), s.url, s.quality, s.user_agent, s.referrer
            FROM streams s
            JOIN channels c ON c.id = s.channel_id
            LEFT JOIN feeds f ON f.channel_id = s.channel_id AND f.id = s.feed_id
            """ + "\n" + where;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        var results = new List<ChannelStream>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows whose URL does not parse as an absolute URI are skipped, so the result can hold
            // fewer streams than the table.
            if (Uri.TryCreate(reader.GetString(3), UriKind.Absolute, out var uri))
            {
                results.Add(new ChannelStream(reader.GetString(0), reader.GetString(1), reader.GetString(2), uri,
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6)));
            }
        }
        return results;
    }

    private List<FilterOption> ReadOptions(string sql)
    {
        using var connection = database.OpenForRead();
        if (connection is null)
        {
            return [];
        }

        using var command = connection.CreateCommand();
        // Options sort by display name ignoring case, then by code so equal names keep a stable
        // order.
        command.CommandText = sql + " ORDER BY 2 COLLATE NOCASE, 1";
        var results = new List<FilterOption>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new FilterOption(reader.GetString(0), reader.GetString(1)));
        }
        return results;
    }

    /// <summary>
    /// Treat user text as literal search text. SQLite otherwise accepts LIKE wildcards, so a
    /// query such as "50%" would unexpectedly match far more channels than the user typed.
    /// </summary>
    private static string EscapeLike(string text)
        => text.Replace("\\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);

    /// <summary>
    /// Keeps the order of the incoming rows within each key's list and drops rows whose value is
    /// null, so an ordered query yields ordered lists.
    /// </summary>
    internal static Dictionary<string, List<string>> GroupValuesByKey(IEnumerable<string?[]> rows)
    {
        var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (row[1] is null)
            {
                continue;
            }
            if (!values.TryGetValue(row[0]!, out var list))
            {
                // The first value for a key creates its list and stores it in the dictionary in
                // one step, so later rows append to the same list.
                values[row[0]!] = list = [];
            }
            list.Add(row[1]!);
        }
        return values;
    }
}
