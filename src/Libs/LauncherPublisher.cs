using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// The GM "Publish Launcher" pipeline: version read, manifest refresh,
    /// copy, hash, URL construction and the readiness probe of the download URLs.
    ///
    /// Every local path it acts on arrives in the plan.
    /// </summary>
    internal static class LauncherPublisher
    {
        public const string InfoFileName = "GetLauncherInfo.json";
        public const string StableExeName = "TalviRo Launcher.exe";
        public const string BundleName = "TalviRo-Launcher.zip";

        /// <summary>
        /// Every file the update bundle ships, resolved from the built launcher's own
        /// directory: the executable, its <c>.config</c>, and every referenced assembly
        /// that lies as a .dll in that same directory.
        /// </summary>
        internal static List<string> CollectBundleFiles(string exePath)
        {
            // Bundle files come only from the exe's own directory. A referenced assembly with no
            // .dll beside the exe, such as a framework one, is left out.
            string root = Path.GetDirectoryName(exePath);
            List<string> result = new List<string> { exePath };

            string config = exePath + ".config";
            if (File.Exists(config))
                result.Add(config);

            // Dependencies of dependencies: a library the launcher uses with no .dll of
            // its own has its .dll dragged in by whatever IS referenced. Walk the
            // directory, and recurse into the managed ones.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<Assembly> queue = new Queue<Assembly>();
            // The walk starts from the references of the assembly running this code.
            queue.Enqueue(Assembly.GetExecutingAssembly());

            while (queue.Count > 0)
            {
                foreach (AssemblyName reference in queue.Dequeue().GetReferencedAssemblies())
                {
                    if (!seen.Add(reference.Name)) continue;

                    string candidate = Path.Combine(root, reference.Name + ".dll");
                    if (!File.Exists(candidate)) continue;

                    result.Add(candidate);

                    // A .dll that cannot be inspected still ships; only its own references go
                    // unexplored. A reflection-only load stays loaded for the rest of the process.
                    try { queue.Enqueue(Assembly.ReflectionOnlyLoadFrom(candidate)); }
                    catch (Exception exc) { Logger.Debug("Could not inspect " + reference.Name + " for further refs: " + exc.Message); }
                }
            }

            return result;
        }

        // ------------------------------------------------------------------
        // Plan
        // ------------------------------------------------------------------

        public sealed class PushPlan
        {
            /// <summary>Version read out of the executable about to ship.</summary>
            public string Version;
            /// <summary>Version currently recorded in GetLauncherInfo.json.</summary>
            public string LiveVersion;

            public string SourceExe;
            public string DropDir;
            public string StableTarget;
            public string PublishUrl;
            public long Size;
            public string Sha256;

            public JObject Info;

            // The update bundle. Every file that ships beside the launcher — the app
            // .dlls and the .config — packed into one archive.
            public List<string> BundleFiles;
            public string BundleTarget;
            public string BundleUrl;
            public string BundleSha256;
            public long BundleSize;

            /// <summary>True when the publish would not change the version string at all, so cache-busting is the whole point of it.</summary>
            public bool VersionUnchanged => string.Equals(Version, LiveVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the running launcher itself as the build to push — not just an
        /// exe path: the plan carries the whole bundle (app .dlls, .config, and any
        /// dependency a future build adds).
        ///
        /// Dependencies are resolved from the running assembly's references rather
        /// than hardcoded, so adding or removing one updates what gets shipped.
        /// </summary>
        public static PushPlan Prepare(PublishSettings cfg)
        {
            return Prepare(cfg, RunningExePath());
        }

        /// <summary>
        /// Size and Sha256 are taken from the source exe here. BundleSha256 and BundleSize stay
        /// unset until StageAsync runs.
        /// </summary>
        internal static PushPlan Prepare(PublishSettings cfg, string exePath)
        {
            if (cfg == null)
                throw new InvalidOperationException("Publishing is not configured.");

            string exe = exePath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                throw new InvalidOperationException("Could not locate the launcher executable to publish.");

            string version;
            try { version = AssemblyName.GetAssemblyName(exe).Version?.ToString(); }
            catch (Exception exc) { throw new InvalidOperationException("Could not read the version out of " + exe + ": " + exc.Message); }
            if (string.IsNullOrWhiteSpace(version))
                throw new InvalidOperationException("The launcher executable carries no assembly version.");

            string dropDir = cfg.ManifestDropPath;
            if (string.IsNullOrWhiteSpace(dropDir) || !Directory.Exists(dropDir))
                throw new InvalidOperationException("The manifest drop folder does not exist: " + (dropDir ?? "(unset)"));

            string infoPath = Path.Combine(dropDir, InfoFileName);
            if (!File.Exists(infoPath))
                throw new InvalidOperationException("GetLauncherInfo.json was not found in " + dropDir + ".\n\nIt is the source of truth for the download host and for the updater entries, so it is refreshed rather than created from scratch.");

            JObject info;
            try { info = JObject.Parse(File.ReadAllText(infoPath)); }
            catch (Exception exc) { throw new InvalidOperationException("GetLauncherInfo.json is not valid JSON: " + exc.Message); }

            // The host comes from the existing entry. If there isn't one yet, the drop
            // folder does not correspond to the download server and publishing blind
            // would push to the wrong place.
            string liveUrl = (string)info["launcher_url"];
            if (string.IsNullOrWhiteSpace(liveUrl))
                throw new InvalidOperationException("GetLauncherInfo.json has no launcher_url to take the host from.");

            Uri liveUri;
            if (!Uri.TryCreate(liveUrl, UriKind.Absolute, out liveUri))
                throw new InvalidOperationException("launcher_url is not a valid absolute URL: " + liveUrl);

            // This resolves relative to launcher_url: StableExeName replaces the last path segment
            // and the old query is dropped. For example, ".../dl/old.exe?v=1" becomes ".../dl/"
            // followed by StableExeName.
            Uri publishUri = new Uri(liveUri, StableExeName);

            // Cache-busting: the bytes change on every build, so the stable URL would
            // otherwise hand a player the previous .exe out of a cache. Each version
            // gets its own URL.
            string url = publishUri.ToString() + "?v=" + Uri.EscapeDataString(version);

            List<string> bundle = CollectBundleFiles(exe);
            string bundleTarget = Path.Combine(dropDir, BundleName);
            Uri bundleUri = new Uri(liveUri, BundleName);
            // Same cache-busting for the bundle: its name is fixed.
            string bundleUrl = bundleUri.ToString() + "?v=" + Uri.EscapeDataString(version);

            return new PushPlan
            {
                Version = version,
                LiveVersion = (string)info["launcher_version"],
                SourceExe = exe,
                DropDir = dropDir,
                StableTarget = Path.Combine(dropDir, StableExeName),
                PublishUrl = url,
                Size = new FileInfo(exe).Length,
                Sha256 = HashFile(exe),
                Info = info,
                BundleFiles = bundle,
                BundleTarget = bundleTarget,
                BundleUrl = bundleUrl
            };
        }

        // ------------------------------------------------------------------
        // Staging
        // ------------------------------------------------------------------

        /// <summary>
        /// Packs the bundle and copies the launcher under its stable name,
        /// hashing the archive bytes that will actually ship.
        ///
        /// The bundle is staged through a temp file and then copied into the drop.
        /// </summary>
        public static Task StageAsync(PushPlan plan, CancellationToken ct)
        {
            // StageAsync must finish before WaitForServableAsync and CommitInfo, because it is the
            // only place BundleSha256 and BundleSize are set.
            return Task.Run(delegate ()
            {
                ct.ThrowIfCancellationRequested();

                // The temp name carries the version, so publishes of different versions never
                // share a temp file.
                string tempBundle = Path.Combine(Path.GetTempPath(), "TalviRo-Launcher-" + plan.Version + ".zip");
                // ZipFile.Open in Create mode refuses an existing file, so a leftover from an
                // aborted run of the same version has to go first.
                TryDelete(tempBundle);

                try
                {
                    // Files only, stored flat under their own names.
                    using (ZipArchive zip = ZipFile.Open(tempBundle, ZipArchiveMode.Create))
                        foreach (string src in plan.BundleFiles)
                        {
                            ct.ThrowIfCancellationRequested();
                            zip.CreateEntryFromFile(src, Path.GetFileName(src), CompressionLevel.Optimal);
                        }

                    // The hash is taken only after the using block has disposed the archive, which
                    // is when the zip's central directory is written. Hashing earlier would
                    // describe bytes that never ship.
                    plan.BundleSha256 = HashFile(tempBundle);
                    plan.BundleSize = new FileInfo(tempBundle).Length;

                    // File.Copy, not in-place write: a half-written target is exactly
                    // what a player's updater could pick up.
                    File.Copy(tempBundle, plan.BundleTarget, true);
                }
                finally
                {
                    TryDelete(tempBundle);
                }

                // The exe is copied after the bundle; its hash was already taken in Prepare, not
                // here.
                File.Copy(plan.SourceExe, plan.StableTarget, true);
            }, ct);
        }

        private static void TryDelete(string path)
        {
            // A failed delete is ignored. The next run of the same version deletes the file again
            // before packing.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ------------------------------------------------------------------
        // Readiness probe
        // ------------------------------------------------------------------

        public enum Readiness
        {
            /// <summary>The origin serves the new build and so does the public URL.</summary>
            Ready,
            /// <summary>Origin never served the new build inside the timeout — likely a Dropbox outage, not a pipeline bug.</summary>
            TimedOut,
            /// <summary>Origin is fine but the edge keeps answering with the old bytes.</summary>
            EdgeServingStale
        }

        /// <summary>
        /// Waits until the two things that gate the update actually work:
        ///  1. the download host serves the new bytes when asked with a unique nonce, and
        ///  2. the exact public URL a player's launcher fetches serves the same bytes.
        ///
        /// The drop folder lives in Dropbox, so "on disk" is not "downloadable".
        ///
        /// Detection is by content hash: a stale previous drop would otherwise look
        /// identical and declare success without ever uploading anything.
        /// </summary>
        public static async Task<Readiness> WaitForServableAsync(PushPlan plan, IProgress<string> progress, TimeSpan timeout, CancellationToken ct)
        {
            // One deadline covers both phases, so time spent waiting on the origin shortens the
            // edge wait. It is checked only between rounds, and a round makes two requests of up
            // to 3 minutes each, so this can return well past the timeout.
            DateTime deadline = DateTime.UtcNow + timeout;
            int attempt = 0;

            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                // Phase 1: origin. The round counter is surfaced rather than leaving
                // the GM staring at a dead spinner.
                bool originReady = false;
                while (!originReady && DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;

                    progress?.Report("Checking whether the build has synced… (attempt " + attempt + ")");

                    // A fresh nonce on the public URL, so no cache can answer for
                    // the origin.
                    string nonce = "&readiness=" + Guid.NewGuid().ToString("N");
                    string originHash = await HashOfAsync(http, plan.PublishUrl + nonce, ct).ConfigureAwait(false);
                    bool exeOk = string.Equals(originHash, plan.Sha256, StringComparison.OrdinalIgnoreCase);

                    // The bundle too: the exe alone being servable while its bundle is
                    // not is no working update.
                    bool bundleOk = string.Equals(await HashOfAsync(http, plan.BundleUrl + nonce, ct).ConfigureAwait(false), plan.BundleSha256, StringComparison.OrdinalIgnoreCase);

                    if (exeOk && bundleOk) { originReady = true; break; }

                    progress?.Report("Waiting for Dropbox to sync… " +
                        "(launcher " + (exeOk ? "ok" : "pending") + ", bundle " + (bundleOk ? "ok" : "pending") + ", attempt " + attempt + ")");

                    await Task.Delay(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                }

                if (!originReady)
                    return Readiness.TimedOut;

                progress?.Report("Build is live. Confirming the download URLs players use…");

                // Phase 2: edge. The exact URLs players fetch, without a nonce.
                while (DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();

                    // No nonce here: these are the exact strings CommitInfo writes into the
                    // manifest, so whatever a cache holds under them is what players get.
                    string edgeHash = await HashOfAsync(http, plan.PublishUrl, ct).ConfigureAwait(false);
                    bool exeServable = string.Equals(edgeHash, plan.Sha256, StringComparison.OrdinalIgnoreCase);
                    bool bundleServable = string.Equals(await HashOfAsync(http, plan.BundleUrl, ct).ConfigureAwait(false), plan.BundleSha256, StringComparison.OrdinalIgnoreCase);
                    if (exeServable && bundleServable)
                        return Readiness.Ready;

                    progress?.Report("Download URL is still serving a cached copy — waiting for it to expire…");
                    await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                }

                // This is reached only after the origin matched, so the new bytes exist and only
                // the cached URLs lag.
                return Readiness.EdgeServingStale;
            }
        }

        /// <summary>
        /// Hash of whatever the URL currently serves, or null if it can't be read.
        /// Null is not "different": a 404 during propagation and a truncated body
        /// are both worth retrying rather than declaring success.
        /// </summary>
        private static async Task<string> HashOfAsync(HttpClient http, string url, CancellationToken ct)
        {
            // Cancellation is rethrown by the first catch instead of becoming null. That includes
            // HttpClient's 3-minute timeout, whose TaskCanceledException derives from
            // OperationCanceledException.
            try
            {
                // ResponseHeadersRead lets the body be hashed as it streams instead of being
                // buffered whole first.
                using (HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        return null;

                    using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (SHA256 sha = SHA256.Create())
                    {
                        // 81920 bytes stays under the 85,000-byte large-object-heap threshold.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                            sha.TransformBlock(buffer, 0, read, null, 0);

                        // TransformFinalBlock must run, even with no bytes, before Hash can be
                        // read.
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

                        // The result is lowercase hex without dashes, the same form HashFile
                        // produces, so the two compare directly.
                        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exc)
            {
                Logger.Debug("Launcher readiness probe failed: " + exc.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Publish
        // ------------------------------------------------------------------

        /// <summary>
        /// Commits the new entry; meant to run only AFTER both the origin and the
        /// public URL serve the new bytes. The player's updater sees a published
        /// version, downloads it, then hash-checks — if the entry went live first,
        /// every player fetching mid-sync would hit a verification failure.
        /// </summary>
        public static void CommitInfo(PushPlan plan)
        {
            // plan.Info is changed in place, so every other key of the existing manifest is
            // written back unchanged.
            plan.Info["launcher_version"] = plan.Version;
            plan.Info["launcher_url"] = plan.PublishUrl;
            plan.Info["launcher_sha256"] = plan.Sha256;
            plan.Info["launcher_size"] = plan.Size;

            plan.Info["bundle_url"] = plan.BundleUrl;
            plan.Info["bundle_sha256"] = plan.BundleSha256;
            plan.Info["bundle_size"] = plan.BundleSize;

            string infoPath = Path.Combine(plan.DropDir, InfoFileName);
            // The temp file sits beside the manifest, so the move stays within one folder and one
            // volume.
            string tmp = infoPath + ".tmp";

            // The file is written as compact UTF-8 with no byte-order mark, so it begins directly
            // with "{".
            File.WriteAllText(tmp, plan.Info.ToString(Formatting.None), new System.Text.UTF8Encoding(false));

            // Written to a temp file and moved over the old one, so
            // GetLauncherInfo.json is never opened for writing.
            if (File.Exists(infoPath)) File.Delete(infoPath);
            // On .NET Framework File.Move throws when the destination exists, hence the delete
            // just before it.
            File.Move(tmp, infoPath);

            Logger.Info("Launcher published: " + plan.Version + " -> " + plan.PublishUrl);
        }

        /// <summary>
        /// Versioned launcher executables left in the drop folder, newest first.
        /// </summary>
        public static string[] StrayBuildFiles(PushPlan plan)
        {
            // An unreadable drop folder yields an empty array instead of an exception.
            try
            {
                // Neither StableExeName nor BundleName matches this pattern, so the live files are
                // never listed.
                return Directory.GetFiles(plan.DropDir, "TalviRo-Launcher-*.exe")
                    .OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc)
                    .ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// The executable of the build this process is running as: the entry
        /// assembly, or this assembly when the entry has no location.
        /// </summary>
        private static string RunningExePath()
        {
            // GetEntryAssembly is null when no managed entry point started the process, and
            // Location is empty for an assembly loaded from bytes.
            string path = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(path))
                path = Assembly.GetExecutingAssembly().Location;
            return path;
        }

        /// <summary>
        /// This returns lowercase hex with no dashes, the form HashOfAsync returns and the manifest
        /// records.
        /// </summary>
        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
