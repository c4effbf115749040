// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /account: the account's info, cash transfers (through CashRoutes.Add), other sessions and the
/// Discord link.
/// </summary>
public static class AccountRoutes
{
    /// <summary>A Discord link request: made by /account/discord/start, used when the player approves it.</summary>
    private sealed class DiscordLink
    {
        public string State, Handle, DiscordId;
        public DateTime? AttemptAt, UsedAt;
    }

    private static readonly Dictionary<Guid, DiscordLink> Discord = new();

    /// <summary>The linked Discord account's id and handle, or nulls while the account isn't linked.</summary>
    public static (string Id, string Handle) DiscordOf(Account a)
    {
        lock (Store.Gate) return a.DiscordLinked && Discord.TryGetValue(a.AccountId, out var d) ? (d.DiscordId, d.Handle) : (null, null);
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
                d.UsedAt = DateTime.UtcNow; d.Handle = handle ?? "player"; d.DiscordId = Store.NewCode(9) + Store.NewCode(9);
                Store.FindById(id).DiscordLinked = true;
            }
            return Results.Text("ok");
        });
    }
}
