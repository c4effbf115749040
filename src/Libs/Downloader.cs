using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static Quavilia.Libs.Newton;

namespace Quavilia.Libs
{
    /// <summary>
    /// Brings the game files beside the launcher in line with the server's manifest. A plan comes
    /// first: the quick one (sizes and the FileStateCache) for the start-up check and the Update
    /// button, or the full one that hashes every file for Repair. DownloadAllFastAsync then fetches
    /// what the plan holds. The work runs on pool threads, so every word to the window goes through
    /// the view's Dispatch.
    /// </summary>
    internal sealed class Downloader
    {
        /// <summary>
        /// Its own client: ApiHandler's shared one stops every call at 20 s, which a large file
        /// outlives.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        private static int _running;                      // 0 / 1, via Interlocked

        private readonly IDownloadView _view;
        private readonly string _root = AppDomain.CurrentDomain.BaseDirectory;
        private readonly List<PlanItem> _plan = new List<PlanItem>();
        private readonly List<string> _manifestPaths = new List<string>();

        private long _done;
        private long _lastReportMs;
        private int _failed;
        private string _firstError;

        private sealed class PlanItem
        {
            public GameFile File;
            public string Path;     // where the file lives on disk, resolved for a swapped language
        }

        public Downloader(IDownloadView view)
        {
            _view = view;
        }

        /// <summary>Files the last plan found missing or different.</summary>
        public int PendingFiles => _plan.Count;

        public long PendingBytes => _plan.Sum(p => p.File.Size);

        /// <summary>
        /// One run at a time in the whole process, shared by Update, Repair and the check. Only
        /// the caller that got true calls EndRun.
        /// </summary>
        public static bool TryBeginRun() => Interlocked.CompareExchange(ref _running, 1, 0) == 0;

        public static void EndRun() => Volatile.Write(ref _running, 0);

        /// <summary>
        /// Downloads wait on the network far more than on the CPU, so two workers a core; the
        /// worker chooser clamps it to its 1–20.
        /// </summary>
        public static int RecommendParallelism() => Environment.ProcessorCount * 2;

