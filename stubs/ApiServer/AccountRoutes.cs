using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// /account: balance and the cash ledger, cash transfers, the account's info, other sessions,
/// referrals and the Discord link; /giftcode/redeem; and the admin routes that put cash in
/// (grant cash, create a gift code). Cash is a paid thing here: an account starts with none, and
/// only an admin's call adds it. Every change of cash goes through Move, which writes the ledger.
/// </summary>
public static class AccountRoutes
{
    private sealed class Row
    {
        public long Id, Delta, After;
        public string Reason, Note;
        public DateTime At = DateTime.UtcNow;
    }

    private sealed class Wallet
    {
        public readonly List<Row> Ledger = new();
        public long Donated;
    }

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

    private static readonly Dictionary<Guid, Wallet> Wallets = new();
    private static readonly Dictionary<string, GiftCode> GiftCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Who named whom as their referrer, keyed by the invited account.</summary>
    private static readonly Dictionary<Guid, (Account By, DateTime At)> Referrers = new();
    private static readonly Dictionary<Guid, DiscordLink> Discord = new();
    private static long _lastRow;

    /// <summary>Referral settings (an admin's to change): on, and the hours an invited player must play.</summary>
    public static bool ReferralsEnabled = true;
    public static int ReferralHours = 10;

    private static Wallet WalletOf(Account a) => Wallets.TryGetValue(a.AccountId, out var w) ? w : Wallets[a.AccountId] = new Wallet();

    /// <summary>Moves cash into (delta &gt; 0) or out of an account and writes the ledger row;
    /// false, with nothing moved, when the balance would go below zero.</summary>
    public static bool Move(Account a, long delta, string reason, string note)
    {
        lock (Store.Gate)
        {
            if (a.CashBalance + delta < 0) return false;
            a.CashBalance = checked((int)(a.CashBalance + delta));
            WalletOf(a).Ledger.Add(new Row { Id = ++_lastRow, Delta = delta, After = a.CashBalance, Reason = reason, Note = note });
            return true;
        }
    }

    /// <summary>Null for an admin's bearer; else the answer to give (401 signed out, 403 not an admin).</summary>
    public static IResult NotAdmin(Account a) => a == null ? Results.Unauthorized() : a.Privilege < 5 ? Results.StatusCode(403) : null;

    public static long Long(this JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue(out long n) ? n : 0;

    private static Account ByName(string name)
    {
        lock (Store.Gate)
            return Store.Find(name) ?? Store.Accounts.Values.FirstOrDefault(x => string.Equals(x.Nickname, name, StringComparison.OrdinalIgnoreCase));
    }

    private static JsonObject Balance(Account a)
    {
        lock (Store.Gate)
        {
            var w = WalletOf(a);
            return new JsonObject
            {
                ["cashBalance"] = a.CashBalance,
                ["totalCashEver"] = w.Ledger.Where(r => r.Delta > 0).Sum(r => r.Delta),
                ["totalCashDonated"] = w.Donated,
            };
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/balance", (HttpContext ctx) =>
            Store.Caller(ctx) is { } a ? Results.Json(Balance(a)) : Results.Unauthorized());

        app.MapGet("/account/ledger", (HttpContext ctx, int? limit) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(WalletOf(a).Ledger.AsEnumerable().Reverse().Take(limit ?? 50).Select(r => new
                {
                    id = r.Id, deltaSigned = r.Delta, balanceAfter = r.After, reason = r.Reason, note = r.Note, createdAt = r.At,
                }).ToList());
        });

        app.MapGet("/account/me/info", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var info = Balance(a);
            info["userId"] = a.UserId; info["email"] = a.Email; info["createdAt"] = a.CreatedUtc;
            info["gameLinked"] = a.GameLinked; info["gameUserNo"] = a.GameUserNo; info["nickname"] = a.Nickname;
            info["isAdmin"] = a.Privilege >= 5;
            return Results.Json(info);
        });

        app.MapPost("/account/transfer", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            long amount = b.Long("Amount");
            var to = ByName(b.Str("RecipientUserId")?.Trim());
            if (to == null) return Store.Fail("No player by that name.");
            if (to == a) return Store.Fail("You can't send cash to yourself.");
            if (amount <= 0) return Store.Fail("The amount must be positive.");
            string note = b.Str("Note")?.Trim();
            lock (Store.Gate)
            {
                if (!Move(a, -amount, "Transfer", "To " + to.Nickname + (string.IsNullOrEmpty(note) ? "" : ": " + note)))
                    return Store.Fail($"You only have {a.CashBalance:N0} cash.");
                Move(to, amount, "Transfer", "From " + a.Nickname + (string.IsNullOrEmpty(note) ? "" : ": " + note));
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
                if (g.Cash > 0) Move(a, g.Cash, "GiftCode", g.Name ?? g.Code);
                return Results.Json(new { success = true, message = "Redeemed " + (g.Name ?? g.Code) + ".", cashAwarded = g.Cash, itemsAwarded = g.Items, newBalance = a.CashBalance });
            }
        });

        app.MapPost("/admin/users/{id:guid}/grant-cash", async (HttpContext ctx, Guid id) =>
        {
            if (NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            var to = Store.FindById(id);
            if (to == null) return Store.Fail("No such account.");
            long amount = b.Long("Amount");
            if (!Move(to, amount, "AdminGrant", b.Str("Note"))) return Store.Fail("That would take the balance below zero.");
            if (b.Long("DonatedCents") > 0) lock (Store.Gate) WalletOf(to).Donated += amount;
            return Store.Ok($"Granted {amount:N0} cash.");
        });

        app.MapPost("/admin/giftcodes", async (HttpContext ctx) =>
        {
            if (NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            var g = new GiftCode
            {
                Code = string.IsNullOrWhiteSpace(b.Str("Code")) ? Store.NewRecoveryCode() : b.Str("Code").Trim(),
                Name = b.Str("Name"), Max = b["MaxRedemptions"] == null ? null : (int)b.Long("MaxRedemptions"),
                Once = b["OncePerAccount"]?.GetValue<bool>() == true, Cash = (int)b.Long("CashAmount"),
                From = b["ValidFrom"]?.GetValue<DateTime>(), To = b["ValidTo"]?.GetValue<DateTime>(),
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
