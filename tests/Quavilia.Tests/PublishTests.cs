/*
 * Runs PatchNoteEditor's publish jobs end to end against local folders. Client files are written
 * under the test assembly's folder, publish-settings.json is written to PublishSettings.ConfigPath
 * and loaded from there, and rclone, found on PATH, copies files into a temp folder used as the
 * bucket. Each test instance owns a temp folder that holds the rclone config, the manifest drop
 * folder and the bucket. The constructor and Dispose clear the client, and Dispose also deletes
 * the settings file and that folder. Client publishing is traced through ClientPublisher's scan,
 * hash, sync, manifest and orphan steps over two rounds. Launcher publishing is staged with
 * LauncherPublisher, then fetched and installed as SelfUpdater does it, from a loopback
 * HttpListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// PatchNoteEditor's publish jobs, step by step as its buttons run them. The client root is the
    /// launcher's own folder (here the test's), publish-settings.json sits beside it, and the
    /// "bucket" is a folder behind an rclone local remote.
    /// </summary>
    public class PublishTests : IDisposable
    {
        /// <summary>
        /// Client files are written here and ClientPublisher scans them from here, so manifest URLs
        /// map back to files under this folder.
        /// </summary>
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The Guid gives every test instance its own folder, so the bucket and drop folder start
        /// empty.
        /// </summary>
        private readonly string _tmp = Path.Combine(Path.GetTempPath(), "quavilia-publish-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationToken _ct = CancellationToken.None;

        public PublishTests()
        {
            Directory.CreateDirectory(_tmp);
            StandIn.ClearClient();
        }

        public void Dispose()
        {
            StandIn.ClearClient();
            // The settings file lives at one fixed path shared by all tests, so it is removed
            // along with the temp folder.
            File.Delete(PublishSettings.ConfigPath);
            Directory.Delete(_tmp, true);
        }

        private static void Write(string dir, string rel, string text)
        {
            string path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Hex(HashAlgorithm algo, byte[] bytes)
        {
            // Gives lowercase hex without dashes, the form the manifest's hash field is compared
            // in. The using disposes the algorithm passed in.
            using (algo) return BitConverter.ToString(algo.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>publish-settings.json as an admin keeps it, loaded the way the editor loads it.</summary>
        private PublishSettings LoadSettings()
        {
            // Takes the first PATH folder that holds a file named rclone. First throws when none
            // does, which fails the test before any publishing.
            string rclone = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, "rclone")).First(File.Exists);
            string conf = Path.Combine(_tmp, "rclone.conf");
            // A remote named r2 of rclone's local type, so the bucket setting is an ordinary
            // folder path on this machine.
            File.WriteAllText(conf, "[r2]\ntype = local\n");
            Directory.CreateDirectory(Path.Combine(_tmp, "drop"));
            Directory.CreateDirectory(Path.Combine(_tmp, "bucket"));
            File.WriteAllText(PublishSettings.ConfigPath, new JObject
            {
                ["bucket"] = Path.Combine(_tmp, "bucket"),
                ["cdnBase"] = "https://cdn.example/client/",
                ["manifestDropPath"] = Path.Combine(_tmp, "drop"),
                ["rclonePath"] = rclone,
                ["rcloneConfigPath"] = conf,
            }.ToString());
            var cfg = PublishSettings.LoadOrNull();
            // Validate returns null when the settings are acceptable, and the editor publishes
            // only with settings that pass.
            Assert.Null(cfg.Validate());
            return cfg;
        }

        /// <summary>
        /// Strips the temp folder plus "/bucket/" from each full path and sorts ordinally. For
        /// example, a file at the bucket's Paz/a.paz comes back as "Paz/a.paz", matching the
        /// expected arrays.
        /// </summary>
        private string[] BucketFiles() =>
            Directory.GetFiles(Path.Combine(_tmp, "bucket"), "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(_tmp.Length + "/bucket/".Length)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>The dropped GameFileList.json, each entry checked against the client file it names.</summary>
        private string[] ManifestPaths()
        {
            var arr = JArray.Parse(File.ReadAllText(Path.Combine(_tmp, "drop", "GameFileList.json")));
            var rels = new List<string>();
            foreach (JToken t in arr)
            {
                // Cuts cdnBase off the front of each URL to get the client-relative path. The
                // entry's name, size and MD5 must then all agree with that file on disk.
                string rel = ((string)t["url"]).Substring("https://cdn.example/client/".Length);
                byte[] bytes = File.ReadAllBytes(Path.Combine(Root, rel));
                Assert.Equal(Path.GetFileName(rel), (string)t["name"]);
                Assert.Equal(bytes.Length, (long)t["size"]);
                Assert.Equal(Hex(MD5.Create(), bytes), (string)t["hash"]);
                rels.Add(rel);
            }
            return rels.ToArray();
        }

        [Fact]
        public async Task PublishClientThenOnlyItsChanges()
        {
            var cfg = LoadSettings();
            Write(Root, "Paz/a.paz", "alpha");
            Write(Root, "Paz/b.paz", "bravo-bravo");
            Write(Root, "bin64/game.exe", "MZ-game");
            Write(Root, "Resource.ini", "[opt]");
            // Junk and retired files a player's install holds but the manifest never offers.
            Write(Root, "bin64/version.dll", "MZ-module");
            Write(Root, "bin64/CryPresence.dll", "retired");
            Write(Root, "Paz/.a.paz.~x1y2z3", "in-flight");
            Write(Root, "ads/backup/languagedata_en.loc", "original");
            Write(Root, "bin64/crash.log", "log");
            // Ordinal order puts uppercase before lowercase: "Paz" < "Resource.ini" < "bin64".
            var first = new[] { "Paz/a.paz", "Paz/b.paz", "Resource.ini", "bin64/game.exe" };

            // First publish: no snapshot yet, so the editor takes the full path (dry run, sync, manifest).
            var pub = new ClientPublisher(cfg);
            var files = pub.Scan();
            await pub.HashAsync(files, null, _ct);
            // No snapshot exists before the first publish, which is what sends the editor down the
            // full path.
            Assert.Null(pub.LoadPublished());
            // The dry run only plans. It must list exactly the four offered files and leave the
            // bucket empty.
            var dry = await pub.SyncAsync(files, true, null, _ct);
            Assert.True(dry.Ok, dry.Message + dry.Tail);
            Assert.Equal(first, dry.Planned.Select(p => p.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Empty(BucketFiles());
            var reports = new List<ClientPublisher.Progress>();
            // Reports collects progress synchronously, so once the await returns, the final
            // "Uploading" report at Done 100 is already in the list.
            var sync = await pub.SyncAsync(files, false, new Reports(reports), _ct);
            Assert.True(sync.Ok, sync.Message + sync.Tail);
            Assert.Contains(reports, r => r.Stage == "Uploading" && r.Done == 100);
            Assert.True((await pub.PublishManifestAsync(pub.BuildManifestJson(files), null, _ct)).Ok);
            Assert.Equal(first, ManifestPaths());
            Assert.Equal(first, BucketFiles());

            // Second publish: the snapshot decides what changed; only that uploads, then the orphan goes.
            Write(Root, "Paz/a.paz", "alpha, second cut");
            File.Delete(Path.Combine(Root, "Paz/b.paz"));
            Write(Root, "ads/new.loc", "new");
            // A fresh publisher scans and hashes again, and LoadPublished now returns the snapshot
            // left by the first publish.
            pub = new ClientPublisher(cfg);
            files = pub.Scan();
            await pub.HashAsync(files, null, _ct);
            // Diff compares hashes with that snapshot. Resource.ini and game.exe are unchanged, so
            // only a.paz and new.loc count as changed, and b.paz, which is gone from disk, counts
            // as removed.
            var (changed, removed) = ClientPublisher.Diff(files, pub.LoadPublished());
            Assert.Equal(new[] { "Paz/a.paz", "ads/new.loc" }, changed.Select(f => f.Rel));
            Assert.Equal(new[] { "Paz/b.paz" }, removed);
            Assert.True((await pub.SyncAsync(changed, false, null, _ct)).Ok);
            Assert.True((await pub.PublishManifestAsync(pub.BuildManifestJson(files), null, _ct)).Ok);
            // Publishing a manifest over an existing one keeps the old one beside it as
            // GameFileList.json.prev.
            Assert.True(File.Exists(Path.Combine(_tmp, "drop", "GameFileList.json.prev")));

            // The sync uploaded only the changes, so b.paz is still in the bucket. It is the one
            // bucket file the current list lacks.
            var orphans = await pub.FindOrphansAsync(files, _ct);
            Assert.Equal(new[] { "Paz/b.paz" }, orphans);
            // Here the counts are 4 files kept against 5 in the bucket, which the safety check
            // accepts before anything is deleted.
            Assert.True(pub.OrphanPruneLooksSafe(files.Count, files.Count + orphans.Count, out _));
            Assert.True((await pub.DeleteOrphansAsync(orphans, null, _ct)).Ok);
            var second = new[] { "Paz/a.paz", "Resource.ini", "ads/new.loc", "bin64/game.exe" };
            Assert.Equal(second, ManifestPaths());
            Assert.Equal(second, BucketFiles());
            Assert.Equal("alpha, second cut", File.ReadAllText(Path.Combine(_tmp, "bucket", "Paz", "a.paz")));
        }

        /// <summary>Collects reports on the reporting thread, unlike Progress&lt;T&gt;.</summary>
        private sealed class Reports : IProgress<ClientPublisher.Progress>
        {
            private readonly List<ClientPublisher.Progress> _into;
            public Reports(List<ClientPublisher.Progress> into) { _into = into; }
            /// <summary>
            /// Report can be called from sync's worker threads, so adds are locked to keep the list
            /// consistent.
            /// </summary>
            public void Report(ClientPublisher.Progress p) { lock (_into) _into.Add(p); }
        }

        /// <summary>The download host: serves the drop folder under /dl/ on a free loopback port.</summary>
        private static HttpListener ServeDrop(string drop, out string prefix)
        {
            // Binding port 0 lets the system choose a free port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = "http://127.0.0.1:" + port + "/dl/";
            var host = new HttpListener();
            host.Prefixes.Add(prefix);
            host.Start();
            Task.Run(async () =>
            {
                while (host.IsListening)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once the listener is stopped, which ends this loop.
                    try { c = await host.GetContextAsync(); } catch { return; }
                    string file = Path.Combine(drop, Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring("/dl/".Length)));
                    if (File.Exists(file)) { byte[] b = File.ReadAllBytes(file); c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
            return host;
        }

        [Fact]
        public async Task PublishLauncherBundleAsTheUpdaterChecksIt()
        {
            var cfg = LoadSettings();
            string drop = cfg.ManifestDropPath;
            // A launcher build: the exe (this assembly), its .config, its libraries and an unrelated one.
            string build = Path.Combine(_tmp, "build");
            Directory.CreateDirectory(build);
            string exe = Path.Combine(build, "Quavilia.exe");
            File.Copy(Path.Combine(Root, "Quavilia.exe"), exe);
            Write(build, "Quavilia.exe.config", "<configuration />");
            // xunit.core.dll is the unrelated library: the installed launcher must not receive it.
            foreach (string dll in new[] { "Newtonsoft.Json.dll", "INIFileParser.dll", "xunit.core.dll" })
                File.Copy(Path.Combine(Root, dll), Path.Combine(build, dll));

            using (var host = ServeDrop(drop, out string prefix))
            {
                // An earlier info file with an older version. Its icon_base must survive the
                // commit untouched.
                File.WriteAllText(Path.Combine(drop, LauncherPublisher.InfoFileName),
                    new JObject { ["launcher_version"] = "0.0.0.1", ["launcher_url"] = prefix + "old.exe?v=0.0.0.1", ["icon_base"] = "kept" }.ToString());

                // The version in the old info file differs from this build's, so Prepare does not
                // report it unchanged.
                var plan = LauncherPublisher.Prepare(cfg, exe);
                Assert.False(plan.VersionUnchanged);
                await LauncherPublisher.StageAsync(plan, _ct);
                // The new info is committed only after the staged files report Ready over HTTP
                // within 30 seconds.
                Assert.Equal(LauncherPublisher.Readiness.Ready,
                    await LauncherPublisher.WaitForServableAsync(plan, null, TimeSpan.FromSeconds(30), _ct));
                LauncherPublisher.CommitInfo(plan);

                // What the self-updater does: read GetLauncherInfo.json, fetch and hash-check the
                // bundle and the bare exe, then install the bundle over an older launcher.
                var info = Newton.LauncherInfo.FromJson(File.ReadAllText(Path.Combine(drop, LauncherPublisher.InfoFileName)));
                // The published version is the assembly version of the exe that was copied in.
                Assert.Equal(typeof(LauncherPublisher).Assembly.GetName().Version.ToString(), info.LauncherVersion);
                Assert.Equal("kept", info.IconBase);
                string bundle = Path.Combine(_tmp, "got", LauncherPublisher.BundleName);
                await SelfUpdater.FetchVerifiedAsync(info.BundleUrl, info.BundleSha256, bundle, null);
                Assert.Equal(info.BundleSize, new FileInfo(bundle).Length);
                await SelfUpdater.FetchVerifiedAsync(info.LauncherUrl, info.LauncherSha256, Path.Combine(_tmp, "got", "launcher.exe"), null);
                string refused = Path.Combine(_tmp, "got", "refused.zip");
                // A digest that does not match must make the fetch throw SelfUpdateException.
                await Assert.ThrowsAsync<SelfUpdateException>(() => SelfUpdater.FetchVerifiedAsync(info.BundleUrl, new string('0', 64), refused, null));
                // A refused download must leave no file at its target path.
                Assert.False(File.Exists(refused));

                string installed = Path.Combine(_tmp, "installed", LauncherPublisher.StableExeName);
                Write(_tmp, "installed/" + LauncherPublisher.StableExeName, "older launcher");
                using (var zip = new ZipArchive(File.OpenRead(bundle)))
                    Assert.All(zip.Entries, e => Assert.Equal(e.Name, e.FullName));
                // The swap puts the new exe at the stable name and keeps the old one as
                // .pre-update. The .config lands as the stable exe's .config, the libraries sit
                // beside it, and xunit.core.dll stays out.
                SelfUpdater.SwapBundle(bundle, installed);
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(installed));
                Assert.Equal("older launcher", File.ReadAllText(installed + ".pre-update"));
                foreach (string f in new[] { "Quavilia.exe.config", "Newtonsoft.Json.dll", "INIFileParser.dll" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(build, f)),
                        File.ReadAllBytes(f.EndsWith(".config") ? installed + ".config" : Path.Combine(_tmp, "installed", f)));
                Assert.False(File.Exists(Path.Combine(_tmp, "installed", "xunit.core.dll")));
                // Stopping the listener makes the pending GetContextAsync throw, so the serving
                // task returns.
                host.Stop();
            }
        }

        [Fact]
        public async Task PushGameModuleThenReadItBack()
        {
            byte[] dll = Encoding.ASCII.GetBytes("MZ game module " + Guid.NewGuid());
            string sha = GameModule.Sha256Hex(dll);

            await StandIn.NewSignedInUserAsync();
            // A signed-in player is refused with this exact error. The second argument is true
            // here as well, so only the account differs from the admin's push below.
            var refused = await ApiHandler.AdminPushGameModuleAsync(dll, true, "not an admin");
            Assert.False(refused.Ok);
            Assert.Equal("Only admins can manage the game module.", refused.Error);

            await StandIn.SignInAdminAsync();
            var pushed = await ApiHandler.AdminPushGameModuleAsync(dll, true, "built today");
            Assert.True(pushed.Ok, pushed.Error);
            // A module the server has never stored is not reused, and its recorded SHA-256 matches
            // the one computed locally.
            Assert.False(pushed.Reused);
            Assert.Equal(sha, pushed.Dll.Sha256);

            // The view shows the pushed build as active with its size and note, and the history
            // contains it too.
            var view = await ApiHandler.AdminGameModuleInfoAsync(true);
            Assert.Equal(sha, view.Active.Sha256);
            Assert.Equal(dll.Length, view.Active.SizeBytes);
            Assert.Equal("built today", view.Active.Note);
            Assert.Contains(view.History, h => h.Sha256 == sha);

            // The same build again is re-activated, not stored twice (PLAY's fetch is PlayTests').
            Assert.True((await ApiHandler.AdminPushGameModuleAsync(dll, true, null)).Reused);
        }
    }
}
