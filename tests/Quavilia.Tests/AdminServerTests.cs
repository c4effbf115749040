/*
 * Drives the admin panel's server calls end to end through ApiHandler, switching identity with
 * StandIn between the admin and ordinary accounts as each step needs. Every switch replaces the
 * one shared Session, so the order of sign-ins decides whose view each read sees. Several settings
 * are server-wide (whitelist mode, the game login lock, port gate enforcing), so the tests turn
 * them back off in finally blocks or at the end and do not leave the next test a changed server.
 * Assertions that could see other tests' players or rows use ranges and "contains" checks, not
 * exact counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>The admin panel's server group: maintenance and banner, whitelist and the game login lock, server commands, the patch close, the port gate.</summary>
    public class AdminServerTests
    {
        [Fact]
        public async Task MaintenanceAndHeroBannerReachEveryLauncher()
        {
            await StandIn.SignInAdminAsync();
            // Turns maintenance on with a message and sets the launcher's hero banner. Both must
            // succeed before any reader is checked.
            Assert.True((await ApiHandler.AdminSetMaintenanceAsync(true, "Back at 18:00.")).Success);
            Assert.True((await ApiHandler.AdminSetHeroAsync("NEW", "Winter event", "Snow everywhere.")).Success);

            // Maintenance is read signed out here, which shows the maintenance call needs no
            // session, while the hero banner is read by a fresh signed-in user.
            Session.Current.SignOut();
            var m = await ApiHandler.GetMaintenanceAsync();
            Assert.True(m.Enabled);
            Assert.Equal("Back at 18:00.", m.Message);
            await StandIn.NewSignedInUserAsync();
            var hero = await ApiHandler.GetHeroAsync();
            // Comparing tuples checks all three banner fields in one assertion and shows every
            // mismatch at once.
            Assert.Equal(("NEW", "Winter event", "Snow everywhere."), (hero.Pill, hero.Title, hero.Body));

            await StandIn.SignInAdminAsync();
            // Turning maintenance off passes a null message, and the next public read must report
            // it disabled.
            Assert.True((await ApiHandler.AdminSetMaintenanceAsync(false, null)).Success);
            Assert.False((await ApiHandler.GetMaintenanceAsync()).Enabled);
        }

        [Fact]
        public async Task WhitelistCheckReportsTheMode()
        {
            await StandIn.SignInAdminAsync();
            // Before whitelist mode is enabled, the check lists a line starting "Whitelist mode is
            // off", so this also assumes no other test left it on.
            Assert.Contains((await ApiHandler.AdminWhitelistCheckAsync()).Checks, c => c.Text.StartsWith("Whitelist mode is off"));
            Assert.True((await ApiHandler.AdminSetWhitelistModeAsync(true, "Closed beta.")).Success);
            try
            {
                var check = await ApiHandler.AdminWhitelistCheckAsync();
                // Once the mode is on, the first check reports it as "ok". A separate warning
                // names the /GameFileList.json path.
                Assert.Equal("ok", check.Checks[0].State);
                Assert.Contains(check.Checks, c => c.State == "warning" && c.Text.Contains("/GameFileList.json"));
            }
            finally
            {
                // Runs even when an assertion fails, because whitelist mode would otherwise stay
                // on for every later test.
                await ApiHandler.AdminSetWhitelistModeAsync(false, null);
            }
        }

        [Fact]
        public async Task GameLoginLockHoldsAGameIdUntilItsOwnerPlays()
        {
            string playing = await StandIn.RegisterAsync();
            // The first account gets a game id through LinkAsync and a character for it. The final
            // true is what later makes it count as in game.
            await Game.CharacterAsync(await Game.LinkAsync(playing), "Lock" + playing, 10, true);
            string idle = await StandIn.NewSignedInUserAsync();
            await Game.LinkAsync(idle);
            await StandIn.SignInAdminAsync();
            // The lock needs a known hash before it is enabled. The admin sees this through
            // HashKnown.
            Assert.True((await ApiHandler.AdminGetGameLoginLockAsync()).HashKnown);

            Assert.True((await ApiHandler.AdminSetGameLoginLockAsync(true)).Success);
            try
            {
                var state = await ApiHandler.AdminGetGameLoginLockAsync();
                Assert.True(state.Enabled);
                // Other tests' players may be in game too; each in game keeps the shared password.
                Assert.InRange(state.OnlineRows, 1, state.ValidRows);
                // Every valid row that is not in game is locked. For example, 5 valid rows with 2
                // in game give 3 locked rows.
                Assert.Equal(state.ValidRows - state.OnlineRows, state.LockedRows);
                Assert.Contains(state.Checks, c => c.State == "warning" && c.Text.Contains("until their next PLAY"));
                // Enabling the lock opens nothing on its own, so no game id is armed until an
                // owner presses PLAY.
                Assert.Equal(0, state.ArmedNow);
                // The idle game id is held until its owner's PLAY opens it.
                await StandIn.SignInAsync(idle);
                // The idle owner's OpenGamePortAsync stands for PLAY. It arms exactly that
                // account's held game id, which the admin then reads as ArmedNow 1.
                Assert.True((await ApiHandler.OpenGamePortAsync()).Success);
                await StandIn.SignInAdminAsync();
                Assert.Equal(1, (await ApiHandler.AdminGetGameLoginLockAsync()).ArmedNow);
            }
            finally
            {
                // Signs the admin back in first, since the try block may have failed while the
                // idle user was signed in, and only the admin can unlock.
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetGameLoginLockAsync(false);
            }
            Assert.False((await ApiHandler.AdminGetGameLoginLockAsync()).Enabled);
        }

        [Fact]
        public async Task CommandLookupFindsFamiliesInGameFirst()
        {
            string idle = await StandIn.RegisterAsync();
            long idleNo = await Game.LinkAsync(idle);
            string playing = await StandIn.RegisterAsync();
            long playingNo = await Game.LinkAsync(playing);
            await Game.CharacterAsync(playingNo, "Cmd" + playing, 10, true);
            await StandIn.SignInAdminAsync();

            // Drops the first three characters of the user id. The remaining fragment must still
            // match exactly one family, whose Value is its game number and whose Label is the user
            // id.
            var hit = Assert.Single(await ApiHandler.AdminServerCommandLookupAsync("family", idle.Substring(3)));
            Assert.Equal((idleNo.ToString(), idle), (hit.Value, hit.Label));
            // Other tests' players may be in game too: the rows in game come first, this one among them.
            var inGame = (await ApiHandler.AdminServerCommandLookupAsync("family", "u")).TakeWhile(r => r.Detail.EndsWith("in game"));
            Assert.Contains(inGame, r => (r.Value, r.Label) == (playingNo.ToString(), playing));
        }

        [Fact]
        public async Task ServerCommandsQueuedAndCancelled()
        {
            await StandIn.SignInAdminAsync();
            // Queues a one-off notice to run now: no reserve time, no interval and no end.
            var notice = await ApiHandler.AdminQueueServerCommandAsync("/notify 0 0 0 -1 0 Restart soon 0", null, 0, null, false);
            Assert.True(notice.Success, notice.Message);
            var at = DateTime.UtcNow.AddHours(1);
            // Queues a command an hour ahead that repeats every 60 minutes and stops a day after
            // it first runs.
            var repeating = await ApiHandler.AdminQueueServerCommandAsync("/kickByUserNo 100001", at, 60, at.AddDays(1), false);
            Assert.True(repeating.Success, repeating.Message);
            // The catalog read below marks stopServer as NeedConfirm. Queued here with the last
            // argument false, it is refused.
            Assert.False((await ApiHandler.AdminQueueServerCommandAsync("/stopServer", null, 0, null, false)).Success);
            // An unknown command is refused even with the last argument true.
            Assert.False((await ApiHandler.AdminQueueServerCommandAsync("/noSuchCommand", null, 0, null, true)).Success);

            var q = await ApiHandler.AdminServerCommandsAsync(100);
            Assert.Contains(q.Catalog, c => c.Name == "stopServer" && c.NeedConfirm);
            var row = Assert.Single(q.Rows, r => r.CommandNo == repeating.CommandNo);
            // Status 0 is the state a newly queued command holds, here matched together with the
            // interval and the exact command text.
            Assert.Equal((0, 60L, "/kickByUserNo 100001"), (row.Status, row.IntervalMinutes, row.Command));
            // The reserve time comes back within a second of the requested one. The server's time
            // may lose sub-second precision or come back in local time, hence ToUniversalTime and
            // the ±1 s window.
            Assert.InRange(row.ReserveUtc.Value.ToUniversalTime(), at.AddSeconds(-1), at.AddSeconds(1));

            Assert.True((await ApiHandler.AdminCancelServerCommandAsync(repeating.CommandNo.Value)).Success);
            // Cancelling the same command twice fails the second time, so a cancel only acts on a
            // still-pending row.
            Assert.False((await ApiHandler.AdminCancelServerCommandAsync(repeating.CommandNo.Value)).Success);
            q = await ApiHandler.AdminServerCommandsAsync(100);
            Assert.DoesNotContain(q.Rows, r => r.CommandNo == repeating.CommandNo);
            // Cancelling one row leaves the other queued row in place.
            Assert.Contains(q.Rows, r => r.CommandNo == notice.CommandNo);
        }

        [Fact]
        public async Task PatchCloseCountsKicksAndOpens()
        {
            await StandIn.NewSignedInUserAsync();
            // A fresh user opens the game port, so one player is there to be kicked when the patch
            // closes.
            Assert.True((await ApiHandler.OpenGamePortAsync()).Success);
            await StandIn.SignInAdminAsync();

            Assert.True((await ApiHandler.AdminPatchStartAsync(10, "Patch in 10 minutes.", false, false, true)).Success);
            // Only one patch close can run at a time. A second start while counting is refused.
            Assert.False((await ApiHandler.AdminPatchStartAsync(5, "again", false, false, false)).Success);
            var s = await ApiHandler.AdminPatchStateAsync();
            Assert.Equal("counting", s.Phase);
            // While counting, the patch state shows maintenance on, and the public maintenance
            // read agrees.
            Assert.True(s.MaintenanceOn);
            Assert.True((await ApiHandler.GetMaintenanceAsync()).Enabled);

            // "kick-now" skips the rest of the countdown and moves the phase from counting to
            // closed.
            Assert.True((await ApiHandler.AdminPatchStepAsync("kick-now")).Success);
            s = await ApiHandler.AdminPatchStateAsync();
            Assert.Equal("closed", s.Phase);
            // The one player who opened the port is counted as kicked, and the port gate is left
            // with no grants.
            Assert.Equal(1, s.Kicked);
            Assert.Empty(await ApiHandler.AdminPortGateGrantsAsync());
            // Once closed, a patch can't be cancelled; only "open" ends it.
            Assert.False((await ApiHandler.AdminPatchStepAsync("cancel")).Success);

            // Opening ends the patch and turns maintenance back off.
            Assert.True((await ApiHandler.AdminPatchStepAsync("open")).Success);
            Assert.False((await ApiHandler.AdminPatchStateAsync()).Active);
            Assert.False((await ApiHandler.GetMaintenanceAsync()).Enabled);

            Assert.True((await ApiHandler.AdminPatchStartAsync(10, "Patch", false, false, false)).Success);
            // A patch still counting can be cancelled, which returns the phase to idle.
            Assert.True((await ApiHandler.AdminPatchStepAsync("cancel")).Success);
            Assert.Equal("idle", (await ApiHandler.AdminPatchStateAsync()).Phase);
        }

        [Fact]
        public async Task PortGateGrantRevoked()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            // The grant's address is what OpenGamePortAsync returns as Ip, compared below with the
            // admin's view.
            var open = await ApiHandler.OpenGamePortAsync();
            Assert.True(open.Success);
            await StandIn.SignInAdminAsync();

            // Other tests' users may hold grants too, so the grant is picked out by this user's
            // name.
            var grant = Assert.Single(await ApiHandler.AdminPortGateGrantsAsync(), g => g.Username == userId);
            Assert.Equal(open.Ip, grant.IpAddress);
            Assert.True((await ApiHandler.AdminPortGateStatusAsync()).LiveAddresses >= 1);
            Assert.True((await ApiHandler.AdminPortGateSetEnforcingAsync(true)).Success);
            Assert.True((await ApiHandler.AdminPortGateStatusAsync()).Enforcing);
            // Enforcing is switched back off right away without asserting the result, so a failure
            // later in this test does not leave the gate enforcing.
            await ApiHandler.AdminPortGateSetEnforcingAsync(false);

            Assert.True((await ApiHandler.AdminPortGateRevokeAsync(grant.IpAddress)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminPortGateGrantsAsync(), g => g.Username == userId);
            // Revoking an address that no longer has a grant fails.
            Assert.False((await ApiHandler.AdminPortGateRevokeAsync(grant.IpAddress)).Success);
        }
    }
}
