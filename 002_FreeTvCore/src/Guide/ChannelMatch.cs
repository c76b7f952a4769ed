namespace FreeTv.Core.Guide;

/// <summary>
/// The catalogue channel a guide's source channel stands for, and how that was decided.
/// </summary>
public sealed record ChannelMatch(string ChannelId, MatchKind Kind);
