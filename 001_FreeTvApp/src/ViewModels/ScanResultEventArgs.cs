using System;

namespace FreeTv.App.ViewModels;

/// <summary>
/// One URL's finished probe, as <see cref="PersistentScanQueue.ResultReady"/> reports it.
/// </summary>
internal sealed class ScanResultEventArgs(Uri url, StreamStatus? status) : EventArgs
{
    /// <summary>The URL the probe was run against.</summary>
    public Uri Url { get; } = url;

    /// <summary>
    /// What the probe made of <see cref="Url"/> — <see langword="null"/> on a timeout, the
    /// one result the queue deliberately never retains (see the class doc).
    /// </summary>
    public StreamStatus? Status { get; } = status;
}
