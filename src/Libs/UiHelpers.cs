using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Point = System.Windows.Point;

namespace Quavilia.Libs
{
    /// <summary>
    /// Background cache for the game's character-key dictionary: the character/boss key -> its
    /// in-game name. Loaded once off the UI thread from <c>languagedata_en.loc</c>, with
    /// test/transparent placeholder actors filtered out of searches.
    /// </summary>
    internal static class BossNames
    {
        // int -> string, CPU-only, no FrameworkElement affinity, safe from the loader thread.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _names =
            new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
        // Subtitle track loaded alongside _names.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _titles =
            new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
        /// <summary>
        /// _loaded is read outside the lock as a fast path and set only after a load attempt
        /// finishes. The recheck inside the lock stops two waiting callers from loading twice.
        /// </summary>
        private static bool _loaded;
        private static readonly System.Threading.SemaphoreSlim _loadLock = new System.Threading.SemaphoreSlim(1, 1);

        // Needles tested case-insensitively with IndexOf.
        private static readonly string[] PlaceholderNeedles =
        {
            "Transparent Object",
            "Transparent",
            "Dummy",
            "Tester",
            "Test_",
            "[Test]",
            "Spawn Marker",
            "Spawnpoint",
            "Placeholder",
            "DEPRECATED"
        };

        /// <summary>
        /// Stays 0 until loading finishes, and also when no .loc file was found.
        /// </summary>
        public static int Count => _names.Count;

        public static string Lookup(int characterKey)
        {
            // Fallback to "Boss {key}" so UI callers can use a single method instead of
            // "TryLookup or fallback" everywhere.
            return _names.TryGetValue(characterKey, out var name) ? name : "Boss " + characterKey;
        }

        /// <summary>
        /// Subtitle/title for a boss. Returns null when there's no
        /// subtitle row in the .loc, so callers should
        /// treat null as "show plain name".
        /// </summary>
        public static string LookupTitle(int characterKey)
        {
            return _titles.TryGetValue(characterKey, out var t) ? t : null;
        }

        /// <summary>Convenience: name + subtitle joined when both exist.</summary>
        public static string LookupFull(int characterKey)
        {
            // Lookup never returns null, so an unknown key that has a title still gives "Boss 12"
            // followed by the title.
            string n = Lookup(characterKey);
            string t = LookupTitle(characterKey);
            if (string.IsNullOrWhiteSpace(t)) return n;
            // Some entries store the literal "<null>" or "null" as their
            // title. Skip those.
            string tt = t.Trim();
            if (string.Equals(tt, "<null>", StringComparison.OrdinalIgnoreCase)) return n;
            if (string.Equals(tt, "null", StringComparison.OrdinalIgnoreCase)) return n;
            return n + " " + tt;
        }

