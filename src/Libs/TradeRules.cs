using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Items the server bars from launcher trading (<see cref="ApiHandler.MarketTradeBansAsync"/>).
    /// Until the list has loaded, or when it can't be had, nothing counts as banned: the server
    /// still refuses a banned item, this only keeps it out of the pickers.
    /// </summary>
    internal static class TradeRules
    {
        /// <summary>The list is fetched again when older than this, so a new ban reaches open launchers.</summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

        private static readonly object _gate = new object();
        /// <summary>Replaced whole, never changed in place.</summary>
        private static volatile HashSet<int> _banned = new HashSet<int>();
        private static Task _load;
        private static DateTime _loadedAtUtc = DateTime.MinValue;

        /// <summary>Loads the list when missing or stale. Never faults.</summary>
        public static Task EnsureLoadedAsync()
        {
            lock (_gate)
            {
                if (_load == null || (_load.IsCompleted && DateTime.UtcNow - _loadedAtUtc > MaxAge))
                    _load = Task.Run(LoadAsync);
                return _load;
            }
        }

        public static bool IsBanned(int mainKey) => _banned.Contains(mainKey);

        private static async Task LoadAsync()
        {
            try
            {
                var rows = await ApiHandler.MarketTradeBansAsync().ConfigureAwait(false);
                if (rows == null) return;
                _banned = new HashSet<int>(rows.Select(r => r.MainKey));
                _loadedAtUtc = DateTime.UtcNow;
            }
            catch (Exception ex) { Logger.Debug("Trade bans load failed: " + ex.Message); }
        }
    }
}
