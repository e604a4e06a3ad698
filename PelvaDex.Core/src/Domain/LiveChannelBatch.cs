using System.Collections.Generic;
using PelvaDex.Core.Api;

namespace PelvaDex.Core.Domain
{
    /// <summary>One batch of live channels with loaded and total counts.</summary>
    public sealed record LiveChannelBatch
    {
        /// <summary>
        /// Defaults to an empty array rather than null when left unset.
        /// </summary>
        public IReadOnlyList<EntryItem> Items { get; init; } = System.Array.Empty<EntryItem>();
        public int Loaded { get; init; }
        public long Total { get; init; }
        public string? Error { get; init; }
    }
}
