using System.Globalization;

namespace FreeTv.Core.Guide;

/// <summary>
/// Downloads programme guides, keeps a copy on disk, and re-reads that copy
/// when the download fails.
/// </summary>
/// <remarks>
/// The fallback is the contract, not an optimisation. A guide is large and
/// a fetch at startup can fail for many ordinary reasons — slow link, laptop
/// just woken up, server hiccup. Showing "no programme data" then would be
/// correct and useless when the last copy was still good.
///
/// <para>
/// The one refusal: a copy that was downloaded from a different URL. When the
/// guide URL is <i>changed</i>, the old provider's listings would otherwise be
/// shown under the new provider's name.
/// </para>
/// </remarks>
public sealed class GuideService(HttpClient http, string cacheDirectory, TimeProvider? time = null) : IDisposable
{
    /// <summary>
    /// How old a copy may be before it is downloaded again rather than
    /// reused.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    /// <summary>
    /// The guides offered out of the box. They are replaceable like any other URL.
    /// </summary>
    public static readonly IReadOnlyList<GuideSource> BuiltInSources =
    [
        new("Pluto TV", new Uri("https://epg.example/PlutoTV/all.xml.gz")),
        new("Samsung TV Plus", new Uri("https://epg.example/SamsungTVPlus/all.xml.gz")),
        new("Plex", new Uri("https://epg.example/Plex/all.xml.gz")),
    ];

