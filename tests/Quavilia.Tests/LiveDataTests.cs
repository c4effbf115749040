using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// The main window's polls, as it makes them: server status, upcoming bosses against the
    /// account's alerts, the live bundle with its fallback to the separate calls, and the answer to
    /// an incoming trade invite. Maintenance
    /// on and off is AdminServerTests' first test. The game's server reports are played through
    /// /_standin/game/status.
    /// </summary>
    public class LiveDataTests
    {
        [Fact]
        public async Task ServerStatusFollowsTheGameServersReports()
        {
            Session.Current.SignOut();
            Assert.Null(await ApiHandler.GetServerStatusAsync());

            await StandIn.NewSignedInUserAsync();
            await StandIn.PostAsync("/_standin/game/status", new { ServerNo = 11, Playing = 7 });
            await StandIn.PostAsync("/_standin/game/status", new { ServerNo = 12, LoggingIn = 2, Playing = 40 });
            var up = (await ApiHandler.GetServerStatusAsync()).Single(s => s.ServerNo == 12);
            Assert.Equal((2, 40), (up.LoggingIn, up.Playing));

            // A server that goes down stops reporting, and leaves the list.
            await StandIn.PostAsync("/_standin/game/status", new { ServerNo = 12, Down = true });
            var after = await ApiHandler.GetServerStatusAsync();
            Assert.DoesNotContain(after, s => s.ServerNo == 12);
            Assert.NotEmpty(after);
        }

        [Fact]
        public async Task UpcomingBossSpawnsWithinTheHoursAsked()
        {
            await StandIn.NewSignedInUserAsync();
            var week = await ApiHandler.GetBossUpcomingAsync(24 * 7);
            Assert.NotEmpty(week);
            Assert.Equal(week.OrderBy(u => u.NextSpawnUtc).Select(u => u.NextSpawnUtc), week.Select(u => u.NextSpawnUtc));
            Assert.All(week, u => Assert.InRange(u.NextSpawnUtc, DateTime.UtcNow, DateTime.UtcNow.AddDays(7)));
            Assert.Single(await ApiHandler.GetBossUpcomingAsync(24 * 7, 1));

            // Only spawns within the hours asked for come back.
            var soon = await ApiHandler.GetBossUpcomingAsync(1);
            Assert.All(soon, u => Assert.True(u.NextSpawnUtc <= DateTime.UtcNow.AddHours(1)));
            Assert.True(soon.Count < week.Count);
        }

        [Fact]
        public async Task LiveBundleAndTheSeparateCallsWhenTheServerLacksIt()
        {
            await StandIn.PostAsync("/_standin/game/status", new { ServerNo = 11, Playing = 7 });
            string me = await StandIn.RegisterAsync();
            await StandIn.NewSignedInUserAsync();
            Assert.True((await ApiHandler.SendFriendRequestAsync(me)).Success);
            Assert.True((await ApiHandler.SendMessageAsync(me, "hi")).Success);
            Assert.True((await ApiHandler.SendMessageAsync(me, "are you on?")).Success);
            await StandIn.SignInAsync(me);

            var (bundle, notSupported) = await ApiHandler.GetLiveBundleAsync(0, 0, 0);
            Assert.False(notSupported);
            Assert.Equal(2, bundle.Unread);
            Assert.Single(bundle.FriendRequests);
            Assert.NotEmpty(bundle.Status);
            Assert.Empty(bundle.TradeInvites);

            // An older server has no /account/live: the 404 says so, and the poll turns to the separate calls.
            await StandIn.PostAsync("/_standin/live/absent?on=true");
            try
            {
                var absent = await ApiHandler.GetLiveBundleAsync(0, 0, 0);
                Assert.True(absent.notSupported);
                Assert.Null(absent.bundle);
            }
            finally { await StandIn.PostAsync("/_standin/live/absent?on=false"); }
        }

        [Fact]
        public async Task TradeInvitesComeWithTheLiveBundle()
        {
            string me = await StandIn.RegisterAsync();
            await Game.LinkAsync(me);
            string inviter = await StandIn.NewSignedInUserAsync();
            await Game.LinkAsync(inviter);
            Guid first = (await ApiHandler.LiveTradeInviteAsync(me)).SessionId.Value;
            Guid second = (await ApiHandler.LiveTradeInviteAsync(me)).SessionId.Value;

            await StandIn.SignInAsync(me);
            var invites = (await ApiHandler.GetLiveBundleAsync(0, 0, 0)).bundle.TradeInvites;
            Assert.Equal(new[] { first, second }, invites.Select(i => i.Id));
            Assert.Equal(inviter, invites[0].UserAId);
        }
    }
}
