namespace FreeTv.App.ViewModels;

/// <summary>The state of a stream check.</summary>
internal enum StreamStatus { Unknown, Checking, Ok, Failed }
