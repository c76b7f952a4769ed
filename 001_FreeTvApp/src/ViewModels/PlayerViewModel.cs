using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeTv.Core.Data;
using FreeTv.Core.Guide;
using FreeTv.Core.Health;

namespace FreeTv.App.ViewModels;

/// <summary>
/// The player's model: which channel of the list plays, which of its streams the window is to
/// open, and what became of it. The window plays <see cref="Stream"/> and says how that went
/// through <see cref="StreamPlaying"/> and <see cref="StreamFailed"/>.
/// </summary>
internal sealed partial class PlayerViewModel : ObservableObject, IDisposable
{
    private readonly ChannelRepository _repository;
    private readonly UserState _user;
    private readonly StreamProber _prober;
    private readonly IReadOnlyList<CatalogChannel> _list;
    private readonly Func<ProgrammeGuide> _guide;

    private int _index;

    // Where in the list the channel played before stands; null until the channel changes.
    private int? _lastIndex;

    // The streams of the channel in play, in FindStreams' order, and the one being tried.
    private IReadOnlyList<ChannelStream> _streams = [];
    private int _streamIndex;

    // Cancelled when the channel changes or the player closes.
    private CancellationTokenSource _attempt = new();

    // Now and next are read again each minute while the player is open, as the tiles' clock
    // does, so they follow the clock and the hourly guide refresh; disposed when it closes.
    private readonly PeriodicTimer _clock = new(TimeSpan.FromMinutes(1));

    public PlayerViewModel(ChannelRepository repository, UserState user, StreamProber prober,
        IReadOnlyList<CatalogChannel> list, int index, string listName, Func<ProgrammeGuide> guide)
    {
        _repository = repository;
        _user = user;
        _prober = prober;
        _list = list;
        _index = index;
        _guide = guide;
        ListName = listName;
        Channel = list[index];
        StatusText = "";
    }

    /// <summary>The name of the list the channels come from.</summary>
    public string ListName { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Previous), nameof(Next), nameof(Last))]
    public partial CatalogChannel Channel { get; private set; }

    /// <summary>The channel played before this one, for "back"; null until the channel changes.</summary>
    public CatalogChannel? Last => _lastIndex is { } index ? _list[index] : null;

    /// <summary>The stream the window is to play; null while none is chosen.</summary>
    [ObservableProperty]
    public partial ChannelStream? Stream { get; private set; }

    [ObservableProperty]
    public partial StreamStatus Status { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; }

    [ObservableProperty]
    public partial Programme? Now { get; private set; }

    [ObservableProperty]
    public partial Programme? Coming { get; private set; }

    /// <summary>The channel before this one in the list, or null at its start.</summary>
    public CatalogChannel? Previous => _index > 0 ? _list[_index - 1] : null;

    /// <summary>The channel after this one in the list, or null at its end.</summary>
    public CatalogChannel? Next => _index + 1 < _list.Count ? _list[_index + 1] : null;

    /// <summary>Starts on the channel the player was opened with.</summary>
    public Task StartAsync()
    {
        _ = FollowGuideAsync();
        return PlayChannelAsync();
    }

    [RelayCommand]
    private Task GoPrevious() => Previous is not null ? SwitchAsync(_index - 1) : Task.CompletedTask;

    [RelayCommand]
    private Task GoNext() => Next is not null ? SwitchAsync(_index + 1) : Task.CompletedTask;

    /// <summary>Back to the channel played before, wherever it stands in the list.</summary>
    [RelayCommand]
    private Task GoBack() => _lastIndex is { } index ? SwitchAsync(index) : Task.CompletedTask;

    /// <summary>The window's player has started showing <see cref="Stream"/>.</summary>
    public void StreamPlaying()
    {
        if (Stream is not { } stream)
            return;
        SetStatus(StreamStatus.Ok, "Playing");
        UpdateGuide();
        _ = _user.StreamPlayedAsync(stream);
    }

    /// <summary>The window's player could not play <see cref="Stream"/>: the next stream is tried.</summary>
    public void StreamFailed()
    {
        if (Stream is not { } stream)
            return;
        _ = _user.StreamFailedToPlayAsync(stream);
        _ = TryStreamsAsync(_streamIndex + 1, _attempt.Token);
    }

    /// <summary>A scan's answer for <paramref name="url"/>, shown when it is the stream in play.</summary>
    public void ShowScanResult(Uri url, StreamStatus? status)
    {
        if (Stream is { } stream && string.Equals(stream.Url.OriginalString, url.OriginalString, StringComparison.Ordinal))
            SetStatus(status ?? StreamStatus.Unknown, Describe(status ?? StreamStatus.Unknown));
    }

    public void Dispose()
    {
        _attempt.Cancel();
        _clock.Dispose();
    }

    private Task SwitchAsync(int index)
    {
        _lastIndex = _index;
        _index = index;
        Channel = _list[index];
        return PlayChannelAsync();
    }

    private async Task PlayChannelAsync()
    {
        _attempt.Cancel();
        _attempt = new CancellationTokenSource();
        var ct = _attempt.Token;
        Stream = null;
        UpdateGuide();
        SetStatus(StreamStatus.Checking, "Looking for a stream…");
        var channelId = Channel.Id;
        var streams = await Task.Run(() => _repository.FindStreams(channelId));
        if (ct.IsCancellationRequested)
            return;
        _streams = streams;
        await TryStreamsAsync(0, ct);
    }

    /// <summary>Hands the window the first stream from <paramref name="start"/> on that the prober does not find dead.</summary>
    private async Task TryStreamsAsync(int start, CancellationToken ct)
    {
        Stream = null;
        for (var i = start; i < _streams.Count; i++)
        {
            var stream = _streams[i];
            SetStatus(StreamStatus.Checking, $"Checking stream {i + 1} of {_streams.Count}…");
            StreamHealth health;
            try
            {
                health = await _prober.CheckAsync(stream, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A check the viewer asked for, by opening the channel: it may clear a standing SaveError.
            _user.ApplyCheck(stream.Url, health, userAction: true);
            if (health == StreamHealth.Failed)
                continue;
            _streamIndex = i;
            SetStatus(StreamStatus.Checking, "Opening…");
            Stream = stream;
            return;
        }
        SetStatus(StreamStatus.Failed, "No stream of this channel plays right now.");
    }

    private async Task FollowGuideAsync()
    {
        while (await _clock.WaitForNextTickAsync())
            UpdateGuide();
    }

    private void UpdateGuide()
    {
        (Now, Coming) = _guide().NowAndNext(Channel.Id, DateTimeOffset.Now);
    }

    private void SetStatus(StreamStatus status, string text)
    {
        Status = status;
        StatusText = text;
    }

    private static string Describe(StreamStatus status) => status switch
    {
        StreamStatus.Ok => "The stream answers",
        StreamStatus.Failed => "The stream does not answer",
        _ => "The stream did not answer in time",
    };
}
