using FreeTv.Core.Api;

using FreeTv.Core.Data;

namespace FreeTv.Core.Sync;

/// <summary>
/// Orchestrates refreshing the local catalog from the upstream IPTV API:
/// pulls a fresh snapshot, replaces the local database, and records when it
/// last succeeded so the UI can show "x ago" and auto-refresh only when the
/// snapshot is stale.
/// </summary>
public sealed class SyncService
{
    /// <summary>
    /// The refresh threshold the app uses to decide "stale": the upstream
    /// lists state no freshness guarantee and the local DB is a cache of
    /// them, so a day-old snapshot is the natural default. Exposed as a
    /// constant so the UI and any future config/CLI hook agree on the same
    /// number.
    /// </summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(24);

    private readonly IptvApiClient _api;
    private readonly FreeTvDatabase _database;
    private readonly TimeProvider _time;

    /// <param name="time">Injectable clock (defaults to
    /// <see cref="TimeProvider.System"/>) so staleness tests can advance
    /// time deterministically without sleeping.</param>
    public SyncService(
        IptvApiClient api,
        FreeTvDatabase database,
        TimeProvider? time = null)
    {
        _api = api;
        _database = database;
        // A null clock falls back to the system clock, so callers outside tests can omit it.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// True when the local snapshot is missing or older than
    /// <paramref name="maxAge"/>. A fresh install (never synced) is always
    /// stale, which is what makes the first launch trigger a sync without
    /// any extra UI.
    /// </summary>
    public bool IsStale(TimeSpan maxAge)
    {
        var last = _database.GetLastSyncedAt();
        // A future timestamp gives a negative age and counts as fresh; equal to maxAge is still
        // fresh, only strictly older is stale.
        return last is null || (_time.GetUtcNow() - last.Value) > maxAge;
    }

    /// <summary>
    /// Syncs only when the snapshot is stale (or missing), otherwise
    /// returns false without touching the network or the DB. This is the
    /// entry point the GUI calls on open so a restart with recent data
    /// doesn't hit upstream every time. Returns true when a sync actually
    /// ran.
    /// </summary>
    public async Task<bool> SyncIfStaleAsync(TimeSpan maxAge, CancellationToken ct = default)
    {
        // A fresh snapshot returns before any network or database write, so repeated opens cost
        // one timestamp read.
        if (!IsStale(maxAge))
        {
            return false;
        }

        await SyncAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Fetches a fresh snapshot and replaces the local catalog.
    /// Cancellation is honored after the network fetch and right before
    /// the write, so a cancelled sync never leaves a partial or
    /// stale-marked database behind (see
    /// <see cref="FreeTvDatabase.ReplaceAll(IptvSnapshot, DateTimeOffset)"/>).
    /// </summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        var snapshot = await _api.GetSnapshotAsync(ct).ConfigureAwait(false);
        // Checked after the fetch and before the write, so a cancelled sync discards the
        // downloaded snapshot and keeps the old data and timestamp.
        ct.ThrowIfCancellationRequested();
        // The sync time is taken after the fetch, so a slow download still counts as fresh from
        // when it landed.
        _database.ReplaceAll(snapshot, _time.GetUtcNow());
    }
}
