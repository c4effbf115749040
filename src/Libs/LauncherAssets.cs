/*
 * Static facade that passes every icon request and the cache clear to ItemIconPaths, with no
 * caching or logic of its own.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Quavilia.Libs
{
    /// <summary>
    /// Game item icons for the trading UI and analyser.
    /// </summary>
    internal static class LauncherAssets
    {
        public static BitmapSource GetIcon(int mainKey) => ItemIconPaths.GetIcon(mainKey);
        /// <summary>
        /// Makes the same call as GetIcon, so it returns whatever ItemIconPaths gives.
        /// </summary>
        public static BitmapSource GetIconOrPlaceholder(int mainKey) => GetIcon(mainKey);
        public static Task<BitmapSource> GetIconAsync(int mainKey) => ItemIconPaths.GetIconAsync(mainKey);
        public static void ClearMemCache() => ItemIconPaths.ClearMemCache();
    }
}
