using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Quavilia.Libs
{
    /// <summary>
    /// Serves item icons from a content-addressed CDN, cached on disk.
    /// </summary>
    internal static class IconCdn
    {
        private const string DefaultBase = "https://cdn.icons.example";

        /// <summary>
        /// Both ServicePointManager settings apply to the whole process. The connection limit is
        /// raised to at least 64 so it does not cap the 8 parallel downloads, and the protocol is
        /// set to TLS 1.2 only. A request that runs past 15 seconds throws and is treated as a
        /// failed fetch.
        /// </summary>
        private static HttpClient CreateHttp()
        {
            ServicePointManager.DefaultConnectionLimit = Math.Max(64, ServicePointManager.DefaultConnectionLimit);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
                UseProxy = false
            });
            http.Timeout = TimeSpan.FromSeconds(15);
            return http;
        }

        /// <summary>
        /// Cache files live at Root plus the object key, with '/' turned into the path separator.
        /// </summary>
        private static readonly string Root =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "TalviRo");

        /// <summary>
        /// At most 8 downloads run at once.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(8, 8);
        /// <summary>
        /// Keys that returned 404 are not requested again until ClearDiskCache runs. The set is in
        /// memory only, so a restart tries them again.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);
        // In-flight downloads keyed by object key, so concurrent requests for the same icon
        // share one GET.
        private static readonly Dictionary<string, Task<BitmapSource>> _downloads =
            new Dictionary<string, Task<BitmapSource>>(StringComparer.Ordinal);

        private static readonly HttpClient _http = CreateHttp();
        /// <summary>
        /// Volatile so that a base set by Configure on one thread is seen by downloads on other
        /// threads.
        /// </summary>
        private static volatile string _baseUrl = DefaultBase;

        public static void Configure(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return;
            // The trailing slash is trimmed because URLs are built as base + "/" + key.
            var next = baseUrl.Trim().TrimEnd('/');
            if (next == _baseUrl) return;
            _baseUrl = next;
            Logger.Debug("IconCdn: base URL set to " + next);
        }

        /// <summary>
        /// Pre-creates the cache folder.
        /// </summary>
        public static void Warm()
        {
            // Only creates the folder. A failure is logged and not thrown.
            try { Directory.CreateDirectory(Path.Combine(Root, "icons", IconNaming.Version)); }
            catch (Exception ex) { Logger.Debug("IconCdn.Warm: " + ex.Message); }
        }

        /// <summary>
        /// Tries the disk cache ONLY — never the network. Returns null on miss; the caller then
        /// uses <see cref="FetchAsync"/>.
        /// </summary>
        public static BitmapSource TryGetLocal(string relPath)
        {
            var key = IconNaming.ObjectKey(relPath);
            return key == null ? null : ReadCached(key);
        }

        /// <summary>
        /// Resolves an item's icon.
        /// </summary>
        /// <remarks>
        /// Reads the disk cache first and only goes to the network on a miss. On the UI thread the
        /// download is started in the background and null is returned; it warms the cache for the
        /// next lookup.
        /// </remarks>
        public static BitmapSource Fetch(string relPath)
        {
            var key = IconNaming.ObjectKey(relPath);
            if (key == null) return null;

            var cached = ReadCached(key);
            if (cached != null) return cached;

            lock (_missing)
                if (_missing.Contains(key)) return null;

            // The UI thread is never blocked on the network. The background download fills the
            // cache, so a later lookup finds the icon.
            if (OnDispatcherThread())
            {
                _ = DownloadShared(key);
                return null;
            }

            // Off the UI thread this blocks the caller until the download finishes, for up to the
            // HTTP timeout.
            return DownloadShared(key).GetAwaiter().GetResult();
        }

        public static async Task<BitmapSource> FetchAsync(string relPath)
        {
            var key = IconNaming.ObjectKey(relPath);
            if (key == null) return null;

            // The disk read and PNG decode run on a pool thread, so the caller's thread does not
            // wait on disk.
            var cached = await Task.Run(() => ReadCached(key)).ConfigureAwait(false);
            if (cached != null) return cached;

            lock (_missing)
                if (_missing.Contains(key)) return null;

            return await DownloadShared(key).ConfigureAwait(false);
        }

        /// <summary>Wipes every cached icon. The next lookups pay for a download again.</summary>
        public static void ClearDiskCache()
        {
            try
            {
                var icons = Path.Combine(Root, "icons");
                // _missing is cleared too, so icons that returned 404 are tried again.
                if (Directory.Exists(icons)) Directory.Delete(icons, true);
                lock (_missing) _missing.Clear();
                Logger.Debug("IconCdn: disk cache cleared.");
            }
            catch (Exception ex)
            {
                Logger.Warn("IconCdn: disk cache clear failed: " + ex.Message, null);
            }
        }

        private static bool OnDispatcherThread()
        {
            var app = Application.Current;
            // Without a WPF Application, for example in a non-WPF host, every thread counts as a
            // background thread.
            return app?.Dispatcher != null && app.Dispatcher.CheckAccess();
        }

        private static string CacheFile(string key)
            => Path.Combine(Root, key.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// An unreadable or undecodable cache file is deleted, so the next lookup downloads it
        /// again.
        /// </summary>
        private static BitmapSource ReadCached(string key)
        {
            var path = CacheFile(key);
            if (!File.Exists(path)) return null;
            try
            {
                return DecodePng(File.ReadAllBytes(path));
            }
            catch (Exception ex)
            {
                Logger.Debug("IconCdn: unreadable cache entry " + key + " (" + ex.Message + ") -- dropping.");
                try { File.Delete(path); } catch { }
                return null;
            }
        }

        // _downloads dedups concurrent fetches of the same icon onto one task; the entry is
        // removed once that task completes.
        private static Task<BitmapSource> DownloadShared(string key)
        {
            // Task.Run keeps DownloadAsync's synchronous part from running while the lock is held.
            // DownloadAsync catches every exception, so the shared task completes with null rather
            // than faulting.
            lock (_downloads)
            {
                if (_downloads.TryGetValue(key, out var existing)) return existing;
                var task = System.Threading.Tasks.Task.Run(() => DownloadAsync(key));
                _downloads[key] = task;
                // The removal takes the same lock, so it cannot run before the entry is stored,
                // even if the task has already finished. It removes the entry only if the entry is
                // still this task.
                task.ContinueWith(_ =>
                {
                    lock (_downloads)
                        if (_downloads.TryGetValue(key, out var cur) && cur == task) _downloads.Remove(key);
                }, TaskScheduler.Default);
                return task;
            }
        }

        private static async Task<BitmapSource> DownloadAsync(string key)
        {
            // The wait cannot be cancelled. The slot is released in finally on every path.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another thread may have filled the cache while this one waited for a slot.
                var cached = ReadCached(key);
                if (cached != null) return cached;

                byte[] bytes;
                var url = _baseUrl + "/" + key;
                using (var resp = await _http.GetAsync(url).ConfigureAwait(false))
                {
                    // Only 404 is remembered. Other errors and timeouts return null and are
                    // retried on the next lookup.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        lock (_missing) _missing.Add(key);
                        return null;
                    }
                    resp.EnsureSuccessStatusCode();
                    bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }

                // Decoding happens before writing, so a body that is not a valid image throws here
                // and never reaches the disk cache.
                var src = DecodePng(bytes);
                WriteCache(key, bytes);
                return src;
            }
            catch (Exception ex)
            {
                Logger.Debug("IconCdn: fetch failed for " + key + ": " + ex.Message);
                return null;
            }
            finally
            {
                _gate.Release();
            }
        }

        private static void WriteCache(string key, byte[] bytes)
        {
            try
            {
                var path = CacheFile(key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Thread-specific temp so two racing writers cannot trample one another.
                var tmp = path + "." + Environment.CurrentManagedThreadId + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                try
                {
                    // File.Move throws IOException when the target already exists. The existing
                    // file is kept and the temp file is removed.
                    File.Move(tmp, path);
                }
                catch (IOException)
                {
                    // Lost the race to another writer — equivalent bytes, so either file is fine.
                    try { File.Delete(tmp); } catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("IconCdn: cache write failed for " + key + ": " + ex.Message);
            }
        }

        /// <summary>
        /// OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed right
        /// after. Freeze lets an image decoded on a pool thread be used on the UI thread.
        /// </summary>
        private static BitmapSource DecodePng(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes, writable: false))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }
    }
}
