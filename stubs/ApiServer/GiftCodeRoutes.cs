// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// Gift codes: staff create, edit and delete them at /admin/giftcodes; a player redeems one at
/// /giftcode/redeem inside its dates and redemption limit (once per account when it says so),
/// getting its cash on their balance and its items through MailRoutes.
/// </summary>
public static class GiftCodeRoutes
{
    public sealed record Item(int Id, long GameItemId, int EnchantLevel, long Quantity);
    public sealed record Redemption(Guid AccountId, string UserId, DateTime RedeemedAt);

    public sealed class Code
    {
        public Guid Id = Guid.NewGuid();
        public string Text, Name;
        public int? MaxRedemptions;
        public bool OncePerAccount;
        public DateTime? ValidFrom, ValidTo;
        public DateTime CreatedAt = DateTime.UtcNow;
        public int CashAmount;
        public List<Item> Items = new();
        public List<Redemption> Redemptions = new();
    }

    private static readonly List<Code> Codes = new();

    private static object Summary(Code c, bool detail = false) => new
    {
        id = c.Id, code = c.Text, name = c.Name, maxRedemptions = c.MaxRedemptions, redemptionsUsed = c.Redemptions.Count, oncePerAccount = c.OncePerAccount,
        validFrom = c.ValidFrom, validTo = c.ValidTo, createdAt = c.CreatedAt, cashAmount = c.CashAmount, itemCount = c.Items.Count,
        items = detail ? c.Items : null, redemptions = detail ? c.Redemptions.Select(r => new { userId = r.UserId, redeemedAt = r.RedeemedAt }).ToList() : null,
    };

    private static Code Find(Guid id)
    {
        lock (Store.Gate) return Codes.FirstOrDefault(c => c.Id == id);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/giftcodes", () => { lock (Store.Gate) return Results.Json(Codes.OrderByDescending(c => c.CreatedAt).Select(c => Summary(c)).ToList()); }).Need("economy.giftcodes");

        app.MapGet("/admin/giftcodes/{id:guid}", (Guid id) => { lock (Store.Gate) return Find(id) is { } c ? Results.Json(Summary(c, true)) : Results.NotFound(); }).Need("economy.giftcodes");

        app.MapPost("/admin/giftcodes", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var c = new Code
            {
                Text = (b.Str("Code")?.Trim() is { Length: > 0 } typed ? typed : Store.NewRecoveryCode()).ToUpperInvariant(), Name = b.Str("Name"),
                MaxRedemptions = (int?)b["MaxRedemptions"], OncePerAccount = (bool?)b["OncePerAccount"] == true, CashAmount = (int?)b["CashAmount"] ?? 0,
                ValidFrom = ((DateTime?)b["ValidFrom"])?.ToUniversalTime(), ValidTo = ((DateTime?)b["ValidTo"])?.ToUniversalTime(),
            };
            foreach (var i in b["Items"]?.AsArray() ?? new())
                c.Items.Add(new Item(c.Items.Count + 1, (long)i["GameItemId"], (int?)i["EnchantLevel"] ?? 0, (long)i["Quantity"]));
            if (c.CashAmount < 0 || (c.CashAmount == 0 && c.Items.Count == 0)) return Results.Json(new { success = false, message = "A code gives cash, items or both." });
            lock (Store.Gate)
            {
                if (Codes.Any(x => x.Text == c.Text)) return Results.Json(new { success = false, message = "That code already exists." });
                Codes.Add(c);
            }
            AuditRoutes.Add(Store.Caller(ctx), "GiftCodeCreate", null, c.Text);
            return Results.Json(new { success = true, message = "Created " + c.Text + ".", id = c.Id, code = c.Text });
        }).Need("economy.giftcodes");

        app.MapMethods("/admin/giftcodes/{id:guid}", new[] { "PATCH" }, async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            var c = Find(id);
            if (c == null) return Store.Fail("No such code.");
            lock (Store.Gate)
            {
                if (b.Str("Name") is { } name) c.Name = name;
                if ((bool?)b["ClearMaxRedemptions"] == true) c.MaxRedemptions = null;
                else if ((int?)b["MaxRedemptions"] is int max) c.MaxRedemptions = max;
                if ((bool?)b["ClearValidTo"] == true) c.ValidTo = null;
                else if ((DateTime?)b["ValidTo"] is DateTime to) c.ValidTo = to.ToUniversalTime();
            }
            AuditRoutes.Add(Store.Caller(ctx), "GiftCodeUpdate", null, c.Text);
            return Store.Ok("Saved.");
        }).Need("economy.giftcodes");

        app.MapDelete("/admin/giftcodes/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (Store.Gate)
                if (Codes.RemoveAll(c => c.Id == id) == 0) return Store.Fail("No such code.");
            AuditRoutes.Add(Store.Caller(ctx), "GiftCodeDelete", null, id.ToString());
            return Store.Ok("Deleted.");
        }).Need("economy.giftcodes");

        app.MapPost("/giftcode/redeem", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            string text = (await Store.BodyAsync(ctx)).Str("Code")?.Trim().ToUpperInvariant();
            var now = DateTime.UtcNow;
            Code c;
            lock (Store.Gate)
            {
                c = Codes.FirstOrDefault(x => x.Text == text);
                string refused = c == null || now < c.ValidFrom || now > c.ValidTo ? "That code isn't valid."
                    : c.Redemptions.Count >= c.MaxRedemptions ? "That code has been used up."
                    : c.OncePerAccount && c.Redemptions.Any(r => r.AccountId == a.AccountId) ? "You already redeemed that code."
                    : null;
                if (refused != null) return Results.Json(new { success = false, message = refused });
                c.Redemptions.Add(new Redemption(a.AccountId, a.UserId, now));
            }
            if (c.CashAmount > 0) CashRoutes.Add(a, c.CashAmount, "GiftCode", c.Text);
            foreach (var i in c.Items) MailRoutes.Deliver(a, i.GameItemId, i.EnchantLevel, i.Quantity, "GiftCode");
            return Results.Json(new { success = true, message = "Redeemed " + c.Name + ".", cashAwarded = c.CashAmount, newBalance = a.CashBalance, itemsAwarded = c.Items.Count });
        });
    }
}
