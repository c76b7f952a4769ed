using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FreeTv.App.Controls;
using FreeTv.App.Updates;
using FreeTv.App.ViewModels;
using FreeTv.Core.Api;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;
using FreeTv.Core.Guide;
using FreeTv.Core.Health;
using FreeTv.Core.Sync;
using HomeViewModel = FreeTv.App.ViewModels.HomeViewModel;
using PlayerViewModel = FreeTv.App.ViewModels.PlayerViewModel;
using PlayListItem = FreeTv.Core.Data.CatalogChannel;

namespace FreeTv.App;

// The host: owns the database, the repository, and the one LibVLC that the whole app shares. Pages
// and the player are views over the view model, so they hold no references to any of this.
public partial class MainWindow : Window
{
    /// <summary>
    /// One client for the whole process, shared by sync, prober and guide, so connections are
    /// pooled rather than opened per service.
    /// </summary>
    private static readonly HttpClient Http = new() {Timeout = TimeSpan.FromMinutes(2)};

    private readonly FreeTvDatabase _database;
    private readonly ChannelRepository _repository;
    private readonly UserDataStore _userData;
    private readonly UserState _user;

    // One prober, built once and shared by the player and the health scanner.
    private readonly StreamProber _prober;

    // Built once in the constructor, plus an hourly timer for the guide: an all-day session should
    // see what's on now, not what was on at launch.
    private readonly HomeViewModel _home;
    private readonly PlayerSettings _playerSettings;
    private readonly DispatcherTimer _guideTimer;
    private readonly GuideService _guides;

    /// <summary>
    /// Null until Window_Loaded and again after Window_Closing; Play checks for it, so a click
    /// before loading finishes opens nothing.
    /// </summary>
    private LibVLCSharp.Shared.LibVLC? _libVlc;

    // The one now playing, if any, so scan results can reach it. Cleared when its window closes.
    private PlayerViewModel? _playing;

    // Set in Window_Closing: after it, whatever the late continuations of the startup work hold
    // must not touch anything - it is being disposed.
    private bool _closed;

    // The update that's waiting for its restart: downloaded quietly, announced quietly, and
    // installed when FreeTV closes, so the next start is the new version.
    private readonly AppUpdater _updater = new();

    public MainWindow()
    {
        _database = new FreeTvDatabase(FreeTvDatabase.DefaultPath);
        _userData = new UserDataStore(UserDataStore.DefaultPath);
        _prober = new StreamProber(Http);
        _playerSettings = new PlayerSettings();
        _guideTimer = new DispatcherTimer {Interval = TimeSpan.FromHours(1)};
        _guides = new GuideService(Http, GuideService.DefaultCacheDirectory);
        InitializeComponent();

        VersionText.Text = $"   v{AppUpdater.CurrentVersion}";

        _repository = new ChannelRepository(_database);
        _user = new UserState(_userData);

        // The star controls all over the app borrow this one instance and work out the current
        // login-gated state for themselves from here.
        FavouriteStar.User = _user;

        // The scanner is handed the prober's check as a delegate, so scanning and playback probe
        // streams the same way.
        _home = new HomeViewModel(_repository, _user, new HealthScanner(_repository, _userData, _prober.CheckAsync), _guides);
        // LoadGuideAsync is started and not awaited here, so a slow guide download never holds up
        // the dispatcher.
        _guideTimer.Tick += (_, _) => _home.LoadGuideAsync();

        // Wired once, permanently: this is the one place the two halves are allowed to touch.
        _home.PropertyChanged += Home_PropertyChanged;
        _home.ScanResult += Home_ScanResult;

        DataContext = _home;

        // One handler for every tile and card in the window: each click is routed by what its
        // tag is.
        AddHandler(Button.ClickEvent, new RoutedEventHandler(Tile_Click));
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // LibVLC's native libraries have to be loaded before any LibVLC object is created.
        LibVLCSharp.Shared.Core.Initialize();
        _libVlc = new LibVLCSharp.Shared.LibVLC();

        // Fire-and-forget, and deliberately first: it shares no resource with this method's own
        // work, and a version check that waited behind a channel sync would arrive late.
        _ = DownloadUpdateAsync();

        var syncError = await SyncAsync();

        // The window can close while the sync is in flight - and everything below touches
        // the database, which Window_Closing is about to dispose underneath it.
        if (_closed)
        {
            return;
        }

        await _home.LoadAsync();

        // Same window, different await.
        if (_closed)
        {
            return;
        }

        // An empty catalogue after loading means there is nothing to show, whether or not the sync
        // failed; a populated one means a failed sync left an older copy in place.
        if (_home.Catalog.Channels.Count == 0)
        {
            LoadingText.Text = syncError is null
                ? "No channels yet."
                : $"Could not download the channel list: {syncError}";
            return;
        }

        LoadingText.Visibility = Visibility.Collapsed;

        // With an older copy on screen the error is only a warning, shown once the list is
        // visible.
        if (syncError is not null)
        {
            MessageBox.Show(this, $"Could not update the channel list: {syncError}", Title);
        }

        SearchBox.Focus();

        // After the channel list is on screen: the scan is a second round of network work.
        _home.ScanAsync();

        // Housekeeping, after everything above: remove any old-style copy of the programme
        // guide.
        _ = Task.Run(() =>
        {
            try
            {
                GuideService.DeleteOldCopy(Path.GetDirectoryName(FreeTvDatabase.DefaultPath));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A stray unwanted copy (or a lock on it) isn't worth surfacing.
            }
        });

        // The guide after that again; the timer then refreshes it for the rest of the session.
        _home.LoadGuideAsync();
        _guideTimer.Start();
    }

