using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// /account: the account's info, cash transfers, other sessions, referrals and the Discord link;
/// gift codes, which an admin creates and a player redeems. Cash moves through CashRoutes.Add.
/// </summary>
public static class AccountRoutes
{
    private sealed class GiftCode
    {
        public Guid Id = Guid.NewGuid();
        public string Code, Name;
        public int? Max;
        public bool Once;
        public DateTime? From, To;
        public int Cash, Items;
        public readonly List<Guid> RedeemedBy = new();
    }

    /// <summary>A Discord link request: made by /account/discord/start, used when the player approves it.</summary>
    private sealed class DiscordLink
    {
        public string State, Handle, DiscordId;
        public DateTime? AttemptAt, UsedAt;
    }

    private static readonly Dictionary<string, GiftCode> GiftCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Who named whom as their referrer, keyed by the invited account.</summary>
    private static readonly Dictionary<Guid, (Account By, DateTime At)> Referrers = new();
    private static readonly Dictionary<Guid, DiscordLink> Discord = new();

    /// <summary>Referral settings (an admin's to change): on, and the hours an invited player must play.</summary>
    public static bool ReferralsEnabled = true;
    public static int ReferralHours = 10;

    private static Account ByName(string name)
    {
        lock (Store.Gate)
            return Store.Find(name) ?? Store.Accounts.Values.FirstOrDefault(x => string.Equals(x.Nickname, name, StringComparison.OrdinalIgnoreCase));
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

        app.MapPost("/account/transfer", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            long amount = (long?)b["Amount"] ?? 0;
            var to = ByName(b.Str("RecipientUserId")?.Trim());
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

        app.MapGet("/account/referral", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                object Link(Account x, DateTime at) => new { name = x.Nickname, setAt = at, source = "launcher", playedMinutes = 0, status = "pending" };
                bool named = Referrers.TryGetValue(a.AccountId, out var by);
                return Results.Json(new
                {
                    enabled = ReferralsEnabled,
                    hours = ReferralHours,
                    myFamily = a.GameLinked ? a.Nickname : null,
                    canSet = ReferralsEnabled && !named,
                    invitedBy = named ? Link(by.By, by.At) : null,
                    invited = Referrers.Where(r => r.Value.By == a).Select(r => Link(Store.FindById(r.Key), r.Value.At)).ToList(),
                });
            }
        });

        app.MapPost("/account/referral", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var by = ByName((await Store.BodyAsync(ctx)).Str("Referrer")?.Trim());
            lock (Store.Gate)
            {
                if (!ReferralsEnabled) return Store.Fail("Referrals are switched off right now.");
                if (Referrers.ContainsKey(a.AccountId)) return Store.Fail("You've already named who invited you.");
                if (by == null) return Store.Fail("No player by that name.");
                if (by == a) return Store.Fail("You can't name yourself.");
                Referrers[a.AccountId] = (by, DateTime.UtcNow);
            }
            return Store.Ok("Saved: " + by.Nickname + " invited you.");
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
                    lastAttemptAt = d?.AttemptAt, lastUsedAt = d?.UsedAt, lastHandle = d?.Handle,
                });
            }
        });

        // Plays the player approving the link in the browser: Discord would send them back to the
        // server with this state.
        app.MapGet("/_standin/discord/authorize/{state}", (string state, string handle) =>
        {
            lock (Store.Gate)
            {
                var (id, d) = Discord.FirstOrDefault(kv => kv.Value.State == state);
                if (d == null || d.UsedAt != null) return Results.NotFound();
                d.UsedAt = DateTime.UtcNow; d.Handle = handle ?? "player"; d.DiscordId = Store.NewCode(18);
                Store.FindById(id).DiscordLinked = true;
            }
            return Results.Text("ok");
        });

        app.MapPost("/giftcode/redeem", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            string code = (await Store.BodyAsync(ctx)).Str("Code")?.Trim() ?? "";
            lock (Store.Gate)
            {
                var now = DateTime.UtcNow;
                if (!GiftCodes.TryGetValue(code, out var g) || g.From > now || g.To < now) return Store.Fail("That code isn't valid.");
                if (g.Once && g.RedeemedBy.Contains(a.AccountId)) return Store.Fail("You've already redeemed this code.");
                if (g.RedeemedBy.Count >= g.Max) return Store.Fail("This code has been used up.");
                g.RedeemedBy.Add(a.AccountId);
                if (g.Cash > 0) CashRoutes.Add(a, g.Cash, "GiftCode", g.Name ?? g.Code);
                return Results.Json(new { success = true, message = "Redeemed " + (g.Name ?? g.Code) + ".", cashAwarded = g.Cash, itemsAwarded = g.Items, newBalance = a.CashBalance });
            }
        });

        app.MapPost("/admin/giftcodes", async (HttpContext ctx) =>
        {
            if (CashRoutes.NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            var g = new GiftCode
            {
                Code = string.IsNullOrWhiteSpace(b.Str("Code")) ? Store.NewRecoveryCode() : b.Str("Code").Trim(),
                Name = b.Str("Name"), Max = (int?)b["MaxRedemptions"],
                Once = (bool?)b["OncePerAccount"] == true, Cash = (int?)b["CashAmount"] ?? 0,
                From = (DateTime?)b["ValidFrom"], To = (DateTime?)b["ValidTo"],
                Items = (b["Items"] as JsonArray)?.Count ?? 0,
            };
            lock (Store.Gate)
            {
                if (GiftCodes.ContainsKey(g.Code)) return Store.Fail("That code already exists.");
                GiftCodes[g.Code] = g;
            }
            return Results.Json(new { success = true, message = "Gift code created.", id = g.Id, code = g.Code });
        });
    }
}
