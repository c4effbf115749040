using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// The mark the server hands out at login and registration. It is kept on the machine, apart
    /// from the install, so it survives reinstalls and account changes, and every mark found goes
    /// into the hardware fingerprint. Both calls swallow every error: a throw in FindPlanted would
    /// drop the whole fingerprint.
    /// </summary>
    internal static class BanMark
    {
        private static readonly string MarkPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo", "mark.dat");

        public static void Plant(string mark)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mark)) return;
                mark = mark.Trim();
                if (FindPlanted().Contains(mark, StringComparer.Ordinal)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(MarkPath));
                File.AppendAllText(MarkPath, mark + Environment.NewLine);
            }
            catch (Exception ex) { Logger.Debug("BanMark.Plant failed: " + ex.Message); }
        }

        public static IEnumerable<string> FindPlanted()
        {
            try
            {
                if (!File.Exists(MarkPath)) return Enumerable.Empty<string>();
                return File.ReadAllLines(MarkPath).Select(l => l.Trim()).Where(l => l.Length > 0)
                           .Distinct(StringComparer.Ordinal).ToList();
            }
            catch (Exception ex)
            {
                Logger.Debug("BanMark.FindPlanted failed: " + ex.Message);
                return Enumerable.Empty<string>();
            }
        }
    }
}
