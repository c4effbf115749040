/*
 * Exercises the admin panel's player-management calls through ApiHandler, as the panel makes them,
 * with StandIn swapping between test accounts and the admin. Game-side state such as linked game
 * accounts, characters, chat mutes and wallets is set up through Game before the admin acts on it.
 * CaptureSession keeps a player's token so that a test can put it back after a ban or kick and
 * show that the server no longer accepts it. Whitelist mode and the staff ladder are shared by
 * every account, so those tests put them back in finally blocks; other tests depend on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>The admin panel's player jobs, through ApiHandler as the panel calls it.</summary>
    public class AdminPlayersTests
    {
        [Fact]
        public async Task NonAdminIsRefused()
        {
            // The new account is signed in and is not an admin.
            await StandIn.NewSignedInUserAsync();
            // A refused admin list returns null and does not throw, and DescribeRecentFailure then
            // gives the text for that refusal.
            Assert.Null(await ApiHandler.AdminListUsersAsync());
            Assert.Equal("You can't do that.", ApiHandler.DescribeRecentFailure());
            Assert.False((await ApiHandler.AdminSetMaintenanceAsync(true, "no")).Success);

            // After signing out, the same call fails with a different message, which tells "not
            // allowed" apart from "not signed in".
            Session.Current.SignOut();
            Assert.Null(await ApiHandler.AdminListUsersAsync());
            Assert.Equal("Your session expired. Sign in again.", ApiHandler.DescribeRecentFailure());
        }

        [Fact]
        public async Task ListAndSearchUsers()
        {
            string a = await StandIn.RegisterAsync(), b = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();

            // A null query lists everyone, paged here as 100 rows from offset 0.
            var all = await ApiHandler.AdminListUsersAsync(null, 100, 0);
            Assert.Contains(all, u => u.UserId == a);
            Assert.Contains(all, u => u.UserId == b);
            var found = await ApiHandler.AdminListUsersAsync(a, 25, 0);
            Assert.Equal(a, Assert.Single(found).UserId);
            // The search also matches an account id given as its string form.
            Assert.Equal(a, Assert.Single(await ApiHandler.AdminListUsersAsync(found[0].AccountId.ToString())).UserId);
            Assert.Equal(b, Assert.Single(await ApiHandler.AdminListUsersAsync(b + "@example.test")).UserId);

            // The chat log's "Open profile" searches by the game account number.
            long userNo = await Game.LinkAsync(a);
            // The number may match other rows too, so the row is picked by GameUserNo and not
            // expected to be the only result.
            Assert.Equal(a, (await ApiHandler.AdminListUsersAsync(userNo.ToString(), 25)).Single(u => u.GameUserNo == userNo).UserId);
        }

        [Fact]
        public async Task UserDetail()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            await StandIn.SignInAdminAsync();

            // Detail is looked up by account id, which Accounts.IdAsync resolves from the login.
            var d = await ApiHandler.AdminGetUserAsync(await Accounts.IdAsync(userId));
            Assert.Equal(userId, d.UserId);
            Assert.Equal(userId + "@example.test", d.Email);
            Assert.False(d.Locked);
            Assert.NotNull(d.LastLoginAt);
            // The account was signed in from this machine, so the last known IP is the loopback
            // address.
            Assert.Equal("127.0.0.1", d.LastKnownIp);
            // An unknown account id gives null and not an error.
            Assert.Null(await ApiHandler.AdminGetUserAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task BanForADurationThenUnban()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            // Keeps the player's token before the admin sign-in replaces the session.
            var player = CaptureSession();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            // A zero-minute ban is refused.
            Assert.False((await ApiHandler.AdminBanUserAsync(id, 0, "zero", false, false, false)).Success);
            Assert.True((await ApiHandler.AdminBanUserAsync(id, 60, "botting", false, false, false)).Success);
            var d = await ApiHandler.AdminGetUserAsync(id);
            Assert.True(d.Locked);
            Assert.Equal("botting", d.LockReason);
            // The 60-minute ban has to end between 59 and 61 minutes from now, which leaves room
            // for time spent in the call.
            Assert.InRange(d.LockedUntil.Value.ToUniversalTime(), DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            // A new login is refused as locked while the ban lasts.
            Assert.Equal(LoginOutcome.AccountLocked, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
            // With the player's old token back in place, a null balance shows that the ban also
            // ended the existing session.
            player();
            Assert.Null(await ApiHandler.GetBalanceAsync());

            await StandIn.SignInAdminAsync();
            // Unlocking lifts the lock at once, without waiting for the 60 minutes to pass.
            Assert.True((await ApiHandler.AdminUnlockUserAsync(id)).Success);
            Assert.False((await ApiHandler.AdminGetUserAsync(id)).Locked);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
        }

        [Fact]
        public async Task BanWithDeviceBansLocksTheLastDeviceOut()
        {
            string userId = await StandIn.RegisterAsync(), other = await StandIn.RegisterAsync();
            string pc = "HWID-" + Guid.NewGuid().ToString("N"), mac = "MAC-" + pc;
            // The other account signs in with a related HWID plus the MAC, so the MAC is shared
            // between the two accounts.
            Assert.True(await StandIn.SignInFromAsync(other, pc + "-theirs", mac: mac));
            Assert.True(await StandIn.SignInFromAsync(userId, pc));
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            // The last two flags ask for device bans alongside the account ban.
            Assert.True((await ApiHandler.AdminBanUserAsync(id, 60, "ban evasion", false, true, true)).Success);
            var bans = await ApiHandler.AdminListAccountDeviceBansAsync(id);
            // Ordering by Kind puts "hwid" before "mac"; OtherAccounts is 1 for the MAC because
            // the other account used it too, and 0 for the HWID only this account used.
            Assert.Equal(new[] { ("hwid", pc, 0), ("mac", mac, 1) }, bans.OrderBy(b => b.Kind).Select(b => (b.Kind, b.Value, b.OtherAccounts)));
            // The device ban now refuses the other account's sign-in, even though only userId was
            // banned.
            Assert.False(await StandIn.SignInFromAsync(other, pc + "-theirs", mac: mac));

            // Clearing keeps the MAC ban, which matches the other account too; the Bans tab lifts it.
            Assert.True((await ApiHandler.AdminClearAccountDeviceBansAsync(id)).Success);
            var macBan = Assert.Single(await ApiHandler.AdminListAccountDeviceBansAsync(id));
            // The remaining ban keeps the ban reason and the admin who made it, as the Bans tab
            // lists it.
            Assert.Equal(("ban evasion", StandIn.AdminUser), (macBan.Reason, Assert.Single(await ApiHandler.AdminListBansAsync(), b => b.Id == macBan.Id).ByUserId));
            Assert.True((await ApiHandler.AdminRemoveBanAsync(macBan.Id)).Success);
            // A second removal of the same ban fails because it no longer exists.
            Assert.False((await ApiHandler.AdminRemoveBanAsync(macBan.Id)).Success);
            // With the MAC ban gone the other account can sign in again.
            Assert.True(await StandIn.SignInFromAsync(other, pc + "-theirs", mac: mac));
        }

        [Fact]
        public async Task AltsFromTheirSignInDevices()
        {
            string main = await StandIn.RegisterAsync(), alt = await StandIn.RegisterAsync();
            string pc = "HWID-" + Guid.NewGuid().ToString("N"), board = "BOARD-" + pc;
            // The main account signs in on pc with a board id; the alt uses the same pc; the main
            // then moves to a new HWID but keeps the board.
            Assert.True(await StandIn.SignInFromAsync(main, pc, board));
            Assert.True(await StandIn.SignInFromAsync(alt, pc));
            Assert.True(await StandIn.SignInFromAsync(main, pc + "-reinstalled", board));
            await StandIn.SignInAdminAsync();
            Guid mainId = await Accounts.IdAsync(main), altId = await Accounts.IdAsync(alt);

            // Grouping by HWID alone joins the two accounts through pc.
            var group = (await ApiHandler.AdminAltGroupsAsync(new[] { "hwid" }, false)).Groups.Single(g => g.Accounts.Any(a => a.AccountId == mainId));
            Assert.Equal(new[] { altId, mainId }.OrderBy(x => x), group.Accounts.Select(a => a.AccountId).OrderBy(x => x));
            var link = Assert.Single(group.Links);
            // The single link is pc, and only the alt is still on it, since the main has moved
            // off.
            Assert.Equal(("hwid", pc, altId), (link.Kind, link.Value, Assert.Single(link.Current)));

            var view = await ApiHandler.AdminAltsForAccountAsync(mainId);
            Assert.Contains(view.Alts.Single(m => m.Account.AccountId == altId).Matches, x => x.Kind == "hwid" && x.Value == pc);
            // Machines come oldest first, and only the latest one is marked current.
            Assert.Equal(new[] { (pc, false), (pc + "-reinstalled", true) }, view.Machines.Select(m => (m.Hwid, m.Current)));
            var change = Assert.Single(view.Changes);
            // The move to pc-reinstalled is "samepc" because the board stayed the same, and board
            // is the hardware they share.
            Assert.Equal(("samepc", "board"), (change.Kind, Assert.Single(change.SharedHw)));
            Assert.Contains((await ApiHandler.AdminHwidChangesAsync(false, true)).Rows, c => c.Id == change.Id);
            // The older alt list reports the same match by kind and value.
            Assert.Contains(await ApiHandler.AdminListAltsAsync(mainId), a => a.AccountId == altId && a.MatchKind == "hwid" && a.MatchValue == pc);
        }

        [Fact]
        public async Task CharactersAndTitles()
        {
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            // The fifth argument is 2 for character a; character b is written without it.
            await Game.CharacterAsync(userNo, userId + "a", 61, true, 2);
            await Game.CharacterAsync(userNo, userId + "b", 30, true);
            // Writing b a second time replaces the first row, so the list holds one b at level 31,
            // offline.
            await Game.CharacterAsync(userNo, userId + "b", 31, false);
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            var chars = (await ApiHandler.AdminListCharactersAsync(id)).OrderBy(c => c.Name).ToList();
            // Character b reads back last server 1, having been written without a fifth argument.
            Assert.Equal(new[] { (userId + "a", 61, 2, true), (userId + "b", 31, 1, false) }, chars.Select(c => (c.Name, c.Level, c.LastServerNo, c.CurrentlyOnline)));
            // The offline update gives b a logout time.
            Assert.NotNull(chars[1].LastLogoutTime);

            Assert.True((await ApiHandler.AdminAddTitleAsync(id, 12)).Success);
            // Adding a title the account already has is refused.
            Assert.False((await ApiHandler.AdminAddTitleAsync(id, 12)).Success);
        }

        [Fact]
        public async Task MuteAndUnmuteInChat()
        {
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            await StandIn.SignInAdminAsync();

            var muted = await ApiHandler.AdminChatMuteAsync(userNo, 30, "spam");
            // The result's message is passed in so a failure shows the reason.
            Assert.True(muted.Success, muted.Message);
            var state = await ApiHandler.AdminChatMuteStateAsync(userNo);
            Assert.True(state.Muted);
            Assert.Equal("spam", state.Reason);
            // The mute reason also shows up in the account's detail view.
            Assert.Equal("spam", (await ApiHandler.AdminGetUserAsync(await Accounts.IdAsync(userId))).ChatMuteReason);

            Assert.True((await ApiHandler.AdminChatUnmuteAsync(userNo)).Success);
            Assert.False((await ApiHandler.AdminChatMuteStateAsync(userNo)).Muted);
            // Unmuting someone who is not muted fails.
            Assert.False((await ApiHandler.AdminChatUnmuteAsync(userNo)).Success);
        }

        [Fact]
        public async Task KickEndsTheSessionAndClosesTheGamePort()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            // Opening the game port gives the account a grant, which the admin can see below.
            Assert.True((await ApiHandler.OpenGamePortAsync()).Success);
            // Keeps the player's token so the end of the test can check whether the kick revoked
            // it.
            var player = CaptureSession();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            Assert.Contains(await ApiHandler.AdminPortGateGrantsAsync(), g => g.AccountId == id);

            // A kick removes the port grant, and the restored token below no longer works.
            Assert.True((await ApiHandler.AdminKickAsync(id)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminPortGateGrantsAsync(), g => g.AccountId == id);
            // Kicking an unknown account fails.
            Assert.False((await ApiHandler.AdminKickAsync(Guid.NewGuid())).Success);
            player();
            Assert.Null(await ApiHandler.GetBalanceAsync());
        }

        /// <summary>The signed-in session as it is now; calling the result signs it back in.</summary>
        private static Action CaptureSession()
        {
            // The Session object itself is kept, so the returned action signs in that same object
            // again.
            var s = Session.Current;
            // The values are copied now, while the player is signed in, because the admin sign-in
            // overwrites them.
            var (id, user, nick, mail, token, until) = (s.AccountId, s.UserId, s.Nickname, s.Email, s.Token, s.TokenExpiresAt);
            // Only identity, token and expiry come from the capture; the other arguments are fixed
            // values.
            return () => s.SignIn(id, user, nick, mail, 0, 0, false, null, false, token, until, false);
        }

        [Fact]
        public async Task PremiumOnAndOff()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            Assert.True((await ApiHandler.AdminSetPremiumAsync(id, 30, null, null)).Success);
            // A second 30-day grant adds to the remaining time, so expiry lands about 60 days out.
            Assert.True((await ApiHandler.AdminSetPremiumAsync(id, 30, null, null)).Success);
            var until = (await ApiHandler.AdminGetUserAsync(id)).PremiumExpiresAt.Value.ToUniversalTime();
            // A margin of ±0.1 day covers the time the calls take.
            Assert.InRange(until, DateTime.UtcNow.AddDays(59.9), DateTime.UtcNow.AddDays(60.1));
            // A negative count removes days: 60 − 7 leaves about 53.
            Assert.True((await ApiHandler.AdminSetPremiumAsync(id, -7)).Success);
            until = (await ApiHandler.AdminGetUserAsync(id)).PremiumExpiresAt.Value.ToUniversalTime();
            Assert.InRange(until, DateTime.UtcNow.AddDays(52.9), DateTime.UtcNow.AddDays(53.1));

            // The fourth argument set to true removes premium altogether, leaving no expiry.
            Assert.True((await ApiHandler.AdminSetPremiumAsync(id, null, null, true)).Success);
            Assert.Null((await ApiHandler.AdminGetUserAsync(id)).PremiumExpiresAt);
        }

        [Fact]
        public async Task PromoteAndDemote()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            Assert.True((await ApiHandler.AdminPromoteUserAsync(id)).Success);
            Assert.True((await ApiHandler.AdminGetUserAsync(id)).IsAdmin);
            Assert.True((await ApiHandler.AdminDemoteUserAsync(id)).Success);
            Assert.False((await ApiHandler.AdminGetUserAsync(id)).IsAdmin);
        }

        [Fact]
        public async Task FineTakesSilverFromTheMarketWallet()
        {
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            // The wallet is given 1,000,000 silver first.
            Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, 1, 0, 1_000_000));

            Assert.True((await ApiHandler.AdminFineUserAsync(id, 250_000, "scamming")).Success);
            // 1,000,000 − 250,000 = 750,000 left.
            Assert.Equal(750_000, (await ApiHandler.MarketGetWalletAsync(userNo)).Silver);
            // A fine larger than the 750,000 left is refused.
            Assert.False((await ApiHandler.AdminFineUserAsync(id, 1_000_000, "again")).Success);
        }

        [Fact]
        public async Task TradeBlockRefusesTheirTrades()
        {
            string other = await StandIn.RegisterAsync(), userId = await StandIn.RegisterAsync();
            await Game.LinkAsync(other);
            await Game.LinkAsync(userId);
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            Assert.True((await ApiHandler.AdminSetUserTradeBlockedAsync(id, true)).Success);
            Assert.True((await ApiHandler.AdminGetUserAsync(id)).TradeBlocked);
            await StandIn.SignInAsync(userId);
            // The blocked user cannot start a trade with the other linked account.
            Assert.False((await ApiHandler.MarketCreateTradeAsync(other, 0, 0, null, null, null)).Success);

            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminSetUserTradeBlockedAsync(id, false)).Success);
            await StandIn.SignInAsync(userId);
            // Lifting the block lets the same trade request through.
            Assert.True((await ApiHandler.MarketCreateTradeAsync(other, 0, 0, null, null, null)).Success);
        }

        [Fact]
        public async Task SupportActions()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            await StandIn.TurnOnTwoFactorAsync(userId);
            await StandIn.LinkDiscordAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            var before = await ApiHandler.AdminGetUserAsync(id);
            // Discord and two-factor are checked as set up first, so the changes below are seen to
            // take effect.
            Assert.Equal(("mira", true, true), (before.DiscordHandle, before.DiscordId != null, before.TwoFactorEnabled));

            Assert.True((await ApiHandler.AdminSetVmApprovalAsync(id, true)).Success);
            Assert.True((await ApiHandler.AdminSetDiscordAgeWaiverAsync(id, true)).Success);
            Assert.True((await ApiHandler.AdminUnlinkDiscordAsync(id)).Success);
            Assert.True((await ApiHandler.AdminDisableTwoFactorAsync(id)).Success);
            var d = await ApiHandler.AdminGetUserAsync(id);
            Assert.Equal((true, true, null, false), (d.VmApproved, d.DiscordAgeWaived, d.DiscordId, d.TwoFactorEnabled));
            // With two-factor turned off, the password alone signs in successfully.
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
        }

        [Fact]
        public async Task OnlineFromTheLauncherOrTheGame()
        {
            string player = await StandIn.NewSignedInUserAsync();
            // A launcher call while signed in makes the player count as online in the launcher.
            await ApiHandler.GetBalanceAsync();
            string gamer = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(gamer);
            await Game.CharacterAsync(userNo, gamer + "c", 50, true, 2);
            await StandIn.SignInAdminAsync();

            var rows = await ApiHandler.AdminGetOnlineUsersAsync(90);
            var p = rows.Single(r => r.UserId == player);
            // The launcher user has no game server.
            Assert.Equal((true, null), (p.LauncherOpen, p.InGameServerNo));
            var g = rows.Single(r => r.UserId == gamer);
            // The game user is online through the character on server 2 and not through the
            // launcher.
            Assert.Equal((false, 2, gamer + "c", 50), (g.LauncherOpen, g.InGameServerNo.Value, g.Character, g.CharacterLevel.Value));

            await Game.CharacterAsync(userNo, gamer + "c", 50, false);
            // Once the character goes offline the game user drops off the online list.
            Assert.DoesNotContain(await ApiHandler.AdminGetOnlineUsersAsync(90), r => r.UserId == gamer);
        }

        [Fact]
        public async Task WhitelistModeLetsOnlyListedPlayersPlay()
        {
            string listed = await StandIn.RegisterAsync(), other = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(listed);
            Assert.True((await ApiHandler.AdminSetUserWhitelistAsync(id, true)).Success);
            // Whitelist mode applies to every account, so the finally block below turns it off
            // again whatever happens.
            Assert.True((await ApiHandler.AdminSetWhitelistModeAsync(true, "Invite only this week.")).Success);
            try
            {
                var view = await ApiHandler.AdminGetWhitelistAsync();
                Assert.True(view.Enabled);
                Assert.Equal(listed, Assert.Single(view.Accounts).UserId);
                Assert.True((await ApiHandler.AdminGetUserAsync(id)).Whitelisted);

                // The launcher asks first (AccessAllowsAsync), and the port gate refuses the same.
                await StandIn.SignInAsync(other);
                var status = await ApiHandler.GetWhitelistStatusAsync();
                Assert.True(status.WhitelistBlocked);
                Assert.Equal("Invite only this week.", status.Message);
                // The port gate throws with the whitelist code and the admin's message.
                var locked = await Assert.ThrowsAsync<PlayLockedException>(() => ApiHandler.OpenGamePortAsync());
                Assert.Equal(AccessCodes.Whitelist, locked.Code);
                Assert.Equal("Invite only this week.", locked.Message);
                await StandIn.SignInAsync(listed);
                Assert.False((await ApiHandler.GetWhitelistStatusAsync()).WhitelistBlocked);
                // The listed account passes both the status check and the port gate.
                Assert.True((await ApiHandler.OpenGamePortAsync()).Success);
            }
            finally
            {
                // Turns the mode off and unlists the account so other tests are not blocked.
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetWhitelistModeAsync(false, null);
                await ApiHandler.AdminSetUserWhitelistAsync(id, false);
            }
        }

        [Fact]
        public async Task StaffLevelAndTheLadder()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            // Level 2 is set on its own, with no permissions mapped to it yet.
            Assert.True((await ApiHandler.AdminSetStaffLevelAsync(id, 2)).Success);
            Assert.Contains(((JArray)(await ApiHandler.AdminStaffListAsync())["staff"]), s => (string)s["login"] == userId && (int)s["level"] == 2);

            await StandIn.SignInAsync(userId);
            var me = await ApiHandler.AdminStaffMeAsync();
            Assert.Equal(2, (int)me["level"]);
            // With no permission mapped to level 2, the staff member has none and the chat log is
            // refused.
            Assert.Empty(me["perms"]);
            Assert.Null(await ApiHandler.AdminGetChatAsync());

            await StandIn.SignInAdminAsync();
            // Mapping chat.view to level 2 and naming the level gives that permission to this
            // staff member.
            var saved = await ApiHandler.AdminSaveStaffLadderAsync(new Dictionary<string, int> { ["chat.view"] = 2 }, new Dictionary<int, string> { [2] = "Moderator" });
            Assert.True(saved.Success, saved.Message);
            try
            {
                await StandIn.SignInAsync(userId);
                me = await ApiHandler.AdminStaffMeAsync();
                Assert.Equal("Moderator", (string)me["levelName"]);
                Assert.Equal(new[] { "chat.view" }, me["perms"].Values<string>());
                Assert.NotNull(await ApiHandler.AdminGetChatAsync());
                // This staff member cannot save the ladder, so the permission cannot be lowered to
                // level 1.
                Assert.False((await ApiHandler.AdminSaveStaffLadderAsync(new Dictionary<string, int> { ["chat.view"] = 1 }, new Dictionary<int, string>())).Success);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                // Sets chat.view back to 5 and level 2 back to "CM" so later tests see that
                // ladder.
                await ApiHandler.AdminSaveStaffLadderAsync(new Dictionary<string, int> { ["chat.view"] = 5 }, new Dictionary<int, string> { [2] = "CM" });
            }
        }

        [Fact]
        public async Task HiddenStaffAccounts()
        {
            string hidden = await StandIn.RegisterAsync(), main = await StandIn.RegisterAsync();
            long mainNo = await Game.LinkAsync(main);
            await StandIn.SignInAdminAsync();

            // The hidden account is paired with its main account, given by game user number as a
            // string.
            Assert.True((await ApiHandler.AdminSaveStaffHiddenAsync(hidden, mainNo.ToString(), null)).Success);
            // An unknown hidden login is refused even when the main is given by login.
            Assert.False((await ApiHandler.AdminSaveStaffHiddenAsync("nobody-" + Guid.NewGuid(), main, null)).Success);
            var list = await ApiHandler.AdminStaffHiddenAsync();
            Assert.True((bool)list["canEdit"]);
            var pair = list["hidden"].Single(h => (string)h["hiddenFamily"] == hidden);
            Assert.Equal(main, (string)pair["mainFamily"]);

            // Passing only the hidden account id removes the pair.
            Assert.True((await ApiHandler.AdminSaveStaffHiddenAsync(null, null, (string)pair["hiddenAccountId"])).Success);
            Assert.DoesNotContain((await ApiHandler.AdminStaffHiddenAsync())["hidden"], h => (string)h["hiddenFamily"] == hidden);
        }

        [Fact]
        public async Task HideFromAndShowOnLeaderboards()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            Assert.True((await ApiHandler.AdminHideFromLeaderboardsAsync(userId, "alt farm")).Success);
            // The account id as a string resolves to the same account, which is already hidden, so
            // this is refused.
            Assert.False((await ApiHandler.AdminHideFromLeaderboardsAsync(id.ToString(), "again")).Success);
            // An unknown login is refused.
            Assert.False((await ApiHandler.AdminHideFromLeaderboardsAsync("nobody-" + Guid.NewGuid(), null)).Success);
            var row = Assert.Single((await ApiHandler.AdminLeaderboardHiddenAsync()).Rows, r => r.AccountId == id);
            Assert.Equal("alt farm", row.Note);
            // The entry records the admin who added it.
            Assert.Equal(StandIn.AdminUser, row.AddedBy);
            Assert.True((await ApiHandler.AdminGetUserAsync(id)).LeaderboardHidden);

            Assert.True((await ApiHandler.AdminShowOnLeaderboardsAsync(id)).Success);
            Assert.DoesNotContain((await ApiHandler.AdminLeaderboardHiddenAsync()).Rows, r => r.AccountId == id);
        }

        [Fact]
        public async Task ResetAPassword()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            // With generate set, the new password comes back in RecoveryCode and replaces
            // pass-123.
            var generated = await ApiHandler.AdminResetPasswordAsync(id, null, generate: true);
            Assert.True(generated.Success, generated.Message);
            Assert.Equal(LoginOutcome.InvalidCredentials, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, generated.RecoveryCode)).Outcome);

            // A five-character password is refused, while the ten-character one below is accepted.
            Assert.False((await ApiHandler.AdminResetPasswordAsync(id, "short", false)).Success);
            Assert.True((await ApiHandler.AdminResetPasswordAsync(id, "typed-pass", false)).Success);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "typed-pass")).Outcome);
        }
    }
}
