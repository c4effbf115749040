using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// The player's half of LauncherPublisher: fetch the bundle (or, from an older info file, the
    /// bare exe), prove its SHA-256, swap the files beside the running exe, start the new exe with
    /// --post-update and close. Windows lets a running exe be renamed but not overwritten, so each
    /// old file is renamed aside; the --post-update start deletes those. The verified bundle is
    /// kept, so LauncherFiles can restore a damaged file from it on a later start.
    /// </summary>
    internal static class SelfUpdater
    {
        private const string PostUpdateArg = "--post-update";

        /// <summary>Suffix of a file a swap set aside. No other file beside the exe ends so.</summary>
        private const string AsideSuffix = ".pre-update";

        /// <summary>The last bundle installed, kept after its checksum passed.</summary>
        internal static string KeptBundlePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo", LauncherPublisher.BundleName);

        /// <summary>The running exe, the same path App relaunches.</summary>
        internal static string RunningExe => Process.GetCurrentProcess().MainModule?.FileName;

        /// <summary>
        /// Called on every start; acts only on the one that follows an update. Never throws.
        /// </summary>
        public static void CleanupAfterUpdate(string[] args)
        {
            if (args == null || Array.IndexOf(args, PostUpdateArg) < 0) return;
            try
            {
                foreach (string aside in Directory.GetFiles(Path.GetDirectoryName(RunningExe), "*" + AsideSuffix))
                {
                    try { File.Delete(aside); }
                    catch (Exception ex) { Logger.Debug("Couldn't delete " + aside + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { Logger.Warn("Post-update cleanup failed", ex); }
        }

        public static async Task DownloadAndSwapBundleAsync(string url, string sha256, string version, IProgress<int> progress)
        {
            Logger.Info("Launcher update to " + version + " from " + url);
            string part = KeptBundlePath + ".part";
            await FetchVerifiedAsync(url, sha256, part, progress).ConfigureAwait(false);
            string exe = RunningExe;
            SwapBundle(part, exe);
            try
            {
                File.Delete(KeptBundlePath);
                File.Move(part, KeptBundlePath);
            }
            catch (Exception ex) { Logger.Warn("Couldn't keep the launcher bundle", ex); }
            Restart(exe);
        }

        /// <summary>The older single-file update: only the exe is replaced.</summary>
        public static async Task DownloadAndSwapAsync(string url, IProgress<int> progress, string sha256)
        {
            string exe = RunningExe;
            string part = exe + ".download";
            await FetchVerifiedAsync(url, sha256, part, progress).ConfigureAwait(false);
            try { Swap(new[] { (exe, (Action<string>)(target => File.Move(part, target))) }); }
            finally { TryDelete(part); }
            Restart(exe);
        }

        /// <summary>
        /// Downloads url to dest and proves its SHA-256 (lowercase hex, as LauncherPublisher writes
        /// it). A file that fails the check is deleted and refused.
        /// </summary>
        internal static async Task FetchVerifiedAsync(string url, string sha256, string dest, IProgress<int> progress)
        {
            if (string.IsNullOrWhiteSpace(sha256))
                throw new SelfUpdateException("The update can't be verified: the server sent no checksum. Try again later.");

            FileStream dst;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new SelfUpdateFileException("Couldn't save the update: " + ex.Message, ex);
            }

            string got;
            try
            {
                using (dst)
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new SelfUpdateException("Couldn't download the update (HTTP " + (int)resp.StatusCode + "). Try again.");
                    long? length = resp.Content.Headers.ContentLength;
                    using (var sha = SHA256.Create())
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            await dst.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            done += read;
                            if (length > 0) progress?.Report((int)(done * 100 / length.Value));
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        got = FileStateCache.Hex(sha.Hash);
                    }
                }
                if (!string.Equals(got, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new SelfUpdateException("The downloaded update didn't pass its checksum, so it wasn't installed. Try again.");
            }
            catch
            {
                TryDelete(dest);
                throw;
            }
            progress?.Report(100);
        }

        /// <summary>
        /// Puts each bundle entry beside exe: the bundle's exe and its .config under the running
        /// exe's own name, the rest under their own.
        /// </summary>
        internal static void SwapBundle(string bundle, string exe)
        {
            using (ZipArchive zip = ZipFile.OpenRead(bundle))
                Swap(zip.Entries.Where(e => e.Name.Length > 0)
                    .Select(e => (TargetFor(e.Name, exe), (Action<string>)(target => e.ExtractToFile(target)))));
        }

        internal static string TargetFor(string entryName, string exe)
        {
            if (entryName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return exe;
            if (entryName.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase)) return exe + ".config";
            return Path.Combine(Path.GetDirectoryName(exe), entryName);
        }

        /// <summary>
        /// Each target is renamed aside, then written. If any step fails, every file already
        /// swapped is put back, and the failure is a file problem for the player.
        /// </summary>
        private static void Swap(IEnumerable<(string target, Action<string> write)> files)
        {
            var swapped = new List<string>();
            string current = null;
            try
            {
                foreach (var (target, write) in files)
                {
                    current = target;
                    string aside = target + AsideSuffix;
                    if (File.Exists(aside)) File.Delete(aside);
                    if (File.Exists(target)) File.Move(target, aside);
                    swapped.Add(target);
                    write(target);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                foreach (string target in swapped)
                {
                    try
                    {
                        TryDelete(target);
                        if (File.Exists(target + AsideSuffix)) File.Move(target + AsideSuffix, target);
                    }
                    catch (Exception rex) { Logger.Warn("Couldn't put back " + target, rex); }
                }
                throw new SelfUpdateFileException("Couldn't replace " + Path.GetFileName(current) + ": " + ex.Message, ex);
            }
        }

        private static void Restart(string exe)
        {
            // The working directory is the exe's own, because launcherSettings.json is read
            // relative to it.
            Process.Start(new ProcessStartInfo(exe, PostUpdateArg) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            ShutdownApp();
        }

        /// <summary>
        /// The one WPF call, kept apart so the rest of this class loads where WPF doesn't. Shutdown
        /// runs App.OnExit, which frees the single-instance lock the new copy waits for.
        /// </summary>
        private static void ShutdownApp()
        {
            var app = System.Windows.Application.Current;
            app?.Dispatcher.BeginInvoke(new Action(app.Shutdown));
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>A self-update failure whose message the update card shows the player as it is.</summary>
    internal class SelfUpdateException : Exception
    {
        public SelfUpdateException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// A local-file problem (a launcher file locked or denied while swapping); the card adds the
    /// hint to close other launchers.
    /// </summary>
    internal sealed class SelfUpdateFileException : SelfUpdateException
    {
        public SelfUpdateFileException(string message, Exception inner = null) : base(message, inner) { }
    }
}
