/*
 * Checks what the launcher does for PLAY against the server: it installs the game module at
 * GameModule.InstalledPath and fetches the seal key. PushModuleAsync is the shared setup. It signs
 * in the admin, pushes module bytes no earlier push has used, then signs in a new player, so each
 * later InstallForLaunchAsync runs as a player unless the test signs the admin back in.
 * InstallForLaunchAsync returns null on success and a message on failure, and the tests read the
 * installed file back to see which module landed. Server switches and files a test changes are
 * undone in finally blocks, because other tests use the same server and install path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// What PLAY asks of the server and puts on disk before the game starts, as the Launcher calls
    /// it: the game module in bin64 and the seal key. The port gate and the launch-issue report
    /// are the admin tests' (AdminServerTests, AdminPlayersTests, AdminLogsTests).
    /// </summary>
    public class PlayTests
    {
        /// <summary>
        /// Reads the whole module as it sits in bin64, so a test can compare it byte for byte with
        /// what was pushed.
        /// </summary>
        private static byte[] Installed() => File.ReadAllBytes(GameModule.InstalledPath);

        /// <summary>An admin pushes a new live module; a new player is signed in afterwards.</summary>
        private static async Task<byte[]> PushModuleAsync()
        {
            // The Guid makes these bytes, and so their hash, differ from every earlier push, so
            // each call really changes the live module.
            byte[] dll = Encoding.ASCII.GetBytes("MZ game module " + Guid.NewGuid());
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminPushGameModuleAsync(dll, false, null)).Ok);
            // Signing in a fresh player afterwards makes the next install take the server's module
            // and not the admin's dev build.
            await StandIn.NewSignedInUserAsync();
            return dll;
        }

        [Fact]
        public async Task TheGameModuleIsPutInPlaceAndLeftAloneWhenIdentical()
        {
            // Without an old file in place, the first install must write the module rather than
            // find one already there.
            if (File.Exists(GameModule.InstalledPath)) File.Delete(GameModule.InstalledPath);
            byte[] first = await PushModuleAsync();
            Assert.Null(await GameModule.InstallForLaunchAsync(false));
            Assert.Equal(first, Installed());

            // An identical module must not be rewritten. Back-dating the file and finding the same
            // timestamp after the next install proves nothing touched it.
            var stamp = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(GameModule.InstalledPath, stamp);
            Assert.Null(await GameModule.InstallForLaunchAsync(false));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(GameModule.InstalledPath));

            // A newer push has a different hash, so the next install replaces the file with the
            // new bytes.
            byte[] second = await PushModuleAsync();
            Assert.Null(await GameModule.InstallForLaunchAsync(false));
            Assert.Equal(second, Installed());
        }

        [Fact]
        public async Task AModuleThatDoesntMatchTheServersHashIsRefusedAndTheOneInPlaceKept()
        {
            await PushModuleAsync();
            Assert.Null(await GameModule.InstallForLaunchAsync(false));
            byte[] before = Installed();

            await PushModuleAsync();
            // This switch makes the server damage the download. The finally turns it off again, or
            // every later install would fail.
            await StandIn.PostAsync("/_standin/gamemodule/damage?on=true");
            try
            {
                // The damaged bytes fail the hash check, so the install returns this message and
                // keeps the module from the first push.
                Assert.Equal("Couldn't get the game module: the download was damaged.", await GameModule.InstallForLaunchAsync(false));
                Assert.Equal(before, Installed());
            }
            finally { await StandIn.PostAsync("/_standin/gamemodule/damage?on=false"); }
        }

        [Fact]
        public async Task AnAdminPlaysTheDevBuildAndAPlayerTheServers()
        {
            byte[] served = await PushModuleAsync();
            // The dev build differs from the served module, so the installed bytes show which of
            // the two was chosen.
            byte[] dev = Encoding.ASCII.GetBytes("MZ dev build " + Guid.NewGuid());
            Directory.CreateDirectory(Path.GetDirectoryName(GameModule.DevPath));
            File.WriteAllBytes(GameModule.DevPath, dev);
            try
            {
                // A player gets the server's module even when a dev build exists at DevPath.
                Assert.Null(await GameModule.InstallForLaunchAsync(false));
                Assert.Equal(served, Installed());

                // After the admin signs in, the same call installs the dev build in its place.
                await StandIn.SignInAdminAsync();
                Assert.Null(await GameModule.InstallForLaunchAsync(false));
                Assert.Equal(dev, Installed());
            }
            finally { File.Delete(GameModule.DevPath); }
        }

        [Fact]
        public async Task TheSealKeyIsFetchedAndRefusedToAPlayerTheWhitelistKeepsOut()
        {
            await StandIn.NewSignedInUserAsync();
            byte[] key = await ApiHandler.FetchSealKeyAsync();
            // The key is 48 bytes long, and a second fetch in the same session returns the same
            // key.
            Assert.Equal(48, key.Length);
            Assert.Equal(key, await ApiHandler.FetchSealKeyAsync());

            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminSetWhitelistModeAsync(true, "Invite only this week.")).Success);
            try
            {
                // A player signed in after the switch hits the whitelist. The fetch throws with
                // the Whitelist code and carries the admin's message as its Message.
                await StandIn.NewSignedInUserAsync();
                var locked = await Assert.ThrowsAsync<PlayLockedException>(() => ApiHandler.FetchSealKeyAsync());
                Assert.Equal((AccessCodes.Whitelist, "Invite only this week."), (locked.Code, locked.Message));
            }
            finally
            {
                // The current session is the locked-out player, so the admin must sign in again to
                // turn the whitelist off.
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetWhitelistModeAsync(false, null);
            }
        }
    }
}