    // Returns the error message on failure, so the caller can carry on with the copy it already has.
    private async Task<string?> SyncAsync()
    {
        var sync = new SyncService(new IptvApiClient(Http), _database);

        try
        {
            // IsStale reads the database, so it runs off the UI thread as well; a list younger
            // than DefaultMaxAge skips the download entirely.
            if (!await Task.Run(() => sync.IsStale(SyncService.DefaultMaxAge)))
            {
                return null;
            }

            LoadingText.Text = "Downloading the channel list…";

            // Off the UI thread.
            await Task.Run(() => sync.SyncAsync());

            return null;
        }
        catch (Exception e)
        {
            // Every failure, including a staleness check that throws, becomes a message rather
            // than an exception, so Window_Loaded always goes on to load what the database holds.
            return e.Message;
        }
    }

    // Download, say so - and stop there. Installing is deliberately NOT done here: the
    // installing half waits in ApplyOnExit until the user is already leaving.
    private async Task DownloadUpdateAsync()
    {
        // False when no update is available or the download failed; _closed also matters because
        // the labels below belong to a window that may already be gone.
        if (!await _updater.DownloadAsync() || _closed)
        {
            return;
        }

        UpdateText.Text = "Restart to update";
        UpdateText.ToolTip = $"Version {_updater.ReadyVersion} has downloaded. "
            + "It installs when you close FreeTV, and the next time you start FreeTV you'll have it.";

        VersionText.Text = $"   v{AppUpdater.CurrentVersion} → v{_updater.ReadyVersion}";
        UpdateText.Visibility = Visibility.Visible;
    }

