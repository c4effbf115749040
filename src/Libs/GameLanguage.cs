using System;
using System.IO;
using System.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// The game reads only ads\languagedata_en.loc, so another language is played by swapping
    /// its file into that name. The genuine English file is then kept under backup\ beside it
    /// (a name the publisher never offers), and readers of English names and the update check
    /// look there. CJK languages also need the game's own font for that language copied into
    /// bin64\prestringtable\font, a folder that is never published.
    /// </summary>
    internal static class GameLanguage
    {
        private static readonly string[] Supported = { "en", "de", "fr", "es", "pt", "ru", "zh", "ja", "ko" };
        private static readonly string[] Cjk = { "zh", "ja", "ko" };

        private static string Root => AppDomain.CurrentDomain.BaseDirectory;

        public static bool IsSupported(string code) =>
            code != null && Supported.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase);

        public static bool NeedsCjkFont(string code) =>
            code != null && Cjk.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase);

        /// <summary>The chosen language as a combo tag; anything unknown reads as English.</summary>
        public static string Adopt()
        {
            string chosen = SettingsManager.Current.LanguageChosen;
            return IsSupported(chosen) ? chosen.Trim().ToLowerInvariant() : "en";
        }

        /// <summary>The kept English original while a swapped file holds path, else path itself.</summary>
        public static string ResolveForCheck(string path)
        {
            try
            {
                string backup = Path.Combine(Path.GetDirectoryName(path), "backup", Path.GetFileName(path));
                return File.Exists(backup) ? backup : path;
            }
            catch { return path; }
        }

        private static string EnglishPath => Path.Combine(Root, "ads", "languagedata_en.loc");
        private static string BackupPath => Path.Combine(Root, "ads", "backup", "languagedata_en.loc");

        /// <summary>
        /// Before a launch: the chosen language's file takes the English file's name, the
        /// original kept under backup\. English, or a language whose file isn't installed, plays
        /// the original. A failure leaves the game in English rather than stopping the launch.
        /// </summary>
        public static void SwapIn()
        {
            string code = Adopt();
            string source = Path.Combine(Root, "ads", "languagedata_" + code + ".loc");
            if (code == "en" || !File.Exists(source)) { Restore(); return; }
            try
            {
                if (!File.Exists(BackupPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
                    File.Move(EnglishPath, BackupPath);
                }
                File.Copy(source, EnglishPath, true);
            }
            catch (Exception ex) { Logger.Warn("GameLanguage: couldn't swap in '" + code + "'", ex); }
        }

        /// <summary>Once no game runs: the English original goes back in place.</summary>
        public static void Restore()
        {
            try
            {
                if (!File.Exists(BackupPath)) return;
                File.Copy(BackupPath, EnglishPath, true);
                File.Delete(BackupPath);
            }
            catch (Exception ex) { Logger.Warn("GameLanguage: couldn't restore the English file", ex); }
        }

        /// <summary>
        /// Puts the language's font in place (CJK) or removes the swapped one (others). False when
        /// the files can't be changed, most often because the game holds them.
        /// </summary>
        public static bool ApplyFont(string code)
        {
            string target = Path.Combine(Root, "bin64", "prestringtable", "font");
            try
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                if (!NeedsCjkFont(code)) return true;
                string source = Path.Combine(Root, "bin64", "prestringtable", code.Trim().ToLowerInvariant(), "font");
                if (!Directory.Exists(source))
                {
                    Logger.Warn("GameLanguage: no font for '" + code + "' at " + source);
                    return false;
                }
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string dest = Path.Combine(target, file.Substring(source.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(file, dest, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("GameLanguage: couldn't apply the font for '" + code + "'", ex);
                return false;
            }
        }
    }
}
