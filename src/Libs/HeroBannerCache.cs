using System;
using System.IO;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    /// <summary>
    /// Last-known hero banner on disk, so the overlay can render something the instant it
    /// paints instead of sitting on an empty banner while the fetch round-trips.
    /// </summary>
    internal static class HeroBannerCache
    {
        /// <summary>
        /// The folder is per user, so each Windows account keeps its own banner.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo");
        private static readonly string CachePath = Path.Combine(CacheDir, "hero.json");

        public static Newton.HeroBanner LoadOrNull()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                // Any read or parse failure gives null, the same as having no cache, and the
                // overlay just waits for the fetch.
                return JsonConvert.DeserializeObject<Newton.HeroBanner>(File.ReadAllText(CachePath));
            }
            catch (Exception e)
            {
                Logger.Debug("Hero banner cache unreadable: " + e.Message);
                return null;
            }
        }

        public static void Save(Newton.HeroBanner hero)
        {
            // A null banner never replaces the cached one.
            if (hero == null) return;
            try
            {
                Directory.CreateDirectory(CacheDir);
                // Write under a temp name and move into place, so a crash mid-write leaves the
                // previous banner intact rather than a truncated file that reads as corrupt.
                string tmp = CachePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(hero));
                // On .NET Framework, File.Move throws if the destination exists, so the old file
                // has to be deleted first.
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(tmp, CachePath);
            }
            catch (Exception e)
            {
                Logger.Debug("Could not cache hero banner: " + e.Message);
            }
        }
    }
}
