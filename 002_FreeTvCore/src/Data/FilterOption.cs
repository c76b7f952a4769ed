/*
 * Immutable record pairing a code with a name; equality compares both values.
 */
namespace FreeTv.Core.Data;

public sealed record FilterOption(string Code, string Name);
