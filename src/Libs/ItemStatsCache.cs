using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// An item's stats and enchant table (<see cref="ApiHandler.GetItemStatsAsync"/>) per main key,
    /// fetched once. Callers asking together share one request; a failed answer isn't kept, so
    /// the next ask tries again.
    /// </summary>
    internal static class ItemStatsCache
    {
        private static readonly ConcurrentDictionary<int, Newton.ItemStatsResult> _stats = new();
        private static readonly ConcurrentDictionary<int, Task<Newton.ItemStatsResult>> _inFlight = new();

        /// <summary>Instant: true only when the answer is already here.</summary>
        public static bool TryGet(int mainKey, out Newton.ItemStatsResult stats)
            => _stats.TryGetValue(mainKey, out stats);

        /// <summary>The stats, or null when the server had none or couldn't be reached.</summary>
        public static Task<Newton.ItemStatsResult> GetAsync(int mainKey)
        {
            if (_stats.TryGetValue(mainKey, out var s)) return Task.FromResult(s);
            // Task.Run keeps the fetch from finishing (and removing itself) before GetOrAdd stores it.
            return _inFlight.GetOrAdd(mainKey, k => Task.Run(() => FetchAsync(k)));
        }

        private static async Task<Newton.ItemStatsResult> FetchAsync(int mainKey)
        {
            try
            {
                var s = await ApiHandler.GetItemStatsAsync(mainKey).ConfigureAwait(false);
                if (s != null) _stats[mainKey] = s;
                return s;
            }
            catch (Exception ex)
            {
                Logger.Debug($"Item stats for {mainKey} failed: {ex.Message}");
                return null;
            }
            finally { _inFlight.TryRemove(mainKey, out _); }
        }
    }
}
