using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// Publishes the client in stages: Scan, HashAsync, LoadPublished and Diff, SyncAsync,
    /// BuildManifestJson with PublishManifestAsync, then the orphan steps. Relative paths always
    /// use forward slashes, so the scan, manifest, bucket keys and rclone file lists all match.
    /// </summary>
    internal sealed class ClientPublisher
    {
        private readonly PublishSettings _cfg;
        private readonly string _root;

        // Top-level folders and root files that make up a player's install, relative to the client root.
        private static readonly string[] IncludeDirs = { "Paz", "bin64", "ads" };
        private static readonly string[] IncludeRoot = { "Resource.ini", "service.ini" };

        // Files that must never be published: in-flight temp writes, partial downloads,
        // scratch directories, caches, backups and logs.
        private static readonly Regex Junk = new Regex(
            @"(^|/)\.[^/]*\.~[0-9a-zA-Z]{1,16}$|" +        // dotfile.~xxxxxx temp files
            @"\.part$|\.filepart$|" +                      // partial download files
            @"(^|/)\.~tmp~|" +                             // scratch directory
            @"(^|/)bin64/host/disk_cache/|" +              // shader disk cache
            @"(^|/)bin64/version\.dll$|" +
            @"(^|/)bin64/play\.exe$|" +
            @"(^|/)bin64/prestringtable/font/|" +
            @"(^|/)\.talviro-|(^|/)unpacked_|(^|/)backup/|\.bak[^/]*$|\.log$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>True for files a player's install can contain but the manifest must never
        /// offer as downloads: temp files, caches, scratch directories, backups and logs.</summary>
        internal static bool IsUnpublishable(string rootRelativePath)
        {
            // Null or empty input is never unpublishable. Backslashes are turned into forward
            // slashes first because every pattern is written with '/'.
            return !string.IsNullOrEmpty(rootRelativePath) &&
                Junk.IsMatch(rootRelativePath.Replace('\\', '/'));
        }

        // Retired files: they look like ordinary client files, so they are listed by exact path
        // rather than matched by the junk pattern.
        internal static readonly string[] RetiredFiles =
        {
            "bin64/CryPresence.dll",
        };

        /// <summary>True when a path should be left off the scan and left off the manifest.</summary>
        internal static bool IsRetired(string rootRelativePath)
        {
            // Matching ignores case, so "BIN64/crypresence.dll" counts as retired too.
            return !string.IsNullOrEmpty(rootRelativePath) &&
                RetiredFiles.Contains(rootRelativePath.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
        }

        public ClientPublisher(PublishSettings cfg)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // The trailing separator is trimmed so Scan can cut _root.Length + 1 characters and
            // keep a path with no leading slash. For example, root "C:\G" and file
            // "C:\G\Paz\a.paz" give "Paz/a.paz".
            _root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        // --------------------------------------------------------------- scan

        public sealed class FileEntry
        {
            public string Rel;      // forward-slash path relative to the client root
            public string Full;     // absolute path
            public long Size;
            public string Md5;
        }

        public sealed class Progress
        {
            public string Stage;
            public int Done;
            public int Total;
            public string Detail;
        }

        /// <summary>Walk the client and return every publishable file. Fast: no hashing yet.</summary>
        public List<FileEntry> Scan()
        {
            var found = new List<FileEntry>();

            foreach (string f in IncludeRoot)
            {
                string full = Path.Combine(_root, f);
                if (!File.Exists(full)) continue;
                // Root files skip the junk and retired checks. Only the two fixed names are ever
                // looked at.
                found.Add(new FileEntry { Rel = f, Full = full, Size = new FileInfo(full).Length });
            }

            foreach (string dir in IncludeDirs)
            {
                string start = Path.Combine(_root, dir);
                if (!Directory.Exists(start)) continue;

                foreach (string full in Directory.EnumerateFiles(start, "*", SearchOption.AllDirectories))
                {
                    // The path is cut from the full path, so it keeps the disk's casing. Lookups
                    // elsewhere ignore case.
                    string rel = full.Substring(_root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (Junk.IsMatch(rel)) continue;
                    if (IsRetired(rel)) continue;

                    // Refuse to publish while the game has swapped a language file in place.
                    if (!string.Equals(GameLanguage.ResolveForCheck(full), full, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "ads\\languagedata_en.loc holds another language while your game runs in it. Close the game first.");

                    found.Add(new FileEntry { Rel = rel, Full = full, Size = new FileInfo(full).Length });
                }
            }

            // Ordinal sort gives a stable order, so the same install always produces the same
            // manifest and rclone file list.
            found.Sort((a, b) => string.CompareOrdinal(a.Rel, b.Rel));
            return found;
        }

        // --------------------------------------------------------------- hash

        private static string Md5Of(string path)
        {
            // FileShare.Read makes the open fail if another process holds the file for writing.
            // The exception then stops the hash run.
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                FileShare.Read, 1 << 20))
            {
                // Gives 32 lowercase hex characters, the same form LoadPublished lowercases to and
                // the manifest writes.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        // Cache so re-hashing thousands of files after a tiny change doesn't take minutes.
        // Key is path+size+mtime of the file, so any change to the file invalidates it.
        private static Dictionary<string, string> LoadCache(string path) { try { if (!File.Exists(path)) return new Dictionary<string, string>(); return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>(); } catch { return new Dictionary<string, string>(); } }
        private static void SaveCache(string path, Dictionary<string, string> cache) { try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, JsonConvert.SerializeObject(cache)); } catch (Exception e) { Logger.Warn("Publish hash cache write failed", e); } }

        /// <summary>Hash every file, reusing cached hashes for anything unchanged.
        /// Only the files you touched get re-read.</summary>
        public async Task HashAsync(List<FileEntry> files, IProgress<Progress> progress, CancellationToken ct)
        {
            string cachePath = Path.Combine(_root, "launcher", "publish-hashes.json");
            var cache = LoadCache(cachePath);
            // Only keys seen in this run are saved, so entries for deleted or changed files drop
            // out of the cache.
            var fresh = new Dictionary<string, string>();
            var todo = new List<FileEntry>();

            foreach (FileEntry f in files)
            {
                string key = CacheKey(f);
                string hit;
                if (cache.TryGetValue(key, out hit)) { f.Md5 = hit; fresh[key] = hit; }
                else todo.Add(f);
            }

            if (todo.Count == 0)
                progress?.Report(new Progress { Stage = "Hashing", Done = files.Count, Total = files.Count,
                    Detail = string.Format("{0:N0} file(s), all unchanged since last publish", files.Count) });
            else
                progress?.Report(new Progress { Stage = "Hashing", Done = files.Count - todo.Count, Total = files.Count,
                    Detail = string.Format("{0:N0} new or changed file(s) to hash", todo.Count) });

            if (todo.Count > 0)
            {
                // Counting starts after the cached files. With 1,000 files and 940 cached, it
                // starts at 940 and reports at 950, 1000 and so on.
                int done = files.Count - todo.Count;
                var gate = new object();

                await Task.Run(() =>
                {
                    Parallel.ForEach(todo,
                        new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct }, f =>
                        {
                            f.Md5 = Md5Of(f.Full);
                            // One lock guards the Dictionary, which is not thread-safe, together
                            // with the counter. Each count then goes with exactly one finished
                            // file.
                            lock (gate)
                            {
                                fresh[CacheKey(f)] = f.Md5;
                                int n = ++done;
                                // Reports every 50th file and the last one, so the UI is not
                                // flooded from many threads.
                                if (n % 50 == 0 || n == files.Count)
                                    progress?.Report(new Progress { Stage = "Hashing", Done = n, Total = files.Count, Detail = f.Rel });
                            }
                        });
                }, ct).ConfigureAwait(false);
            }

            // If the run is cancelled, the exception leaves before this line, so the cache on disk
            // stays as it was.
            SaveCache(cachePath, fresh);
            progress?.Report(new Progress { Stage = "Hashing", Done = files.Count, Total = files.Count });
        }

        private string CacheKey(FileEntry f)
        {
            // The modified time is read again here, not stored on the entry. Touching a file
            // between Scan and HashAsync still changes the key.
            return f.Rel + "|" + f.Size + "|" + new FileInfo(f.Full).LastWriteTimeUtc.Ticks;
        }

        // --------------------------------------------------------------- decide

        /// <summary>Read the currently published manifest so an incremental publish only moves
        /// what actually changed. Size+hash per file keyed by the relative path the bucket uses.</summary>
        public Dictionary<string, (long size, string hash)> LoadPublished()
        {
            try
            {
                // Null means "nothing known to be published". A missing drop path or missing file
                // is treated the same as a first publish.
                if (string.IsNullOrWhiteSpace(_cfg.ManifestDropPath)) return null;
                string listPath = Path.Combine(_cfg.ManifestDropPath, "GameFileList.json");
                if (!File.Exists(listPath)) return null;

                var arr = JArray.Parse(File.ReadAllText(listPath));
                string cdn = _cfg.CdnBase.TrimEnd('/') + "/";
                var map = new Dictionary<string, (long, string)>(StringComparer.OrdinalIgnoreCase);

                foreach (JToken t in arr)
                {
                    // Only trust manifest entries that point at our own CDN. Anything else is a
                    // foreign URL and must not be treated as published.
                    string url = (string)t["url"];
                    // A single foreign URL discards the whole map, not just that entry.
                    if (url == null || !url.StartsWith(cdn, StringComparison.OrdinalIgnoreCase)) return null;

                    // Unescaping each segment recovers exactly the relative paths the scan produced.
                    string rel = string.Join("/", url.Substring(cdn.Length).Split('/')
                        .Select(Uri.UnescapeDataString));

                    // A missing size becomes -1. That never equals a real size, so the file counts
                    // as changed.
                    map[rel] = ((long?)t["size"] ?? -1L, ((string)t["hash"] ?? "").ToLowerInvariant());
                }
                return map;
            }
            catch (Exception e)
            {
                // Non-fatal: worst case we upload everything, which is what the very first publish does anyway.
                Logger.Warn("Couldn't read the published file list", e);
                return null;
            }
        }

        /// <summary>Split into what changed (upload) and the published paths that have no local file.</summary>
        public static (List<FileEntry> changed, List<string> removed) Diff(List<FileEntry> files,
            Dictionary<string, (long size, string hash)> published)
        {
            var changed = files.Where(f =>
            {
                (long, string) hit;
                // A path missing from the published map, or a differing size or hash, marks the
                // file for upload. Hashes are compared ignoring case.
                return !published.TryGetValue(f.Rel, out hit) ||
                       hit.Item1 != f.Size ||
                       !string.Equals(hit.Item2, f.Md5, StringComparison.OrdinalIgnoreCase);
            }).ToList();

            // Published objects with no local file are only reported here, never deleted.
            var local = new HashSet<string>(files.Select(f => f.Rel), StringComparer.OrdinalIgnoreCase);
            var removed = published.Keys.Where(k => !local.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();

            return (changed, removed);
        }

        // --------------------------------------------------------------- upload

        public Task<RcloneResult> SyncAsync(List<FileEntry> files, bool dryRun, IProgress<Progress> progress, CancellationToken ct)
        {
            // Hand rclone an explicit file list instead of a filter. --checksum compares files
            // by hash, not by timestamp, which is slower but correct.
            string listFile = Path.Combine(Path.GetTempPath(), "quavilia-publish-files.txt");
            // UTF-8 without a BOM, so the first path gets no byte-order mark in front of it. Paths
            // are relative to _root, the copy source.
            File.WriteAllText(listFile, string.Join("\n", files.Select(f => f.Rel)), new UTF8Encoding(false));

            var args = new List<string>
            {
                "copy", Quote(_root), _cfg.Remote + ":" + _cfg.Bucket,
                "--files-from", Quote(listFile),
                "--checksum",
                "--transfers", "16",
                "--checkers", "16",
                "--s3-chunk-size", "32M",
                "--s3-no-check-bucket",
                "--retries", "5", "--low-level-retries", "10",
                // rclone logs its stats at INFO, below what it prints by default; NOTICE lets
                // RcloneRunner read them and mirror the progress.
                "--stats", "1s", "--stats-log-level", "NOTICE",
            };
            if (dryRun) args.Add("--dry-run");

            return RcloneRunner.RunAsync(_cfg.RclonePath, args, progress, "Uploading", ct, _cfg.RcloneConfigPath);
        }

        // ------------------------------------------------------------ manifest

        /// <summary>Build GameFileList.json from the scanned and hashed files: name, CDN url,
        /// size and hash per file.</summary>
        public string BuildManifestJson(List<FileEntry> files)
        {
            var arr = new JArray();
            foreach (FileEntry f in files)
            {
                // A root file has no '/'. LastIndexOf returns -1, so the name is the whole path,
                // for example "service.ini".
                string name = f.Rel.Substring(f.Rel.LastIndexOf('/') + 1);

                // Each path segment is escaped separately, so spaces and + signs stay safe in the URL.
                string url = _cfg.CdnBase.TrimEnd('/') + "/" + EscapePath(f.Rel);

                arr.Add(new JObject
                {
                    ["name"] = name,
                    ["url"] = url,
                    ["size"] = f.Size,
                    ["hash"] = f.Md5,
                });
            }
            // Compact, not indented.
            return arr.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string EscapePath(string rel)
        {
            // Splitting on '/' keeps the slashes themselves unescaped. LoadPublished reverses this
            // one segment at a time.
            return string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>Decides whether an orphan prune may run at all. Pruning deletes objects,
        /// so a local scan far smaller than the bucket is treated as a bad scan.</summary>
        public bool OrphanPruneLooksSafe(int localCount, int bucketCount, out string reason)
        {
            reason = null;
            if (bucketCount <= 0) return true;           // empty bucket: nothing to misjudge
            // The prune is refused below half the bucket count. With 1,000 objects, 499 local
            // files are refused and 500 pass.
            if (localCount < bucketCount * 0.5)
            {
                reason = string.Format("Local scan found {0:N0} file(s) but the bucket holds {1:N0}. ",
                    localCount, bucketCount) +
                    "That looks like a bad scan rather than a deletion — refusing to prune.";
                return false;
            }
            return true;
        }

        /// <summary>Write the manifest to a temp file, then copy it into the drop folder,
        /// keeping the previous manifest as a one-step rollback.</summary>
        public Task<RcloneResult> PublishManifestAsync(string json, IProgress<Progress> progress, CancellationToken ct)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "GameFileList.json");
            // The temp file is written even when no drop path is set. Only the drop copy below is
            // skipped then.
            File.WriteAllText(tmp, json, new UTF8Encoding(false));

            if (string.IsNullOrWhiteSpace(_cfg.ManifestDropPath))
                return Task.FromResult(new RcloneResult
                {
                    Ok = false,
                    Message = "Uploaded, but manifestDropPath is not set, so the manifest went nowhere — " +
                        "players will not see the update.",
                });
            try
            {
                string dest = Path.Combine(_cfg.ManifestDropPath, "GameFileList.json");
                Directory.CreateDirectory(_cfg.ManifestDropPath);
                if (File.Exists(dest))
                    File.Copy(dest, dest + ".prev", true);  // one-step rollback for a bad manifest
                File.Copy(tmp, dest, true);

                if (progress != null)
                    progress.Report(new Progress { Stage = "Publishing manifest", Detail = dest });
            }
            catch (Exception e)
            {
                Logger.Error("Manifest drop-copy failed", e);
                return Task.FromResult(new RcloneResult
                {
                    Ok = false,
                    Message = "Uploaded, but writing the manifest to " + _cfg.ManifestDropPath + " failed: " +
                        e.Message + " — players will not see the update until it lands.",
                });
            }

            return Task.FromResult(new RcloneResult { Ok = true });
        }

        // ------------------------------------------------------------- orphans

        /// <summary>Objects in the bucket that the scan didn't produce, such as client files
        /// that have since been deleted. Returns null when the bucket could not be listed.</summary>
        public async Task<List<string>> FindOrphansAsync(List<FileEntry> files, CancellationToken ct)
        {
            // A blank setting falls back to "rclone" found on PATH.
            string rclone = string.IsNullOrWhiteSpace(_cfg.RclonePath) ? "rclone" : _cfg.RclonePath;
            var listArgs = new List<string>
            {
                "lsf", _cfg.Remote + ":" + _cfg.Bucket,
                "-R", "--files-only",
                "--s3-no-check-bucket",
            };
            if (!string.IsNullOrWhiteSpace(_cfg.RcloneConfigPath))
            {
                // Both inserts go at index 0, so "--config" ends up before its path.
                listArgs.Insert(0, Quote(_cfg.RcloneConfigPath));
                listArgs.Insert(0, "--config");
            }

            string stdout;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(rclone, string.Join(" ", listArgs))
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Stdout is read to the end before WaitForExit. A full pipe buffer would
                    // otherwise block rclone and this wait forever.
                    // Stderr is drained at the same time so a noisy run cannot fill that pipe either.
                    Task<string> stderrTask = p.StandardError.ReadToEndAsync();
                    stdout = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                    await stderrTask.ConfigureAwait(false);
                    p.WaitForExit();
                    // A failed listing gives null, not an empty list, so callers can tell "could
                    // not list" apart from "no orphans".
                    if (p.ExitCode != 0) { Logger.Warn("Orphan listing failed, exit " + p.ExitCode, null); return null; }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Orphan listing threw", e);
                return null;
            }

            var known = new HashSet<string>(files.Select(f => f.Rel), StringComparer.OrdinalIgnoreCase);
            var orphans = new List<string>();
            foreach (string raw in stdout.Split('\n'))
            {
                string key = raw.Trim().Replace('\\', '/');
                if (key.Length == 0) continue;
                // The bucket may hold keys this client never publishes. Only prune keys under
                // the folders and root files we own.
                if (!IsClientKey(key)) continue;
                // Matching ignores case, the same as Diff. A key that differs from a local file
                // only in case is not an orphan.
                if (!known.Contains(key)) orphans.Add(key);
            }
            return orphans;
        }

        internal static bool IsClientKey(string key)
        {
            int slash = key.IndexOf('/');
            // Only the first segment is checked. "Paz/x/y.paz" belongs to "Paz", and a key with no
            // slash must be one of the root files.
            return slash < 0
                ? IncludeRoot.Contains(key, StringComparer.OrdinalIgnoreCase)
                : IncludeDirs.Contains(key.Substring(0, slash), StringComparer.OrdinalIgnoreCase);
        }

        public Task<RcloneResult> DeleteOrphansAsync(List<string> orphans, IProgress<Progress> progress, CancellationToken ct)
        {
            string listFile = Path.Combine(Path.GetTempPath(), "quavilia-publish-orphans.txt");
            // The file is written in the same form as the sync list, one key per line. Each
            // publish run overwrites it.
            File.WriteAllText(listFile, string.Join("\n", orphans), new UTF8Encoding(false));
            return RcloneRunner.RunAsync(_cfg.RclonePath, new List<string>
            {
                "delete", _cfg.Remote + ":" + _cfg.Bucket,
                "--files-from", Quote(listFile),
                "--s3-no-check-bucket",
                "--retries", "3",
                "--stats", "1s", "--stats-log-level", "NOTICE",
            }, progress, "Removing orphans", ct, _cfg.RcloneConfigPath);
        }

        private static string Quote(string s) { return "\"" + s + "\""; }
    }
}
