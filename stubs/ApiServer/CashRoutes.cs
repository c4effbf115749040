// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// Cash: an account's balance (Account.CashBalance), its ledger (one row per change) and the
/// donations recorded for it, in cents. Players read theirs at /account/balance and
/// /account/ledger; staff grant or take cash, and record a donation, at
/// /admin/users/{id}/grant-cash and read any ledger. The admin overview and the top donors are
/// counted from the accounts, their sign-ins and these ledgers (a shop sale is a ShopPurchase row).
/// </summary>
public static class CashRoutes
{
    public sealed record Entry(long Id, long DeltaSigned, long BalanceAfter, string Reason, string Note, DateTime CreatedAt);

    private static readonly Dictionary<Guid, List<Entry>> Ledgers = new();
    private static readonly Dictionary<Guid, long> Donated = new();
    private static long _next;

    /// <summary>Moves the balance by delta and writes the ledger row; false, and nothing changes, if it would go below zero.</summary>
    public static bool Add(Account a, long delta, string reason, string note)
    {
        lock (Store.Gate)
        {
            if (a.CashBalance + delta < 0) return false;
            a.CashBalance += (int)delta;
            if (!Ledgers.TryGetValue(a.AccountId, out var l)) Ledgers[a.AccountId] = l = new();
            l.Add(new Entry(++_next, delta, a.CashBalance, reason, note, DateTime.UtcNow));
            return true;
        }
    }

    public static long TotalEver(Account a)
    {
        lock (Store.Gate) return Ledgers.TryGetValue(a.AccountId, out var l) ? l.Where(e => e.DeltaSigned > 0).Sum(e => e.DeltaSigned) : 0;
    }

    public static long TotalDonated(Account a)
    {
        lock (Store.Gate) return Donated.GetValueOrDefault(a.AccountId);
    }

    private static IResult Ledger(Account a, int? limit)
    {
        lock (Store.Gate) return Results.Json((Ledgers.GetValueOrDefault(a.AccountId) ?? new()).AsEnumerable().Reverse().Take(limit ?? 50).ToList());
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/balance", (HttpContext ctx) => Store.Caller(ctx) is { } a
            ? Results.Json(new { cashBalance = a.CashBalance, totalCashEver = TotalEver(a), totalCashDonated = TotalDonated(a) })
            : Results.Unauthorized());

        app.MapGet("/account/ledger", (HttpContext ctx, int? limit) => Store.Caller(ctx) is { } a ? Ledger(a, limit) : Results.Unauthorized());

        app.MapGet("/admin/users/{id:guid}/ledger", (Guid id, int? limit) => Store.FindById(id) is { } a ? Ledger(a, limit) : Results.NotFound()).Need("players.view");

        app.MapGet("/admin/stats/overview", () =>
        {
            var now = DateTime.UtcNow;
            lock (Store.Gate)
            {
                var accounts = Store.Accounts.Values.ToList();
                var rows = Ledgers.Values.SelectMany(l => l).ToList();
                var sales = rows.Where(e => e.Reason == "ShopPurchase").ToList();
                var week = sales.Where(e => e.CreatedAt >= now.AddDays(-7)).ToList();
                return Results.Json(new
                {
                    totalUsers = accounts.Count,
                    activeLast7d = accounts.Count(a => SupportRoutes.LastLogin(a) >= now.AddDays(-7)),
                    activeLast30d = accounts.Count(a => SupportRoutes.LastLogin(a) >= now.AddDays(-30)),
                    cashInCirculation = accounts.Sum(a => (long)a.CashBalance),
                    lifetimeCashIssued = rows.Where(e => e.DeltaSigned > 0 && e.Reason != "Transfer").Sum(e => e.DeltaSigned),
                    pendingDeliveries = MailRoutes.Pending(),
                    purchasesLast7d = week.Count,
                    revenueLast7d = -week.Sum(e => e.DeltaSigned),
                    topItems = sales.GroupBy(e => e.Note).Select(g => new { name = g.Key, unitsSold = g.Count(), revenue = -g.Sum(e => e.DeltaSigned) })
                        .OrderByDescending(t => t.unitsSold).ThenByDescending(t => t.revenue).Take(10).ToList(),
                    recentAuditEntries = AuditRoutes.Recent(20),
                });
            }
        }).Need("stats.view");

        app.MapGet("/account/leaderboard/donors", (HttpContext ctx, int? limit) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(Donated.OrderByDescending(d => d.Value).Take(limit ?? 20)
                    .Select(d => (a: Store.FindById(d.Key), cents: d.Value)).Select(x => new { userId = x.a.UserId, nickname = x.a.Nickname, total = x.cents }).ToList());
        });

        app.MapPost("/admin/users/{id:guid}/grant-cash", async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.FindById(id);
            int amount = (int?)b["Amount"] ?? 0;
            long cents = (long?)b["DonatedCents"] ?? 0;
            if (a == null) return Store.Fail("No such account.");
            if (amount == 0 || cents < 0) return Store.Fail("Give a non-zero amount.");
            if (!Add(a, amount, cents > 0 ? "Donation" : "AdminGrant", b.Str("Note"))) return Store.Fail("That would take the balance below zero.");
            if (cents > 0) lock (Store.Gate) Donated[a.AccountId] = Donated.GetValueOrDefault(a.AccountId) + cents;
            AuditRoutes.Add(Store.Caller(ctx), "GrantCash", a.UserId, "amount=" + amount + " cents=" + cents + " " + b.Str("Note"));
            return Store.Ok("Balance is now " + a.CashBalance + ".");
        }).Need("economy.cash");
    }
}
