using System.Collections.ObjectModel;

namespace FreeTv.App.ViewModels;

/// <summary>A read-only list over a page's items, made once from the list they were built in.</summary>
internal sealed class MediaArray<T>(List<T> items) : ReadOnlyCollection<T>(items);
