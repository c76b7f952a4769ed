namespace FreeTv.Core.Guide;

/// <summary>
/// One listing in a programme guide.
/// </summary>
/// <remarks>
/// Times carry their own offset. XMLTV writes them as e.g.
/// <c>20260622190000 -0400</c>, so a listing's offset is part of what it
/// says, not something to normalise away.
/// </remarks>
public sealed record Programme(
    string ChannelId,
    DateTimeOffset Start,
    DateTimeOffset Stop,
    string Title,
    string? Description = null)
{
    /// <summary>
    /// How far along <paramref name="time"/> is, from 0 to 1 inclusive.
    ///
    /// At or after <see cref="Stop"/> this is 1 rather than above it, and
    /// before <see cref="Start"/> it is 0 rather than below.
    /// </summary>
    public double Progress(DateTimeOffset time)
    {
        // Measured in seconds, e.g. 19:00 to 19:30 is 1800, and at 19:15 the result is 900 / 1800
        // = 0.5.
        var duration = (Stop - Start).TotalSeconds;

        // A zero-length or reversed interval has no percentage.
        if (duration <= 0)
            return time >= Stop ? 1 : 0;

        // Clamping keeps the result between 0 and 1 for times before Start or after Stop.
        return Math.Clamp((time - Start).TotalSeconds / duration, 0, 1);
    }
}
