using PelvaDex.Core.Api;

namespace PelvaDex.Core.Domain;

/// <summary>
/// Loads the entire live-TV channel set: merges every page and dedupes by id.
/// Paging continues until a page reports no more items or comes back empty.
/// </summary>
public static class LiveChannelLoader
{
    public const int PageSize = 500;
    /// <summary>Concurrency window for parallel page fetches.</summary>
    public const int ConcurrentPages = 3;

    /// <summary>Hard cap so a lying/looping upstream can never pull unbounded pages.</summary>
    public const int MaxChannels = 200000;

    /// <summary>Batches arrive in server order (after deduplication); consumers
    /// should apply them as they land. <see cref="LiveChannelBatch.Error"/> non-null
    /// means the load stopped early with what was merged so far (already enumerated).</summary>
    public static async IAsyncEnumerable<LiveChannelBatch> StreamAsync(
        ITvApi api, string deviceKey, bool includeAdult = false,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var seen = new HashSet<long>();
        int merged = 0;
        // Page 0 sequentially so a total failure surfaces as a single error batch.
        var first = await FetchAsync(api, deviceKey, 0, includeAdult, ct);
        if (!first.IsSuccess || first.Data is null)
        {
            yield return new LiveChannelBatch { Error = first.Message };
            yield break;
        }
        var page = first.Data;
        long total = page.Count;
        var fresh = Fresh(page.Items, seen);
        merged += fresh.Count;
        yield return new LiveChannelBatch { Items = fresh, Loaded = merged, Total = total };
        if (!page.HasMore || page.Items.Count == 0) yield break;

        int next = 1; // next page not yet requested
        // The cap counts the rows requested, not the channels merged, so an upstream that repeats
        // the same channels still stops. It is checked only between windows, so up to
        // ConcurrentPages-1 pages past it can be requested.
        while ((long)next * PageSize < MaxChannels)
        {
            ct.ThrowIfCancellationRequested();
            // Window: page `next` plus up to ConcurrentPages-1 tail pages.
            var tail = new List<Task<ApiResult<PlaylistPageResponse>>>
                { FetchAsync(api, deviceKey, next, includeAdult, ct) };
            // Tail pages past the reported total are not requested, so the window shrinks near the
            // end; page `next` is always fetched to probe beyond a stale total.
            for (int k = next + 1; k < next + ConcurrentPages && (long)k * PageSize < total; k++)
                tail.Add(FetchAsync(api, deviceKey, k, includeAdult, ct));
            // Advance by pages actually requested so none is skipped or fetched twice.
            next += tail.Count;

            bool stop = false;
            // Results are awaited in page order, so batches stay in server order even if a later
            // page finishes first.
            foreach (var t in tail)
            {
                var r = await t;
                if (!r.IsSuccess || r.Data is null)
                {
                    yield return new LiveChannelBatch { Loaded = merged, Total = total, Error = r.Message };
                    yield break;
                }
                var pg = r.Data;
                fresh = Fresh(pg.Items, seen);
                merged += fresh.Count;
                yield return new LiveChannelBatch { Items = fresh, Loaded = merged, Total = total };
                // Stopping here leaves any later in-flight fetches in the window unawaited; their
                // results are discarded.
                if (!pg.HasMore || pg.Items.Count == 0) { stop = true; break; }
            }
            if (stop) yield break;
        }
    }

    private static async Task<ApiResult<PlaylistPageResponse>> FetchAsync(
        ITvApi api, string deviceKey, int page, bool includeAdult, CancellationToken ct)
    {
        var first = await api.EntriesAsync(deviceKey, page, PageSize, "live", includeAdult: includeAdult, ct: ct);
        // 429 is excluded from the 4xx short-circuit so rate limiting gets the retry.
        if (first.IsSuccess || first.HttpCode is >= 400 and < 500 and not 429) return first;
        // Transport failures, 5xx and 429 are retried once; any other 4xx is
        // surfaced as a real failure.
        ct.ThrowIfCancellationRequested();
        return await api.EntriesAsync(deviceKey, page, PageSize, "live", includeAdult: includeAdult, ct: ct);
    }

    private static List<EntryItem> Fresh(IReadOnlyList<EntryItem> items, HashSet<long> seen)
        => items.Where(i => i.Id is not { } id || seen.Add(id)).ToList();
}
