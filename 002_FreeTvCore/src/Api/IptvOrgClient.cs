/*
 * Declares immutable positional records for logos, blocklist entries, countries, categories and
 * languages, plus an IptvSnapshot record that groups eight read-only lists into one value. The
 * snapshot holds channels, feeds, streams and the five record kinds above, so they can be passed
 * around together as a single unit.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FreeTv.Core.Api;

public sealed record LogoDto(
    string Channel,
    string Feed,
    bool InUse,
    IReadOnlyList<string> Tags,
    int Width,
    int Height,
    string Format,
    string Url);

public sealed record BlocklistDto(string Channel, string Reason, string Ref);

public sealed record CountryDto(string Code, string Name, IReadOnlyList<string> Languages, string Flag);

public sealed record CategoryDto(string Id, string Name, string Description);

public sealed record LanguageDto(string Code, string Name);

/// <summary>
/// Record equality compares each list by reference, so two snapshots built from separate but equal
/// lists are not equal.
/// </summary>
public sealed record IptvSnapshot(
    IReadOnlyList<ChannelDto> Channels,
    IReadOnlyList<FeedDto> Feeds,
    IReadOnlyList<StreamDto> Streams,
    IReadOnlyList<LogoDto> Logos,
    IReadOnlyList<BlocklistDto> Blocklist,
    IReadOnlyList<CountryDto> Countries,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<LanguageDto> Languages);
