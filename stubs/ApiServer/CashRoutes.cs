namespace ApiServer;

/// <summary>
/// Cash: an account's balance (Account.CashBalance), its ledger (one row per change) and the
/// cash that came with a donation. Players read theirs at /account/balance and /account/ledger;
/// an admin grants cash at /admin/users/{id}/grant-cash. Cash is a paid thing: an account starts
/// with none, and only an admin's call (or a reward the server pays) adds it, through Add.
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
            a.CashBalance = checked((int)(a.CashBalance + delta));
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

    /// <summary>Null for an admin's bearer; else the answer to give (401 signed out, 403 not an admin).</summary>
    public static IResult NotAdmin(Account a) => a == null ? Results.Unauthorized() : a.Privilege < 5 ? Results.StatusCode(403) : null;

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/balance", (HttpContext ctx) => Store.Caller(ctx) is { } a
            ? Results.Json(new { cashBalance = a.CashBalance, totalCashEver = TotalEver(a), totalCashDonated = TotalDonated(a) })
            : Results.Unauthorized());

        app.MapGet("/account/ledger", (HttpContext ctx, int? limit) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate) return Results.Json((Ledgers.GetValueOrDefault(a.AccountId) ?? new()).AsEnumerable().Reverse().Take(limit ?? 50).ToList());
        });

        app.MapPost("/admin/users/{id:guid}/grant-cash", async (HttpContext ctx, Guid id) =>
        {
            if (NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            var a = Store.FindById(id);
            if (a == null) return Store.Fail("No such account.");
            long amount = (long?)b["Amount"] ?? 0;
            if (!Add(a, amount, "AdminGrant", b.Str("Note"))) return Store.Fail("That would take the balance below zero.");
            if ((long?)b["DonatedCents"] > 0) lock (Store.Gate) Donated[a.AccountId] = Donated.GetValueOrDefault(a.AccountId) + amount;
            return Store.Ok("Balance is now " + a.CashBalance + ".");
        });
    }
}