        public static bool IsLikelyRealBoss(int characterKey)
        {
            // Unknown keys and blank names are never counted as real bosses.
            if (!_names.TryGetValue(characterKey, out var raw) || string.IsNullOrWhiteSpace(raw))
                return false;
            string s = raw.Trim();
            // Needles match anywhere in the name, not as whole words, so a name containing "Dummy"
            // anywhere is excluded.
            foreach (string n in PlaceholderNeedles)
        	if (s.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // The length check uses the trimmed name, so one visible character fails even with
            // padding around it.
            if (s.Length < 2) return false;
            return true;
        }

        /// <summary>Boss-name autocomplete: exact key match first, then realistic substring hits (name order).</summary>
        public static System.Collections.Generic.IReadOnlyList<(int Key, string Name)> Search(string query, int limit = 20)
        {
            // A null or whitespace-only query returns an empty list.
            string q = (query ?? string.Empty).Trim();
            var outList = new System.Collections.Generic.List<(int, string)>();
            if (q.Length == 0) return outList;

            int qi;
            // A numeric query that is a known key goes first, even when IsLikelyRealBoss would
            // reject that name.
            if (int.TryParse(q, out qi) && _names.TryGetValue(qi, out string exactOnly))
                outList.Add((qi, exactOnly));

            // kv.Key != qi keeps the exact key hit from being listed twice. Names starting with
            // the query sort before ones that only contain it, then alphabetically ignoring case,
            // so for "ka" "Kaz" comes before "Akan".
            IOrderedEnumerable<System.Collections.Generic.KeyValuePair<int, string>> rest = System.Linq.Enumerable.Where(_names, kv =>
                kv.Key != qi &&
                IsLikelyRealBoss(kv.Key) &&
                kv.Value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(kv => kv.Value.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase);


            // limit caps only the substring hits, so with an exact key match the list can hold
            // limit + 1 entries.
            foreach (System.Collections.Generic.KeyValuePair<int, string> k in System.Linq.Enumerable.Take(rest, limit)) outList.Add((k.Key, k.Value));
            return outList;
        }

        public static async System.Threading.Tasks.Task EnsureLoadedAsync()
        {
            if (_loaded) return;
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_loaded) return;
                // LoadFromLoc logs and returns on a missing file or a parse failure rather than
                // throwing. _loaded therefore becomes true either way, and later calls do not
                // retry.
                await System.Threading.Tasks.Task.Run(LoadFromLoc).ConfigureAwait(false);
                _loaded = true;
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private static void LoadFromLoc()
        {
            string locPath = null;
            // The first existing candidate wins, so a file beside the launcher shadows ones in
            // parent directories.
            foreach (string c in ProbeLocPaths())
            {
                if (System.IO.File.Exists(c))
                {
                    locPath = GameLanguage.ResolveForCheck(c);
                    break;
                }
            }
            if (locPath == null) { Logger.Warn("BossNames: no languagedata_en.loc found near launcher.", null); return; }

            try
            {
                // Entries are added one at a time, so a lookup that runs during the load may see
                // only part of the names.
                System.Collections.Generic.Dictionary<int, string> names = LocFileReader.LoadCharacterNames(locPath);
                foreach (System.Collections.Generic.KeyValuePair<int, string> kv in names)
                    _names[kv.Key] = kv.Value;

                // Subtitle track loaded into a sister dictionary.
                System.Collections.Generic.Dictionary<int, string> titles = LocFileReader.LoadCharacterTitles(locPath);
                foreach (System.Collections.Generic.KeyValuePair<int, string> kv in titles)
                    _titles[kv.Key] = kv.Value;

                Logger.Debug($"BossNames: loaded {names.Count} character names + {titles.Count} titles from {locPath}");
            }
            catch (Exception ex) { Logger.Warn($"BossNames: parse failed for {locPath}", ex); }
        }

        /// <summary>
        /// Yield candidate paths for <c>ads\languagedata_en.loc</c>, starting at the launcher's
        /// directory and walking up to three parent directories.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ProbeLocPaths()
        {
            string probe = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < 4 && probe != null; i++)
            {
                yield return System.IO.Path.Combine(probe, "ads", "languagedata_en.loc");
                // BaseDirectory ends with a separator. Without TrimEnd, GetDirectoryName would
                // return the same directory instead of its parent. The loop yields the launcher
                // directory plus up to three parents.
                probe = System.IO.Path.GetDirectoryName(probe.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            }
        }
    }

    /// <summary>
    /// Leniency parser for quantity/amount fields: "1m", "2k", "1.5b", "100,000", plain digits.
    /// Returns false on garbage and never throws.
    /// </summary>
    internal static class AmountParse
    {
        /// <summary>User-typed amount -> a positive long.</summary>
        public static bool TryParse(string s, out long result) => Core(s, false, out result);

        /// <summary>
        /// Signed amount. Digits with a leading "-" allowed.
        /// </summary>
        public static bool TryParseSigned(string s, out long result) => Core(s, true, out result);

        /// <summary>Shared grammar: digits, optional k/m/b/t suffix, optional ",", whitespace and "_" separators.</summary>
        private static bool Core(string s, bool allowNegative, out long result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Separators are removed before anything else, so "1 000 000" and "1_000" parse. A
            // comma is only ever a grouping mark, and the decimal point must be ".".
            string t = s.Trim().Replace(",", "").Replace(" ", "").Replace("_", "");
            if (t.Length == 0) return false;
            bool neg = false;
            if (t[0] == '-')
            {
                if (!allowNegative) return false;
                neg = true;
                t = t.Substring(1);
                if (t.Length == 0) return false;
            }
            else if (t[0] == '+') { t = t.Substring(1); if (t.Length == 0) return false; }

            long mult = 1;
            // Only one suffix letter is removed. A second letter, as in "1kk", is left for
            // double.TryParse, which rejects it.
            char tail = char.ToLowerInvariant(t[t.Length - 1]);
            switch (tail)
            {
                case 'k': mult = 1000L; t = t.Substring(0, t.Length - 1); break;
                case 'm': mult = 1000000L; t = t.Substring(0, t.Length - 1); break;
                case 'b': mult = 1000000000L; t = t.Substring(0, t.Length - 1); break;
                case 't': mult = 1000000000000L; t = t.Substring(0, t.Length - 1); break;
            }
            if (t.Length == 0) return false;
            // NumberStyles.Float also accepts an exponent, so "1e3" is 1000 and "2e3k" is
            // 2,000,000.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
            // d < 0 catches a second sign that double.TryParse accepted, such as "--5" or "+-5".
            // Without it, a negative value would slip through TryParse.
            if (d < 0 || double.IsNaN(d) || double.IsInfinity(d)) return false;
            try
            {
                // "1.5b" gives 1.5 * 1,000,000,000 = 1,500,000,000. The cast truncates fractions,
                // so "1.2345k" becomes 1234.
                double ext = d * mult;
                if (ext > long.MaxValue) return false;
                result = neg ? -((long)ext) : ((long)ext);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Render a long with a metric suffix when it lands cleanly on a
        /// suffix boundary (so 1,000,000 reads "1m" instead of
        /// "1,000,000").
        /// Falls back to the thousand-separated form for any value that
        /// doesn't divide evenly, so 1,234 still reads "1,234".
        /// </summary>
        public static string Format(long value)
        {
            // Returns short forms ("1m", "1.5b", "2k") only when the
            // divider lands within two decimals; otherwise falls back to
            // the comma-grouped form.
            if (value >= 1000000000000L && value % 10000000000L == 0L)
                return (value / 1e12).ToString("0.##", CultureInfo.InvariantCulture) + "t";
            // Each modulus limits the quotient to two decimals, so "0.##" never rounds: 1,500,000
            // gives "1.5m". A value that misses a boundary falls to a smaller suffix, so 1,234,000
            // reads "1234k". Negative values always take the N0 form.
            if (value >= 1000000000L && value % 10000000L == 0L)
                return (value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "b";
            if (value >= 1000000L && value % 10000L == 0L)
                return (value / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "m";
            if (value >= 1000L && value % 10L == 0L)
                return (value / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + "k";
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Compact form for status-row totals; shows a decimal whenever it's needed.</summary>
        public static string FormatCompact(long value)
        {
            // Unlike Format, this rounds. 1,234,567 gives "1.23m", and 999,999 gives "1000k"
            // because 999.999 rounds up.
            if (value >= 1000000000L) return (value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "b";
            if (value >= 1000000L) return (value / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "m";
            if (value >= 1000L) return (value / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + "k";
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Human byte size in base-1024: "1 B", "512 KB", "2.4 MB", "1.0 GB".</summary>
        /// <param name="decimals">Maximum fractional digits for scaled units.</param>
        public static string FormatBytes(long bytes, int decimals = 1)
        {
            // A negative size is formatted by its magnitude with a leading minus.
            if (bytes < 0)
                return "-" + FormatBytes(-bytes, decimals);
            if (bytes == 0)
                return "0 " + ByteUnits[0];

            double v = bytes;
            int unitIndex = 0;
            // Scaling stops at PB, so larger sizes still read in PB. 1536 gives "1.5 KB", and
            // 1,048,576 gives "1 MB" because "#" drops trailing zeros.
            while (v >= 1024d && unitIndex < ByteUnits.Length - 1)
            {
                v /= 1024d;
                unitIndex++;
            }

            // Plain byte counts are whole numbers, so they get no fractional digits.
            string format = unitIndex == 0 ? "0" : "0." + new string('#', Math.Max(0, decimals));
            return v.ToString(format, CultureInfo.InvariantCulture) + " " + ByteUnits[unitIndex];
        }

        private static readonly string[] ByteUnits = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Colloquial age string for a timestamp: "just now", "5m ago", "3h ago", "4d ago",
        /// then an absolute local date past two weeks.
        /// </summary>
        public static string RelativeTime(DateTime when)
        {
            // A value with no kind is read as UTC.
            var utc = when.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(when, DateTimeKind.Utc)
                : when.ToUniversalTime();
            // A future timestamp gives a negative span and reads "just now".
            TimeSpan ago = DateTime.UtcNow - utc;
            if (ago.TotalSeconds < 60) return "just now";
            // The casts truncate, so 119 seconds reads "1m ago" and 13.9 days reads "13d ago".
            if (ago.TotalMinutes < 60) return string.Format("{0}m ago", (int)ago.TotalMinutes);
            if (ago.TotalHours < 24) return string.Format("{0}h ago", (int)ago.TotalHours);
            if (ago.TotalDays < 14) return string.Format("{0}d ago", (int)ago.TotalDays);
            // Invariant culture keeps the month abbreviation in English whatever the UI culture
            // is.
            return utc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Tree walks that continue through the logical tree wherever the visual chain ends.
    /// </summary>
    internal static class VisualTreeUtil
    {
        /// <summary>
        /// Visual-tree parent when the node is a Visual (or Visual3D) and has one; logical parent otherwise.
        /// </summary>
        public static DependencyObject VisualOrLogicalParent(DependencyObject d)
        {
            // VisualTreeHelper.GetParent throws on a DependencyObject that is neither a Visual
            // nor a Visual3D, so the dispatch is what makes this safe to call on anything.
            if (d is Visual || d is Visual3D)
            {
                DependencyObject p = VisualTreeHelper.GetParent(d);
                if (p != null) return p;
            }
            // Text elements such as a Run, which a mouse event can report as its original source,
            // are not Visuals. They continue through their logical parent.
            return LogicalTreeHelper.GetParent(d);
        }

        /// <summary>True when <paramref name="node"/> is <paramref name="ancestor"/> itself or a descendant of it.</summary>
        public static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            // A null ancestor never matches, and the node itself counts as a match.
            if (ancestor == null) return false;
            for (DependencyObject d = node; d != null; d = VisualOrLogicalParent(d))
            {
                if (ReferenceEquals(d, ancestor)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the node IS or sits inside interactive content (button, text box, tab item, selector,
        /// thumb, scroll bar, slider and similar).
        /// </summary>
        public static bool IsInsideInteractive(DependencyObject node)
        {
            // The walk runs to the root, so an interactive ancestor at any depth counts.
            for (DependencyObject d = node; d != null; d = VisualOrLogicalParent(d))
            {
                if (d is ButtonBase
                    || d is TextBoxBase
                    || d is PasswordBox
                    || d is TabItem
                    || d is Selector
                    || d is ListBoxItem
                    || d is ListViewItem
                    || d is TreeViewItem
                    || d is Thumb
                    || d is ScrollBar
                    || d is Slider)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Title-bar drag surface. Starts a window drag on a left-button press unless the press
        /// originated inside interactive content, so buttons and inputs on the header keep working.
        /// </summary>
        public static void TitleBarDrag(System.Windows.Window window, MouseButtonEventArgs e)
        {
            if (window == null || e == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            DependencyObject src = e.OriginalSource as DependencyObject;
            // A null original source is not checked and still starts the drag.
            if (src != null && IsInsideInteractive(src)) return;

            try { window.DragMove(); }
            catch { /* DragMove throws when the button is no longer pressed */ }
        }
    }
}
