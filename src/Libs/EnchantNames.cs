using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Names an item's enchant levels the same way everywhere in the launcher. A level's name
    /// depends on the item's top level: a 20-level weapon reads +1..+15 then PRI..PEN, a 5-level
    /// accessory PRI..PEN from the first level. Tops and schemes come from the server's
    /// enchant tables (seeded once, in the background) and from what the windows have seen.
    /// </summary>
    internal static class EnchantNames
    {
        private static readonly string[] Tiers = { "PRI", "DUO", "TRI", "TET", "PEN" };
        private static readonly string[] Romans = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        /// <summary>Largest level known per main key.</summary>
        private static readonly ConcurrentDictionary<int, int> _max = new();
        /// <summary>First level named as a tier rather than "+N", when the server said so.</summary>
        private static readonly ConcurrentDictionary<int, int> _romanFrom = new();

        /// <summary>
        /// The seed runs in the background on the first lookup while signed in. A failed seed may
        /// run again a minute later.
        /// </summary>
        private static int _seeding;
        private static DateTime _nextSeedUtc = DateTime.MinValue;

        /// <summary>Full label for a level, e.g. "+7" or "TRI". Empty for level 0 or below.</summary>
        public static string LabelFor(int mainKey, int level, int? maxLevel = null)
        {
            int tier = TierOf(mainKey, level, maxLevel);
            if (level <= 0) return "";
            if (tier <= 0) return "+" + level;
            return tier <= Tiers.Length ? Tiers[tier - 1] : Roman(tier);
        }

        /// <summary>
        /// Short corner badge, e.g. "+7" or "III". Empty for level 0, and for a level above an
        /// explicit <paramref name="maxLevel"/>.
        /// </summary>
        public static string IconBadgeFor(int mainKey, int level, int? maxLevel = null)
        {
            int tier = TierOf(mainKey, level, maxLevel);
            if (level <= 0 || (maxLevel.HasValue && level > maxLevel.Value)) return "";
            return tier <= 0 ? "+" + level : Roman(tier);
        }

        /// <summary>Remembers that the item reaches at least this level; the largest value wins.</summary>
        public static void RememberMax(int mainKey, int level)
        {
            if (level > 0) _max.AddOrUpdate(mainKey, level, (_, old) => Math.Max(old, level));
        }

        /// <summary>Remembers the item's top level and the first level its tiers start at.</summary>
        public static void RememberScheme(int mainKey, int maxLevel, int romanFrom)
        {
            RememberMax(mainKey, maxLevel);
            if (romanFrom > 0) _romanFrom[mainKey] = romanFrom;
        }

        /// <summary>The item's top level if anything has told us; null otherwise.</summary>
        public static int? KnownMax(int mainKey)
        {
            Seed();
            return _max.TryGetValue(mainKey, out var m) ? m : (int?)null;
        }

        /// <summary>
        /// 1-based tier of a level, or 0 when it reads as "+N". Without a told scheme the top five
        /// levels are the tiers (all of them on a 5-level item); with no top known, +15 is the
        /// last plain level.
        /// </summary>
        private static int TierOf(int mainKey, int level, int? maxLevel)
        {
            Seed();
            if (level <= 0) return 0;
            int max = maxLevel ?? (_max.TryGetValue(mainKey, out var m) ? m : 0);
            int from;
            if (_romanFrom.TryGetValue(mainKey, out var rf)) from = rf;
            else if (max <= 0) from = 16;
            else from = max <= Tiers.Length ? 1 : max - Tiers.Length + 1;
            return level >= from ? level - from + 1 : 0;
        }

        private static string Roman(int n) => n <= Romans.Length ? Romans[n - 1] : n.ToString();

        private static void Seed()
        {
            if (!Session.Current.IsLoggedIn || DateTime.UtcNow < _nextSeedUtc || System.Threading.Interlocked.Exchange(ref _seeding, 1) == 1) return;
            _ = Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    var caps = await ApiHandler.MarketEnchantCapsAsync().ConfigureAwait(false);
                    var names = await ApiHandler.MarketEnchantNamesAsync().ConfigureAwait(false);
                    if (caps != null)
                        foreach (var kv in caps) RememberMax(kv.Key, kv.Value);
                    if (names != null)
                        foreach (var kv in names)
                            RememberScheme(kv.Key, kv.Value?.Max ?? 0, kv.Value?.RomanFrom ?? 0);
                    ok = caps != null || names != null;
                }
                catch (Exception ex) { Logger.Debug("EnchantNames seed failed: " + ex.Message); }
                _nextSeedUtc = ok ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(1);
                System.Threading.Interlocked.Exchange(ref _seeding, 0);
            });
        }
    }
}
