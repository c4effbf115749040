using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// The game module (bin64\version.dll): the admin's test build sits at DevPath, and hashes
    /// are lowercase hex SHA-256, the form the server's X-Quavilia-Sha256 header and the
    /// publishers use.
    /// </summary>
    internal static class GameModule
    {
        public static string DevPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher", "dev", "version.dll");

        /// <summary>Where the game loads the module from; never published, so only this step writes it.</summary>
        public static string InstalledPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin64", "version.dll");

        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Puts the module for this launch in place before the game starts: an admin plays the
        /// test build at DevPath when there is one, everyone else what the server hands out for
        /// the channel. Null means the module is ready; otherwise the sentence says why not. A play
        /// lock throws PlayLockedException. An identical module is left alone, and one a running
        /// game holds is kept, since games already running keep theirs.
        /// </summary>
        public static async Task<string> InstallForLaunchAsync(bool testChannel)
        {
            byte[] bytes;
            if (Session.Current.IsAdmin && File.Exists(DevPath))
            {
                Logger.Info("Playing the dev game module at " + DevPath + ".");
                bytes = File.ReadAllBytes(DevPath);
            }
            else
            {
                var download = await ApiHandler.FetchGameModuleAsync(testChannel).ConfigureAwait(false);
                if (download.Bytes == null) return "Couldn't get the game module: " + download.Failure + ".";
                bytes = download.Bytes;
            }

            string target = InstalledPath;
            if (File.Exists(target) && Sha256Hex(File.ReadAllBytes(target)) == Sha256Hex(bytes)) return null;
            string dir = Path.GetDirectoryName(target);
            Directory.CreateDirectory(dir);
            // Written aside under a name ClientPublisher never publishes, then swapped in whole.
            string tmp = Path.Combine(dir, ".version.dll.~" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(target)) File.Replace(tmp, target, null);
                else File.Move(tmp, target);
            }
            catch (IOException ex) when (File.Exists(target))
            {
                Logger.Warn("A running game holds the game module; this launch keeps the one in place", ex);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
            return null;
        }
    }
}
