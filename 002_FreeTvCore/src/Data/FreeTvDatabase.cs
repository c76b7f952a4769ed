using System.Globalization;
using System.Text.Json;
using FreeTv.Core.Api;
using Microsoft.Data.Sqlite;

namespace FreeTv.Core.Data;

/// <summary>
/// The local SQLite catalogue: one file that every sync replaces whole, and the time of that sync.
/// </summary>
public sealed class FreeTvDatabase(string path)
{
    /// <summary>
    /// Local rather than roaming, beside the guide copies: the catalogue is downloaded again, so it
    /// does not roam.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FreeTv",
        "freetv.db");

    /// <summary>The tables and columns that ChannelRepository reads, and the sync time.</summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS channels (id TEXT PRIMARY KEY, name TEXT, country TEXT, alt_names TEXT NOT NULL, is_nsfw INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS channel_categories (channel_id TEXT NOT NULL, category_id TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS channel_categories_channel ON channel_categories (channel_id);
        CREATE TABLE IF NOT EXISTS feeds (channel_id TEXT NOT NULL, id TEXT, is_main INTEGER NOT NULL, languages TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS feeds_channel ON feeds (channel_id);
        CREATE TABLE IF NOT EXISTS streams (id INTEGER PRIMARY KEY, channel_id TEXT, feed_id TEXT, title TEXT, url TEXT NOT NULL, quality TEXT, user_agent TEXT, referrer TEXT);
        CREATE INDEX IF NOT EXISTS streams_channel ON streams (channel_id);
        CREATE TABLE IF NOT EXISTS logos (id INTEGER PRIMARY KEY, channel_id TEXT NOT NULL, feed_id TEXT, in_use INTEGER NOT NULL, width INTEGER NOT NULL, format TEXT, url TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS blocklist (channel_id TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS blocklist_channel ON blocklist (channel_id);
        CREATE TABLE IF NOT EXISTS countries (code TEXT PRIMARY KEY, name TEXT);
        CREATE TABLE IF NOT EXISTS categories (id TEXT PRIMARY KEY, name TEXT);
        CREATE TABLE IF NOT EXISTS languages (code TEXT PRIMARY KEY, name TEXT);
        CREATE TABLE IF NOT EXISTS sync (synced_at TEXT NOT NULL);
        """;

    private static readonly string[] Tables =
        ["channels", "channel_categories", "feeds", "streams", "logos", "blocklist", "countries", "categories", "languages", "sync"];

    /// <summary>
    /// An open read-only connection, or null while no catalogue has been written yet.
    /// </summary>
    public SqliteConnection? OpenForRead()
    {
        if (!File.Exists(path))
            return null;

        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Null before the first sync.</summary>
    public DateTimeOffset? GetLastSyncedAt()
    {
        using var connection = OpenForRead();
        if (connection is null)
            return null;

        using var command = connection.CreateCommand();
        // A file whose first sync failed has the schema but no time.
        command.CommandText = "SELECT synced_at FROM sync";
        return command.ExecuteScalar() is string text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : null;
    }

    /// <summary>
    /// Replaces the whole catalogue with <paramref name="snapshot"/> in one transaction, so a failure
    /// leaves the old catalogue and its sync time as they were.
    /// </summary>
    public void ReplaceAll(IptvSnapshot snapshot, DateTimeOffset syncedAt)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        connection.Open();
        Execute(connection, null, Schema);

        using var transaction = connection.BeginTransaction();
        foreach (var table in Tables)
            Execute(connection, transaction, "DELETE FROM " + table);

        // The DTO lists are not null in the records' types, but a key absent from the JSON leaves
        // them null.
        Insert(connection, transaction, "INSERT OR REPLACE INTO channels VALUES ($1, $2, $3, $4, $5)", snapshot.Channels,
            c => [c.Id, c.Name, c.Country, JsonSerializer.Serialize(c.AltNames ?? []), c.IsNsfw]);
        Insert(connection, transaction, "INSERT INTO channel_categories VALUES ($1, $2)",
            snapshot.Channels.SelectMany(c => (c.Categories ?? []).Select(category => (c.Id, category))),
            c => [c.Id, c.category]);
        Insert(connection, transaction, "INSERT INTO feeds VALUES ($1, $2, $3, $4)", snapshot.Feeds,
            f => [f.Channel, f.Id, f.IsMain, JsonSerializer.Serialize(f.Languages ?? [])]);
        // The integer id follows the snapshot's order, which the stream queries sort by.
        Insert(connection, transaction, "INSERT INTO streams (channel_id, feed_id, title, url, quality, user_agent, referrer) VALUES ($1, $2, $3, $4, $5, $6, $7)",
            snapshot.Streams, s => [s.Channel, s.Feed, s.Title, s.Url, s.Quality, s.UserAgent, s.Referrer]);
        Insert(connection, transaction, "INSERT INTO logos (channel_id, feed_id, in_use, width, format, url) VALUES ($1, $2, $3, $4, $5, $6)",
            snapshot.Logos, l => [l.Channel, l.Feed, l.InUse, l.Width, l.Format, l.Url]);
        Insert(connection, transaction, "INSERT INTO blocklist VALUES ($1)", snapshot.Blocklist, b => [b.Channel]);
        Insert(connection, transaction, "INSERT OR REPLACE INTO countries VALUES ($1, $2)", snapshot.Countries, c => [c.Code, c.Name]);
        Insert(connection, transaction, "INSERT OR REPLACE INTO categories VALUES ($1, $2)", snapshot.Categories, c => [c.Id, c.Name]);
        Insert(connection, transaction, "INSERT OR REPLACE INTO languages VALUES ($1, $2)", snapshot.Languages, l => [l.Code, l.Name]);
        Insert(connection, transaction, "INSERT INTO sync VALUES ($1)", [syncedAt], t => [t.ToString("O", CultureInfo.InvariantCulture)]);
        transaction.Commit();
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>One prepared command a table, its parameters $1, $2… filled from each row.</summary>
    private static void Insert<T>(SqliteConnection connection, SqliteTransaction transaction, string sql, IEnumerable<T> rows, Func<T, object?[]> values)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var row in rows)
        {
            var fields = values(row);
            if (command.Parameters.Count == 0)
            {
                for (var i = 0; i < fields.Length; i++)
                    command.Parameters.Add(new SqliteParameter("$" + (i + 1).ToString(CultureInfo.InvariantCulture), null));
            }
            for (var i = 0; i < fields.Length; i++)
                command.Parameters[i].Value = fields[i] ?? DBNull.Value;
            command.ExecuteNonQuery();
        }
    }
}
