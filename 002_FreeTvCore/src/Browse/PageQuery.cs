namespace FreeTv.Core.Browse;

/// What the Browse page shows, picked by <see cref="Kind"/> with an optional
/// <see cref="Value"/>.
public sealed record PageQuery(PageKind Kind, string Value = "");
