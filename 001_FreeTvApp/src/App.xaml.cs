using System.Windows;
using System.Windows.Controls;
using FreeTv.App.Controls;
using FreeTv.Core.Data;
using FreeTv.Core.Sync;
using Velopack;

namespace FreeTv.App;

public partial class App : Application
{
    /// <summary>
    /// WPF needs the UI thread in a single-threaded apartment; without STAThread, creating the
    /// first window throws.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Must run before anything else: when Velopack launches a freshly installed version it
        // needs to perform its bookkeeping, and that should never reach MainWindow.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    // The menu borrows the channel from its data context and hands it to FavouriteStar.Toggle.
    // Anything that isn't a channel gets no label and no action. The label is decided when the
    // menu opens, because that's when it's known which channel is meant.
    private void FavouriteMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Both the channel and the single menu item must be present; otherwise the item keeps
        // whatever header it had when last opened.
        if (sender is not ContextMenu {DataContext: CatalogChannel channel} menu
            || menu.Items[0] is not MenuItem item)
        {
            return;
        }

        item.Header = FavouriteStar.IsFavouriteChannel(channel)
            ? "Remove from favourites"
            : "Add to favourites";

        // Greyed out until the user's data has loaded, rather than an item that does nothing.
        item.IsEnabled = FavouriteStar.User is { IsLoaded: true };
    }

    private void FavouriteMenu_Click(object sender, RoutedEventArgs e)
    {
        // The clicked item inherits the menu's data context, so it carries the same channel the
        // label was chosen for.
        if (sender is MenuItem {DataContext: CatalogChannel channel})
        {
            FavouriteStar.Toggle(channel);
        }
    }
}
