using System;
using System.Net.Http;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavilia.Tests
{
    /// <summary>
    /// The API stand-in that tests/run starts (QUAVILIA_API_BASE), and sign-in the way LoginForm
    /// does it: LoginAsync, then Session.Current.SignIn with the result.
    /// </summary>
    internal static class StandIn
    {
        public static readonly string Base = Environment.GetEnvironmentVariable("QUAVILIA_API_BASE") ?? "http://127.0.0.1:5080";
        public const string AdminUser = "admin", AdminPassword = "admin-pass";
        private static readonly HttpClient Http = new HttpClient();

        public static string NewUserId() => "u" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>The last code the stand-in "mailed" to an account.</summary>
        public static Task<string> OutboxAsync(string userId) => Http.GetStringAsync(Base + "/_standin/outbox/" + userId);

        public static async Task<string> RegisterAsync(string password = "pass-123")
        {
            string userId = NewUserId();
            var reg = await ApiHandler.RegisterAsync(userId, password, userId + "@example.test", "2000-01-01");
            Assert.True(reg.Success, reg.Message);
            return userId;
        }

        public static void SignIn(LoginResult r)
        {
            Assert.Equal(LoginOutcome.Success, r.Outcome);
            Session.Current.SignIn(r.User.AccountId, r.User.UserId, r.User.Nickname, r.User.Email, r.User.CashBalance,
                r.User.Privilege, r.User.GameLinked, r.User.GameUserNo, r.User.DiscordLinked, r.Token, r.TokenExpiresAt, r.User.VmApproved);
        }

        public static async Task SignInAsync(string userId, string password = "pass-123")
            => SignIn(await ApiHandler.LoginAsync(userId, password));

        /// <summary>A fresh account, registered and signed in; its user id is returned.</summary>
        public static async Task<string> NewSignedInUserAsync()
        {
            string userId = await RegisterAsync();
            await SignInAsync(userId);
            return userId;
        }

        public static Task SignInAdminAsync() => SignInAsync(AdminUser, AdminPassword);
    }
}
