/*
 * Immutable records for channel, feed and stream listings; the client's snake_case policy binds
 * each parameter to its JSON key, e.g. AltNames to alt_names.
 */
namespace FreeTv.Core.Api;

public sealed record ChannelDto(
	string Id, string Name, IReadOnlyList<string> AltNames, string? Network,
	IReadOnlyList<string> Owners, string? Country, IReadOnlyList<string> Categories,
	bool IsNsfw, string? Launched, string? Closed, string? ReplacedBy, string? Website);

public sealed record FeedDto(
	string Channel, string Id, string? Name, IReadOnlyList<string> AltNames,
	bool IsMain, IReadOnlyList<string> BroadcastArea, IReadOnlyList<string> Timezones,
	IReadOnlyList<string> Languages, string? Format);

/// <summary>
/// Url is the only required string; Channel and Feed may both be null.
/// </summary>
public sealed record StreamDto(
	string? Channel, string? Feed, string? Title, string Url, string? Quality,
	IReadOnlyList<string> Labels, string? UserAgent, string? Referrer);
