// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// In-game mail and deliveries. Staff mail an item to a family (or login); an account whose game
/// account exists gets it at once, one that has none yet gets a Pending delivery that goes out
/// once it has (a retry tries again). Each send is logged in the audit log as "AdminMail" in the
/// "item= ench= qty= family= ok= err=" form AdminMailGuard reads back.
/// </summary>
public static class MailRoutes
{
    public sealed class Delivery
    {
        public Guid Id = Guid.NewGuid(), LauncherAccountId;
        public int GameUserNo;
        public string UserId, Source, Status = "Pending", LastError;
        public long GameItemId, Quantity;
        public int EnchantLevel, AttemptCount;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? LastAttemptAt;
    }

    private static readonly List<Delivery> Deliveries = new();

    /// <summary>Sends an item to the account's game mail, or queues it until the account has a character.</summary>
    public static Delivery Deliver(Account a, long item, int enchant, long quantity, string source)
    {
        var d = new Delivery { LauncherAccountId = a.AccountId, UserId = a.UserId, GameItemId = item, EnchantLevel = enchant, Quantity = quantity, Source = source };
        lock (Store.Gate) Deliveries.Add(d);
        Attempt(d, a);
        return d;
    }

    public static int Pending()
    {
        lock (Store.Gate) return Deliveries.Count(d => d.Status == "Pending");
    }

    private static bool Attempt(Delivery d, Account a)
    {
        lock (Store.Gate)
        {
            d.AttemptCount++;
            d.LastAttemptAt = DateTime.UtcNow;
            if (a?.GameUserNo is not int no) { d.LastError = "No character yet."; return false; }
            (d.GameUserNo, d.Status, d.LastError) = (no, "Delivered", null);
            return true;
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/admin/mail/send", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            long item = (long?)b["GameItemId"] ?? 0, qty = (long?)b["Quantity"] ?? 0;
            int ench = (int?)b["EnchantLevel"] ?? 0;
            if (item <= 0 || qty <= 0) return Store.Fail("Pick an item and a quantity.");
            var a = AdminUserRoutes.Resolve(b.Str("Target"));
            string family = a?.GameUserNo != null ? a.Nickname : null, err = a == null ? "errNoFamilyDoesNotExist" : null;
            if (a != null) Deliver(a, item, ench, qty, "AdminMail");
            AuditRoutes.Add(Store.Caller(ctx), "AdminMail", a?.UserId ?? b.Str("Target"), $"item={item} ench={ench} qty={qty} family={family ?? (a == null ? b.Str("Target") : "")} ok={a != null} err={err ?? "-"}");
            return Results.Json(new
            {
                success = a != null, resolvedFamily = family, errorCode = err,
                message = a == null ? "No family named '" + b.Str("Target") + "' exists." : family != null ? "Sent to " + family + "." : "They have no character yet, so it's queued and mailed once they make one.",
            });
        }).Need("economy.mail");

        app.MapGet("/admin/deliveries", (string status, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(Deliveries.Where(d => string.IsNullOrEmpty(status) || status == "All" || d.Status == status)
                    .OrderByDescending(d => d.CreatedAt).Take(limit ?? 200).Select(d => new
                    {
                        id = d.Id, launcherAccountId = d.LauncherAccountId, gameUserNo = d.GameUserNo, userId = d.UserId, gameItemId = d.GameItemId, enchantLevel = d.EnchantLevel,
                        quantity = d.Quantity, source = d.Source, status = d.Status, createdAt = d.CreatedAt, lastError = d.LastError, lastAttemptAt = d.LastAttemptAt, attemptCount = d.AttemptCount,
                    }).ToList());
        }).Need("economy.mail");

        app.MapPost("/admin/deliveries/{id:guid}/retry", (HttpContext ctx, Guid id) =>
        {
            Delivery d;
            lock (Store.Gate) d = Deliveries.FirstOrDefault(x => x.Id == id && x.Status == "Pending");
            if (d == null) return Store.Fail("Nothing pending with that id.");
            bool ok = Attempt(d, Store.FindById(d.LauncherAccountId));
            AuditRoutes.Add(Store.Caller(ctx), "DeliveryRetry", d.UserId, "delivery=" + d.Id + " ok=" + ok);
            return ok ? Store.Ok("Delivered.") : Store.Fail(d.LastError);
        }).Need("economy.mail");
    }
}
