/*
 * Runs the friends popup's and the profile's ApiHandler calls across two or three fresh accounts,
 * signing in as whichever account acts. Since StandIn sign-ins replace the one shared Session,
 * each read reflects the account signed in just before it. Requests, messages and typing pings are
 * checked from both sides: one account acts, the other signs in and sees the result. Presence
 * follows whether an account's launcher has called in since signing in, so the order of sign-ins
 * and calls decides who shows online.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>
    /// The friends popup's and the player profile's calls, as they make them, between two or three
    /// accounts: each step signs in as the account that acts.
    /// </summary>
    public class FriendsTests
    {
        /// <summary>Two friends, a and b (b asked, a accepted); b is signed in at the end.</summary>
        private static async Task<(string a, string b)> FriendsAsync()
        {
            // a is only registered; b is created already signed in and sends the request.
            string a = await StandIn.RegisterAsync();
            string b = await StandIn.NewSignedInUserAsync();
            Assert.True((await ApiHandler.SendFriendRequestAsync(a)).Success);
            await StandIn.SignInAsync(a);
            // a has exactly one incoming request, from b, since both accounts are new.
            var request = (await ApiHandler.GetFriendRequestsAsync("incoming")).Single();
            Assert.True((await ApiHandler.AcceptFriendRequestAsync(request.Id)).Success);
            await StandIn.SignInAsync(b);
            return (a, b);
        }

        [Fact]
        public async Task FriendsListShowsWhoseLauncherIsCallingIn()
        {
            string a = await StandIn.RegisterAsync();
            string b = await StandIn.NewSignedInUserAsync();
            await ApiHandler.SendFriendRequestAsync(a);
            // Logs a in directly and keeps the result, so the same session can sign out later.
            // SignIn reuses it without logging in again.
            var aLogin = await ApiHandler.LoginAsync(a, "pass-123");
            StandIn.SignIn(aLogin);
            await ApiHandler.AcceptFriendRequestAsync((await ApiHandler.GetFriendRequestsAsync("incoming")).Single().Id);

            await StandIn.SignInAsync(b);
            var friend = (await ApiHandler.GetFriendsAsync()).Single();
            Assert.Equal(a, friend.UserId);
            Assert.Equal(aLogin.User.AccountId, friend.AccountId);
            // a shows online because its signed-in launcher has called in, here by accepting the
            // request.
            Assert.True(friend.Online);

            // a signs out: its launcher no longer calls in.
            StandIn.SignIn(aLogin);
            // Logging a's own session out is what makes it offline. Signing in as b afterwards
            // does not affect a's state.
            await ApiHandler.LogoutAsync();
            await StandIn.SignInAsync(b);
            Assert.False((await ApiHandler.GetFriendsAsync()).Single().Online);
        }

        [Fact]
        public async Task SearchFindsOtherAccountsWithTheirPresence()
        {
            string never = await StandIn.RegisterAsync();
            string online = await StandIn.NewSignedInUserAsync();
            // Any call made while signed in counts as calling in, which is what makes this account
            // show online to others.
            await ApiHandler.GetFriendsAsync();
            string me = await StandIn.NewSignedInUserAsync();

            // The search matches regardless of case and finds an account that has never signed in,
            // shown offline.
            var row = (await ApiHandler.SearchAccountsAsync(never.ToUpperInvariant())).Single();
            Assert.Equal(never, row.UserId);
            Assert.False(row.Online);
            Assert.True((await ApiHandler.SearchAccountsAsync(online)).Single().Online);
            // Searching for your own id returns nothing, so you are never offered yourself.
            Assert.Empty(await ApiHandler.SearchAccountsAsync(me));
        }

        [Fact]
        public async Task FriendRequestsAreSentAcceptedAndRejected()
        {
            string accepts = await StandIn.RegisterAsync(), rejects = await StandIn.RegisterAsync();
            string sender = await StandIn.NewSignedInUserAsync();
            Assert.True((await ApiHandler.SendFriendRequestAsync(accepts)).Success);
            Assert.True((await ApiHandler.SendFriendRequestAsync(rejects)).Success);
            // Both requests wait as outgoing until their targets act.
            Assert.Equal(2, (await ApiHandler.GetFriendRequestsAsync("outgoing")).Count);

            await StandIn.SignInAsync(accepts);
            var incoming = (await ApiHandler.GetFriendRequestsAsync("incoming")).Single();
            Assert.Equal(sender, incoming.FromUserId);
            Assert.True((await ApiHandler.AcceptFriendRequestAsync(incoming.Id)).Success);
            Assert.Empty(await ApiHandler.GetFriendRequestsAsync("incoming"));
            Assert.Equal(sender, (await ApiHandler.GetFriendsAsync()).Single().UserId);

            await StandIn.SignInAsync(rejects);
            // Rejecting clears the request without making a friendship.
            Assert.True((await ApiHandler.RejectFriendRequestAsync((await ApiHandler.GetFriendRequestsAsync("incoming")).Single().Id)).Success);
            Assert.Empty(await ApiHandler.GetFriendRequestsAsync("incoming"));
            Assert.Empty(await ApiHandler.GetFriendsAsync());

            await StandIn.SignInAsync(sender);
            Assert.Equal(accepts, (await ApiHandler.GetFriendsAsync()).Single().UserId);
            // Once both requests are settled, the sender has no outgoing requests left.
            Assert.Empty(await ApiHandler.GetFriendRequestsAsync("outgoing"));
        }

        [Fact]
        public async Task FriendRequestsThatCantBeMadeAreRefusedWithAReason()
        {
            string other = await StandIn.RegisterAsync();
            string me = await StandIn.NewSignedInUserAsync();
            // An unknown id and your own id are both refused, each with a message the popup can
            // show.
            foreach (var target in new[] { "nobody-" + Guid.NewGuid().ToString("N"), me })
            {
                var r = await ApiHandler.SendFriendRequestAsync(target);
                Assert.False(r.Success);
                Assert.False(string.IsNullOrEmpty(r.Message));
            }
            Assert.True((await ApiHandler.SendFriendRequestAsync(other)).Success);
            // A second request to the same account while one is pending is refused.
            Assert.False((await ApiHandler.SendFriendRequestAsync(other)).Success);

            // Only the one asked may accept.
            long id = (await ApiHandler.GetFriendRequestsAsync("outgoing")).Single().Id;
            // The sender can't accept its own request, even with its id.
            Assert.False((await ApiHandler.AcceptFriendRequestAsync(id)).Success);
        }

        [Fact]
        public async Task RemovingAFriendEndsItForBoth()
        {
            var (a, b) = await FriendsAsync();
            var friend = (await ApiHandler.GetFriendsAsync()).Single();
            Assert.True((await ApiHandler.RemoveFriendAsync(friend.AccountId)).Success);
            Assert.Empty(await ApiHandler.GetFriendsAsync());
            // Removing someone who is no longer a friend fails.
            Assert.False((await ApiHandler.RemoveFriendAsync(friend.AccountId)).Success);

            await StandIn.SignInAsync(a);
            Assert.Empty(await ApiHandler.GetFriendsAsync());
        }

        [Fact]
        public async Task AConversationCarriesMessagesRepliesAndTags()
        {
            var (a, b) = await FriendsAsync();
            // FriendsAsync ends signed in as b, so this is b's account id.
            Guid bId = Session.Current.AccountId;
            Assert.True((await ApiHandler.SendMessageAsync(a, "hello")).Success);

            await StandIn.SignInAsync(a);
            var conv = (await ApiHandler.GetConversationsAsync()).Single();
            Assert.Equal(bId, conv.OtherAccountId);
            Assert.Equal("hello", conv.LastBody);
            // In a's list the last message came from b, so LastFromMe is false.
            Assert.False(conv.LastFromMe);
            var first = (await ApiHandler.GetThreadAsync(bId)).Single();
            const string tagged = "look [item:12345] [gif:https://media.example/wave.gif]";
            // a replies to b's first message with item and gif tags. The body is stored as
            // written, tags included.
            Assert.True((await ApiHandler.SendMessageAsync(b, tagged, first.Id)).Success);
            Guid aId = Session.Current.AccountId;

            await StandIn.SignInAsync(b);
            var thread = await ApiHandler.GetThreadAsync(aId);
            Assert.Equal(new[] { "hello", tagged }, thread.Select(m => m.Body));
            // The thread is oldest first, and FromMe is from the reader's side: b wrote "hello", a
            // wrote the reply.
            Assert.Equal(new[] { true, false }, thread.Select(m => m.FromMe));
            Assert.Equal(first.Id, thread[1].ReplyToId);
            Assert.Equal("hello", thread[1].ReplyToBody);
            // The reply's quoted message shows as b's own, since b is reading.
            Assert.True(thread[1].ReplyToFromMe);
            Assert.Equal(tagged, (await ApiHandler.GetConversationsAsync()).Single().LastBody);
        }

        [Fact]
        public async Task UnreadCountFallsWhenTheThreadIsRead()
        {
            var (a, b) = await FriendsAsync();
            Guid bId = Session.Current.AccountId;
            await ApiHandler.SendMessageAsync(a, "one");
            await ApiHandler.SendMessageAsync(a, "two");
            // The sender's own messages never count as unread for the sender.
            Assert.Equal(0, (await ApiHandler.GetUnreadCountAsync()).Unread);

            await StandIn.SignInAsync(a);
            Assert.Equal(2, (await ApiHandler.GetUnreadCountAsync()).Unread);
            Assert.Equal(2, (await ApiHandler.GetConversationsAsync()).Single().UnreadCount);
            // Opening the thread marks its messages read, so both the overall count and the
            // conversation's count drop to 0.
            await ApiHandler.GetThreadAsync(bId);
            Assert.Equal(0, (await ApiHandler.GetUnreadCountAsync()).Unread);
            Assert.Equal(0, (await ApiHandler.GetConversationsAsync()).Single().UnreadCount);
        }

        [Fact]
        public async Task TypingShowsOnTheOtherSide()
        {
            var (a, b) = await FriendsAsync();
            Guid bId = Session.Current.AccountId;
            Guid aId = (await ApiHandler.GetFriendsAsync()).Single().AccountId;
            Assert.False((await ApiHandler.IsTypingAsync(aId)).Typing);
            await ApiHandler.SendTypingPingAsync(aId);
            // The sender does not see its own ping as the other side typing.
            Assert.False((await ApiHandler.IsTypingAsync(aId)).Typing);

            await StandIn.SignInAsync(a);
            // a, asking about b, sees the ping b sent toward a.
            Assert.True((await ApiHandler.IsTypingAsync(bId)).Typing);
        }

        [Fact]
        public async Task AMessageReachesANonFriend()
        {
            string stranger = await StandIn.RegisterAsync();
            string me = await StandIn.NewSignedInUserAsync();
            // A direct message can be opened to any existing account, friend or not, and it
            // returns that account's id.
            var dm = await ApiHandler.OpenDmAsync(stranger);
            Assert.True(dm.Success);
            Assert.NotNull(dm.AccountId);
            var none = await ApiHandler.OpenDmAsync("nobody-" + Guid.NewGuid().ToString("N"));
            Assert.False(none.Success);
            Assert.False(string.IsNullOrEmpty(none.Message));
            Assert.True((await ApiHandler.SendMessageAsync(stranger, "hi there")).Success);

            await StandIn.SignInAsync(stranger);
            Assert.Equal(dm.AccountId, Session.Current.AccountId);
            Assert.Empty(await ApiHandler.GetFriendsAsync());
            var conv = (await ApiHandler.GetConversationsAsync()).Single();
            Assert.Equal(me, conv.OtherUserId);
            // The message arrives with no friendship, as one unread message in a new conversation.
            Assert.Equal(1, conv.UnreadCount);
        }

        [Fact]
        public async Task GifSearchFindsTheHeldGifsByTheQuery()
        {
            await StandIn.NewSignedInUserAsync();
            // An empty query lists every held gif. Configured shows the gif search is set up at
            // all.
            var all = await ApiHandler.GifSearchAsync("", 24);
            Assert.True(all.Configured);
            // Every full and preview URL must pass GifUrlPolicy, and a failing URL is named in the
            // assertion.
            Assert.All(all.Results, g => Assert.True(GifUrlPolicy.IsAllowed(g.FullUrl) && GifUrlPolicy.IsAllowed(g.PreviewUrl), g.FullUrl));

            var gg = (await ApiHandler.GifSearchAsync("GOOD game", 24)).Results;
            // The query matches regardless of case and narrows the list: at least one hit, and
            // fewer than all.
            Assert.InRange(gg.Count, 1, all.Results.Count - 1);
            Assert.All(gg, g => Assert.Contains("good game", g.Title, StringComparison.OrdinalIgnoreCase));
            Assert.Empty((await ApiHandler.GifSearchAsync("no-such-gif", 24)).Results);
        }

        [Fact]
        public async Task APlayersProfileByUserId()
        {
            string other = await StandIn.RegisterAsync();
            string me = await StandIn.NewSignedInUserAsync();
            var p = await ApiHandler.GetPlayerProfileAsync(other);
            Assert.Equal(other, p.UserId);
            Assert.False(p.Online);
            // An account that has never signed in has no last-seen time, but its creation time is
            // always set.
            Assert.Null(p.LastSeenAt);
            Assert.NotNull(p.AccountCreatedAt);
            // An unknown user id gives null, not an empty profile.
            Assert.Null(await ApiHandler.GetPlayerProfileAsync("nobody-" + Guid.NewGuid().ToString("N")));

            await StandIn.SignInAsync(other);
            var mine = await ApiHandler.GetPlayerProfileAsync(me);
            // Seen from the other account, the earlier signed-in account is online with a
            // last-seen time.
            Assert.True(mine.Online);
            Assert.NotNull(mine.LastSeenAt);
        }
    }
}
