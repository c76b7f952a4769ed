using System.Globalization;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;
using FreeTv.Core.Guide;
using FreeTv.Core.Health;

namespace FreeTv.App.ViewModels;

/// <summary>
/// The main window's model: the catalogue, the home's shelves, the open page or search, the
/// background stream scan and the programme guide.
/// </summary>
internal sealed partial class HomeViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The name the viewer's own guide address is kept under; the warnings add "guide" to a
    /// source's name, so this reads "Your guide could not be updated".
    /// </summary>
    private const string OwnGuideName = "Your";

    private readonly ChannelRepository _repository;
    private readonly UserState _user;
    private readonly HealthScanner _scanner;
    private readonly GuideService _guides;

    // Cancels the scan and the guide work when the window closes.
    private readonly CancellationTokenSource _closing = new();

    // Pages opened this session, by query; cleared whenever what they show has changed.
    private readonly Dictionary<PageQuery, PageViewModel> _pages = new();

    // One matcher a catalogue: the guide sources share it, so GuideService's parse memo holds.
    private ChannelMatcher? _matcher;

    // Only the newest guide load may set the guide.
    private int _guideLoads;

    public HomeViewModel(ChannelRepository repository, UserState user, HealthScanner scanner, GuideService guides)
    {
        _repository = repository;
        _user = user;
        _scanner = scanner;
        _guides = guides;
        Catalog = Catalog.Empty;
        Shelves = [];
        SearchText = "";
        Guide = ProgrammeGuide.Empty;
        _user.PersonalChanged += User_PersonalChanged;
    }

    /// <summary>Raised for each stream the scan checked: Ok, Failed, or null when it did not answer in time.</summary>
    public event EventHandler<ScanResultEventArgs>? ScanResult;

    /// <summary>The viewer's data, whose SaveError the window shows.</summary>
    public UserState User => _user;

    [ObservableProperty]
    public partial Catalog Catalog { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<Shelf> Shelves { get; private set; }

    /// <summary>The page or search shown in place of the home, or null for the home.</summary>
    [ObservableProperty]
    public partial PageViewModel? Page { get; private set; }

    [ObservableProperty]
    public partial string SearchText { get; set; }

    /// <summary>Leaves channels without a working stream out of every list.</summary>
    [ObservableProperty]
    public partial bool HideDeadChannels { get; set; }

    /// <summary>How far the stream scan has got; null while none runs.</summary>
    [ObservableProperty]
    public partial string? ScanProgress { get; private set; }

    [ObservableProperty]
    public partial ProgrammeGuide Guide { get; private set; }

    /// <summary>Why the guide is old or missing; null while it is fine.</summary>
    [ObservableProperty]
    public partial string? GuideWarning { get; private set; }

    /// <summary>The viewer's guide address; "" for the built-in guides alone.</summary>
    public string GuideUrl => _user.GuideUrl;

    public async Task LoadAsync()
    {
        await _user.LoadAsync();
        HideDeadChannels = _user.HideDeadChannels;
        Catalog = await Task.Run(_repository.GetCatalog);
    }

    [RelayCommand]
    private void OpenPage(PageQuery query)
    {
        if (!_pages.TryGetValue(query, out var page))
            _pages[query] = page = Build(query);
        Page = page;
    }

    /// <summary>Esc in the search box: the search first, then the open page.</summary>
    [RelayCommand]
    private void CloseSearchOrPage()
    {
        if (SearchText.Length > 0)
            SearchText = "";
        else
            Page = null;
    }

    /// <summary>
    /// Checks every stream in the background; each result marks or clears its stream and reaches
    /// the window, and dead channels drop out once it has marked them.
    /// </summary>
    public async Task ScanAsync()
    {
        var ct = _closing.Token;
        // The scanner reports from pool threads; the results are applied here, one at a time, on
        // the caller's thread.
        var results = Channel.CreateUnbounded<HealthScanProgress>();
        var scan = Task.Run(async () =>
        {
            try
            {
                await _scanner.ScanAsync(new Sink(results.Writer), ct);
                results.Writer.Complete();
            }
            catch (Exception ex)
            {
                results.Writer.Complete(ex);
            }
        });

        try
        {
            await foreach (var result in results.Reader.ReadAllAsync(ct))
            {
                var status = _user.ApplyCheck(result.Url, result.Health, userAction: false);
                ScanProgress = string.Create(CultureInfo.CurrentCulture, $"Checked {result.Checked:N0} of {result.Total:N0} streams");
                ScanResult?.Invoke(this, new ScanResultEventArgs(result.Url,
                    result.Health == StreamHealth.Unknown ? null : status ?? StreamStatus.Failed));
            }
            await scan;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            ScanProgress = $"The stream check stopped: {ex.Message}";
            return;
        }

        ScanProgress = null;
        if (HideDeadChannels)
            Rebuild();
    }

    /// <summary>
    /// Loads the viewer's guide, then the built-in ones, and merges them; a channel keeps the
    /// listings of the first guide that has it.
    /// </summary>
    public async Task LoadGuideAsync()
    {
        var load = ++_guideLoads;
        var ct = _closing.Token;
        var catalog = Catalog;
        var matcher = _matcher ??= await Task.Run(() => new ChannelMatcher(catalog.Channels));
        List<GuideSource> sources = [.. GuideService.BuiltInSources];
        if (GuideUrl.Length > 0)
            sources.Insert(0, new GuideSource(OwnGuideName, new Uri(GuideUrl)));

        var guides = new List<ProgrammeGuide>();
        string? warning = null;
        foreach (var source in sources)
        {
            try
            {
                // Off this thread: a fresh copy is parsed before LoadAsync's first await.
                var result = await Task.Run(() => _guides.LoadAsync(source, matcher, ct));
                guides.Add(result.Guide);
                if (result.DownloadError is { } error)
                    warning ??= $"{source.Name} guide could not be updated: {error}";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                warning ??= $"{source.Name} guide could not be loaded: {ex.Message}";
            }
        }

        await _guides.ForgetAllButAsync(sources);
        if (load != _guideLoads || ct.IsCancellationRequested)
            return;
        Guide = ProgrammeGuide.Merge(guides, DateTimeOffset.Now);
        GuideWarning = warning;
    }

    /// <summary>
    /// The guide dialog's save. Null when saved; otherwise the message to show.
    /// </summary>
    public string? SetGuideUrl(string text)
    {
        text = text.Trim();
        if (text.Length > 0
            && !(Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        {
            return "Enter a whole http:// or https:// address, or leave it empty for the built-in guides.";
        }

        _ = SaveGuideUrlAsync(text);
        return null;
    }

    public void Dispose()
    {
        _user.PersonalChanged -= User_PersonalChanged;
        _closing.Cancel();
    }

    private async Task SaveGuideUrlAsync(string url)
    {
        // A refused save has undone itself and says so in SaveError; the guide stays as it was.
        if (await _user.SaveGuideUrlAsync(url))
            await LoadGuideAsync();
    }

    partial void OnCatalogChanged(Catalog value)
    {
        _matcher = null;
        Rebuild();
    }

    partial void OnHideDeadChannelsChanged(bool value)
    {
        // Loading sets the stored value; only the viewer's change is saved.
        if (value != _user.HideDeadChannels)
            _ = _user.SaveHideDeadChannelsAsync(value);
        Rebuild();
    }

    partial void OnSearchTextChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            Page = Build(new PageQuery(PageKind.Search, value));
        else if (Page?.Query.Kind == PageKind.Search)
            Page = null;
    }

    /// <summary>
    /// Only the shelves and the Favourites page show favourites or recently watched; any other
    /// open page stays the same object, so it keeps its place.
    /// </summary>
    private void User_PersonalChanged(object? sender, EventArgs e)
    {
        Shelves = CatalogBrowser.Home(Catalog, _user.Favourites, _user.Recent, Show);
        var favourites = new PageQuery(PageKind.Favourites);
        _pages.Remove(favourites);
        if (Page is { } open && open.Query == favourites)
            Reopen(open);
    }

    private bool Show(CatalogChannel channel) => !HideDeadChannels || _user.HasWorkingStream(channel);

    private PageViewModel Build(PageQuery query) =>
        new(query, CatalogBrowser.Page(Catalog, query, _user.Favourites, Show));

    /// <summary>The shelves and the open page again, after what they show has changed.</summary>
    private void Rebuild()
    {
        Shelves = CatalogBrowser.Home(Catalog, _user.Favourites, _user.Recent, Show);
        _pages.Clear();
        if (Page is { } open)
            Reopen(open);
    }

    /// <summary>The open page built again, on the chip it had where it still has it.</summary>
    private void Reopen(PageViewModel open)
    {
        var label = open.SelectedChip?.Label;
        OpenPage(open.Query);
        Page!.SelectedChip = Page.Chips.FirstOrDefault(c => c.Label == label) ?? Page.SelectedChip;
    }

    /// <summary>Hands each result to the channel that ScanAsync reads.</summary>
    private sealed class Sink(ChannelWriter<HealthScanProgress> writer) : IProgress<HealthScanProgress>
    {
        public void Report(HealthScanProgress value) => writer.TryWrite(value);
    }
}
