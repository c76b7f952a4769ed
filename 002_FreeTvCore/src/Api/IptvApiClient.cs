/*
 * Fetches eight JSON listings from one base address and bundles them into a single snapshot.
 * GetSnapshotAsync starts every download before awaiting any, so they run concurrently over the
 * shared HttpClient; GetAsync resolves each file name against the base URI.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FreeTv.Core.Api;

/// <summary>
/// Pulls the iptv-org <c>api/*.json</c> catalogue listings concurrently into one
/// <see cref="IptvSnapshot"/>.
/// </summary>
public sealed class IptvApiClient
{
	/// <summary>Used when no base URI is given.</summary>
	public static readonly Uri DefaultBaseUri = new("https://iptv-org.github.io/api/");

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
	};

	/// <summary>
	/// Overridable so a caller can point this somewhere else.
	/// </summary>
	private readonly Uri _baseUri;

	private readonly HttpClient _http;

	/// <summary>
	/// Each file name resolves relative to this base, so without a trailing slash it replaces the
	/// base's last path segment.
	/// </summary>
	public IptvApiClient(HttpClient http, Uri? baseUri = null)
	{
		_http = http;
		_baseUri = baseUri ?? DefaultBaseUri;
	}

	public async Task<IptvSnapshot> GetSnapshotAsync(CancellationToken ct = default)
	{
		var channels = GetAsync<ChannelDto>("channels.json", ct);
		var feeds = GetAsync<FeedDto>("feeds.json", ct);
		var streams = GetAsync<StreamDto>("streams.json", ct);
		var logos = GetAsync<LogoDto>("logos.json", ct);
		var blocklist = GetAsync<BlocklistDto>("blocklist.json", ct);
		var countries = GetAsync<CountryDto>("countries.json", ct);
		var categories = GetAsync<CategoryDto>("categories.json", ct);
		var languages = GetAsync<LanguageDto>("languages.json", ct);

		// If any download faults, WhenAll throws and no snapshot is built; after it, the Result
		// reads cannot block.
		await Task.WhenAll(
			channels, feeds, streams, logos, blocklist, countries, categories, languages).ConfigureAwait(false);

		return new IptvSnapshot(
			channels.Result, feeds.Result, streams.Result, logos.Result,
			blocklist.Result, countries.Result, categories.Result, languages.Result);
	}

	/// <summary>
	/// A JSON body of null deserializes to null and becomes InvalidDataException.
	/// </summary>
	private async Task<IReadOnlyList<T>> GetAsync<T>(string file, CancellationToken ct)
		=> await _http.GetFromJsonAsync<List<T>>(new Uri(_baseUri, file), JsonOptions, ct).ConfigureAwait(false)
		   ?? throw new InvalidDataException(file + " was empty.");
}
