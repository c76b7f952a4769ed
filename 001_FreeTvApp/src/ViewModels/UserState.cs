using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeTv.Core.Data;
using FreeTv.Core.Health;

namespace FreeTv.App.ViewModels;

/// <summary>
/// The viewer's own data: favourites, recently watched channels, the streams that have failed,
/// and the settings screen's guide address and dead-channel switch.
///
/// <para>
/// Everything is loaded once and kept in memory; a change is applied immediately and written in the
/// background.
/// </para>
/// </summary>
internal sealed partial class UserState : ObservableObject
{
	// A recovered "Could not ..." message has to clear itself once the saving works again.
#pragma warning disable MVVMTK0034
	[ObservableProperty]
	public partial string? SaveError { get; private set; }
#pragma warning restore MVVMTK0034

	/// <summary>
	/// Raised when a favourite or the recently-watched list changes, so every star shown agrees with them.
	/// </summary>
	public event EventHandler? PersonalChanged;

	private readonly UserDataStore _store;

	private const string HideDeadChannelsSetting = "hide_dead_channels";

	private const string GuideUrlSetting = "guide_url";

	private readonly List<string> _favourites = new();

	private readonly HashSet<string> _favouriteSet = new(StringComparer.Ordinal);

	private readonly List<string> _recent = new();

	// The stream URLs recorded as failed.
	private HashSet<string> _failedUrls = new(StringComparer.Ordinal);

	// Streams the player opened, and streams the player failed on, in this process: a check does not
	// override what playback settled.
	private readonly HashSet<string> _playedUrls = new(StringComparer.Ordinal);

	private readonly HashSet<string> _playFailedUrls = new(StringComparer.Ordinal);

	// Writes go one at a time and in order.
	private Task _writes = Task.CompletedTask;

	public UserState(UserDataStore store) => _store = store;

	/// <summary>True once the stored data has been read.</summary>
	public bool IsLoaded { get; private set; }

	/// <summary>Favourites.</summary>
	public IReadOnlyList<string> Favourites => _favourites;

	/// <summary>Channels most recently played, newest first.</summary>
	public IReadOnlyList<string> Recent => _recent;

	public bool IsFavourite(string channelId) => _favouriteSet.Contains(channelId);

	public bool IsFailed(string url) => _failedUrls.Contains(url);

	public bool HasWorkingStream(CatalogChannel channel) => channel.HasWorkingStream(_failedUrls);

	/// <summary>
	/// Hide channels that have no working stream. Off by default.
	/// </summary>
	public bool HideDeadChannels { get; private set; }

	/// <summary>
	/// "" when the viewer has not set one.
	/// </summary>
	public string GuideUrl { get; private set; } = "";

	/// <summary>Reads everything from disk, on a thread of its own.</summary>
	public async Task LoadAsync()
	{
		(IReadOnlyList<string> favourites, IReadOnlyList<string> recent, IReadOnlySet<string> failed, string? hideDead, string? guideUrl) =
			await Task.Run(() => (
				_store.GetFavourites(),
				_store.GetRecent(),
				_store.GetFailedUrls(),
				_store.GetSetting(HideDeadChannelsSetting),
				_store.GetSetting(GuideUrlSetting)));
		// The list keeps the stored order for display; the set answers IsFavourite, and the two
		// always hold the same ids.
		_favourites.Clear();
		_favourites.AddRange(favourites);
		_favouriteSet.Clear();
		_favouriteSet.UnionWith(favourites);
		_recent.Clear();
		_recent.AddRange(recent);
		// A fresh set replaces the old one, so URLs marked failed before loading are dropped.
		_failedUrls = new HashSet<string>(failed, StringComparer.Ordinal);
		// Only the exact text "True" turns hiding on; a missing or unreadable value leaves it off.
		HideDeadChannels = string.Equals(hideDead, bool.TrueString, StringComparison.Ordinal);
		GuideUrl = guideUrl ?? "";
		IsLoaded = true;
	}

	/// <summary>
	/// Returns true when the change was saved; otherwise it is undone and <see cref="SaveError"/> says why.
	/// </summary>
	public async Task<bool> SetFavouriteAsync(string channelId, bool favourite)
	{
		// Applied before the write so the star changes at once; a refused write flips it back
		// below.
		ApplyFavourite(channelId, favourite);
		if (await SaveAsync("save the favourite", () => _store.SetFavourite(channelId, favourite)))
		{
			return true;
		}

		// Undo with the opposite value, which also raises PersonalChanged again so every star
		// reverts.
		ApplyFavourite(channelId, !favourite);
		return false;
	}

	public Task SaveHideDeadChannelsAsync(bool hide)
	{
		HideDeadChannels = hide;
		return SaveAsync("save the setting", () => _store.SetSetting(HideDeadChannelsSetting, hide.ToString()));
	}

	/// <summary>
	/// Sets the guide address and saves it. Returns true when it was saved; a refused value is undone.
	/// </summary>
	public async Task<bool> SaveGuideUrlAsync(string url)
	{
		string previous = this.GuideUrl;
		this.GuideUrl = url;
		if (await SaveAsync("save the guide address", () => _store.SetSetting(GuideUrlSetting, url)))
		{
			return true;
		}

		// The box may have been typed on since; only undo a refused value that is still the current one.
		if (string.Equals(this.GuideUrl, url, StringComparison.Ordinal))
		{
			this.GuideUrl = previous;
		}

		return false;
	}

