/*
 * Immutable records for Browse page content: three shelf variants inherit Title and Subtitle from
 * Shelf and list channels, country groups or category groups, while Page pairs a title with chips
 * of channels.
 */
using FreeTv.Core.Data;

namespace FreeTv.Core.Browse;

public abstract record Shelf(string Title, string Subtitle);

/// <summary>
/// SeeAll is an optional PageQuery and is null unless a caller supplies one.
/// </summary>
public sealed record ChannelShelf(
    string Title,
    string Subtitle,
    IReadOnlyList<CatalogChannel> Channels,
    PageQuery? SeeAll = null) : Shelf(Title, Subtitle);

public sealed record CountryShelf(
    string Title,
    string Subtitle,
    IReadOnlyList<CountryGroup> Countries) : Shelf(Title, Subtitle);

public sealed record CategoryShelf(
    string Title,
    string Subtitle,
    IReadOnlyList<CategoryGroup> Categories) : Shelf(Title, Subtitle);

public sealed record Chip(string Label, IReadOnlyList<CatalogChannel> Channels);

public sealed record Page(string Title, IReadOnlyList<Chip> Chips);
