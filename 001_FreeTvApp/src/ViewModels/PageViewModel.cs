using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;

namespace FreeTv.App.ViewModels;

/// <summary>
/// One fetched, parsed browse page: its title, its filter chips, and the currently selected
/// chip's channels as the play list it offers. One instance per page kind, created lazily on
/// first visit and kept for the session — the station floor and browse catalog are fetched once
/// and reused thereafter (FreeTV/specs/browse.md: Load model).
/// </summary>
internal sealed partial class PageViewModel : ObservableObject, IPlayList
{
    public PageViewModel(PageQuery query, Page page)
    {
        Query = query;
        Title = page.Title;
        // Chips are wrapped once here, so the selected chip stays the same object the chip list
        // holds and equality-based selection in the view keeps working.
        List<ChipViewModel> chips = [.. page.Chips.Select(c => new ChipViewModel(c))];
        Chips = new MediaArray<ChipViewModel>(chips);
        // A page with no chips leaves the selection null, so Channels and CountText fall back to
        // the empty list rather than failing on Chips[0].
        SelectedChip = Chips.Count > 0 ? Chips[0] : null;
    }

    /// <summary>Which list this is — the cache key, and what re-selecting it has open to re-fetch.</summary>
    public PageQuery Query { get; }

    /// <summary>The page's own title — the static lists' own name, and the count text's subject.</summary>
    public string Title { get; }

    /// <summary>
    /// The page's filter chips, in source order. Countries is the one exception tidied for
    /// display (FreeTV/specs/browse.md: Filter chips — the source's long flag suffix is the one
    /// thing removed, at parse time); the rest are shown verbatim.
    /// </summary>
    public IReadOnlyList<ChipViewModel> Chips { get; }

    /// <summary>
    /// The selected chip, or null on a page with no chips at all; it starts at the first chip.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Channels), nameof(CountText), nameof(PlayList))]
    public partial ChipViewModel? SelectedChip { get; set; }

    /// <summary>The selected chip's channels; empty on a page with no chips.</summary>
    public IReadOnlyList<CatalogChannel> Channels => (SelectedChip ?? (Chips.Count > 0 ? Chips[0] : null))?.Chip.Channels
                                                     ?? Array.Empty<CatalogChannel>();

    /// <summary>The same list as <see cref="Channels"/>, under this interface's name.</summary>
    public IReadOnlyList<CatalogChannel> PlayList => Channels;

    /// <summary>
    /// The list's name used in its handover — the same target the list's own buttons end up with.
    /// </summary>
    public string ListName => Title;

    /// <summary>
    /// The count line above the lists (FreeTV/specs/browse.md: Count line).
    /// </summary>
    public string CountText
    {
        get
        {
            // Channels is recomputed on each read, so the count always follows the current chip.
            int count = Channels.Count;
            // Only the category page says "match", since an empty chip there reflects the filter,
            // while other kinds simply have nothing.
            if (count == 0)
                return Query.Kind == PageKind.Category ? "No channels match" : "No channels";
            if (count == 1)
                return "1 channel";
            // N0 groups thousands in the user's culture, so 12345 reads "12,345 channels" under
            // en-US; the singular case is handled above so "1 channels" never appears.
            return $"{Channels.Count.ToString("N0", CultureInfo.CurrentCulture)} channels";
        }
    }
}
