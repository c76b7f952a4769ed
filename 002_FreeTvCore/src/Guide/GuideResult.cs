namespace FreeTv.Core.Guide;

/// <summary>
/// What <see cref="GuideService.LoadAsync"/> returns: the programme data and a warning.
/// </summary>
/// <param name="Guide">
/// The guide, using whatever is available. It is <b>not</b> necessarily
/// current: it may be a copy read back from disk.
/// </param>
/// <param name="DownloadError">
/// Set when a download was attempted but failed. <paramref name="Guide"/> then
/// comes from the copy on disk and may well be useful.
/// </param>
public sealed record GuideResult(ProgrammeGuide Guide, string? DownloadError);