        /// <summary>
        /// The Resource.ini at the client root holds the player's own options: once it exists it
        /// is never overwritten or checked, only downloaded when missing.
        /// </summary>
        public static bool IsPlayerResourceIni(string path)
        {
            try
            {
                return string.Equals(Path.GetFullPath(path),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource.ini"), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The client-root path a manifest URL stands for, or null. ClientPublisher writes CdnBase
        /// plus the escaped path and the client doesn't know CdnBase, so the path starts at the
        /// first segment from which the rest is a client key (Paz/, bin64/, ads/ or a root file).
        /// </summary>
        internal static string LocalPath(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            string[] segs = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            for (int i = 0; i < segs.Length; i++)
            {
                string rel = string.Join("/", segs, i, segs.Length - i);
                if (ClientPublisher.IsClientKey(rel))
                    return segs.Skip(i).Any(s => s == "..") ? null : rel;
            }
            return null;
        }

        /// <summary>
        /// The quick plan: a file of the right size counts as current when the cache holds the
        /// manifest's hash for it, or holds nothing. The latter is recorded as assumed, for
        /// BackgroundVerifier to prove.
        /// </summary>
        public Task BuildPlanAsync(IProgress<string> progress) => PlanAsync(progress, hashAll: false);

        /// <summary>The full plan for Repair: every local file is hashed.</summary>
        public Task BuildPlanWithHashAsync(IProgress<string> progress) => PlanAsync(progress, hashAll: true);

        private async Task PlanAsync(IProgress<string> progress, bool hashAll)
        {
            _view.Dispatch(_view.EnterPreparingState);
            progress?.Report("Getting the file list…");
            // A DownloadLockedException from the gated manifest goes up as it is.
            List<GameFile> manifest = await ApiHandler.GetGameFilesAsync().ConfigureAwait(false)
                ?? throw new ManifestUnavailableException();

            await Task.Run(() =>
            {
                _plan.Clear();
                _manifestPaths.Clear();
                List<PlanItem> entries = Entries(manifest);
                for (int i = 0; i < entries.Count; i++)
                {
                    if (hashAll) progress?.Report(string.Format("Checking files {0}/{1}", i + 1, entries.Count));
                    if (!IsCurrent(entries[i], hashAll)) _plan.Add(entries[i]);
                }
                FileStateCache.Save();
            }).ConfigureAwait(false);
        }

        private List<PlanItem> Entries(List<GameFile> manifest)
        {
            var entries = new List<PlanItem>();
            foreach (GameFile f in manifest)
            {
                string rel = LocalPath(f.Url);
                if (rel == null || ClientPublisher.IsUnpublishable(rel) || ClientPublisher.IsRetired(rel))
                {
                    Logger.Debug("Manifest entry skipped: " + f.Url);
                    continue;
                }
                string path = GameLanguage.ResolveForCheck(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
                _manifestPaths.Add(path);
                entries.Add(new PlanItem { File = f, Path = path });
            }
            return entries;
        }

        private static bool IsCurrent(PlanItem item, bool hashAll)
        {
            var fi = new FileInfo(item.Path);
            if (!fi.Exists) return false;
            if (IsPlayerResourceIni(item.Path)) return true;
            if (fi.Length != item.File.Size) return false;

            if (hashAll)
            {
                string md5 = FileStateCache.ComputeMd5(item.Path);
                FileStateCache.Record(item.Path, fi.Length, fi.LastWriteTimeUtc, md5, true);
                return string.Equals(md5, item.File.Hash, StringComparison.OrdinalIgnoreCase);
            }
            FileStateCache.Entry cached = FileStateCache.Lookup(item.Path, fi.Length, fi.LastWriteTimeUtc);
            if (cached != null) return string.Equals(cached.Md5, item.File.Hash, StringComparison.OrdinalIgnoreCase);
            FileStateCache.Record(item.Path, fi.Length, fi.LastWriteTimeUtc, item.File.Hash, false);
            return true;
        }

        /// <summary>
        /// Fetches the plan with <paramref name="parallelism"/> workers, each file through a temp
        /// name beside it that is swapped in once its MD5 matches the manifest. True only when
        /// every file succeeded.
        /// </summary>
        public async Task<bool> DownloadAllFastAsync(int parallelism)
        {
            _view.Dispatch(_view.EnterDownloadingState);
            var queue = new ConcurrentQueue<PlanItem>(_plan);
            long total = PendingBytes;
            _done = 0;
            _lastReportMs = 0;
            _failed = 0;
            _firstError = null;
            var clock = Stopwatch.StartNew();

            var workers = Enumerable.Range(0, Math.Max(1, parallelism)).Select(_ => Task.Run(async () =>
            {
                while (queue.TryDequeue(out PlanItem item))
                {
                    try { await FetchAsync(item, total, clock).ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        Logger.Warn("Download failed: " + item.File.Url, ex);
                        Interlocked.Increment(ref _failed);
                        Interlocked.CompareExchange(ref _firstError, Path.GetFileName(item.Path) + ": " + ex.Message, null);
                    }
                }
            })).ToList();
            await Task.WhenAll(workers).ConfigureAwait(false);

            DeleteRetired();
            FileStateCache.Retain(_manifestPaths);
            FileStateCache.Save();

            int failed = _failed, attempted = _plan.Count;
            string firstError = _firstError;
            if (failed == 0) _view.Dispatch(_view.EnterCompletedState);
            else _view.Dispatch(() => _view.EnterFailedState(failed, attempted, firstError));
            return failed == 0;
        }

        private async Task FetchAsync(PlanItem item, long total, Stopwatch clock)
        {
            string dir = Path.GetDirectoryName(item.Path);
            Directory.CreateDirectory(dir);
            // ".name.~xxxxxxxx" is a name ClientPublisher never publishes, so a leftover stays out
            // of any manifest.
            string tmp = Path.Combine(dir, "." + Path.GetFileName(item.Path) + ".~" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                string md5;
                using (var resp = await _http.GetAsync(item.File.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    using (var hash = MD5.Create())
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            hash.TransformBlock(buffer, 0, read, null, 0);
                            await dst.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            Progress(read, item, total, clock);
                        }
                        hash.TransformFinalBlock(buffer, 0, 0);
                        md5 = FileStateCache.Hex(hash.Hash);
                    }
                }
                if (!string.Equals(md5, item.File.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the download doesn't match the file list's hash");

                if (File.Exists(item.Path)) File.Replace(tmp, item.Path, null);
                else File.Move(tmp, item.Path);
                var fi = new FileInfo(item.Path);
                FileStateCache.Record(item.Path, fi.Length, fi.LastWriteTimeUtc, md5, true);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Aggregate progress, at most about ten times a second across all workers, and always
        /// once the last byte is in.
        /// </summary>
        private void Progress(int read, PlanItem item, long total, Stopwatch clock)
        {
            long done = Interlocked.Add(ref _done, read);
            long now = clock.ElapsedMilliseconds;
            long last = Interlocked.Read(ref _lastReportMs);
            if (done < total && now - last < 100) return;
            if (Interlocked.CompareExchange(ref _lastReportMs, now, last) != last && done < total) return;

            double percent = total > 0 ? done * 100.0 / total : 100;
            string name = Path.GetFileName(item.Path);
            string speed = AmountParse.FormatBytes((long)(done / Math.Max(0.001, clock.Elapsed.TotalSeconds))) + "/s";
            string doneText = AmountParse.FormatBytes(done), totalText = AmountParse.FormatBytes(total);
            _view.Dispatch(() => _view.UpdateProgress(percent, name, doneText, totalText, speed));
        }

        private void DeleteRetired()
        {
            foreach (string rel in ClientPublisher.RetiredFiles)
            {
                string path = Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar));
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception ex) { Logger.Warn("Couldn't delete retired file " + path, ex); }
            }
        }
    }
}
