/*
 * Holds optional filter values, and every parameter defaults to null.
 */
namespace FreeTv.Core.Data;

/// <summary>
/// Record equality compares the two collections by reference, not by their contents.
/// </summary>
public sealed record ChannelFilter(
    string? Text = null,
    string? Country = null,
    string? Category = null,
    string? Language = null,
    IReadOnlyCollection<string>? ChannelIds = null,
    IReadOnlyCollection<string>? FailedUrls = null);
