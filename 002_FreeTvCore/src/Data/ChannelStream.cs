/*
 * Groups a stream URL, quality, user agent and optional referrer with channel details.
 */
namespace FreeTv.Core.Data;

public sealed record ChannelStream(
    string ChannelId,
    string ChannelName,
    string Title,
    Uri Url,
    string Quality,
    string UserAgent,
    string? Referrer);
