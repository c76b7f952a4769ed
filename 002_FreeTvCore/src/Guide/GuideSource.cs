namespace FreeTv.Core.Guide;

/// <summary>
/// A programme guide by name and address; the name also names its copy on disk.
/// </summary>
public sealed record GuideSource(string Name, Uri Url);
