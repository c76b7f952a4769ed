using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FreeTv.App.ViewModels;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;

namespace FreeTv.App.Controls;

/// <summary>One row of tiles — a header band and a horizontal strip holding the row's
/// tiles, with chevrons to page through it while hovered. Its data context is the shelf; a
/// channel row is also the play list of a channel played from it.</summary>
internal sealed partial class TileRow : UserControl, IPlayList
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IEnumerable), typeof(TileRow));

    private bool _hovered;

    public TileRow()
    {
        InitializeComponent();
        // MainWindow.FindPlayList reads the Tag of a tile's containers first.
        Tag = this;
    }

    /// <summary>The row's tiles: channels, countries or categories.</summary>
    public IEnumerable? Items
    {
        get => (IEnumerable?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public IReadOnlyList<CatalogChannel> PlayList => Items as IReadOnlyList<CatalogChannel> ?? [];

    public string ListName => (DataContext as Shelf)?.Title ?? "";

    /// <summary>
    /// Pages 85% of the visible width, so a few tiles stay in view as a reference.
    /// </summary>
    private void Left_Click(object sender, RoutedEventArgs e) => ScrollBy(-Scroller.ViewportWidth * 0.85);

    private void Right_Click(object sender, RoutedEventArgs e) => ScrollBy(Scroller.ViewportWidth * 0.85);

    /// <summary>
    /// Clamped to the scrollable range, so chevron clicks at either end do nothing.
    /// </summary>
    private void ScrollBy(double delta) => Scroller.ScrollToHorizontalOffset(
        Math.Clamp(Scroller.HorizontalOffset + delta, 0, Scroller.ScrollableWidth));

    private void Strip_MouseEnter(object sender, MouseEventArgs e)
    {
        _hovered = true;
        UpdateChevrons();
    }

    private void Strip_MouseLeave(object sender, MouseEventArgs e)
    {
        _hovered = false;
        UpdateChevrons();
    }

    private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateChevrons();

    private void UpdateChevrons()
    {
        LeftButton.Visibility = _hovered && Scroller.HorizontalOffset > 0 ? Visibility.Visible : Visibility.Hidden;
        // Each chevron shows only while hovered and only if there is more to scroll that way.
        RightButton.Visibility = _hovered && Scroller.ScrollableWidth > Scroller.HorizontalOffset ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>Shift+wheel scrolls the row sideways; a plain wheel goes on to the page.</summary>
    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Always handled, so the inner scroller never consumes a plain wheel step.
        e.Handled = true;
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            // Wheel delta is used directly as pixels; scrolling down moves the row right.
            ScrollBy(-e.Delta);
            return;
        }
        // Bubble the vertical gesture to the page's own scroller instead.
        var forward = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = this,
        };
        // A fresh event raised from this control bubbles to the page's scroller; re-raising the
        // handled original would stop there.
        RaiseEvent(forward);
    }
}
