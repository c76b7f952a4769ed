using FreeTv.Core.Data;
using System.Windows;
using System.Windows.Controls;

namespace FreeTv.App.Controls;

/// <summary>A grid of fixed-width tiles, split into rows of as many channels as fit the
/// width. Columns recompute on resize.</summary>
internal sealed partial class TileGrid : UserControl
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IReadOnlyList<CatalogChannel>), typeof(TileGrid),
        new PropertyMetadata(null, static (d, _) => ((TileGrid)d).OnItemsChanged()));

    private int _columns;

    public TileGrid()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Rebuild();
    }

    /// <summary>The channels to display.</summary>
    public IReadOnlyList<CatalogChannel> Items
    {
        get => (IReadOnlyList<CatalogChannel>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    private void OnItemsChanged()
    {
        // Forgetting the column count forces Rebuild to regroup even when the width has not
        // changed.
        _columns = 0;
        Rebuild();
        // A new channel list is a new page — its rows start at their own top rather than
        // wherever the previous page had been scrolled to.
        if (RowsHost.Template?.FindName("Scroller", RowsHost) is ScrollViewer scroller)
        {
            scroller.ScrollToTop();
        }
    }

    private void Rebuild()
    {
        // 96 matches the 48-pixel padding on each side of the scroller in the template.
        double available = ActualWidth - SidePadding;
        if (available <= 0)
        {
            return;
        }
        // At least one column even when one tile is wider than the space. Example: 1000 wide less
        // 96 is 904, over 190 gives 4 columns.
        int columns = Math.Max(1, (int)(available / TileWidth));
        // Resizes that keep the same column count skip regrouping, so tiles are not recreated.
        if (columns == _columns)
        {
            return;
        }
        _columns = columns;

        var source = Items ?? Array.Empty<CatalogChannel>();
        // Ceiling division: 10 channels in 4 columns give 3 rows, the last holding 2.
        var rows = new List<CatalogChannel[]>((source.Count + columns - 1) / columns);
        for (int i = 0; i < source.Count; i += columns)
        {
            var row = new CatalogChannel[Math.Min(columns, source.Count - i)];
            for (int j = 0; j < row.Length; j++)
            {
                row[j] = source[i + j];
            }
            rows.Add(row);
        }
        RowsHost.ItemsSource = rows;
    }

    private const double TileWidth = 190;

    /// <summary>The padding around the rows, both sides together.</summary>
    private const double SidePadding = 96;
}
