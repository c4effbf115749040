using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    /// <summary>
    /// Item icons by main key: the server's icon map (main key → the game's icon path) turned into
    /// bitmaps through <see cref="IconCdn"/>. The map is cache-then-refresh: the last copy loads
    /// from disk at start, and the server is asked once per process whether it changed (ETag).
    /// </summary>
    internal static class ItemIconPaths
    {
        private static readonly string MapPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo", "item-icons.json");

        private static readonly object _gate = new object();
        /// <summary>Replaced whole, never changed in place, so readers need no lock.</summary>
        private static volatile Dictionary<int, string> _map = new Dictionary<int, string>();
        private static string _etag;
        private static bool _warm;
        /// <summary>The refresh from the server. A failed one may be retried a minute later.</summary>
        private static Task _load;
        private static DateTime _retryAtUtc = DateTime.MaxValue;
        /// <summary>Decoded bitmaps (frozen by IconCdn), so a list of icons decodes each once.</summary>
        private static readonly ConcurrentDictionary<int, BitmapSource> _mem = new ConcurrentDictionary<int, BitmapSource>();

        /// <summary>Loads the last saved map from disk, without the network. Never throws.</summary>
        public static void WarmStart()
        {
            lock (_gate)
            {
                if (_warm) return;
                _warm = true;
            }
            try
            {
                if (File.Exists(MapPath))
                {
                    var saved = JsonConvert.DeserializeObject<SavedMap>(File.ReadAllText(MapPath));
                    if (saved?.Map != null && _map.Count == 0) { _map = saved.Map; _etag = saved.ETag; }
                }
            }
            catch (Exception ex) { Logger.Debug("ItemIconPaths: saved map unreadable: " + ex.Message); }
            IconCdn.Warm();
        }

        /// <summary>Refreshes the map from the server once per process. Never faults.</summary>
        public static Task EnsureLoadedAsync()
        {
            lock (_gate)
            {
                if (_load == null || (_load.IsCompleted && DateTime.UtcNow >= _retryAtUtc))
                    _load = Task.Run(LoadAsync);
                return _load;
            }
        }

        private static async Task LoadAsync()
        {
            WarmStart();
            try
            {
                var (map, etag, notModified) = await ApiHandler.GetItemIconsIfChangedAsync(_etag).ConfigureAwait(false);
                if (notModified) { _retryAtUtc = DateTime.MaxValue; return; }
                if (map == null) { _retryAtUtc = DateTime.UtcNow.AddMinutes(1); return; }
                _map = map;
                _etag = etag;
                _retryAtUtc = DateTime.MaxValue;
                Directory.CreateDirectory(Path.GetDirectoryName(MapPath));
                File.WriteAllText(MapPath, JsonConvert.SerializeObject(new SavedMap { ETag = etag, Map = map }));
            }
            catch (Exception ex)
            {
                Logger.Debug("ItemIconPaths: map refresh failed: " + ex.Message);
                _retryAtUtc = DateTime.UtcNow.AddMinutes(1);
            }
        }

        /// <summary>Memory or disk only, never the network. Null when the icon isn't local yet.</summary>
        public static BitmapSource TryGetCached(int mainKey)
        {
            if (_mem.TryGetValue(mainKey, out var bmp)) return bmp;
            var path = PathFor(mainKey);
            return path == null ? null : Keep(mainKey, IconCdn.TryGetLocal(path));
        }

        /// <summary>
        /// The icon now if it can be had. On the UI thread a missing icon starts downloading and
        /// null comes back; the next lookup finds it.
        /// </summary>
        public static BitmapSource GetIcon(int mainKey)
        {
            if (_mem.TryGetValue(mainKey, out var bmp)) return bmp;
            var path = PathFor(mainKey);
            return path == null ? null : Keep(mainKey, IconCdn.Fetch(path));
        }

        /// <summary>The icon, waiting for the map and the download. Null for an unknown key.</summary>
        public static async Task<BitmapSource> GetIconAsync(int mainKey)
        {
            if (_mem.TryGetValue(mainKey, out var bmp)) return bmp;
            await EnsureLoadedAsync().ConfigureAwait(false);
            var path = PathFor(mainKey);
            return path == null ? null : Keep(mainKey, await IconCdn.FetchAsync(path).ConfigureAwait(false));
        }

        /// <summary>Drops the decoded bitmaps; the disk cache stays (IconCdn.ClearDiskCache clears it).</summary>
        public static void ClearMemCache() => _mem.Clear();

        /// <summary>Before the first refresh, asking for a path starts one.</summary>
        private static string PathFor(int mainKey)
        {
            if (_load == null) { WarmStart(); _ = EnsureLoadedAsync(); }
            return _map.TryGetValue(mainKey, out var path) ? path : null;
        }

        private static BitmapSource Keep(int mainKey, BitmapSource bmp)
        {
            if (bmp != null) _mem[mainKey] = bmp;
            return bmp;
        }

        private sealed class SavedMap
        {
            [JsonProperty("etag")] public string ETag { get; set; }
            [JsonProperty("map")] public Dictionary<int, string> Map { get; set; }
        }
    }
}
