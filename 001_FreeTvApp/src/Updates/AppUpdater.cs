using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace FreeTv.App.Updates;

/// <summary>
/// Looks for and downloads the app's own updates with Velopack, and applies a ready one when the app exits.
///
/// Off unless the build sets an UpdateUrl and this copy is installed.
/// </summary>
public sealed class AppUpdater
{
	private readonly UpdateManager? _manager;

	private UpdateInfo? _ready;

	/// <summary>This build's version, without build metadata.</summary>
	public static string CurrentVersion { get; }

	static AppUpdater()
	{
		// Prefers the informational version; falls back to the three-part assembly version, and to
		// "?" when neither exists.
		string version = typeof(AppUpdater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? typeof(AppUpdater).Assembly.GetName().Version?.ToString(3)
			?? "?";
		// Drops anything after '+', so "1.2.3+abc" becomes "1.2.3".
		CurrentVersion = version.Split('+')[0];
	}

	public AppUpdater()
	{
		string? url = ConfiguredUrl();
		if (url is null)
		{
			return;
		}

		try
		{
			// A failure here only turns updates off; the app still starts.
			UpdateManager manager = new UpdateManager(url);

			// Only an installed copy updates itself.
			if (manager.IsInstalled)
			{
				this._manager = manager;
			}
		}
		catch (Exception ex)
		{
			Trace.WriteLine($"FreeTV updates are off: {ex}");
		}
	}

	/// <summary>The version a finished download would replace this one with, or null.</summary>
	public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

	/// <returns>
	/// True when an update has been downloaded and is ready to apply on exit. Each check replaces what a
	/// previous one found, so an update that is no longer offered is not kept.
	/// </returns>
	public async Task<bool> DownloadAsync()
	{
		if (this._manager is null)
		{
			return false;
		}

		try
		{
			// Kept off the calling thread.
			UpdateInfo? update = await Task.Run(async () =>
			{
				UpdateInfo? found = await this._manager.CheckForUpdatesAsync();
				if (found is not null)
				{
					await this._manager.DownloadUpdatesAsync(found);
				}

				return found;
			});
			// Replaced even with null, so a release that has been withdrawn is no longer applied
			// on exit.
			this._ready = update;
			return update is not null;
		}
		catch (Exception ex)
		{
			// No network or an unwritable install: report that nothing is ready.
			Trace.WriteLine($"FreeTV update check failed: {ex}");
			return false;
		}
	}

	/// <summary>
	/// Starts the helper that applies a downloaded update once this process has exited. Downloads nothing.
	/// </summary>
	public void ApplyOnExit()
	{
		if (this._manager is null || this._ready is null)
		{
			return;
		}

		// Another running copy would keep the installation in use; leave the update for a later exit.
		if (OtherCopyRunning())
		{
			return;
		}

		try
		{
			this._manager.WaitExitThenApplyUpdates(this._ready.TargetFullRelease, silent: true, restart: false);
		}
		catch (Exception ex)
		{
			// Losing the chance to update is not worth failing a close over.
			Trace.WriteLine($"FreeTV update could not start: {ex}");
		}
	}

	private static string? ConfiguredUrl()
	{
		string? url = typeof(AppUpdater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == "UpdateUrl")?.Value;
		// Only an absolute http or https address turns updates on; any other value leaves them
		// off.
		return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
			&& (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
			? url
			: null;
	}

	private static bool OtherCopyRunning()
	{
		using Process current = Process.GetCurrentProcess();
		Process[] all = Process.GetProcessesByName(current.ProcessName);
		try
		{
			// Any other process with the same name counts, whoever started it.
			return all.Any(p => p.Id != current.Id);
		}
		finally
		{
			// Every Process returned is disposed, including the one being compared.
			foreach (Process process in all)
			{
				process.Dispose();
			}
		}
	}
}
