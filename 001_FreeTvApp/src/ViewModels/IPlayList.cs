using FreeTv.Core.Data;

namespace FreeTv.App.ViewModels;

/// <summary>A page whose tiles double as a playlist.</summary>
internal interface IPlayList
{
    /// <summary>The page's channels, in the order shown.</summary>
    IReadOnlyList<CatalogChannel> PlayList { get; }

    /// <summary>The name of the list the page shows.</summary>
    string ListName { get; }
}
