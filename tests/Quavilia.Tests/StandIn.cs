using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
        /// <summary>The one client the tests use besides ApiHandler: the stand-in's own routes and its file host.</summary>
        public static readonly HttpClient Http = new HttpClient();

        public static string NewUserId() => "u" + Guid.NewGuid().ToString("N").Substring(0, 12);

        private static int _lastItemKey = new Random().Next(50000, 450000) * 2;

        /// <summary>An item key no other test uses; the key after it (odd) is never handed out either.</summary>
        public static int NewItemKey() => Interlocked.Add(ref _lastItemKey, 2);

        /// <summary>The last code the stand-in "mailed" to an account.</summary>
        public static Task<string> OutboxAsync(string userId) => Http.GetStringAsync(Base + "/_standin/outbox/" + userId);

        /// <summary>POSTs to a /_standin route (body, if any, as JSON) and gives back its answer.</summary>
        public static async Task<string> PostAsync(string pathAndQuery, object body = null)
        {
            var content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var resp = await Http.PostAsync(Base + pathAndQuery, content))
                return await resp.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        public static async Task<string> RegisterAsync(string password = "pass-123")
        {
            string userId = NewUserId();
            var reg = await ApiHandler.RegisterAsync(userId, password, userId + "@example.test", "2000-01-01");
            Assert.True(reg.Success, reg.Message);
            return userId;
        }

        /// <summary>The recovery codes sign-ins handed out (generatedRecoveryCode), by user id.</summary>
        public static readonly ConcurrentDictionary<string, string> IssuedRecoveryCodes = new ConcurrentDictionary<string, string>();

        public static void SignIn(LoginResult r)
        {
            Assert.Equal(LoginOutcome.Success, r.Outcome);
            if (r.GeneratedRecoveryCode != null) IssuedRecoveryCodes[r.User.UserId] = r.GeneratedRecoveryCode;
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

        /// <summary>
        /// A sign-in from another machine: the launcher there sends its own HWID, a MAC (by default
        /// one of that HWID alone) and, when given, its board serial. True when it was let in.
        /// </summary>
        public static async Task<bool> SignInFromAsync(string userId, string hwid, string board = null, string mac = null)
        {
            using (var resp = await Http.PostAsync(Base + "/auth/login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Username"] = userId, ["Password"] = "pass-123", ["Hwid"] = hwid, ["Mac"] = mac ?? "MAC-" + hwid,
                ["Fingerprint"] = new JArray(board == null ? new JObject[0] : new[] { new JObject { ["k"] = "board", ["v"] = board } }).ToString(),
            })))
                return resp.IsSuccessStatusCode;
        }

        /// <summary>Turns two-factor on for the signed-in account (password pass-123) with the mailed code; gives back the device token.</summary>
        public static async Task<string> TurnOnTwoFactorAsync(string userId)
        {
            var start = await ApiHandler.TwoFactorEnableStartAsync("pass-123");
            Assert.True(start.Success, start.Message);
            var on = await ApiHandler.TwoFactorEnableConfirmAsync(start.Challenge, await OutboxAsync(userId));
            Assert.True(on.Success, on.Message);
            return on.DeviceToken;
        }

        /// <summary>
        /// Links Discord to the signed-in account: started as AccountWindow starts it, then approved
        /// as the player would in the browser (handle "mira").
        /// </summary>
        public static async Task LinkDiscordAsync()
        {
            var start = await ApiHandler.DiscordLinkStartAsync();
            await Http.GetStringAsync(Base + "/_standin/discord/authorize/" + start.State + "?handle=mira");
        }

        /// <summary>
        /// Removes the game client's parts from the test's base directory, which stands in for the
        /// launcher's folder (with the self-update and publish leftovers the tests put beside them).
        /// </summary>
        public static void ClearClient()
        {
            foreach (string part in new[] { "Paz", "bin64", "ads", "Resource.ini", "service.ini", "selfupdate", "launcher/publish-hashes.json" }
                         .Select(p => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p)))
            {
                if (Directory.Exists(part)) Directory.Delete(part, true);
                else if (File.Exists(part)) File.Delete(part);
            }
        }

        /// <summary>Puts an item on sale as the seeded admin and gives back its catalog entry.</summary>
        public static async Task<Newton.ShopItem> PutOnSaleAsync(int price, int discountPct = 0, bool visible = true)
        {
            string name = "Item " + Guid.NewGuid().ToString("N").Substring(0, 8);
            await SignInAdminAsync();
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(null, "Cat " + name, 0, true)).Success);
            int category = (await ApiHandler.AdminListCategoriesAsync()).Single(c => c.Name == "Cat " + name).Id;
            var saved = await ApiHandler.AdminUpsertShopItemAsync(new Newton.AdminShopItem
            {
                CategoryId = category, Name = name, GameItemId = 1001, QuantityPerPurchase = 1, Price = price, DiscountPct = discountPct, IsVisible = visible,
            });
            Assert.True(saved.Success, saved.Message);
            return (await ApiHandler.GetShopCatalogAsync()).Items.FirstOrDefault(i => i.Name == name);
        }

        /// <summary>A fresh signed-in account holding cash, which only the seeded admin can grant.</summary>
        public static async Task<string> NewUserWithCashAsync(int cash)
        {
            string userId = await NewSignedInUserAsync();
            Guid id = Session.Current.AccountId;
            await SignInAdminAsync();
            Assert.True((await ApiHandler.AdminGrantCashAsync(id, cash, "test grant")).Success);
            await SignInAsync(userId);
            return userId;
        }
    }

    /// <summary>
    /// What the game itself would write, played through the stand-in's /_standin/game routes: an
    /// account's game account (made at its first play), its characters, chat lines and kills.
    /// </summary>
    internal static class Game
    {
        public static async Task<long> LinkAsync(string userId)
            => (long)JObject.Parse(await StandIn.PostAsync("/_standin/game/link/" + userId))["gameUserNo"];

        /// <summary>A character entering (online) or leaving a game server.</summary>
        public static Task CharacterAsync(long userNo, string name, int level, bool online, int serverNo = 1)
            => StandIn.PostAsync("/_standin/game/character", new { UserNo = userNo, Name = name, ClassType = 4, Level = level, ServerNo = serverNo, Online = online });

        public static Task ChatAsync(long userNo, string nickname, string message) => StandIn.PostAsync("/_standin/game/chat", new { UserNo = userNo, Nickname = nickname, ChatType = 3, Message = message });

        public static Task KillAsync(string killer, string victim) => StandIn.PostAsync("/_standin/game/kill", new { Killer = killer, Victim = victim, KillStreak = 1 });
    }

    internal static class Accounts
    {
        /// <summary>An account's id, found the way the admin panel's search finds it (needs a staff session).</summary>
        public static async Task<Guid> IdAsync(string userId)
            => (await ApiHandler.AdminListUsersAsync(userId, 25, 0)).Single(u => u.UserId == userId).AccountId;
    }
}
