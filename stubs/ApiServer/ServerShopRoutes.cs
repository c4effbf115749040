// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// The server shop: staff list items at a multiple of their market base price (rounded up to a
/// whole coin), with an optional cap per purchase and per day; a game-linked player buys one with
/// the silver in their market wallet and the items land there. Staff see every purchase.
/// </summary>
public static class ServerShopRoutes
{
    public sealed class Item
    {
        public int Id, MainKey, SubKey, SortOrder;
        public string ItemName, Notes;
        public decimal MarketMultiplier;
        public int? MaxPerPurchase, DailyLimit;
        public bool IsActive;
    }

    public sealed record Purchase(long Id, Guid AccountId, string UserId, int ItemId, int MainKey, int SubKey, long Quantity, long UnitPrice, long Spent, DateTime PurchasedAt);

    private static readonly List<Item> Items = new();
    private static readonly List<Purchase> Purchases = new();
    private static int _lastId;

    private static long? MarketPrice(int mainKey, int subKey) => MarketAdminRoutes.Find(mainKey, subKey)?.BasePrice;

    private static long? UnitPrice(Item i) => MarketPrice(i.MainKey, i.SubKey) is long mp ? (long)Math.Ceiling(mp * i.MarketMultiplier) : null;

    private static long SoldToday(int itemId)
    {
        lock (Store.Gate) return Purchases.Where(p => p.ItemId == itemId && p.PurchasedAt.Date == DateTime.UtcNow.Date).Sum(p => p.Quantity);
    }

    private static object View(Item i) => new
    {
        id = i.Id, mainKey = i.MainKey, subKey = i.SubKey, itemName = i.ItemName, unitPrice = UnitPrice(i) ?? 0, marketMultiplier = i.MarketMultiplier,
        marketPrice = MarketPrice(i.MainKey, i.SubKey), maxPerPurchase = i.MaxPerPurchase, dailyLimit = i.DailyLimit, soldToday = SoldToday(i.Id),
        leftToday = i.DailyLimit - SoldToday(i.Id), resetsAt = DateTime.UtcNow.Date.AddDays(1), sortOrder = i.SortOrder, notes = i.Notes, isActive = i.IsActive,
    };

    private static Item Find(int id)
    {
        lock (Store.Gate) return Items.FirstOrDefault(i => i.Id == id);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/wallet/tools/items", () => { lock (Store.Gate) return Results.Json(Items.OrderBy(i => i.SortOrder).Select(View).ToList()); }).Need("economy.shop");

        app.MapGet("/admin/wallet/tools/items/price", (int mainKey, int subKey) => MarketPrice(mainKey, subKey) is long mp
            ? Results.Json(new { success = true, marketPrice = mp })
            : Results.Json(new { success = true, marketPrice = (long?)null, message = "Not on the Central Market." })).Need("economy.shop");

        app.MapPost("/admin/wallet/tools/items", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var i = new Item
            {
                Id = (int?)b["Id"] ?? 0, MainKey = (int?)b["MainKey"] ?? 0, SubKey = (int?)b["SubKey"] ?? 0, ItemName = b.Str("ItemName"), Notes = b.Str("Notes"),
                MarketMultiplier = (decimal?)b["MarketMultiplier"] ?? 0, MaxPerPurchase = (int?)b["MaxPerPurchase"], DailyLimit = (int?)b["DailyLimit"],
                SortOrder = (int?)b["SortOrder"] ?? 0, IsActive = (bool?)b["IsActive"] == true,
            };
            if (i.MarketMultiplier <= 0) return Store.Fail("Set a multiplier above 0.");
            if (MarketPrice(i.MainKey, i.SubKey) == null) return Store.Fail("That item isn't on the Central Market, so it has no price.");
            lock (Store.Gate)
            {
                if (i.Id == 0) i.Id = ++_lastId;
                else if (Items.RemoveAll(x => x.Id == i.Id) == 0) return Store.Fail("No such item.");
                Items.Add(i);
            }
            AuditRoutes.Add(Store.Caller(ctx), "ServerShopSave", null, $"id={i.Id} item={i.MainKey}/{i.SubKey} x{i.MarketMultiplier}");
            return Results.Json(new { success = true, message = "Saved.", id = i.Id });
        }).Need("economy.shop");

        app.MapPost("/admin/wallet/tools/items/{id:int}/active", async (HttpContext ctx, int id) =>
        {
            bool on = (bool?)(await Store.BodyAsync(ctx))["Active"] == true;
            if (Find(id) is not { } i) return Store.Fail("No such item.");
            lock (Store.Gate) i.IsActive = on;
            AuditRoutes.Add(Store.Caller(ctx), "ServerShopActive", null, $"id={id} active={on}");
            return Store.Ok(on ? "On sale." : "Off sale.");
        }).Need("economy.shop");

        app.MapDelete("/admin/wallet/tools/items/{id:int}", (HttpContext ctx, int id) =>
        {
            lock (Store.Gate)
                if (Items.RemoveAll(i => i.Id == id) == 0) return Store.Fail("No such item.");
            AuditRoutes.Add(Store.Caller(ctx), "ServerShopDelete", null, "id=" + id);
            return Store.Ok("Deleted.");
        }).Need("economy.shop");

        app.MapGet("/admin/wallet/tools/items/purchases", (Guid? accountId, int? limit) =>
        {
            lock (Store.Gate) return Results.Json(Purchases.Where(p => accountId == null || p.AccountId == accountId).Reverse().Take(limit ?? 100).ToList());
        }).Need("economy.shop");

        app.MapGet("/wallet/tools/shop/items", (HttpContext ctx) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate) return Results.Json(Items.Where(i => i.IsActive).OrderBy(i => i.SortOrder).Select(View).ToList());
        });

        app.MapPost("/wallet/tools/shop/buy", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            long qty = (long?)b["Quantity"] ?? 0, expected = (long?)b["ExpectedUnitPrice"] ?? 0;
            IResult No(string why) => Results.Json(new { success = false, headline = why, messages = Array.Empty<string>() });
            var i = Find((int?)b["ItemId"] ?? 0);
            if (i == null || !i.IsActive) return No("That item isn't on sale.");
            if (a.GameUserNo is not int userNo) return No("Launch the game once so your character gets linked.");
            long unit = UnitPrice(i) ?? 0;
            if (unit != expected) return No("The price changed to " + unit + ". Check it and buy again.");
            if (qty <= 0 || qty > i.MaxPerPurchase) return No("You can buy 1 to " + (i.MaxPerPurchase?.ToString() ?? "any number") + " at a time.");
            if (SoldToday(i.Id) + qty > i.DailyLimit) return No("Today's limit is reached.");
            var w = MarketAdminRoutes.Wallet(userNo);
            lock (Store.Gate)
            {
                if (!MarketAdminRoutes.Move(w, MarketAdminRoutes.SilverKey, 0, -unit * qty)) return No("Not enough silver in your market wallet.");
                MarketAdminRoutes.Move(w, i.MainKey, i.SubKey, qty);
                Purchases.Add(new Purchase(Purchases.Count + 1, a.AccountId, a.UserId, i.Id, i.MainKey, i.SubKey, qty, unit, unit * qty, DateTime.UtcNow));
            }
            return Results.Json(new { success = true, headline = "Bought " + qty + " × " + i.ItemName + ".", outputCount = qty, spentSilver = unit * qty, messages = Array.Empty<string>() });
        });
    }
}
