using System;

namespace FreeTv.Core.Health;

/// <summary>
/// Per-URL progress report streamed out of <see cref="HealthScanner"/>: the
/// count completed so far (out of <see cref="Total"/>), which stream was just
/// checked, and its result. A record rather than two separate values so the
/// callback is a single value and future fields (e.g. elapsed) can be added
/// without breaking the signature.
/// </summary>
public sealed record HealthScanProgress(int Checked, int Total, Uri Url, StreamHealth Health);
