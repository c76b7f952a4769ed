/*
 * Immutable record holding a channel's id, its name and an optional country.
 */
namespace FreeTv.Core.Data;

public sealed record ChannelSummary(
    string Id,
    string Name,
    string? Country);
