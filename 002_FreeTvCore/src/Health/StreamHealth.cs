/*
 * Three-state health value whose zero default, Unknown, comes before Ok and Failed.
 */
namespace FreeTv.Core.Health;

public enum StreamHealth { Unknown, Ok, Failed }
