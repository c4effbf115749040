/*
 * Calls the community windows' ApiHandler methods the way the top-up, vote, leaderboard, boss
 * alert and patch notes windows do. Each test first sets the data it needs, as an admin save or a
 * post to the StandIn record and vote paths, then reads it back as an ordinary signed-in user.
 * Keys, titles and categories get random suffixes, so rows from other tests or earlier runs in the
 * same shared store can't match. Leaderboard checks compare values with each other, not against
 * exact totals, because records pile up across tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// The top-up, vote, leaderboard, boss-alert and patch-notes windows' calls, as the windows make
    /// them. Vote sites and notes are an admin's; the packages and boss timetable are the stand-in's
    /// starting config, and the game's records are played through /_standin/game/record.
    /// </summary>
    public class CommunityTests
    {
        [Fact]
        public async Task TopupPackagesAreListed()
        {
            await StandIn.NewSignedInUserAsync();
            var packages = await ApiHandler.GetTopupPackagesAsync();
            Assert.NotEmpty(packages);
            // Every listed package must have positive cash, a positive USD price and a name.
            Assert.All(packages, p => Assert.True(p.Cash > 0 && p.PriceUsd > 0 && !string.IsNullOrEmpty(p.Name)));
        }

        [Fact]
        public async Task VoteSitesAreListedAndAVotesOutcomeIsPickedUp()
        {
            // Six hex characters of a new Guid keep this site's key apart from other runs' sites.
            string key = "vote" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = "Top List", enabled = true, voteUrl = "https://toplist.example/vote", rewardCash = 20, cooldownHours = 12 }, true)).Success);

            string userId = await StandIn.NewSignedInUserAsync();
            var before = await ApiHandler.VoteSitesAsync();
            Assert.True(before.CanVote);
            var site = before.Sites.Single(s => s.Key == key);
            Assert.True(Uri.TryCreate(site.Url, UriKind.Absolute, out _));
            // Before any vote there is no cooldown, so WaitSeconds is 0 and the reward is the 20
            // saved above.
            Assert.Equal((0, 20), (site.WaitSeconds, site.RewardCash));
            Assert.Null(site.LastOutcomeAt);

            // The vote site confirms the vote to the server; the next poll carries the outcome.
            await StandIn.PostAsync("/_standin/vote/" + site.Key + "/" + userId);
            var after = (await ApiHandler.VoteSitesAsync()).Sites.Single(s => s.Key == site.Key);
            Assert.Equal("Rewarded", after.LastOutcome);
            Assert.NotNull(after.LastOutcomeAt);
            Assert.False(string.IsNullOrEmpty(after.LastOutcomeText));
            // After a reward the cooldown runs. With the saved 12 hours, WaitSeconds lies between
            // 1 and 43200.
            Assert.InRange(after.WaitSeconds, 1, site.CooldownHours * 3600);
        }

        [Fact]
        public async Task LeaderboardForACategoryAndPeriod()
        {
            foreach (var (family, character, value, daysAgo) in new[] { ("Valen", "Aria", 40, 40), ("Valen", "Aria", 5, 2), ("Morrow", "Kest", 12, 0), ("Ibsen", "Tove", 9, 10) })
                await StandIn.PostAsync("/_standin/game/record", new { Family = family, Character = character, Cat = "kills", Value = value, At = DateTime.UtcNow.AddDays(-daysAgo) });

            await StandIn.NewSignedInUserAsync();
            // The third argument caps the rows returned; Total still counts every ranked entry.
            var alltime = await ApiHandler.GetLeaderboardAsync("kills", "alltime", 2);
            var week = await ApiHandler.GetLeaderboardAsync("kills", "week");

            Assert.Equal(2, alltime.Rows.Count);
            // More ranked entries exist than the two rows returned, which shows the cap and the
            // total are separate.
            Assert.True(alltime.Total > alltime.Rows.Count);
            Assert.Equal(new[] { 1, 2 }, alltime.Rows.Select(r => r.Rank));
            Assert.True(alltime.Rows[0].Value >= alltime.Rows[1].Value);
            // The week period leaves out the 40- and 10-day-old records, so its total is smaller
            // than the all-time one.
            Assert.True(week.Total < alltime.Total);
        }

        [Fact]
        public async Task LeaderboardShowsMyRankAndWhoIsOnline()
        {
            // A fresh category holds only the two records written below, so the ranks are exact:
            // 30 ranks first, 20 second.
            string cat = "cat" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string other = await StandIn.RegisterAsync(), me = await StandIn.RegisterAsync();
            foreach (var (family, value) in new[] { (other, 30), (me, 20) })
            {
                // Each family is linked to the game before its record is posted. The board can
                // then tie the row to an account for the online flag.
                await Game.LinkAsync(family);
                await StandIn.PostAsync("/_standin/game/record", new { Family = family, Character = family + "-c", Cat = cat, Value = value });
            }

            await StandIn.SignInAsync(me);
            var board = await ApiHandler.GetLeaderboardAsync(cat, "alltime");
            // Signed in as the account with 20, MyRank shows rank 2, that value and its character.
            Assert.Equal((2, 20L, me + "-c"), (board.MyRank.Rank, board.MyRank.Value, board.MyRank.Character));
            // Rows run in rank order: the other account, only registered, is offline, and this
            // signed-in account is online.
            Assert.Equal(new[] { false, true }, board.Rows.Select(r => r.Online));
        }

        [Fact]
        public async Task BossScheduleWithSubscribeLeadChangeAndUnsubscribe()
        {
            await StandIn.NewSignedInUserAsync();
            var schedule = await ApiHandler.GetBossScheduleAsync();
            Assert.NotEmpty(schedule);
            // The schedule only lists spawns still ahead, so each NextSpawnUtc is later than now.
            Assert.All(schedule, r => Assert.True(r.NextSpawnUtc > DateTime.UtcNow));
            int boss = schedule[0].BossCharacterKey;
            // A fresh account starts with no boss alerts.
            Assert.Empty(await ApiHandler.GetBossAlertsAsync());

            Assert.True(await ApiHandler.SubscribeBossAsync(boss, 15));
            Assert.Equal(15, (await ApiHandler.GetBossAlertsAsync()).Single(a => a.BossCharacterKey == boss).LeadTimeMinutes);

            // A new lead re-subscribes the same boss.
            Assert.True(await ApiHandler.SubscribeBossAsync(boss, 30));
            // Single proves the second subscribe replaced the first alert rather than adding a
            // second.
            Assert.Equal(30, (await ApiHandler.GetBossAlertsAsync()).Single().LeadTimeMinutes);

            // A refusal comes back as false, which the window reverts on.
            Assert.False(await ApiHandler.SubscribeBossAsync(-1, 15));

            Assert.True(await ApiHandler.UnsubscribeBossAsync(boss));
            Assert.Empty(await ApiHandler.GetBossAlertsAsync());
        }

        [Fact]
        public async Task PatchNotesAreListedAndNeverBlank()
        {
            string title = "Sunken Temple " + Guid.NewGuid().ToString("N").Substring(0, 8);
            await StandIn.SignInAdminAsync();
            // The null first argument creates a new note. The tags are given as one
            // comma-separated string.
            Assert.True((await ApiHandler.AdminUpsertPatchNoteAsync(null, "v1.2", title, "A new world boss.", "The boss spawns on Tuesdays.", "content, bosses", DateTime.UtcNow, true, false)).Success);

            await StandIn.NewSignedInUserAsync();
            // The random title suffix picks this note out of a list that other runs also fill.
            var note = (await ApiHandler.GetPatchNotesAsync()).Single(n => n.Title == title);
            Assert.Equal(("v1.2", "The boss spawns on Tuesdays."), (note.Version, note.Body));
            // The tag string "content, bosses" comes back split on the comma and trimmed into two
            // tags.
            Assert.Equal(new[] { "content", "bosses" }, note.Tags);

            // Unreadable (here: signed out), the list holds the one placeholder note.
            Session.Current.SignOut();
            // The placeholder has Id "offline" and is the list's only entry, so the window never
            // shows an empty list.
            Assert.Equal("offline", (await ApiHandler.GetPatchNotesAsync()).Single().Id);
        }
    }
}
