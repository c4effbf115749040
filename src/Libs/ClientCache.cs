using System;
using System.IO;

namespace Quavilia.Libs
{
    /// <summary>
    /// The launcher's "saved data" that Settings measures and clears: the entity cache (the item
    /// icons IconCdn keeps on disk under %LOCALAPPDATA%\TalviRo\icons) and folder sizes.
    /// </summary>
    internal static class ClientCache
    {
        private static string EntityCacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo", "icons");

        public static long EntityCacheBytes() => DirSizeBytes(EntityCacheDir);

        /// <summary>
        /// Bytes under a folder, subfolders included; 0 when it is missing. A folder that can't be
        /// read counts as empty, so one locked entry doesn't hide the rest.
        /// </summary>
        public static long DirSizeBytes(string dir)
        {
            long total = 0;
            try
            {
                var d = new DirectoryInfo(dir);
                if (!d.Exists) return 0;
                foreach (var f in d.GetFiles()) total += f.Length;
                foreach (var sub in d.GetDirectories()) total += DirSizeBytes(sub.FullName);
            }
            catch (Exception ex) { Logger.Debug("Couldn't size " + dir + ": " + ex.Message); }
            return total;
        }

        /// <summary>
        /// Deletes the entity cache, as Directory.Delete does. It throws when a file is held open,
        /// so Settings can tell the player to close the game and try again.
        /// </summary>
        public static void ClearEntityCache(bool recursive)
        {
            if (Directory.Exists(EntityCacheDir)) Directory.Delete(EntityCacheDir, recursive);
        }
    }
}