    /// <summary>
    /// Where the guide is kept on this machine.
    ///
    /// Local rather than roaming: data that is downloaded again does not roam.
    /// </summary>
    public static string DefaultCacheDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FreeTv",
        "guides");

    /// <summary>
    /// Injected so tests can move the clock; the cache age and the "now" passed to the parser both
    /// read it.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// One operation at a time across all sources: the disk copy, its info file and the parse memo
    /// are read and written with no other locking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // source name → fetch time, matcher and the parsed guide.
    //
    // Parsing a large XML file is not fast, and a second request for the same
    // guide should not pay it again. Keyed on the fetch time as well, because
    // the service keeps the previous copy when a download fails, and that copy
    // must then be parsed afresh.
    private readonly Dictionary<string, (DateTimeOffset FetchedAt, ChannelMatcher Matcher, ProgrammeGuide Guide)> _parsed = new(StringComparer.Ordinal);

    /// <summary>
    /// Removes the single-file copy kept by earlier versions.
    /// </summary>
    public static void DeleteOldCopy(string directory)
    {
        // These fixed names are never produced by FileName, which always appends ".xml" to a
        // lowercased, hyphen-joined name, so the per-source copies are untouched.
        foreach (var name in new[] { "guide.xml", "guide.xml.source" })
        {
            string path = Path.Combine(directory, name);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// Drops the parsed guides of every source not in <paramref name="sources"/>.
    /// </summary>
    public async Task ForgetAllButAsync(IReadOnlyCollection<GuideSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // ToList is needed because removing from the dictionary while enumerating its Keys
            // would throw.
            foreach (var name in _parsed.Keys
                .Where(n => !sources.Any(s => string.Equals(s.Name, n, StringComparison.Ordinal)))
                .ToList())
                _parsed.Remove(name);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The guide for <paramref name="source"/>, matched against
    /// <paramref name="matcher"/>'s channel list.
    /// </summary>
    public async Task<GuideResult> LoadAsync(GuideSource source, ChannelMatcher matcher, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(matcher);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var copy = new Copy(cacheDirectory, source.Name);
            var cached = copy.ReadInfo();
            // A different URL counts as no copy at all: age becomes MaxValue, so it is neither
            // reused nor used as a fallback.
            bool sameUrl = cached is { } c
                && string.Equals(c.Url, source.Url.OriginalString, StringComparison.Ordinal);
            // A FetchedAt in the future (clock moved back) gives a negative age, which the check
            // below treats as stale and downloads again.
            var age = sameUrl ? _time.GetUtcNow() - cached!.Value.FetchedAt : TimeSpan.MaxValue;

            // Young enough: fetching again immediately would download and
            // parse the same data again.
            if (age >= TimeSpan.Zero && age < MaxAge)
                return new(ParseCopy(source, copy, cached!.Value.FetchedAt, matcher), null!);

            // Reached when there is no usable copy, the URL changed, or the copy is at least 12
            // hours old.
            try
            {
                return new(await DownloadAsync(source, copy, matcher, ct).ConfigureAwait(false), null!);
            }
            catch (Exception ex) when (sameUrl && IsDownloadFailure(ex) && !ct.IsCancellationRequested)
            {
                // `sameUrl` is the whole point: a copy from when the guide URL
                // was different must not be shown when this one cannot be
                // reached.
                return new(ParseCopy(source, copy, cached!.Value.FetchedAt, matcher), ex.Message);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ProgrammeGuide> DownloadAsync(GuideSource source, Copy copy, ChannelMatcher matcher, CancellationToken ct)
    {
        // Creates the folder on the first download; it does nothing when the folder is already
        // there.
        Directory.CreateDirectory(cacheDirectory);
        // The response is written beside the copy so the later Move stays on one volume and the
        // copy is never half-written.
        string temp = copy.Path + ".download";
        try
        {
            using (var response = await http.GetAsync(source.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // Throws HttpRequestException on a non-success status, which counts as a download
                // failure.
                response.EnsureSuccessStatusCode();
                var file = File.Create(temp);
                await using (file.ConfigureAwait(false))
                {
                    await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
                }
            }

            // Parse the stream that was downloaded and only replace the
            // copy if that succeeded. A malformed or truncated response
            // must not destroy the copy the fallback depends on.
            var guide = Parse(temp, matcher);

            // Taken after a successful parse, so a copy is never stamped with the time of an
            // attempt that failed.
            var fetchedAt = _time.GetUtcNow();
            // The info file goes first: if the process stops between these steps, ReadInfo finds
            // no info and reports no copy, rather than pairing a new file with the old URL and
            // time.
            File.Delete(copy.InfoPath);
            File.Move(temp, copy.Path, overwrite: true);
            // Written to a temporary name and moved in, so a torn write never leaves a
            // half-written info file that ReadInfo would accept.
            string infoTemp = copy.InfoPath + ".download";
            await File.WriteAllLinesAsync(
                infoTemp,
                [source.Url.OriginalString, fetchedAt.ToString("O", CultureInfo.InvariantCulture)],
                ct).ConfigureAwait(false);
            File.Move(infoTemp, copy.InfoPath, overwrite: true);

            // Refreshing the memo here means the next LoadAsync within MaxAge, with the same
            // matcher, reuses this parse.
            _parsed[source.Name] = (fetchedAt, matcher, guide);
            return guide;
        }
        finally
        {
            // Also runs on success, when the file has already been moved and no longer exists.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// The memoised parse when the fetch time is unchanged.
    ///
    /// <para>
    /// Keyed on the fetch time <b>and the matcher</b>, not the fetch time
    /// alone: a different matcher must not be handed the match made for
    /// another one.
    /// </para>
    /// </summary>
    private ProgrammeGuide ParseCopy(GuideSource source, Copy copy, DateTimeOffset fetchedAt, ChannelMatcher matcher)
    {
        // The matcher is compared by reference, so an equal but distinct matcher still forces a
        // new parse.
        if (_parsed.TryGetValue(source.Name, out var memo)
            && memo.FetchedAt == fetchedAt
            && ReferenceEquals(memo.Matcher, matcher))
            return memo.Guide;

        var guide = Parse(copy.Path, matcher);
        _parsed[source.Name] = (fetchedAt, matcher, guide);
        return guide;
    }

    // Failures that fall back to the copy on disk:
    //  - HttpRequestException / IOException: network and stream failures.
    //  - TaskCanceledException: a timed-out request; a deliberate cancel is
    //    excluded by the caller's check of the token.
    //  - XmlException / InvalidDataException: a response that is not a
    //    valid guide, or a broken compressed stream.
    private static bool IsDownloadFailure(Exception ex) => ex
        is HttpRequestException or IOException
        or TaskCanceledException
        or System.Xml.XmlException or InvalidDataException;

    private ProgrammeGuide Parse(string path, ChannelMatcher matcher)
    {
        using var file = File.OpenRead(path);
        // The parser is given the current time on every parse, so memoised guides hold whatever
        // that time produced.
        return XmltvParser.Parse(file, _time.GetUtcNow(), matcher);
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>One source's saved copy and its record of where that copy came from.</summary>
    private readonly record struct Copy(string Directory, string Name)
    {
        public string Path => System.IO.Path.Combine(Directory, FileName(Name) + ".xml");
        public string InfoPath => Path + ".source";

        /// <summary>
        /// The URL the copy was downloaded from and when — without a copy, or
        /// without the record of where it came from, there is nothing to
        /// fall back to. The record lets a failed fetch reuse this copy only
        /// while it still belongs to the same source.
        /// </summary>
        public (string Url, DateTimeOffset FetchedAt)? ReadInfo()
        {
            // Both files must exist; either one alone is treated as no copy.
            if (!File.Exists(InfoPath) || !File.Exists(Path))
                return null;

            var lines = File.ReadAllLines(InfoPath);
            // Extra lines are ignored; a missing line or an unreadable time means no copy.
            return lines.Length >= 2
                && DateTimeOffset.TryParse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                    ? (lines[0], at)
                    : null;
        }

        // The name is user-visible settings text; files are not.
        private static string FileName(string name)
            => string.Join('-', name.ToLowerInvariant()
                .Split(System.IO.Path.GetInvalidFileNameChars().Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries));
    }
}
