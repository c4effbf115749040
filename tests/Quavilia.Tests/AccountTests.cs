/*
 * Exercises the Account window's calls end to end: each test makes its own user through StandIn,
 * which also decides who is signed in, then calls ApiHandler and checks the answers. ApiHandler
 * acts for whoever is signed in, so the order of StandIn sign-ins is part of every test, and
 * switching to an admin or another user changes what each later call sees. Game helpers link an
 * account to a character and record kills, and raw StandIn posts feed in outside events such as
 * game cash-shop purchases and Discord boosts. Calls that ask for the current password get the one
 * StandIn users are made with.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>The Account window's jobs, through ApiHandler as the window calls it.</summary>
    public class AccountTests
    {
        [Fact]
        public async Task InfoAndBalanceFollowTheCashLedger()
        {
            // The ApiHandler calls below take no user id, so the test relies on
            // NewUserWithCashAsync leaving the new user signed in.
            string userId = await StandIn.NewUserWithCashAsync(500);

            var info = await ApiHandler.GetMyInfoAsync();
            Assert.Equal(userId, info.UserId);
            Assert.Equal(500, info.CashBalance);

            var bal = await ApiHandler.GetBalanceAsync();
            Assert.Equal(500, bal.CashBalance);
            Assert.Equal(500, bal.TotalCashEver);

            // Assert.Single means the grant wrote exactly one ledger row; its delta and balance
            // after are both 500, so the balance before it was 500 - 500 = 0.
            var row = Assert.Single(await ApiHandler.GetLedgerAsync(50));
            Assert.Equal(500, row.DeltaSigned);
            Assert.Equal(500, row.BalanceAfter);
            // The reason is checked through CashReasons.Friendly, the text the window shows, not
            // the raw code.
            Assert.Equal("Admin grant", CashReasons.Friendly(row.Reason));
            Assert.Equal("test grant", row.Note);
        }

        [Fact]
        public async Task TransferMovesCashAndRefusesMoreThanTheBalance()
        {
            // The recipient is made first so that NewUserWithCashAsync, called next, leaves the
            // sender signed in.
            string to = await StandIn.NewSignedInUserAsync();
            await StandIn.NewUserWithCashAsync(300);

            Assert.False((await ApiHandler.TransferCashAsync("nobody-" + Guid.NewGuid().ToString("N"), 10, null)).Success);
            // 301 is one more than the 300 balance, which pins the limit at exactly the balance;
            // both refusals must leave the balance whole for the 180 checked below.
            Assert.False((await ApiHandler.TransferCashAsync(to, 301, null)).Success);
            var sent = await ApiHandler.TransferCashAsync(to, 120, "thanks");
            Assert.True(sent.Success, sent.Message);

            // 300 - 120 leaves 180, and First() is expected to be the transfer row, so the ledger
            // lists the newest row ahead of the grant.
            Assert.Equal(180, (await ApiHandler.GetBalanceAsync()).CashBalance);
            var row = (await ApiHandler.GetLedgerAsync(50)).First();
            Assert.Equal(-120, row.DeltaSigned);
            Assert.Equal(180, row.BalanceAfter);

            // Switching to the recipient shows the 120 arrived.
            await StandIn.SignInAsync(to);
            Assert.Equal(120, (await ApiHandler.GetBalanceAsync()).CashBalance);
        }

        [Fact]
        public async Task ChangePasswordNeedsTheCurrentOne()
        {
            string userId = await StandIn.NewSignedInUserAsync();

            // The refused change must leave the old password in place, or the correct change on
            // the next line would fail.
            Assert.False((await ApiHandler.ChangePasswordAsync("wrong-one", "pass-789")).Success);
            var changed = await ApiHandler.ChangePasswordAsync("pass-123", "pass-789");
            Assert.True(changed.Success, changed.Message);

            // After the change the old password gives InvalidCredentials while the new one logs
            // in.
            Assert.Equal(LoginOutcome.InvalidCredentials, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-789")).Outcome);
        }

        [Fact]
        public async Task RegeneratedRecoveryCodeReplacesTheOldOne()
        {
            // NewUserId only gives a name; the test registers through ApiHandler itself to keep
            // the recovery code that registration returns, then signs in.
            string userId = StandIn.NewUserId();
            var reg = await ApiHandler.RegisterAsync(userId, "pass-123", userId + "@example.test", "2000-01-01");
            await StandIn.SignInAsync(userId);

            Assert.False((await ApiHandler.RegenerateRecoveryCodeAsync("wrong-one")).Success);
            var fresh = await ApiHandler.RegenerateRecoveryCodeAsync("pass-123");
            Assert.True(fresh.Success, fresh.Message);
            Assert.False(string.IsNullOrEmpty(fresh.RecoveryCode));

            // The code returned at registration stops working once a fresh one is issued, and the
            // fresh one resets the password.
            Assert.False((await ApiHandler.ResetPasswordAsync(userId, reg.RecoveryCode, "pass-456")).Success);
            Assert.True((await ApiHandler.ResetPasswordAsync(userId, fresh.RecoveryCode, "pass-456")).Success);
        }

        [Fact]
        public async Task TwoFactorTurnsOnAndOff()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            // Two-factor is switched on through StandIn, so only the disabling path goes through
            // ApiHandler here.
            await StandIn.TurnOnTwoFactorAsync(userId);
            Assert.True((await ApiHandler.GetTwoFactorStatusAsync()).Enabled);

            Assert.False((await ApiHandler.TwoFactorDisableStartAsync("wrong-one")).Success);
            var start = await ApiHandler.TwoFactorDisableStartAsync("pass-123");
            Assert.True(start.Success, start.Message);
            // OutboxAsync reads the code mailed for the challenge just started.
            string code = await StandIn.OutboxAsync(userId);
            // Picks a wrong code that can never match the mailed one: if the mailed code is all
            // zeros the guess is all ones. The miss must fail yet keep the challenge open, shown
            // by CanRetry, so the real code still confirms the same challenge.
            var miss = await ApiHandler.TwoFactorDisableConfirmAsync(start.Challenge, code == "000000" ? "111111" : "000000");
            Assert.False(miss.Success);
            Assert.True(miss.CanRetry);
            Assert.True((await ApiHandler.TwoFactorDisableConfirmAsync(start.Challenge, code)).Success);

            var status = await ApiHandler.GetTwoFactorStatusAsync();
            Assert.False(status.Enabled);
            // Turning two-factor off also drops every trusted device, and login then succeeds
            // without a code step.
            Assert.Equal(0, status.TrustedDevices);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
        }

        [Fact]
        public async Task TwoFactorResendMailsANewCodeForThePendingChallenge()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            var start = await ApiHandler.TwoFactorEnableStartAsync("pass-123");
            // The first mailed code is kept to prove the resend mails a different one.
            string first = await StandIn.OutboxAsync(userId);

            Assert.False((await ApiHandler.TwoFactorResendAsync("no-such-challenge")).Success);
            var again = await ApiHandler.TwoFactorResendAsync(start.Challenge);
            Assert.True(again.Success, again.Message);
            string code = await StandIn.OutboxAsync(userId);
            Assert.NotEqual(first, code);
            // The confirm uses the challenge the resend returned, together with the newest code.
            Assert.True((await ApiHandler.TwoFactorEnableConfirmAsync(again.Challenge, code)).Success);
        }

        [Fact]
        public async Task ForgettingDevicesAsksThisPcForACodeAgain()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            // Stores the device token that turning two-factor on returns, so this PC counts as
            // trusted and the first login skips the code; the finally removes the entry so it does
            // not outlive the test.
            TrustedDeviceStore.Save(userId, await StandIn.TurnOnTwoFactorAsync(userId));
            try
            {
                Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);

                Assert.False((await ApiHandler.TwoFactorForgetDevicesAsync("wrong-one")).Success);
                Assert.True((await ApiHandler.TwoFactorForgetDevicesAsync("pass-123")).Success);

                // The same stored token no longer spares the code step once devices are forgotten.
                Assert.Equal(LoginOutcome.TwoFactorRequired, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
            }
            finally { TrustedDeviceStore.Forget(userId); }
        }

        [Fact]
        public async Task SigningOutOtherSessionsKeepsThisOne()
        {
            // Registers without staying signed in, logs in once to hold a second session, then
            // signs in again so a later session is the current one.
            string userId = await StandIn.RegisterAsync();
            var elsewhere = await ApiHandler.LoginAsync(userId, "pass-123");
            await StandIn.SignInAsync(userId);

            var done = await ApiHandler.ForceLogoutOtherSessionsAsync();
            Assert.True(done.Success, done.Message);
            // The session that asked must survive, so the balance call still gets an answer.
            Assert.NotNull(await ApiHandler.GetBalanceAsync());

            // Going back to the older session shows it was ended, as the balance call gets null;
            // the sign-out leaves no session behind for later tests.
            StandIn.SignIn(elsewhere);
            Assert.Null(await ApiHandler.GetBalanceAsync());
            Session.Current.SignOut();
        }

        [Fact]
        public async Task NamedReferrerShowsOnBothSides()
        {
            string referrer = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var settings = (await ApiHandler.AdminReferralsAsync()).Settings;
            settings.Enabled = true;
            // Referrals are switched on as admin before the invited user exists; Math.Max raises a
            // saved Hours of zero or less to 1.
            settings.Hours = Math.Max(1, settings.Hours);
            Assert.True((await ApiHandler.AdminSaveReferralSettingsAsync(settings)).Success);
            string userId = await StandIn.NewSignedInUserAsync();
            Assert.True((await ApiHandler.ReferralsAsync()).CanSet);

            var set = await ApiHandler.SetReferrerAsync(referrer);
            Assert.True(set.Success, set.Message);

            // Once set, the referrer shows on the user's side and CanSet turns false, so a second
            // referrer can't be named.
            var mine = await ApiHandler.ReferralsAsync();
            Assert.Equal(referrer, mine.InvitedBy.Name);
            Assert.False(mine.CanSet);

            await StandIn.SignInAsync(referrer);
            // The referrer's side lists exactly one invited user, the new one.
            Assert.Equal(userId, Assert.Single((await ApiHandler.ReferralsAsync()).Invited).Name);
        }

        [Fact]
        public async Task ShopPurchasesAreListedWithTheirDelivery()
        {
            var item = await StandIn.PutOnSaleAsync(100);
            string userId = await StandIn.NewUserWithCashAsync(300);

            // The first purchase is made before the game link and the second after it; the history
            // gives DONE then PENDING in that order.
            Assert.True((await ApiHandler.PurchaseShopItemAsync(item.Id)).Success);
            await Game.LinkAsync(userId);
            Assert.True((await ApiHandler.PurchaseShopItemAsync(item.Id)).Success);

            var list = await ApiHandler.GetPurchaseHistoryAsync(100);
            Assert.Equal(new[] { "DONE", "PENDING" }, list.Select(p => p.DeliveryStatus));
            // Both rows share the item's name, game item id, quantity 1, price 100 and no refund
            // time, yet keep distinct ids.
            Assert.All(list, p => Assert.Equal((item.Name, 1001L, 1L, 100L, (DateTime?)null), (p.ItemName, p.GameItemId, p.Quantity, p.PricePaid, p.RefundedAt)));
            Assert.NotEqual(list[0].Id, list[1].Id);
        }

        [Fact]
        public async Task InGamePurchasesAreWhatTheGamesCashShopRecorded()
        {
            string userId = await StandIn.NewUserWithCashAsync(500);
            long userNo = await Game.LinkAsync(userId);
            Assert.Empty(await ApiHandler.GetInGamePurchasesAsync(100));

            // Plays the game's cash shop recording a purchase of 2 at 150 each, sent to another
            // character.
            await StandIn.PostAsync("/_standin/game/purchase", new { UserNo = userNo, CharacterName = "Aria", CashProductNo = 7, ProductName = "Pearl box", Quantity = 2, OnePrice = 150, ToCharacterName = "Kest" });

            var row = Assert.Single(await ApiHandler.GetInGamePurchasesAsync(100));
            // The total is 2 * 150 = 300 and the balance after is 500 - 300 = 200; naming a
            // recipient character makes the row a gift.
            Assert.Equal(("Pearl box", 2, 300L, "Aria", true, "Kest", 200L), (row.ProductName, row.Quantity, row.TotalPrice, row.CharacterName, row.IsGift, row.ToCharacterName, row.BalanceAfter));
            Assert.Equal(200, (await ApiHandler.GetBalanceAsync()).CashBalance);
            // The newest ledger row shows the in-game spend as its own reason.
            Assert.Equal("In-game shop", CashReasons.Friendly((await ApiHandler.GetLedgerAsync(50)).First().Reason));
        }

        [Fact]
        public async Task StatsComeFromTheGameLinkCashAndKillRecords()
        {
            string userId = await StandIn.NewUserWithCashAsync(250);
            // Before linking, stats report no game link and no nickname even though the user has
            // cash.
            var unlinked = await ApiHandler.GetMyStatsAsync();
            Assert.False(unlinked.GameLinked);
            Assert.Null(unlinked.Nickname);

            long userNo = await Game.LinkAsync(userId);
            string rival = StandIn.NewUserId();
            // Two kills of the rival, then one death to the rival.
            await Game.KillAsync(userId, rival);
            await Game.KillAsync(userId, rival);
            await Game.KillAsync(rival, userId);

            var s = await ApiHandler.GetMyStatsAsync();
            // Once linked, the nickname is the user id, UserNo is the link's number and the 250
            // cash carries over.
            Assert.Equal((true, userId, (long?)userNo, 250L), (s.GameLinked, s.Nickname, s.UserNo, s.CashBalance));
            Assert.Equal((2, 1, 1), (s.TotalKills, s.TotalDeaths, s.BestStreak));
            // The rival appears once in TopVictims with a count of 2 and once in RecentDeaths,
            // while RecentKills holds both kills.
            Assert.Equal((rival, 2), (Assert.Single(s.TopVictims).Nickname, s.TopVictims[0].Count));
            Assert.Equal(rival, Assert.Single(s.RecentDeaths).Opponent);
            Assert.Equal(2, s.RecentKills.Count);
        }

        [Fact]
        public async Task SilverHistoryFollowsTheMarketWallet()
        {
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            await StandIn.SignInAsync(userId);
            Assert.Empty((await ApiHandler.GetSilverHistoryAsync(30)).Points);

            await StandIn.SignInAdminAsync();
            // Setting a wallet entry needs an admin, so the test switches to the admin and back to
            // the user.
            Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, 1, 0, 12_000));
            await StandIn.SignInAsync(userId);

            var point = Assert.Single((await ApiHandler.GetSilverHistoryAsync(30)).Points);
            // A single point dated today in UTC carries the 12,000, and the stats report the same
            // silver.
            Assert.Equal((DateTime.UtcNow.Date, 12_000L), (point.Date.ToUniversalTime(), point.Silver));
            Assert.Equal(12_000, (await ApiHandler.GetMyStatsAsync()).Silver);
        }

        [Fact]
        public async Task DiscordCardRoleBoosterClaimAndUnlink()
        {
            await StandIn.SignInAdminAsync();
            // Saves booster reward settings with a 3-day cooldown, which the booster status and
            // next claim time later reflect.
            var settings = await ApiHandler.AdminGetDiscordSettingsAsync();
            (settings.BoosterRewardItemKey, settings.BoosterRewardItemCount, settings.BoosterCooldownDays) = (65001, 2, 3);
            Assert.True((await ApiHandler.AdminSetDiscordSettingsAsync(settings)).Success);

            string userId = await StandIn.NewSignedInUserAsync();
            // The role state moves from off to needsPlay once Discord is linked, then to unlocked
            // once the game is linked.
            Assert.Equal("off", (await ApiHandler.DiscordRoleCheckAsync()).State);
            await StandIn.LinkDiscordAsync();
            Assert.Equal("needsPlay", (await ApiHandler.DiscordRoleCheckAsync()).State);
            await Game.LinkAsync(userId);
            Assert.Equal("unlocked", (await ApiHandler.DiscordRoleCheckAsync()).State);
            // The assist's channel step reads it from the link status.
            Assert.Equal("unlocked", (await ApiHandler.DiscordLinkStatusAsync()).RoleState);

            // Whether the linked account boosts the server is Discord's side.
            Assert.False((await ApiHandler.DiscordBoosterStatusAsync()).IsBooster);
            // A claim is refused while the linked account is not boosting.
            Assert.False((await ApiHandler.DiscordClaimBoosterAsync()).Success);
            await StandIn.PostAsync("/_standin/discord/booster/" + userId + "?on=true");
            var ready = await ApiHandler.DiscordBoosterStatusAsync();
            // A booster who never claimed has no NextClaimAt and sees the 3-day cooldown.
            Assert.Equal((true, (DateTime?)null, 3), (ready.IsBooster, ready.NextClaimAt, ready.CooldownDays));
            var claim = await ApiHandler.DiscordClaimBoosterAsync();
            Assert.True(claim.Success, claim.Message);
            // A second claim inside the cooldown is refused.
            Assert.False((await ApiHandler.DiscordClaimBoosterAsync()).Success);
            // The next claim falls about 3 days after the claim; the 2.9-day lower bound leaves
            // room for time passing during the test.
            Assert.InRange((await ApiHandler.DiscordBoosterStatusAsync()).NextClaimAt.Value.ToUniversalTime(), DateTime.UtcNow.AddDays(2.9), DateTime.UtcNow.AddDays(3));

            Assert.True((await ApiHandler.DiscordLinkUnlinkAsync()).Success);
            Assert.False((await ApiHandler.DiscordLinkStatusAsync()).Linked);
            Assert.False((await ApiHandler.DiscordBoosterStatusAsync()).IsBooster);
            // Unlinking cleared the link and the booster status, so a second unlink has nothing to
            // remove.
            Assert.False((await ApiHandler.DiscordLinkUnlinkAsync()).Success);
        }

        [Fact]
        public async Task DiscordLinkWaitsUntilThePlayerApproves()
        {
            await StandIn.NewSignedInUserAsync();

            var start = await ApiHandler.DiscordLinkStartAsync();
            Assert.True(start.Success, start.Message);
            Assert.Equal("discord.com", new Uri(start.AuthorizeUrl).Host);
            // Until the player approves, the status reads as Waiting.
            Assert.Equal(DiscordLink.Progress.Waiting, DiscordLink.Read(await ApiHandler.DiscordLinkStatusAsync()));

            // The player approves in the browser; Discord sends them back to the server.
            await StandIn.Http.GetStringAsync(StandIn.Base + "/_standin/discord/authorize/" + start.State + "?handle=mira");

            // After approval the status reads as Linked and carries the handle given in the
            // browser step.
            var status = await ApiHandler.DiscordLinkStatusAsync();
            Assert.Equal(DiscordLink.Progress.Linked, DiscordLink.Read(status));
            Assert.Equal("mira", status.Handle);
        }
    }
}
