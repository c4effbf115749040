// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /account: the account's info and stats, cash transfers (through CashRoutes.Add), other sessions
/// and the Discord link with its booster reward. The stats come from what the stand-in knows: the
/// game link, cash, market silver and the game's kill records under the account's family name.
/// </summary>
public static class AccountRoutes
{
    /// <summary>A Discord link request: made by /account/discord/start, used when the player approves it.</summary>
    private sealed class DiscordLink
    {
        public string State, Handle, DiscordId;
        public DateTime? AttemptAt, UsedAt, BoosterClaimAt;
        /// <summary>Whether the linked Discord account boosts the server: Discord's side, set by /_standin/discord/booster.</summary>
        public bool Booster;
    }

    private static readonly Dictionary<Guid, DiscordLink> Discord = new();

    /// <summary>The account's Discord link while it is linked, or null; the caller holds Store.Gate.</summary>
    private static DiscordLink Linked(Account a) => a.DiscordLinked && Discord.TryGetValue(a.AccountId, out var d) ? d : null;

    /// <summary>The booster reward staff set in the Discord settings; claims are 7 days apart unless they set otherwise.</summary>
    private static (long Item, long Count, string Message, int Days) BoosterReward()
    {
        int days = (int?)CommunityAdminRoutes.DiscordSetting("boosterCooldownDays") ?? 0;
        return ((long?)CommunityAdminRoutes.DiscordSetting("boosterRewardItemKey") ?? 0, (long?)CommunityAdminRoutes.DiscordSetting("boosterRewardItemCount") ?? 0,
            (string)CommunityAdminRoutes.DiscordSetting("boosterRewardMessage"), days > 0 ? days : 7);
    }

    /// <summary>
    /// The Discord member role, which the status and the role check both carry. No bot reads the
    /// Discord server here, so it follows the link: it opens once the account has played (has its
    /// game account).
    /// </summary>
    private static (string State, string Message) Role(Account a) =>
        !a.DiscordLinked ? ("off", "Link your Discord account first.")
        : a.GameLinked ? ("unlocked", "The community channels in our Discord are open to you.")
        : ("needsPlay", "Your community channels open once you've played.");

    /// <summary>The names met most often, with their counts.</summary>
    private static object Top(IEnumerable<string> names)
        => names.GroupBy(n => n).OrderByDescending(g => g.Count()).Take(5).Select(g => new { nickname = g.Key, count = g.Count() }).ToList();

