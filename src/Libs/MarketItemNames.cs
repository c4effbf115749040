using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// item key -> the game's own name for it, read out of the installed languagedata_en.loc
    /// file. Loaded once; later reads are in-memory.
    /// </summary>
    internal static class MarketItemNames
    {
        // Concurrent so a Lookup racing EnsureLoadedAsync's fill can never corrupt the dictionary.
        private static readonly ConcurrentDictionary<int, string> _byKey = new();
        // The item_description half, in the same key space as names.
        private static readonly ConcurrentDictionary<int, string> _descByKey = new();
        /// <summary>
        /// One permit, so only one caller reads the file while the others wait for it to finish.
        /// </summary>
        private static readonly SemaphoreSlim _loadLock = new(1, 1);
        /// <summary>
        /// Read without the lock as a fast path. It is set only after the fill and the sorted-list
        /// reset have both finished.
        /// </summary>
        private static bool _loaded;
        private static readonly object _sortedGate = new();
        /// <summary>Number of named entries loaded.</summary>
        public static int Count => _byKey.Count;

        /// <summary>A readable label: the game's name, or a plain "Item N" when it isn't there.</summary>
        public static string Lookup(int mainKey)
            => _byKey.TryGetValue(mainKey, out var name) ? name : "Item " + mainKey;

        /// <summary>The game's own description for a key, or null. Never invents one.</summary>
        public static string LookupDescription(int mainKey)
            => _descByKey.TryGetValue(mainKey, out var desc) ? desc : null;

        /// <summary>
        /// Hands out the live dictionary. Enumerating it while a load is running can see some of
        /// the entries and miss others.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, string>> All() => _byKey;

        private static List<(int key, string name)> _sorted;

        /// <summary>
        /// The full named catalog, alphabetical, built once on first use. Snapshot semantics: the
        /// returned list is never mutated afterward.
        /// </summary>
        public static IReadOnlyList<(int key, string name)> AllSorted()
        {
            // Lock-free fast path. It pairs with the Volatile.Write calls, so a reader that sees a
            // list sees it fully sorted.
            var existing = Volatile.Read(ref _sorted);
            if (existing is not null) return existing;
            lock (_sortedGate)
            {
                // Check again under the lock, because another thread may have built the list while
                // this one was waiting.
                if (_sorted is null)
                {
                    var built = new List<(int key, string name)>(_byKey.Count);
                    foreach (var pair in _byKey)
                        built.Add((pair.Key, pair.Value));
                    // Ordinal-ignore-case: the game's names mix case freely and a plain Ordinal
                    // compare would sort "Zhoshi" above "arrangement".
                    built.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.name, b.name));
                    // The list is published only after it is sorted, so no reader ever gets a
                    // half-ordered list.
                    Volatile.Write(ref _sorted, built);
                }
                return _sorted;
            }
        }

        /// <summary>
        /// Name search for the catalog picker. Ranking: exact match, then prefix, then word-initial
        /// containment, then plain containment (length-tiebreak so "Ring" beats "Shiny Bronze Ring Base").
        /// </summary>
        public static IReadOnlyList<(int key, string name)> Search(string query, int limit = 300)
        {
            var results = new List<(int key, string name)>();
            // A blank query or a limit of zero or less returns an empty list, not the whole
            // catalog.
            if (string.IsNullOrWhiteSpace(query) || limit <= 0) return results;
            string needle = query.Trim();
            // Score with a rank so the ordering runs once, in the comparator.
            // Tuple shape (rank, lengthTie, name, key): 0 exact, 1 prefix, 2 word-initial, 3 plain.
            var scored = new List<(int rank, int len, string name, int key)>();
            foreach (var pair in _byKey)
            {
                string name = pair.Value;
                if (name is null) continue;
                // Only the first occurrence is ranked. For "ring": "Bronze Ringmail" has it at 7
                // after a space, so rank 2; "Earring" has it at 3 after 'r', so rank 3.
                int at = name.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                int rank;
                // The name contains the needle, so equal lengths mean the whole name matches,
                // ignoring case.
                if (name.Length == needle.Length) rank = 0;
                else if (at == 0) rank = 1;
                else if (IsWordStart(name, at)) rank = 2;
                else rank = 3;
                scored.Add((rank, name.Length, name, pair.Key));
            }
            scored.Sort((a, b) =>
            {
                int c = a.rank.CompareTo(b.rank);
                if (c != 0) return c;
                c = a.len.CompareTo(b.len);
                if (c != 0) return c;
                // The final name compare keeps the order the same from call to call when rank and
                // length tie.
                return StringComparer.OrdinalIgnoreCase.Compare(a.name, b.name);
            });
            // The limit is applied after sorting, so the best-ranked matches are the ones kept.
            int take = scored.Count < limit ? scored.Count : limit;
            for (int i = 0; i < take; i++)
                results.Add((scored[i].key, scored[i].name));
            return results;
        }

        /// <summary>How many named entries contain the query verbatim.</summary>
        public static int CountMatches(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return 0;
            string needle = query.Trim();
            int count = 0;
            foreach (var pair in _byKey)
                if (pair.Value is not null && pair.Value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    count++;
            return count;
        }

        private static bool IsWordStart(string name, int idx)
        {
            // Position 0 counts as a word start. Search catches that case earlier as a prefix
            // match.
            if (idx <= 0) return true;
            return !char.IsLetterOrDigit(name[idx - 1]);
        }

        /// <summary>The key list Search returns, for callers that only need the ids.</summary>
        public static IEnumerable<int> SearchKeys(string query, int limit = 800)
        {
            // This is an iterator, so Search runs only when the caller starts enumerating, not at
            // the call itself.
            foreach (var hit in Search(query, limit))
                yield return hit.key;
        }

        /// <summary>First call reads the file; later calls are in-memory.</summary>
        public static async Task EnsureLoadedAsync()
        {
            if (_loaded) return;
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because the caller holding the permit may have
                // finished the load.
                if (_loaded) return;
                await Task.Run(LoadFromLocOrLog).ConfigureAwait(false);
                // Drop the precomputed list so the next AllSorted rebuilds against
                // the now-populated dictionary. Without this a dialog opened mid-fill
                // would sort the partial catalog and never see the rest.
                lock (_sortedGate) Volatile.Write(ref _sorted, null);
                // This is set even when no file was found or parsing failed, so the file is not
                // probed again in this process.
                _loaded = true;
            }
            finally { _loadLock.Release(); }
        }

        private static void LoadFromLocOrLog()
        {
            string loc = null;
            foreach (var probe in ProbeLocPaths())
                if (System.IO.File.Exists(probe)) { loc = GameLanguage.ResolveForCheck(probe); break; }
            if (loc is null)
            {
                Logger.Warn("MarketItemNames: no languagedata_en.loc found near the launcher. Probed: "
                    + string.Join(" | ", ProbeLocPaths()), null);
                return;
            }
            try
            {
                var names = LocFileReader.LoadItemNames(loc);
                // Names go in before descriptions. A Lookup during the fill can find a name whose
                // description is not there yet.
                foreach (var kv in names) _byKey[kv.Key] = kv.Value;
                var descs = LocFileReader.LoadItemDescriptions(loc);
                foreach (var kv in descs) _descByKey[kv.Key] = kv.Value;
                Logger.Debug($"MarketItemNames: loaded {names.Count} names + {descs.Count} descriptions from {loc}");
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in the dictionaries.
                Logger.Warn("MarketItemNames: failed to parse " + loc, ex);
            }
        }

        /// <summary>Looks for ads/languagedata_en.loc in the base directory and up to three parents.</summary>
        private static IEnumerable<string> ProbeLocPaths()
        {
            string probe = AppDomain.CurrentDomain.BaseDirectory;
            // Covers the base directory and up to three parents. The loop stops early at a root,
            // where GetDirectoryName returns null.
            for (int i = 0; i < 4 && probe != null; i++)
            {
                yield return System.IO.Path.Combine(probe, "ads", "languagedata_en.loc");
                // BaseDirectory ends with a separator. Without the trim, the first step would
                // return the same folder: "C:\Games\L\" must become "C:\Games".
                probe = System.IO.Path.GetDirectoryName(probe.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            }
        }
    }
}
