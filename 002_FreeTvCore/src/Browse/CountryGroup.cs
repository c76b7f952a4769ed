using FreeTv.Core.Data;

namespace FreeTv.Core.Browse;

/// The channels of one country, a tile on the home's country shelf.
public sealed record CountryGroup(
    string Code,
    string Name,
    IReadOnlyList<CatalogChannel> Channels)
{
    /// Channel count — the number rendered on the tile's meta line.
    public int Count => Channels.Count;
}
