/*
 * Drives Downloader end to end against StandIn's file host. Each test signs in a fresh user and
 * builds a plan of pending files, with BuildPlanAsync or with BuildPlanWithHashAsync, which
 * rehashes everything. It then runs DownloadAllFastAsync and checks three things: the files on
 * disk, FileStateCache, and the calls a RecordingView saw. Every instance shares one base
 * directory, so the constructor and Dispose reset it around each test. Tests that switch a host
 * fault or lock on switch it off again in finally, so later tests see healthy files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// The game files and the launcher's own update, against the stand-in's file host. The
    /// Downloader works in the test's own base directory, as it does beside the launcher; each test
    /// clears the client's parts there before and after.
    /// </summary>
    public class GameFilesTests : IDisposable
    {
        /// <summary>
        /// Downloader works against this same directory, so Local can find what it wrote and the
        /// tests can plant files where it will look.
        /// </summary>
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>What the launcher's window would be told, in order.</summary>
        private sealed class RecordingView : IDownloadView, IProgress<string>
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// -1 marks that UpdateProgress was never called; the first test expects it to end at
            /// 100.
            /// </summary>
            public double LastPercent = -1;

            public void Status(string text) => Add("Status " + text);
            public void EnterPreparingState() => Add("Preparing");
            public void EnterDownloadingState() => Add("Downloading");
            /// <summary>
            /// Progress ticks are kept out of Calls, so the exact call sequence asserted in the
            /// first test does not depend on how many ticks were reported; only the last percent is
            /// kept, under the same lock as Add.
            /// </summary>
            public void UpdateProgress(double percent, string fileName, string downloaded, string total, string speed) { lock (Calls) LastPercent = percent; }
            public void EnterCompletedState() => Add("Completed");
            public void EnterFailedState(int failed, int attempted, string firstError) => Add($"Failed {failed}/{attempted} {firstError}");
            /// <summary>
            /// Runs the action at once on the calling thread and under the lock, so work meant for
            /// the window lands in order with the recorded calls.
            /// </summary>
            public void Dispatch(Action action) { lock (Calls) action(); }
            /// <summary>
            /// As IProgress&lt;string&gt; the same object can be handed to the plan builders, which
            /// is how "Progress Getting the file list…" and "Progress Checking files 6/6" reach
            /// Calls.
            /// </summary>
            public void Report(string value) => Add("Progress " + value);
            private void Add(string call) { lock (Calls) Calls.Add(call); }
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the client is
        /// cleared around every test, pass or fail.
        /// </summary>
        public GameFilesTests() => StandIn.ClearClient();

        public void Dispose() => StandIn.ClearClient();

        /// <summary>
        /// Where the Downloader keeps a manifest entry on disk, derived from its URL.
        /// </summary>
        private static string Local(Newton.GameFile f) => Path.Combine(Root, Downloader.LocalPath(f.Url));

        [Fact]
        public async Task UpdateFetchesMissingAndChangedFilesAndLeavesTheRest()
        {
            await StandIn.NewSignedInUserAsync();
            var files = await ApiHandler.GetGameFilesAsync();

            // The meta file is written with the host's own bytes and an old timestamp; if the
            // quick check accepts it, the stamp survives the run unchanged, as checked further
            // down.
            var same = files.Single(f => f.Name == "pad00000.meta");
            Directory.CreateDirectory(Path.GetDirectoryName(Local(same)));
            File.WriteAllBytes(Local(same), await StandIn.Http.GetByteArrayAsync(same.Url));
            var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Local(same), stamp);
            // Present but with the wrong content, so the plan must fetch it again.
            var changed = files.Single(f => f.Name == "client.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(Local(changed)));
            File.WriteAllText(Local(changed), "an older build");
            string resourceIni = Path.Combine(Root, "Resource.ini"), retired = Path.Combine(Root, "bin64", "CryPresence.dll");
            File.WriteAllText(resourceIni, "the player's own options");
            // bin64 exists here only because the client.bin step above created it; the player's
            // Resource.ini must survive the run and CryPresence.dll must be gone after it.
            File.WriteAllText(retired, "retired");

            var view = new RecordingView();
            var downloader = new Downloader(view);
            await downloader.BuildPlanAsync(view);
            // Everything but two entries is pending: the matching meta file and the Resource.ini
            // already present.
            Assert.Equal(files.Count - 2, downloader.PendingFiles);
            Assert.True(await downloader.DownloadAllFastAsync(3));

            foreach (var f in files.Where(f => f.Name != "Resource.ini"))
                Assert.Equal(f.Hash, FileStateCache.ComputeMd5(Local(f)));
            var info = new FileInfo(Local(changed));
            // The freshly downloaded file is in the cache as verified, keyed by full path, length
            // and write time.
            Assert.True(FileStateCache.Lookup(info.FullName, info.Length, info.LastWriteTimeUtc).Verified);
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(Local(same)));
            Assert.Equal("the player's own options", File.ReadAllText(resourceIni));
            Assert.False(File.Exists(retired));
            // Exactly these calls in this order: the plan reports through the view's progress
            // side, and no Status or failure call is made.
            Assert.Equal(new[] { "Preparing", "Progress Getting the file list…", "Downloading", "Completed" }, view.Calls);
            Assert.Equal(100, view.LastPercent, 3);
        }

        [Fact]
        public async Task RepairFindsACorruptedFileTheQuickCheckTrusts()
        {
            await StandIn.NewSignedInUserAsync();
            var downloader = new Downloader(new RecordingView());
            await downloader.BuildPlanAsync(null);
            Assert.True(await downloader.DownloadAllFastAsync(4));

            var paz = (await ApiHandler.GetGameFilesAsync()).Single(f => f.Name == "PAD00001.PAZ");
            byte[] bytes = File.ReadAllBytes(Local(paz));
            // Flips every bit of one byte, so the content changes but the length stays the same.
            bytes[100] ^= 0xFF;
            File.WriteAllBytes(Local(paz), bytes);

            // The quick plan still finds nothing to fetch.
            await downloader.BuildPlanAsync(null);
            Assert.Equal(0, downloader.PendingFiles);
            var view = new RecordingView();
            downloader = new Downloader(view);
            // A fresh Downloader whose hashing plan reads every file, finding the one changed
            // file; the progress text shows all six manifest files were checked.
            await downloader.BuildPlanWithHashAsync(view);
            Assert.Equal(1, downloader.PendingFiles);
            Assert.Contains("Progress Checking files 6/6", view.Calls);
            Assert.True(await downloader.DownloadAllFastAsync(4));
            // The repaired file matches its manifest hash again.
            Assert.Equal(paz.Hash, FileStateCache.ComputeMd5(Local(paz)));
        }

        [Fact]
        public async Task BossAlertsNameTheTimetablesBossesFromTheDownloadedLocFile()
        {
            await StandIn.NewSignedInUserAsync();
            var downloader = new Downloader(new RecordingView());
            await downloader.BuildPlanAsync(null);
            Assert.True(await downloader.DownloadAllFastAsync(4));

            // BossAlertsWindow lists only the bosses whose names the client's loc file holds.
            await BossNames.EnsureLoadedAsync();
            var bosses = (await ApiHandler.GetBossScheduleAsync()).Select(r => r.BossCharacterKey).Distinct().ToList();
            Assert.NotEmpty(bosses);
            // The message argument shows the looked-up name when a key fails the check.
            Assert.All(bosses, key => Assert.True(BossNames.IsLikelyRealBoss(key), BossNames.LookupFull(key)));
        }

        [Fact]
        public async Task AFileThatDoesNotMatchItsHashFailsTheRun()
        {
            await StandIn.NewSignedInUserAsync();
            // From here the host serves client.bin with content that does not match its hash,
            // until finally switches it back.
            await StandIn.PostAsync("/_standin/files/damage?path=bin64/client.bin&on=true");
            try
            {
                var view = new RecordingView();
                var downloader = new Downloader(view);
                await downloader.BuildPlanAsync(null);
                // Counted before the run so the failure message can be compared with it.
                int attempted = downloader.PendingFiles;
                Assert.False(await downloader.DownloadAllFastAsync(2));

                // The last recorded call is the failure, counting one bad file out of the plan and
                // naming client.bin first in its error.
                Assert.StartsWith($"Failed 1/{attempted} client.bin:", view.Calls.Last());
                string bin64 = Path.Combine(Root, "bin64");
                // bin64 must still exist (GetFiles would throw otherwise) yet hold no file after
                // the failed run.
                Assert.Empty(Directory.GetFiles(bin64));
            }
            finally { await StandIn.PostAsync("/_standin/files/damage?path=bin64/client.bin&on=false"); }
        }

        [Fact]
        public async Task AnUnreachableManifestIsReportedNotGuessed()
        {
            await StandIn.NewSignedInUserAsync();
            await StandIn.PostAsync("/_standin/files/offline?on=true");
            try
            {
                var view = new RecordingView();
                // With the manifest unreachable, BuildPlanAsync throws instead of returning a
                // plan.
                await Assert.ThrowsAsync<ManifestUnavailableException>(() => new Downloader(view).BuildPlanAsync(view));
            }
            finally { await StandIn.PostAsync("/_standin/files/offline?on=false"); }
        }

        [Fact]
        public async Task ALockedManifestNamesItsAccessCode()
        {
            await StandIn.SignInAdminAsync();
            // Only staff switch whitelist mode, so the admin signs in both here and in finally;
            // the player signed in between gets DownloadLockedException carrying the mode's code
            // and the admin's message.
            Assert.True((await ApiHandler.AdminSetWhitelistModeAsync(true, "Invite only for now.")).Success);
            try
            {
                await StandIn.NewSignedInUserAsync();
                var locked = await Assert.ThrowsAsync<DownloadLockedException>(() => new Downloader(new RecordingView()).BuildPlanAsync(null));
                Assert.Equal("whitelist", locked.Code);
                Assert.Equal("Invite only for now.", locked.Message);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetWhitelistModeAsync(false, null);
            }
        }
    }
}
