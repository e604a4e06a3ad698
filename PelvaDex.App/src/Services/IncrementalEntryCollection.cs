using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Microsoft.UI.Xaml.Data;
using PelvaDex.Core.Api;

namespace PelvaDex.App.Services;

/// <summary>
/// A catalog category can hold tens of thousands of entries. Materialising that
/// many EntryItems up front costs on the order of 100 MB and can crash the App,
/// so the UI asks for a screenful at a time as the user scrolls. The loader
/// owns the pagination cursor; this type only asks for the next page and
/// appends whatever comes back.
/// </summary>
public sealed class IncrementalEntryCollection : System.Collections.ObjectModel.ObservableCollection<EntryItem>,
    ISupportIncrementalLoading
{
    private readonly Func<int, Task<(IReadOnlyList<EntryItem> Items, bool HasMore)>> _loadPage;
    private int _nextPage;
    private bool _loading;

    public bool HasMoreItems { get; private set; } = true;

    public IncrementalEntryCollection(
        Func<int, Task<(IReadOnlyList<EntryItem> Items, bool HasMore)>> loadPage)
    {
        _loadPage = loadPage;
    }

    /// <summary>Raised when a page fails, so a dead connection does not read as "no more".</summary>
    public event Action<string>? LoadFailed;

    public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count) =>
        AsyncInfo.Run(async _ =>
        {
            // Overlapping requests from the list control return zero items rather than loading the
            // same page twice.
            if (_loading)
                return new LoadMoreItemsResult { Count = 0 };

            _loading = true;
            try
            {
                (IReadOnlyList<EntryItem> items, bool hasMore) = await _loadPage(_nextPage);
                // The page number advances only after a successful load, so a failure never skips
                // a page.
                _nextPage++;
                foreach (EntryItem item in items)
                    Add(item);
                // The loader's flag is final: once false, LoadMoreItemsAsync is not called again.
                HasMoreItems = hasMore;
                return new LoadMoreItemsResult { Count = (uint)items.Count };
            }
            catch (Exception ex)
            {
                // Report it and stop paging this session. Swallowing the throw
                // here would make a failed request indistinguishable from the
                // end of the list.
                HasMoreItems = false;
                LoadFailed?.Invoke(ex.Message);
                return new LoadMoreItemsResult { Count = 0 };
            }
            finally
            {
                // The finally block clears the flag even on failure, so a later call isn't blocked
                // forever.
                _loading = false;
            }
        });
}