    /// <summary>The linked Discord account's id and handle, or nulls while the account isn't linked.</summary>
    public static (string Id, string Handle) DiscordOf(Account a)
    {
        lock (Store.Gate) return Linked(a) is { } d ? (d.DiscordId, d.Handle) : (null, null);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/me/info", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return Results.Json(new
            {
                userId = a.UserId, email = a.Email, createdAt = a.CreatedUtc, nickname = a.Nickname, isAdmin = a.Privilege >= 5,
                cashBalance = a.CashBalance, totalCashEver = CashRoutes.TotalEver(a), totalCashDonated = CashRoutes.TotalDonated(a),
                gameLinked = a.GameLinked, gameUserNo = a.GameUserNo,
            });
        });

        app.MapGet("/account/me/stats", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            bool Mine(string name) => a.GameLinked && string.Equals(name, a.Nickname, StringComparison.OrdinalIgnoreCase);
            List<GameRoutes.Kill> kills, deaths;
            lock (GameRoutes.KillLog) (kills, deaths) = (GameRoutes.KillLog.Where(k => Mine(k.Killer)).Reverse().ToList(), GameRoutes.KillLog.Where(k => Mine(k.Victim)).Reverse().ToList());
            long silver = a.GameUserNo is int no ? MarketAdminRoutes.Wallet(no).GetValueOrDefault((MarketAdminRoutes.SilverKey, 0)) : 0;
            var premium = AdminUserRoutes.PremiumUntil(a);
            int listings, asyncTrades, liveTrades;
            lock (Store.Gate)
            {
                listings = MarketAdminRoutes.Sells.Count(l => l.UserNo == (a.GameUserNo ?? -1) && l.LeftCount > 0);
                asyncTrades = TradeRoutes.Trades.Count(t => (string)t["status"] == "Accepted" && (MarketRoutes.Is(t, "fromUserId", a) || MarketRoutes.Is(t, "toUserId", a)));
                liveTrades = MarketRoutes.LiveSessions.Count(x => x.Status == "Completed" && (x.A == a || x.B == a));
            }
            return Results.Json(new
            {
                gameLinked = a.GameLinked, nickname = a.GameLinked ? a.Nickname : null, userNo = a.GameUserNo, accountCreatedAt = a.CreatedUtc,
                lastLoginAt = SupportRoutes.LastLogin(a), discordLinked = a.DiscordLinked, silver, cashBalance = a.CashBalance,
                totalCashEver = CashRoutes.TotalEver(a), totalCashDonated = CashRoutes.TotalDonated(a),
                totalKills = kills.Count, totalDeaths = deaths.Count, bestStreak = kills.Select(k => k.KillStreak).DefaultIfEmpty().Max(),
                recentKills = kills.Take(10).Select(k => new { when = k.When, opponent = k.Victim, opponentGuild = k.VictimGuild, killStreak = k.KillStreak }),
                recentDeaths = deaths.Take(10).Select(k => new { when = k.When, opponent = k.Killer, opponentGuild = k.KillerGuild, killStreak = k.KillStreak }),
                topVictims = Top(kills.Select(k => k.Victim)), topKillers = Top(deaths.Select(k => k.Killer)),
                characters = GameRoutes.CharactersOf(a), isPremium = premium > DateTime.UtcNow, premiumExpiresAt = premium, activeListings = listings,
                asyncTradesCompleted = asyncTrades, liveTradesCompleted = liveTrades, totalPlayTimeMin = GameRoutes.PlayMinutes(a),
            });
        });

        // One point a day over the days asked, from the wallet's first silver change on: the silver at that day's end.
        app.MapGet("/account/me/silver-history", (HttpContext ctx, int? days) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            int n = Math.Max(1, days ?? 60);
            var today = DateTime.UtcNow.Date;
            lock (Store.Gate)
            {
                var changes = MarketAdminRoutes.SilverByDay.Where(kv => kv.Key.UserNo == a.GameUserNo).OrderBy(kv => kv.Key.Day).ToList();
                return Results.Json(new
                {
                    points = Enumerable.Range(0, n).Select(i => today.AddDays(i + 1 - n)).Where(d => changes.Any(kv => kv.Key.Day <= d))
                        .Select(d => new { date = d, silver = changes.Last(kv => kv.Key.Day <= d).Value }).ToList(),
                });
            }
        });

        app.MapPost("/account/transfer", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            long amount = (long?)b["Amount"] ?? 0;
            var to = AdminUserRoutes.Resolve(b.Str("RecipientUserId")?.Trim());
            if (to == null) return Store.Fail("No player by that name.");
            if (to == a) return Store.Fail("You can't send cash to yourself.");
            if (amount <= 0) return Store.Fail("The amount must be positive.");
            string note = b.Str("Note")?.Trim();
            lock (Store.Gate)
            {
                if (!CashRoutes.Add(a, -amount, "Transfer", "To " + to.Nickname + (string.IsNullOrEmpty(note) ? "" : ": " + note)))
                    return Store.Fail($"You only have {a.CashBalance:N0} cash.");
                CashRoutes.Add(to, amount, "Transfer", "From " + a.Nickname + (string.IsNullOrEmpty(note) ? "" : ": " + note));
            }
            return Store.Ok($"Sent {amount:N0} cash to {to.Nickname}.");
        });

        app.MapPost("/account/sessions/force-logout-others", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var mine = Guid.Parse(ctx.Request.Headers.Authorization.ToString().Substring(7).Trim());
            int n = 0;
            foreach (var t in Store.Tokens.Where(t => t.Value == a && t.Key != mine).Select(t => t.Key).ToList())
                if (Store.Tokens.TryRemove(t, out _)) n++;
            return Store.Ok(n == 1 ? "Signed out 1 other session." : $"Signed out {n} other sessions.");
        });

        app.MapPost("/account/discord/start", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            string state = Guid.NewGuid().ToString("N");
            lock (Store.Gate)
            {
                var d = Discord.TryGetValue(a.AccountId, out var old) ? old : Discord[a.AccountId] = new DiscordLink();
                d.State = state; d.AttemptAt = DateTime.UtcNow; d.UsedAt = null;
            }
            return Results.Json(new { success = true, state, authorizeUrl = "https://discord.com/oauth2/authorize?response_type=code&scope=identify&state=" + state });
        });

        app.MapGet("/account/discord/status", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Discord.TryGetValue(a.AccountId, out var d);
                return Results.Json(new
                {
                    linked = a.DiscordLinked, discordId = d?.DiscordId, handle = a.DiscordLinked ? d?.Handle : null,
                    roleState = Role(a).State, roleMessage = Role(a).Message, lastAttemptAt = d?.AttemptAt, lastUsedAt = d?.UsedAt, lastHandle = d?.Handle,
                });
            }
        });

        app.MapPost("/account/discord/unlink", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                if (Linked(a) is not { } d) return Store.Fail("No Discord account is linked.");
                (a.DiscordLinked, d.DiscordId, d.Booster) = (false, null, false);
            }
            return Store.Ok("Your Discord account is unlinked.");
        });

        app.MapPost("/account/discord/role-check", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var (state, message) = Role(a);
            return Results.Json(new { linked = a.DiscordLinked, state, message });
        });

        app.MapGet("/account/discord/booster-status", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var r = BoosterReward();
            lock (Store.Gate)
            {
                var d = Linked(a);
                return Results.Json(new
                {
                    linked = d != null, isBooster = d?.Booster == true, lastClaimAt = d?.BoosterClaimAt, nextClaimAt = d?.BoosterClaimAt?.AddDays(r.Days),
                    cooldownDays = r.Days, error = r.Item > 0 && r.Count > 0 ? null : "No booster reward is set up yet.",
                });
            }
        });

        // The booster reward goes to the game's mail once per cooldown.
        app.MapPost("/account/discord/claim-booster", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var r = BoosterReward();
            var now = DateTime.UtcNow;
            lock (Store.Gate)
            {
                var d = Linked(a);
                if (d?.Booster != true) return Store.Fail("Only a linked Discord account that boosts our server can claim this.");
                if (d.BoosterClaimAt?.AddDays(r.Days) is DateTime next && next > now)
                    return Results.Json(new { success = false, message = $"Already claimed; the next reward is ready {next:yyyy-MM-dd HH:mm} UTC.", nextClaimAt = next });
                if (r.Item <= 0 || r.Count <= 0) return Store.Fail("No booster reward is set up yet.");
                d.BoosterClaimAt = now;
            }
            MailRoutes.Deliver(a, r.Item, 0, r.Count, "DiscordBooster");
            return Results.Json(new { success = true, message = string.IsNullOrWhiteSpace(r.Message) ? "Sent to your in-game mail." : r.Message, nextClaimAt = now.AddDays(r.Days) });
        });

        // Plays Discord's side: whether the account's linked Discord account boosts the server.
        app.MapPost("/_standin/discord/booster/{userId}", (string userId, bool on) =>
        {
            lock (Store.Gate)
            {
                if (Store.Find(userId) is not { } a || Linked(a) is not { } d) return Results.NotFound();
                d.Booster = on;
            }
            return Results.Ok();
        });

        // Plays the player approving the link in the browser: Discord would send them back to the
        // server with this state.
        app.MapGet("/_standin/discord/authorize/{state}", (string state, string handle) =>
        {
            lock (Store.Gate)
            {
                var (id, d) = Discord.FirstOrDefault(kv => kv.Value.State == state);
                if (d == null || d.UsedAt != null) return Results.NotFound();
                // The Discord id here is made locally from two Store.NewCode values rather than
                // read from Discord, which assigns the real account ids itself.
                d.UsedAt = DateTime.UtcNow; d.Handle = handle ?? "player"; d.DiscordId = Store.NewCode(9) + Store.NewCode(9);
                var a = Store.FindById(id);
                a.DiscordLinked = true;
                a.SecurityChanges.Add(("Discord linked", d.UsedAt.Value));
            }
            return Results.Text("ok");
        });
    }
}
