/*
 * Drives the admin log endpoints through ApiHandler, switching the signed-in session with StandIn
 * between fresh players and the admin, because every call acts as whoever Session.Current holds. A
 * test first does something as a player or as the game, then signs in as the admin to read the
 * logs. Each test makes its own unique names or accounts so it can find its rows among rows left
 * by other tests. Totals are checked as before/after differences for the same reason. Mark-seen
 * tests change state shared by every admin, so they only assert on their own rows or on counts
 * they read just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>The admin panel's logs group: the overview, audit, chat and kills, cheats detected, launcher issues, HWID changes.</summary>
    public class AdminLogsTests
    {
        [Fact]
        public async Task OverviewAndTopDonorsCountTheAccountsSignInsAndLedger()
        {
            // Eight hex digits from a new GUID make the item name unique, so the Single lookups
            // below find only this test's category and item.
            string name = "Item " + Guid.NewGuid().ToString("N").Substring(0, 8);
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(null, name, 0, true)).Success);
            int category = (await ApiHandler.AdminListCategoriesAsync()).Single(c => c.Name == name).Id;
            Assert.True((await ApiHandler.AdminUpsertShopItemAsync(new AdminShopItem { CategoryId = category, Name = name, GameItemId = 1001, QuantityPerPurchase = 1, Price = 300, IsVisible = true })).Success);
            int item = (await ApiHandler.GetShopCatalogAsync()).Items.Single(i => i.Name == name).Id;
            // The snapshot is taken before the new user exists, so every difference checked later
            // comes from this test alone.
            var before = await ApiHandler.AdminGetDashboardAsync();

            string userId = await StandIn.NewSignedInUserAsync();
            Guid id = Session.Current.AccountId;
            await StandIn.SignInAdminAsync();
            // The fourth argument is what the top-donor list reports later as this user's total.
            Assert.True((await ApiHandler.AdminGrantCashAsync(id, 1000, "PayPal", 100000000)).Success);
            await StandIn.SignInAsync(userId);
            Assert.True((await ApiHandler.PurchaseShopItemAsync(item)).Success);
            Assert.True((await ApiHandler.PurchaseShopItemAsync(item)).Success);

            await StandIn.SignInAdminAsync();
            var after = await ApiHandler.AdminGetDashboardAsync();
            // The new account is counted once in the total and once in both active windows,
            // because it was just signed in.
            Assert.Equal((before.TotalUsers + 1, before.ActiveLast7d + 1, before.ActiveLast30d + 1), (after.TotalUsers, after.ActiveLast7d, after.ActiveLast30d));
            // Worked numbers: 1000 cash granted and two purchases at 300 leave 1000 − 600 = 400
            // more in circulation, while lifetime issued rises by the full 1000.
            Assert.Equal((before.CashInCirculation + 400, before.LifetimeCashIssued + 1000), (after.CashInCirculation, after.LifetimeCashIssued));
            Assert.Equal((before.PurchasesLast7d + 2, before.RevenueLast7d + 600), (after.PurchasesLast7d, after.RevenueLast7d));
            var top = after.TopItems.Single(t => t.Name == name);
            Assert.Equal((2L, 600L), (top.UnitsSold, top.Revenue));
            // Index 0 is the newest audit entry, and the grant is the last audited act here
            // because the purchases were made by the player.
            Assert.Equal(("GrantCash", userId), (after.RecentAuditEntries[0].ActionType, after.RecentAuditEntries[0].TargetUserId));
            var donor = (await ApiHandler.GetTopDonorsAsync(20))[0];
            // The 100000000 grant is large enough to put this user first in the top-20 donor list.
            Assert.Equal((userId, 100000000L), (donor.UserId, donor.Total));
        }

        [Fact]
        public async Task AuditSearchWithFilters()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            // One second is taken off so that the from-bound still covers the two entries written
            // just after it.
            var before = DateTime.UtcNow.AddSeconds(-1);
            await ApiHandler.AdminGrantCashAsync(id, 500, "event prize");
            await ApiHandler.AdminSetPremiumAsync(id, 7);

            var rows = await ApiHandler.AdminSearchAuditAsync(null, StandIn.AdminUser, userId, null, before, null, 50, 0);
            // The rows come newest first: the premium change was made after the grant.
            Assert.Equal(new[] { "Premium", "GrantCash" }, rows.Select(r => r.ActionType));
            // The fourth argument matches the reason text, so "event prize" finds the grant and
            // "other words" finds nothing.
            var grant = Assert.Single(await ApiHandler.AdminSearchAuditAsync("GrantCash", null, userId, "event prize", null, null, 50, 0));
            Assert.Equal(StandIn.AdminUser, grant.ByUserId);
            Assert.Empty(await ApiHandler.AdminSearchAuditAsync("GrantCash", null, userId, "other words", null, null, 50, 0));
            // A from-time one minute ahead leaves no entry inside the range.
            Assert.Empty(await ApiHandler.AdminSearchAuditAsync(null, null, userId, null, DateTime.UtcNow.AddMinutes(1), null, 50, 0));
            Assert.Contains("GrantCash", await ApiHandler.AdminGetAuditActionTypesAsync());
            Assert.Contains(StandIn.AdminUser, await ApiHandler.AdminGetAuditByUsersAsync());
        }

        [Fact]
        public async Task ChatAndKillLogsFollowTheirCursors()
        {
            string nick = "n" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await Game.ChatAsync(7001, nick, "hello there");
            await Game.ChatAsync(7001, nick, "selling swords");
            await Game.KillAsync(nick, "victim" + nick);
            await StandIn.SignInAdminAsync();

            var chat = await ApiHandler.AdminGetChatAsync(0, 200, null, nick);
            // Chat lines come back newest first.
            Assert.Equal(new[] { "selling swords", "hello there" }, chat.Select(c => c.Message));
            // The cursor is the highest LogNo seen, and a query from it returns only lines logged
            // after it.
            long cursor = chat.Max(c => c.LogNo);
            Assert.Empty(await ApiHandler.AdminGetChatAsync(cursor, 200, null, nick));
            await Game.ChatAsync(7001, nick, "third line");
            Assert.Equal("third line", Assert.Single(await ApiHandler.AdminGetChatAsync(cursor, 200, null, nick)).Message);
            Assert.Equal("selling swords", Assert.Single(await ApiHandler.AdminGetChatAsync(0, 200, null, nick, keyword: "sword")).Message);
            // A third-argument filter of 4 matches none of this nick's lines.
            Assert.Empty(await ApiHandler.AdminGetChatAsync(0, 200, 4, nick));

            // The nick filter matches the killer here and the victim at the end of the test.
            var kill = Assert.Single(await ApiHandler.AdminGetKillsAsync(0, 200, nick));
            Assert.Equal("victim" + nick, kill.Victim);
            Assert.Empty(await ApiHandler.AdminGetKillsAsync(kill.KillNo, 200, nick));
            await Game.KillAsync("victim" + nick, nick);
            Assert.Equal(nick, Assert.Single(await ApiHandler.AdminGetKillsAsync(kill.KillNo, 200, nick)).Victim);
        }

        [Fact]
        public async Task AntiCheatAlertsPromotedAndDismissed()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            var reports = new List<AntiCheatReports.Report>
            {
                new AntiCheatReports.Report { Kind = AntiCheatReports.Kind.OverlayWindow, TimestampUtc = DateTime.UtcNow, Value = "overlay.exe" },
                new AntiCheatReports.Report { Kind = AntiCheatReports.Kind.CheatDriver, TimestampUtc = DateTime.UtcNow, Value = "cheat.sys" },
            };
            Assert.True(await ApiHandler.ReportAntiCheatAsync(reports));
            await StandIn.SignInAdminAsync();

            var rows = (await ApiHandler.AdminListAntiCheatAsync("pending", userId))["rows"];
            Assert.Equal(2, rows.Count());
            // The ids are read from the JSON rows by their values, so the order of the rows does
            // not matter.
            long overlay = (long)rows.Single(r => (string)r["value"] == "overlay.exe")["id"], driver = (long)rows.Single(r => (string)r["value"] == "cheat.sys")["id"];
            int pending = await ApiHandler.AdminAntiCheatPendingCountAsync();

            Assert.True(await ApiHandler.AdminAntiCheatDismissAsync(overlay, "false positive"));
            Assert.True(await ApiHandler.AdminAntiCheatPromoteAsync(driver));
            // A second promote fails because the alert is no longer pending.
            Assert.False(await ApiHandler.AdminAntiCheatPromoteAsync(driver));
            // One dismissal and one promotion each take an alert out of the pending count.
            Assert.Equal(pending - 2, await ApiHandler.AdminAntiCheatPendingCountAsync());
            Assert.Equal("overlay.exe", (string)(await ApiHandler.AdminListAntiCheatAsync("dismissed", userId))["rows"].Single()["value"]);
            Assert.Equal("cheat.sys", (string)(await ApiHandler.AdminListAntiCheatAsync("banned", userId))["rows"].Single()["value"]);
            // Promoting an alert also locks the reporting account.
            Assert.True((await ApiHandler.AdminGetUserAsync(await Accounts.IdAsync(userId))).Locked);
        }

        [Fact]
        public async Task LauncherIssuesMarkedSeen()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            await ApiHandler.SubmitCrashReportAsync(userId, "1.0", "Linux", "launcher", "NullReferenceException", "boom", "at X");
            // This report is not awaited, so the loop below polls up to 50 times, 100 ms apart
            // (about five seconds), until the issue shows up.
            ApiHandler.ReportLaunchIssue("gameExit", "the game closed at once", "0xC0000005");
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            List<LaunchIssue> issues = null;
            for (int i = 0; i < 50 && !(issues?.Count > 0); i++, await Task.Delay(100))
                issues = await ApiHandler.AdminLaunchIssuesAsync(id, true, 100);
            var issue = Assert.Single(issues);
            Assert.Equal(("gameExit", "0xC0000005", userId), (issue.Kind, issue.Code, issue.UserId));
            Assert.Equal("boom", Assert.Single(await ApiHandler.AdminLaunchCrashesAsync(id, true, 50)).Message);
            var counts = await ApiHandler.AdminLaunchIssueCountsAsync();
            Assert.True(counts.Issues >= 1 && counts.Crashes >= 1);

            Assert.True((await ApiHandler.AdminMarkLaunchIssuesSeenAsync()).Success);
            counts = await ApiHandler.AdminLaunchIssueCountsAsync();
            // Marking seen covers every unseen issue and crash, so both counts drop to zero and
            // not just this user's.
            Assert.Equal((0, 0), (counts.Issues, counts.Crashes));
            // With true only unseen rows are listed; with false the now-seen issue still appears.
            Assert.Empty(await ApiHandler.AdminLaunchIssuesAsync(id, true, 100));
            Assert.Single(await ApiHandler.AdminLaunchIssuesAsync(id, false, 100));
        }

        [Fact]
        public async Task HwidChangesMarkedSeen()
        {
            string userId = await StandIn.RegisterAsync();
            // Three sign-ins, home, laptop, home, make two device changes; the first sign-in has
            // nothing to compare against.
            Assert.True(await StandIn.SignInFromAsync(userId, "HWID-HOME"));
            Assert.True(await StandIn.SignInFromAsync(userId, "HWID-LAPTOP"));
            Assert.True(await StandIn.SignInFromAsync(userId, "HWID-HOME"));
            await StandIn.SignInAdminAsync();

            var r = await ApiHandler.AdminHwidChangesAsync(true, false, 300);
            var mine = r.Rows.Where(c => c.Login == userId).ToList();
            // Rows are newest first: laptop→home is "back" to a machine used before, and
            // home→laptop is "newpc".
            Assert.Equal(new[] { ("back", "HWID-LAPTOP", "HWID-HOME"), ("newpc", "HWID-HOME", "HWID-LAPTOP") }, mine.Select(c => (c.Kind, c.FromHwid, c.ToHwid)));
            int unseen = (await ApiHandler.AdminHwidChangeCountAsync()).Unseen;
            Assert.True(unseen >= 2);

            // Marking only the newest change by id lowers the unseen count by exactly one.
            Assert.True((await ApiHandler.AdminMarkHwidChangesSeenAsync(new[] { mine[0].Id })).Success);
            Assert.Equal(unseen - 1, (await ApiHandler.AdminHwidChangeCountAsync()).Unseen);
            // A null id list marks every change seen, so the count reaches zero and this user's
            // rows leave the unseen-only list.
            Assert.True((await ApiHandler.AdminMarkHwidChangesSeenAsync(null)).Success);
            Assert.Equal(0, (await ApiHandler.AdminHwidChangeCountAsync()).Unseen);
            Assert.DoesNotContain((await ApiHandler.AdminHwidChangesAsync(true, false, 300)).Rows, c => c.Login == userId);
        }
    }
}