	/// <summary>
	/// Moves the channel to the front of recently-watched, and clears the failed mark of the stream
	/// that played.
	/// </summary>
	public async Task StreamPlayedAsync(ChannelStream stream)
	{
		string url = stream.Url.OriginalString;
		_playedUrls.Add(url);
		_playFailedUrls.Remove(url);
		// Remembered so the stored mark is cleared only when there was one, and restored only if
		// that clear was attempted and refused.
		bool wasFailed = _failedUrls.Remove(url);
		_recent.Remove(stream.ChannelId);
		_recent.Insert(0, stream.ChannelId);
		// Recently watched keeps at most 20 channels; playing a 21st drops the oldest.
		if (_recent.Count > 20)
		{
			_recent.RemoveRange(20, _recent.Count - 20);
		}

		PersonalChanged?.Invoke(this, EventArgs.Empty);
		if (!await SaveAsync("remember what you watched", () =>
			{
				_store.RecordWatched(stream.ChannelId);
				if (wasFailed)
				{
					_store.ClearFailed(stream.Url);
				}
			}) && wasFailed)
		{
			// Put the failed mark back in memory so it matches the store, which still holds it.
			_failedUrls.Add(url);
		}
	}

	/// <summary>
	/// The player could not open or play a stream. Record that against this exact URL.
	/// </summary>
	public async Task StreamFailedToPlayAsync(ChannelStream stream)
	{
		string url = stream.Url.OriginalString;
		_playedUrls.Remove(url);
		_playFailedUrls.Add(url);
		// Only a mark this call added is taken back on a refused save; one that was already there
		// stays.
		bool isNew = _failedUrls.Add(url);
		if (!await SaveAsync("mark the stream as failed", () => _store.MarkFailed(stream.Url)) && isNew)
		{
			_failedUrls.Remove(url);
		}
	}

	/// <summary>
	/// Records what a check said about one stream's URL. A success clears its failed mark unless the player
	/// failed on it in this process; a failure is ignored for a stream that played in this process.
	/// </summary>
	/// <returns>
	/// <see cref="StreamStatus.Ok"/> when the stream counts as working, otherwise null.
	/// </returns>
	public StreamStatus? ApplyCheck(Uri url, StreamHealth health, bool userAction)
	{
		string key = url.OriginalString;
		switch (health)
		{
			case StreamHealth.Ok:
			{
				// The player's own failure in this process wins over a check.
				if (!this._playFailedUrls.Contains(key) && this._failedUrls.Remove(key))
				{
					// Not awaited: the result must be returned now, and SaveMarkAsync puts the
					// mark back itself if the save is refused.
					_ = SaveMarkAsync(url, failed: false, userAction);
				}

				return this._playFailedUrls.Contains(key) ? null : StreamStatus.Ok;
			}
			case StreamHealth.Failed:
			{
				// A stream that played in this process is not marked by a check.
				if (this._playedUrls.Contains(key))
				{
					return StreamStatus.Ok;
				}

				if (this._failedUrls.Add(key))
				{
					_ = SaveMarkAsync(url, failed: true, userAction);
				}

				return null;
			}
			default:
			{
				// Any other health result leaves the failed marks untouched.
				return null;
			}
		}
	}

	/// <summary>
	/// clearsError comes from userAction, so a check the viewer did not ask for never clears a
	/// standing SaveError.
	/// </summary>
	private async Task SaveMarkAsync(Uri url, bool failed, bool clearsError)
	{
		bool saved = failed
			? await this.SaveAsync("mark the stream as failed", () => this._store.MarkFailed(url), clearsError)
			: await this.SaveAsync("clear the failed mark", () => this._store.ClearFailed(url), clearsError);
		if (saved)
		{
			return;
		}

		var key = url.OriginalString;
		if (failed)
		{
			this._failedUrls.Remove(key);
		}
		else
		{
			this._failedUrls.Add(key);
		}
	}

	private void ApplyFavourite(string channelId, bool favourite)
	{
		if (favourite)
		{
			if (_favouriteSet.Add(channelId))
			{
				_favourites.Add(channelId);
			}
		}
		else if (_favouriteSet.Remove(channelId))
		{
			_favourites.Remove(channelId);
		}

		PersonalChanged?.Invoke(this, EventArgs.Empty);
	}

	private async Task<bool> SaveAsync(string what, Action write, bool clearsError = true)
	{
		// Chains this write behind every earlier one, then makes it the tail the next write will
		// wait on.
		var operation = WriteAfterAsync(_writes, write);
		_writes = operation;
		try
		{
			await operation;
			if (clearsError)
			{
				// An unrelated setting's save must not erase a refusal still being reported underneath.
				SaveError = null;
			}

			return true;
		}
		catch (Exception ex)
		{
			// Overwrites any earlier message; only the newest failure is shown.
			SaveError = $"Could not {what}: {ex.Message}";
			return false;
		}
	}

	/// <summary>
	/// Waits for the previous write whatever its outcome, so one failure does not fail every write queued
	/// behind it.
	/// </summary>
	private static async Task WriteAfterAsync(Task previous, Action write)
	{
		// ContinueOnCapturedContext keeps the continuation on the calling thread; SuppressThrowing
		// lets the chain go on past a failed write.
		await previous.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext
			| ConfigureAwaitOptions.SuppressThrowing);
		// The store call runs on the thread pool, never on the UI thread.
		await Task.Run(write);
	}
}