    // The channel text and now-on controls read the catalogue and the guide statically, so each
    // new one is handed over here.
    private void Home_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HomeViewModel.Catalog))
        {
            ChannelText.Catalog = _home.Catalog;
        }
        if (e.PropertyName == nameof(HomeViewModel.Guide))
        {
            NowOn.Guide = _home.Guide;
        }
    }

    private void Home_ScanResult(object? sender, ScanResultEventArgs e)
    {
        // Only the open player is told; results for any other stream are dropped here.
        _playing?.ShowScanResult(e.Url, e.Status);
    }

    // Every tile kind carries its destination in the tag, so which kind was clicked decides
    // what happens.
    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not Button source)
        {
            return;
        }

        switch (source.Tag)
        {
            case PlayListItem tile:
                // The queue is the nearest enclosing play list when there is one, otherwise
                // just the channel.
                e.Handled = true;
                var page = FindPlayList(source);
                var list = page?.PlayList;
                IReadOnlyList<PlayListItem> playList;
                // An empty play list counts as none, so the queue always holds at least the
                // clicked channel.
                if (list is {Count: > 0})
                {
                    playList = list;
                }
                else
                {
                    IReadOnlyList<PlayListItem> single = new[] {tile};
                    playList = single;
                }
                // Without a page the channel's own name titles the one-item queue.
                Play(playList, tile, page?.ListName ?? tile.Name);
                break;
            case CountryGroup country:
                e.Handled = true;
                _home.OpenPageCommand.Execute(new PageQuery(PageKind.Country, country.Code));
                break;
            case CategoryGroup category:
                e.Handled = true;
                _home.OpenPageCommand.Execute(new PageQuery(PageKind.Category, category.Id));
                break;
        }
    }

    // The model that a channel's tile, or card, was built from - for handing the Player a
    // per-channel queue. Each carries its own, so no page property needs keeping in step with
    // the Content switch, and nothing leaks between pages.
    private static IPlayList? FindPlayList(DependencyObject start)
    {
        for (var parent = VisualTreeHelper.GetParent(start); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            // Tag first: rows tag their own container, while DataContext inherits.
            if (parent is FrameworkElement element
                && (element.Tag as IPlayList ?? element.DataContext as IPlayList) is {} model)
            {
                return model;
            }
        }

        return null;
    }

    private void Play(IReadOnlyList<PlayListItem> list, PlayListItem channel, string listName)
    {
        if (_libVlc is null)
        {
            return;
        }

        // Stays 0 when the channel isn't found in the list by reference, so playback starts at the
        // head of the queue rather than failing.
        var index = 0;

        for (var i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], channel))
            {
                index = i;
                break;
            }
        }

        // The guide is passed as a getter rather than a value, so an hourly refresh reaches a
        // player that is already open.
        var player = new PlayerViewModel(_repository, _user, _prober, list, index, listName, () => _home.Guide);

        try
        {
            // Parked before ShowDialog blocks and cleared when it returns with the view model
            // about to be disposed, which is exactly when the scan handler must not reach into it.
            _playing = player;

            var window = new PlayerWindow(_libVlc, player, _playerSettings) { Owner = this };

            // A full-screen main window should bring the player up full-screen too; otherwise
            // the player covers the main window.
            if (WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
            else
            {
                // Matching the main window's position and actual size puts the player exactly over
                // it.
                window.Left = Left;
                window.Top = Top;
                window.Width = ActualWidth;
                window.Height = ActualHeight;
            }

            // Modal: this call blocks until the player closes, so only one player exists at a time
            // and _playing names at most one.
            window.ShowDialog();
        }
        finally
        {
            _playing = null;
            // Disposal follows clearing _playing, so a scan result arriving in between finds
            // nothing to reach.
            player?.Dispose();
        }
    }

    private void GuideButton_Click(object sender, RoutedEventArgs e)
    {
        // HomeViewModel.SetGuideUrl has the whole story; this handler is only plumbing.
        var window = new GuideWindow(_home.GuideUrl, _home.SetGuideUrl) { Owner = this };
        window.ShowDialog();
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc in the search box closes the search, or the open page.
        if (e.Key != Key.Escape)
        {
            return;
        }

        _home.CloseSearchOrPageCommand.Execute(null);
        e.Handled = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // The startup method may still be suspended at an await; setting this first makes its next
        // check return before it touches the disposed database or view model.
        _closed = true; // before anything below runs, so every pending continuation sees it
        _guideTimer.Stop();
        // Unsubscribed before the view model is disposed, so any last notification it raises
        // doesn't call back into this window.
        _home.PropertyChanged -= Home_PropertyChanged;
        _home.ScanResult -= Home_ScanResult;
        _home.Dispose();
        _libVlc?.Dispose();
        _libVlc = null;

        // Before ApplyOnExit - close is the only time the install is allowed to run.
        _guides.Dispose();
        // Runs last, once every resource above has been released.
        _updater.ApplyOnExit();
    }
}
