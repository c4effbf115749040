/*
 * Exercises the admin community calls of ApiHandler end to end: patch notes and their images,
 * Discord settings and the require-link switch, vote sites and their log, and referrals. Each test
 * signs in as staff through StandIn before admin calls, and switches to a new player session
 * wherever the player's side has to be checked. Titles and keys get a fresh GUID fragment, so the
 * Single and Contains lookups only ever match rows from the current run, whatever earlier runs
 * left behind. Server-wide switches turned on here are turned off again in finally blocks, so a
 * failing assert cannot leave other tests' new players locked out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>The admin panel's community group: patch notes and their images, Discord, vote sites and the vote log, referrals.</summary>
    public class AdminCommunityTests
    {
        [Fact]
        public async Task PatchNotesCreatedPublishedAndDeleted()
        {
            // The eight-character GUID fragment makes the title unique to this run, so the Single
            // lookup below finds exactly one row among every note on the server.
            string title = "Patch " + Guid.NewGuid().ToString("N").Substring(0, 8);
            await StandIn.SignInAdminAsync();
            // A null id creates a new note; the row read back is unpublished, so the public
            // GetPatchNotesAsync list must not show it yet.
            Assert.True((await ApiHandler.AdminUpsertPatchNoteAsync(null, "v1.2", title, "Fixes.", "Many fixes.", "fixes, pvp", DateTime.UtcNow, false, false)).Success);
            var row = (await ApiHandler.AdminListPatchNotesAsync()).Single(n => n.Title == title);
            Assert.False(row.IsPublished);
            Assert.DoesNotContain(await ApiHandler.GetPatchNotesAsync(), n => n.Title == title);

            // Publishing alone is what makes the note appear in the public list, which is checked
            // right after.
            Assert.True((await ApiHandler.AdminPublishPatchNoteAsync(row.Id, true)).Success);
            Assert.Contains(await ApiHandler.GetPatchNotesAsync(), n => n.Title == title);
            // Passing the existing id edits the row in place rather than adding one; the version
            // is then read through the public list, so the edited note must still be published.
            Assert.True((await ApiHandler.AdminUpsertPatchNoteAsync(row.Id, "v1.2.1", title, "Fixes.", "More fixes.", "fixes", row.PublishedAt, true, true)).Success);
            Assert.Equal("v1.2.1", (await ApiHandler.GetPatchNotesAsync()).Single(n => n.Title == title).Version);

            Assert.True((await ApiHandler.AdminDeletePatchNoteAsync(row.Id)).Success);
            // A second delete of the same id reports failure, so a delete only succeeds while the
            // row exists.
            Assert.False((await ApiHandler.AdminDeletePatchNoteAsync(row.Id)).Success);
            Assert.DoesNotContain(await ApiHandler.GetPatchNotesAsync(), n => n.Title == title);
        }

        [Fact]
        public async Task PatchNoteImageUploadedAndServed()
        {
            // A unique temp file name keeps concurrent runs apart, and the finally block removes
            // the file even when the upload or download fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            File.WriteAllBytes(path, bytes);
            try
            {
                await StandIn.SignInAdminAsync();
                var up = await ApiHandler.AdminUploadPatchImageAsync(path, null);
                Assert.True(up.Success, up.Error);
                // The URL returned by the upload must serve back exactly the bytes that were
                // written, compared element by element.
                Assert.Equal(bytes, await StandIn.Http.GetByteArrayAsync(up.Url));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task DiscordSettingsSavedAndChecked()
        {
            await StandIn.SignInAdminAsync();
            var s = await ApiHandler.AdminGetDiscordSettingsAsync();
            // The settings are fetched first and only three fields are changed, so every other
            // field is saved back as it was read.
            s.GuildId = "123456789";
            s.MemberRoleId = "";
            s.LinkBonusCash = 50;
            Assert.True((await ApiHandler.AdminSetDiscordSettingsAsync(s)).Success);
            // With KillFeedChannelId set to "#kills" the save is refused, and the readback below
            // still shows the values from the accepted save.
            s.KillFeedChannelId = "#kills";
            Assert.False((await ApiHandler.AdminSetDiscordSettingsAsync(s)).Success);

            var back = await ApiHandler.AdminGetDiscordSettingsAsync();
            Assert.Equal(("123456789", 50), (back.GuildId, back.LinkBonusCash));
            // The check reports the saved guild id as ok and the empty member role as fail,
            // matched by text rather than by position in the list.
            var check = await ApiHandler.AdminDiscordCheckAsync();
            Assert.Contains(check.Checks, c => c.State == "ok" && c.Text.Contains("123456789"));
            Assert.Contains(check.Checks, c => c.State == "fail" && c.Text.StartsWith("Member role"));
        }

        [Fact]
        public async Task RequireLinkKeepsUnlinkedPlayersOutUntilTheyLink()
        {
            await StandIn.SignInAdminAsync();
            // The test relies on linking already being configured on the server; RequireLink is
            // only switched on after that is confirmed.
            Assert.True((await ApiHandler.AdminGetDiscordSettingsAsync()).LinkingConfigured);
            Assert.True((await ApiHandler.AdminSetDiscordRequireLinkAsync(true)).Success);
            // RequireLink applies to the whole server, so the finally block turns it off again
            // whatever happens inside.
            try
            {
                Assert.True((await ApiHandler.AdminGetDiscordSettingsAsync()).RequireLink);
                // Staff are never asked to link.
                Assert.False((await ApiHandler.GetWhitelistStatusAsync()).DiscordBlocked);

                // A new, unlinked player is blocked in the whitelist status, and opening the game
                // port throws PlayLockedException carrying the Discord access code.
                await StandIn.NewSignedInUserAsync();
                Assert.True((await ApiHandler.GetWhitelistStatusAsync()).DiscordBlocked);
                var locked = await Assert.ThrowsAsync<PlayLockedException>(() => ApiHandler.OpenGamePortAsync());
                Assert.Equal(AccessCodes.Discord, locked.Code);

                // Linking unblocks the same session at once, with no new sign-in, and the game
                // port then opens.
                await StandIn.LinkDiscordAsync();
                Assert.False((await ApiHandler.GetWhitelistStatusAsync()).DiscordBlocked);
                Assert.True((await ApiHandler.OpenGamePortAsync()).Success);
            }
            finally
            {
                // The current session belongs to the new player, so staff must sign in again
                // before the switch can be reset.
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetDiscordRequireLinkAsync(false);
            }
        }

        [Fact]
        public async Task VoteSiteSavedAndKeyRotated()
        {
            string key = "site" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await StandIn.SignInAdminAsync();
            // Saving with the trailing true is refused both for a key that already exists and for
            // "Bad Key"; a newly made site starts with Live false.
            Assert.True((await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = "Top Sites" }, true)).Success);
            Assert.False((await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = "Again" }, true)).Success);
            Assert.False((await ApiHandler.AdminSaveVoteSiteAsync("Bad Key", new { displayName = "x" }, true)).Success);
            var site = (await ApiHandler.AdminVoteSitesAsync()).Single(x => x.Key == key);
            Assert.Equal(("Top Sites", false), (site.Name, site.Live));

            // Saved without the trailing flag, the existing site is updated; being enabled and
            // having a vote URL, reward and cooldown makes it Live, with no Problems listed.
            Assert.True((await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = "Top Sites", enabled = true, voteUrl = "https://vote.example/q", rewardCash = 20, cooldownHours = 12 })).Success);
            site = (await ApiHandler.AdminVoteSitesAsync()).Single(x => x.Key == key);
            Assert.Equal((true, 20, 12), (site.Live, site.RewardCash, site.CooldownHours));
            Assert.Empty(site.Problems);

            // Rotating the key gives a new callback URL, and the site list reports that same new
            // URL afterwards.
            var rotated = await ApiHandler.AdminRotateVoteKeyAsync(key);
            Assert.True(rotated.Success, rotated.Message);
            Assert.NotEqual(site.CallbackUrl, rotated.CallbackUrl);
            Assert.Equal(rotated.CallbackUrl, (await ApiHandler.AdminVoteSitesAsync()).Single(x => x.Key == key).CallbackUrl);
        }

        [Fact]
        public async Task VoteLogShowsConfirmedVotesAndTheItemRewardIsMailedOnce()
        {
            string key = "log" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = "Top List", enabled = true, voteUrl = "https://toplist.example/vote", rewardCash = 20, cooldownHours = 12, rewardItemKey = 4242, rewardItemCount = 3 }, true)).Success);
            string userId = await StandIn.RegisterAsync();
            // Two votes are posted back to back for the same player: the first is rewarded, and
            // the second lands inside the 12-hour cooldown.
            await StandIn.PostAsync("/_standin/vote/" + key + "/" + userId);
            await StandIn.PostAsync("/_standin/vote/" + key + "/" + userId);

            var rows = await ApiHandler.AdminVoteLogAsync(key);
            // The log is newest first, so the second vote's Cooldown row comes before the first
            // vote's Rewarded row.
            Assert.Equal(new[] { "Cooldown", "Rewarded" }, rows.Select(r => r.Outcome));
            // The Paid text combines the cash and item rewards, while the cooldown row paid
            // nothing and so shows an empty string.
            Assert.Equal((userId, "20 cash + Item 4242 ×3", ""), (rows[1].Player, rows[1].Paid, rows[0].Paid));
            // Exactly one delivery exists for the player across all statuses, so the item went out
            // once despite two votes; the rewarded row points at that delivery's id.
            var mailed = Assert.Single(await ApiHandler.AdminListDeliveriesAsync("All"), d => d.UserId == userId);
            Assert.Equal((4242L, 3L, (Guid?)mailed.Id), (mailed.GameItemId, mailed.Quantity, rows[1].DeliveryId));
            // Called without a site key, the log covers every site, including this one.
            Assert.Contains(await ApiHandler.AdminVoteLogAsync(), r => r.Site == key);
        }

        [Fact]
        public async Task ReferralSettingsAndApproval()
        {
            string referrer = await StandIn.NewSignedInUserAsync();
            await StandIn.SignInAdminAsync();
            var settings = (await ApiHandler.AdminReferralsAsync()).Settings;
            settings.Enabled = true;
            // Five hours is accepted; the save with zero hours below is refused, and the readback
            // still shows 5.
            settings.Hours = 5;
            settings.ForNew = new ReferralReward { Cash = 100 };
            Assert.True((await ApiHandler.AdminSaveReferralSettingsAsync(settings)).Success);
            settings.Hours = 0;
            Assert.False((await ApiHandler.AdminSaveReferralSettingsAsync(settings)).Success);
            var saved = (await ApiHandler.AdminReferralsAsync()).Settings;
            Assert.Equal((true, 5, 100L), (saved.Enabled, saved.Hours, saved.ForNew.Cash));

            string invited = await StandIn.NewSignedInUserAsync();
            // A player cannot name themself as referrer, since the invited id is the signed-in
            // player's own.
            Assert.False((await ApiHandler.SetReferrerAsync(invited)).Success);
            var set = await ApiHandler.SetReferrerAsync(referrer);
            Assert.True(set.Success, set.Message);
            // Review true means the referral waits for staff; setting a referrer a second time is
            // refused.
            Assert.True(set.Review);
            Assert.False((await ApiHandler.SetReferrerAsync(referrer)).Success);

            await StandIn.SignInAdminAsync();
            var row = (await ApiHandler.AdminReferralsAsync()).Rows.Single(r => r.Login == invited);
            Assert.Equal(("review", referrer), (row.Status, row.ReferrerLogin));
            // Approval moves the status from review to counting; approving again is refused
            // because the row is no longer under review.
            Assert.True((await ApiHandler.AdminApproveReferralAsync(row.AccountId)).Success);
            Assert.Equal("counting", (await ApiHandler.AdminReferralsAsync()).Rows.Single(r => r.Login == invited).Status);
            Assert.False((await ApiHandler.AdminApproveReferralAsync(row.AccountId)).Success);
            // Removing the referral deletes its row from the admin list entirely.
            Assert.True((await ApiHandler.AdminRemoveReferralAsync(row.AccountId)).Success);
            Assert.DoesNotContain((await ApiHandler.AdminReferralsAsync()).Rows, r => r.Login == invited);
        }
    }
}
