using FreeTv.Core.Data;
using FreeTv.Core.Guide;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FreeTv.App.Controls;

/// <summary>A thin progress bar under a channel logo — what is on now, how far along.
/// Nothing to show (a channel with no guide data) collapses it.</summary>
internal sealed class NowOn : Control
{
    public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(
        nameof(Channel), typeof(CatalogChannel), typeof(NowOn),
        new PropertyMetadata(null, static (d, _) => ((NowOn)d).Refresh()));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(NowOn),
        new PropertyMetadata(new CornerRadius(0, 0, 8, 8)));

    /// <summary>The programme on now, for a label next to the bar.</summary>
    private static readonly DependencyPropertyKey TitlePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Title), typeof(string), typeof(NowOn), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TitleProperty = TitlePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey ProgressPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Progress), typeof(double), typeof(NowOn), new PropertyMetadata(0d));

    public static readonly DependencyProperty ProgressProperty = ProgressPropertyKey.DependencyProperty;

    /// <summary>One clock for every bar on screen, not one timer per tile.</summary>
    private static readonly DispatcherTimer Clock = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>
    /// Never null: the setter replaces null with the empty guide.
    /// </summary>
    private static ProgrammeGuide _guide = ProgrammeGuide.Empty;

    /// <summary>
    /// One static tick fans out to every loaded bar through the Changed event.
    /// </summary>
    static NowOn() => Clock.Tick += (_, _) => Changed?.Invoke(null, EventArgs.Empty);

    public NowOn()
    {
        Visibility = Visibility.Collapsed;
        // Subscribed only while on screen, so an unloaded bar is not held by the static event.
        Loaded += (_, _) => { Changed -= Guide_Changed; Changed += Guide_Changed; Clock.Start(); Refresh(); };
        Unloaded += (_, _) => Changed -= Guide_Changed;
    }

    /// <summary>Programme information changed, or the minute ended — either is a reason
    /// to repaint.</summary>
    private static event EventHandler? Changed;

    public static ProgrammeGuide Guide
    {
        get => _guide;
        // Setting the guide repaints every loaded bar at once instead of waiting for the next
        // tick.
        set { _guide = value ?? ProgrammeGuide.Empty; Changed?.Invoke(null, EventArgs.Empty); }
    }

    public CatalogChannel? Channel
    {
        get => (CatalogChannel?)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public string Title => (string)GetValue(TitleProperty);

    public double Progress => (double)GetValue(ProgressProperty);

    private void Guide_Changed(object? sender, EventArgs e) => Refresh();

    private static string Time(DateTimeOffset value) => value.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);

    private void Refresh()
    {
        // One timestamp for both the lookup and the progress, so the bar and the chosen programme
        // agree.
        DateTimeOffset now = DateTimeOffset.Now;
        (Programme? current, Programme? next) = Channel is { } channel
            ? Guide.NowAndNext(channel.Id, now)
            : new NowAndNext(null, null);

        // Nothing on, or a programme already over — nothing to bar.
        if (current is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        SetValue(TitlePropertyKey, current.Title);
        SetValue(ProgressPropertyKey, current.Progress(now));
        // Times are shown in local time as 24-hour HH:mm; the next programme gets only its start
        // time.
        ToolTip = next is null
            ? $"Now: {current.Title}  {Time(current.Start)}–{Time(current.Stop)}"
            : $"Now: {current.Title}  {Time(current.Start)}–{Time(current.Stop)}\nNext: {next.Title}  {Time(next.Start)}";
        Visibility = Visibility.Visible;
    }
}
