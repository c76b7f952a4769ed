using Microsoft.Data.Sqlite;

namespace FreeTv.Core.Data;

/// <summary>
/// The viewer's own data — favourites, recently watched channels, failed stream URLs and settings —
/// in a SQLite file of its own, apart from the catalogue that every sync replaces. Each call opens
/// its own connection, so any call may run on a pool thread.
/// </summary>
public sealed class UserDataStore(string path)
{
    /// <summary>Beside the catalogue's file.</summary>
    public static string DefaultPath { get; } = Path.Combine(Path.GetDirectoryName(FreeTvDatabase.DefaultPath)!, "user.db");

    /// <summary>How many recently watched channels are kept, as UserState keeps them.</summary>
    private const int RecentCount = 20;

    // The integer keys grow with every insert, so they keep the order things were added in.
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS favourites (seq INTEGER PRIMARY KEY, channel_id TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS recent (seq INTEGER PRIMARY KEY, channel_id TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS failed_urls (url TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        """;

    private volatile bool _created;

    /// <summary>In the order they were added.</summary>
    public IReadOnlyList<string> GetFavourites() => ReadStrings("SELECT channel_id FROM favourites ORDER BY seq");

    public void SetFavourite(string channelId, bool favourite) => Execute(
        favourite ? "INSERT OR IGNORE INTO favourites (channel_id) VALUES ($value)" : "DELETE FROM favourites WHERE channel_id = $value",
        channelId);

    /// <summary>Newest first.</summary>
    public IReadOnlyList<string> GetRecent() => ReadStrings("SELECT channel_id FROM recent ORDER BY seq DESC LIMIT " + RecentCount);

    public void RecordWatched(string channelId) => Execute($"""
        DELETE FROM recent WHERE channel_id = $value;
        INSERT INTO recent (channel_id) VALUES ($value);
        DELETE FROM recent WHERE seq NOT IN (SELECT seq FROM recent ORDER BY seq DESC LIMIT {RecentCount});
        """, channelId);

    /// <summary>Keyed by <see cref="Uri.OriginalString"/>.</summary>
    public IReadOnlySet<string> GetFailedUrls() => new HashSet<string>(ReadStrings("SELECT url FROM failed_urls"), StringComparer.Ordinal);

    public void MarkFailed(Uri url) => Execute("INSERT OR IGNORE INTO failed_urls (url) VALUES ($value)", url.OriginalString);

    public void ClearFailed(Uri url) => Execute("DELETE FROM failed_urls WHERE url = $value", url.OriginalString);

    public string? GetSetting(string key) => ReadStrings("SELECT value FROM settings WHERE key = $value", key).FirstOrDefault();

    public void SetSetting(string key, string value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($key, $value)";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>Creates the folder, the file and the tables on first use.</summary>
    private SqliteConnection Open()
    {
        if (!_created)
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        connection.Open();
        if (!_created)
        {
            using var command = connection.CreateCommand();
            command.CommandText = Schema;
            command.ExecuteNonQuery();
            _created = true;
        }
        return connection;
    }

    private void Execute(string sql, string value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    private List<string> ReadStrings(string sql, string? value = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (value is not null)
            command.Parameters.AddWithValue("$value", value);
        using var reader = command.ExecuteReader();
        var results = new List<string>();
        while (reader.Read())
            results.Add(reader.GetString(0));
        return results;
    }
}
