using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Quavilia.Libs
{
    /// <summary>
    /// Remembers the MD5 of each file on disk, so the launcher never rehashes a file whose bytes it already
    /// knows.
    ///
    /// A hash is recorded together with the exact size and write time of the file it describes, and a flag
    /// telling whether it has been proven against the file's bytes. The cache is purely an optimisation - a
    /// missing or stale entry just means the file is hashed the slow way - so every failure here degrades to
    /// doing the work, never to doing it wrongly.
    /// </summary>
    internal static class FileStateCache
    {
        /// <summary>
        /// A cache file whose first line differs is discarded whole. Change this string whenever
        /// the line layout changes, so old files start clean.
        /// </summary>
        private const string Header = "# TalviRo launcher file state v1";

        private static readonly object _gate = new object();
        private static Dictionary<string, Entry> _map;
        private static bool _dirty;

        private static string CachePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalviRo", "file-state.tsv");
            }
        }

        /// <summary>
        /// Different spellings of one path share an entry. If normalising throws, the raw path is
        /// used as is.
        /// </summary>
        private static string Key(string path)
        {
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

        public static Entry Lookup(string path, long size, DateTime writeUtc)
        {
            lock (_gate)
            {
                EnsureLoaded();
                Entry e;
                // An entry counts only when size and write ticks both match exactly. Any change to
                // either is a miss, so the file gets rehashed.
                return _map.TryGetValue(Key(path), out e) && e.Size == size && e.WriteTicks == writeUtc.Ticks
                    ? e : null;
            }
        }

        public static void Record(string path, long size, DateTime writeUtc, string md5, bool verified)
        {
            // A null or empty hash, such as an aborted ComputeMd5, never reaches the cache.
            if (string.IsNullOrEmpty(md5)) return;
            lock (_gate)
            {
                EnsureLoaded();
                _map[Key(path)] = new Entry { Size = size, WriteTicks = writeUtc.Ticks, Md5 = md5.ToLowerInvariant(), Verified = verified };
                _dirty = true;
            }
        }

        /// <summary>Every remembered file whose hash has not been proven against its bytes.</summary>
        public static List<string> UnverifiedPaths()
        {
            lock (_gate)
            {
                EnsureLoaded();
                var paths = new List<string>();
                // Returns a copy, so callers may iterate it while other threads Record.
                foreach (var kv in _map)
                    if (!kv.Value.Verified) paths.Add(kv.Key);
                return paths;
            }
        }

        /// <summary>
        /// Drops the cache entries of every file not in <paramref name="paths"/>.
        /// </summary>
        public static void Retain(ICollection<string> paths)
        {
            // Keys are built outside the lock to keep it short. They compare case-insensitively,
            // like the map.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in paths) keep.Add(Key(p));
            lock (_gate)
            {
                EnsureLoaded();
                // Collected first, because removing from _map while enumerating its Keys would
                // throw.
                var drop = new List<string>();
                foreach (var key in _map.Keys)
                    if (!keep.Contains(key)) drop.Add(key);
                foreach (var key in drop) _map.Remove(key);
                if (drop.Count > 0) _dirty = true;
            }
        }

        public static void Save()
        {
            string payload;
            lock (_gate)
            {
                // Nothing to write if nothing changed or the cache was never loaded.
                if (!_dirty || _map == null) return;
                var sb = new StringBuilder(_map.Count * 120);
                sb.Append(Header).Append('\n');
                foreach (var kv in _map)
                {
                    // Path goes last because the loader splits into at most 5 fields, which leaves
                    // any tabs inside the path intact. Example line: md5, 1, 1048576, ticks,
                    // C:\Games\a.pak.
                    sb.Append(kv.Value.Md5).Append('\t')
                      .Append(kv.Value.Verified ? '1' : '0').Append('\t')
                      .Append(kv.Value.Size).Append('\t')
                      .Append(kv.Value.WriteTicks).Append('\t')
                      .Append(kv.Key).Append('\n');
                }
                payload = sb.ToString();
                // Cleared under the lock while disk I/O happens outside it. A Record after this
                // point sets _dirty again and is written next time.
                _dirty = false;
            }
            try
            {
                string path = CachePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temp file and then swapping keeps the old file intact if the write
                // dies. File.Replace needs an existing destination, hence Move otherwise.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, payload, Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                lock (_gate) _dirty = true;   // try again on the next save
                Logger.Debug("File state cache save failed: " + ex.Message);
            }
        }

        private static void EnsureLoaded()
        {
            // Not locked itself; every caller already holds _gate.
            if (_map != null) return;
            // Initial capacity of 16384 entries.
            _map = new Dictionary<string, Entry>(1 << 14, StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = CachePath;
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || lines[0] != Header) return; // different format - start clean
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split(new[] { '\t' }, 5);
                    long size, ticks;
                    // Bad lines are skipped one by one. 32 is the hex length of a 16-byte MD5.
                    if (f.Length == 5 && f[0].Length == 32 && long.TryParse(f[2], out size) && long.TryParse(f[3], out ticks))
                        _map[f[4]] = new Entry { Md5 = f[0], Verified = f[1] == "1", Size = size, WriteTicks = ticks };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("File state cache unreadable; files will be re-seeded", ex);
                // Drops anything loaded before the failure, so no half-read state is used.
                _map.Clear();
            }
        }

        /// <summary>
        /// MD5 of a file, streamed. <paramref name="abort"/> is consulted between blocks.
        /// Returns null when aborted.
        /// </summary>
        public static string ComputeMd5(string path, Func<bool> abort = null)
        {
            const int BufferBytes = 1 << 20; // 1 MiB
            // SequentialScan: this is read once, start to finish.
            const FileOptions ScanOptions = FileOptions.SequentialScan;

            using (var md5 = MD5.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, BufferBytes, ScanOptions))
            {
                var buffer = new byte[BufferBytes];
                int read;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read and before hashing it. The partial hash is
                    // discarded.
                    if (abort != null && abort()) return null;
                    md5.TransformBlock(buffer, 0, read, null, 0);
                }
                // Finishes the hash; md5.Hash is only valid after this.
                md5.TransformFinalBlock(buffer, 0, 0);
                return Hex(md5.Hash);
            }
        }

        public static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // Two lowercase hex digits per byte, so 16 bytes give the 32 characters the loader
            // requires.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        internal sealed class Entry
        {
            public long Size;
            public long WriteTicks;
            public string Md5;
            public bool Verified;
        }
    }

    /// <summary>
    /// Proves, in the background, the cached hashes that have never been checked against the files' bytes,
    /// and reports how many did not match.
    ///
    /// Verification is always a hash comparison, never a size check: a same-size edit - a tampered asset
    /// is the obvious one - must come back as a mismatch.
    /// </summary>
    internal static class BackgroundVerifier
    {
        private static int _running;                      // 0 / 1, via Interlocked
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        /// <summary>
        /// Starts a background pass unless one is already running. Returns immediately - nothing here ever
        /// blocks the UI thread.
        /// </summary>
        public static void Kick(Func<bool> mayRun, Action<int> onMismatch)
        {
            // Exchange returns the old value, so only the caller that flips 0 to 1 starts a
            // thread. The finally resets it even after a failure.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            var t = new Thread(() =>
            {
                // An unhandled exception on this thread would end the process.
                try { Run(mayRun, onMismatch); }
                catch (Exception ex) { Logger.Warn("Background file check failed", ex); }
                finally { Volatile.Write(ref _running, 0); }
            });
            // A background thread does not keep the process alive at exit.
            t.IsBackground = true;
            t.Name = "BackgroundVerifier";
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        /// <summary>
        /// mayRun is consulted before every file and between every block read: while it says no, the pass
        /// waits and continues later.
        /// </summary>
        private static void Run(Func<bool> mayRun, Action<int> onMismatch)
        {
            // Background mode: low I/O priority for the whole hashing pass.
            try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN); }
            catch { }

            List<string> paths = FileStateCache.UnverifiedPaths();
            if (paths.Count == 0) return;
            Logger.Info(string.Format("Background file check: {0} file(s) to verify.", paths.Count));

            int verified = 0, mismatched = 0;
            var lastSave = DateTime.UtcNow;

            foreach (string path in paths)
            {
                while (!mayRun()) Thread.Sleep(5000);

                FileInfo fi;
                try { fi = new FileInfo(path); if (!fi.Exists) continue; }
                catch { continue; }
                // These files are never checked here and keep their unverified state.
                if (Downloader.IsPlayerResourceIni(path)) continue;

                // Re-read the cached state now: the file may have been replaced since the list was made.
                FileStateCache.Entry cached = FileStateCache.Lookup(path, fi.Length, fi.LastWriteTimeUtc);
                // Null means the file changed or its entry was dropped since the list was taken.
                if (cached == null || cached.Verified) continue;

                string md5;
                try { md5 = FileStateCache.ComputeMd5(path, () => !mayRun()); }
                catch (Exception ex)
                {
                    Logger.Debug("Background check skipped " + path + ": " + ex.Message);
                    continue;
                }
                // Aborted by mayRun. The entry stays unverified, and a later pass retries it.
                if (md5 == null) continue;

                // Only record if the bytes haven't changed since they were measured.
                fi.Refresh();
                // Compared against the values the hash was taken for. A change during hashing
                // means the hash may describe neither version.
                if (!fi.Exists || fi.Length != cached.Size || fi.LastWriteTimeUtc.Ticks != cached.WriteTicks)
                    continue;

                if (!string.Equals(md5, cached.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    mismatched++;
                    Logger.Warn("Background file check: " + path + " does not match the version it was assumed to be.");
                }
                // A mismatch is still recorded as verified, with the real hash, so the same file
                // is not reported again next pass.
                FileStateCache.Record(path, cached.Size, fi.LastWriteTimeUtc, md5, true);
                verified++;

                // Writes at most once every 30 seconds.
                if ((DateTime.UtcNow - lastSave).TotalSeconds >= 30)   // crash-safety; not per file
                {
                    FileStateCache.Save();
                    lastSave = DateTime.UtcNow;
                }
            }

            FileStateCache.Save();
            Logger.Info(string.Format("Background file check finished: {0} verified, {1} mismatched.", verified, mismatched));
            if (mismatched > 0)
            {
                // Called on this background thread at most once per pass, with the pass's total.
                // UI work must be marshalled to the dispatcher.
                try { if (onMismatch != null) onMismatch(mismatched); }
                catch (Exception ex) { Logger.Warn("Background file check callback failed", ex); }
            }
        }
    }
}
