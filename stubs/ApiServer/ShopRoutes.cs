// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// /admin/shop: the cash shop's catalog as staff edit it. Categories hold subcategories, both hold
/// items; a category or subcategory is deleted only once nothing is left in it, and a reorder
/// writes each one's place in the list as its sort order. Players see what is visible and in its
/// dates at /shop/catalog and buy at /shop/purchase: the price is taken from their cash, the
/// item goes out through MailRoutes, and the purchase is kept for the account's history
/// (/account/purchases), which staff read and refund from.
/// </summary>
public static class ShopRoutes
{
    public sealed class Category { public int Id, SortOrder; public string Name; public bool IsVisible; }
    public sealed class Subcategory { public int Id, CategoryId, SortOrder; public string Name; public bool IsVisible; }

    /// <summary>A purchase as the account's history and staff read it; a refund stamps RefundedAt.</summary>
    public sealed class Purchase
    {
        public Guid Id = Guid.NewGuid(), AccountId;
        public string ItemName;
        public long GameItemId, Quantity, PricePaid;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? RefundedAt;
        public MailRoutes.Delivery Delivery;
    }

    public static readonly List<Purchase> Purchases = new();

    private static readonly List<Category> Categories = new();
    private static readonly List<Subcategory> Subcategories = new();
    private static readonly List<JsonObject> Items = new();
    private static int _lastId;

    private static int Id(JsonObject o) => (int?)o["id"] ?? 0;

    /// <summary>A subcategory's items follow it into its category.</summary>
    private static void MoveItems(Subcategory s)
    {
        foreach (var i in Items.Where(i => (int?)i["subCategoryId"] == s.Id)) i["categoryId"] = s.CategoryId;
    }

    /// <summary>Visible, and inside its dates when it has them.</summary>
    private static bool OnSale(JsonObject i)
    {
        var now = DateTime.UtcNow;
        return (bool?)i["isVisible"] == true && !(((DateTime?)i["validFrom"])?.ToUniversalTime() > now) && !(((DateTime?)i["validTo"])?.ToUniversalTime() < now);
    }

    private static int Price(JsonObject i) => ((int?)i["price"] ?? 0) * (100 - ((int?)i["discountPct"] ?? 0)) / 100;

    private static object Card(JsonObject i) => new
    {
        id = Id(i), categoryId = (int?)i["categoryId"], subCategoryId = (int?)i["subCategoryId"], gameItemId = (long?)i["gameItemId"],
        enchantLevel = (int?)i["enchantLevel"], quantity = (long?)i["quantityPerPurchase"], name = (string)i["name"],
        description = (string)i["description"], imageUrl = (string)i["imageUrl"], price = (int?)i["price"], discountPct = (int?)i["discountPct"],
        effectivePrice = Price(i), isLimitedStock = (bool?)i["isLimitedStock"] == true, stockRemaining = (long?)i["stockRemaining"], validTo = (DateTime?)i["validTo"],
    };

    /// <summary>
    /// An account's purchases, newest first. Delivery reads DONE once the item is in the game's
    /// mail (the admin panel refunds only those) and PENDING while it waits for a character.
    /// </summary>
    public static IResult History(Account a, int? limit)
    {
        lock (Store.Gate)
            return Results.Json(Purchases.Where(p => p.AccountId == a.AccountId).Reverse().Take(limit ?? 50).Select(p => new
            {
                id = p.Id, itemName = p.ItemName, gameItemId = p.GameItemId, quantity = p.Quantity, pricePaid = p.PricePaid,
                createdAt = p.CreatedAt, refundedAt = p.RefundedAt, deliveryStatus = p.Delivery.Status == "Delivered" ? "DONE" : "PENDING",
            }).ToList());
    }

    private static IResult Done(HttpContext ctx, string action, string what)
    {
        AuditRoutes.Add(Store.Caller(ctx), action, null, what);
        return Store.Ok(what);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/shop/catalog", () =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    categories = Categories.Where(c => c.IsVisible).OrderBy(c => c.SortOrder).Select(c => new
                    {
                        id = c.Id, name = c.Name,
                        subcategories = Subcategories.Where(s => s.CategoryId == c.Id && s.IsVisible).OrderBy(s => s.SortOrder).Select(s => new { id = s.Id, name = s.Name }).ToList(),
                    }).ToList(),
                    items = Items.Where(OnSale).OrderBy(i => (int?)i["sortOrder"] ?? 0).Select(Card).ToList(),
                });
        });

        app.MapPost("/shop/purchase", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            int id = (int?)(await Store.BodyAsync(ctx))["ShopItemId"] ?? 0;
            JsonObject item;
            lock (Store.Gate)
            {
                item = Items.FirstOrDefault(i => Id(i) == id && OnSale(i));
                if (item == null) return Store.Fail("That item isn't for sale.");
                bool limited = (bool?)item["isLimitedStock"] == true;
                if (limited && !((long?)item["stockRemaining"] > 0)) return Store.Fail("That item is sold out.");
                if (!CashRoutes.Add(a, -Price(item), "ShopPurchase", (string)item["name"]))
                    return Store.Fail($"Not enough cash: it costs {Price(item):N0} and you have {a.CashBalance:N0}.");
                if (limited) item["stockRemaining"] = (long)item["stockRemaining"] - 1;
            }
            var d = MailRoutes.Deliver(a, (long?)item["gameItemId"] ?? 0, (int?)item["enchantLevel"] ?? 0, (long?)item["quantityPerPurchase"] ?? 1, "ShopPurchase");
            var bought = new Purchase { AccountId = a.AccountId, ItemName = (string)item["name"], GameItemId = d.GameItemId, Quantity = d.Quantity, PricePaid = Price(item), Delivery = d };
            lock (Store.Gate) Purchases.Add(bought);
            return Results.Json(new { success = true, message = "Purchase complete. " + bought.ItemName + " is on its way to your in-game mail.", newBalance = a.CashBalance, purchaseId = bought.Id, deliveryId = d.Id });
        });

        app.MapGet("/account/purchases", (HttpContext ctx, int? limit) => Store.Caller(ctx) is { } a ? History(a, limit) : Results.Unauthorized());

        app.MapGet("/admin/users/{id:guid}/purchases", (Guid id, int? limit) => Store.FindById(id) is { } a ? History(a, limit) : Results.NotFound()).Need("players.view");
        app.MapGet("/admin/users/{id:guid}/ingame-purchases", (Guid id, int? limit) => Store.FindById(id) is { } a ? GameRoutes.InGamePurchases(a, limit) : Results.NotFound()).Need("players.view");

        // A refund gives the price back through the ledger and marks the purchase, once.
        app.MapPost("/admin/purchases/{id:guid}/refund", (HttpContext ctx, Guid id) =>
        {
            Purchase p;
            lock (Store.Gate)
            {
                p = Purchases.FirstOrDefault(x => x.Id == id);
                if (p == null) return Store.Fail("No such purchase.");
                if (p.RefundedAt != null) return Store.Fail("That purchase is already refunded.");
                CashRoutes.Add(Store.FindById(p.AccountId), p.PricePaid, "Refund", p.ItemName);
                p.RefundedAt = DateTime.UtcNow;
            }
            return Done(ctx, "Refund", "Refunded " + p.PricePaid + " cash for " + p.ItemName + ".");
        }).Need("economy.cash");

        app.MapGet("/admin/shop/categories", () => { lock (Store.Gate) return Results.Json(Categories.Select(c => new { id = c.Id, name = c.Name, sortOrder = c.SortOrder, isVisible = c.IsVisible }).ToList()); }).Need("economy.shop");

        app.MapGet("/admin/shop/subcategories", (int? categoryId) =>
        {
            lock (Store.Gate)
                return Results.Json(Subcategories.Where(s => categoryId == null || s.CategoryId == categoryId)
                    .Select(s => new { id = s.Id, categoryId = s.CategoryId, name = s.Name, sortOrder = s.SortOrder, isVisible = s.IsVisible }).ToList());
        }).Need("economy.shop");

        app.MapGet("/admin/shop/items", () => { lock (Store.Gate) return Results.Json(Items.Select(i => i.DeepClone()).ToList()); }).Need("economy.shop");

        app.MapPost("/admin/shop/categories", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            string name = b.Str("Name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Store.Fail("Give the category a name.");
            lock (Store.Gate)
            {
                var c = (int?)b["Id"] is int id ? Categories.FirstOrDefault(x => x.Id == id) : new Category { Id = ++_lastId };
                if (c == null) return Store.Fail("No such category.");
                if (!Categories.Contains(c)) Categories.Add(c);
                (c.Name, c.SortOrder, c.IsVisible) = (name, (int?)b["SortOrder"] ?? 0, (bool?)b["IsVisible"] == true);
            }
            return Done(ctx, "ShopCategory", "Saved " + name + ".");
        }).Need("economy.shop");

        app.MapDelete("/admin/shop/categories/{id:int}", (HttpContext ctx, int id) =>
        {
            lock (Store.Gate)
            {
                if (Subcategories.Any(s => s.CategoryId == id) || Items.Any(i => (int?)i["categoryId"] == id)) return Store.Fail("Empty the category first.");
                if (Categories.RemoveAll(c => c.Id == id) == 0) return Store.Fail("No such category.");
            }
            return Done(ctx, "ShopCategoryDelete", "Deleted category " + id + ".");
        }).Need("economy.shop");

        app.MapPost("/admin/shop/subcategories", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            string name = b.Str("Name")?.Trim();
            int cat = (int?)b["CategoryId"] ?? 0;
            if (string.IsNullOrEmpty(name)) return Store.Fail("Give the subcategory a name.");
            lock (Store.Gate)
            {
                if (!Categories.Any(c => c.Id == cat)) return Store.Fail("No such category.");
                var s = (int?)b["Id"] is int id ? Subcategories.FirstOrDefault(x => x.Id == id) : new Subcategory { Id = ++_lastId };
                if (s == null) return Store.Fail("No such subcategory.");
                if (!Subcategories.Contains(s)) Subcategories.Add(s);
                (s.CategoryId, s.Name, s.SortOrder, s.IsVisible) = (cat, name, (int?)b["SortOrder"] ?? 0, (bool?)b["IsVisible"] == true);
                MoveItems(s);
            }
            return Done(ctx, "ShopSubcategory", "Saved " + name + ".");
        }).Need("economy.shop");

        app.MapDelete("/admin/shop/subcategories/{id:int}", (HttpContext ctx, int id) =>
        {
            lock (Store.Gate)
            {
                if (Items.Any(i => (int?)i["subCategoryId"] == id)) return Store.Fail("Empty the subcategory first.");
                if (Subcategories.RemoveAll(s => s.Id == id) == 0) return Store.Fail("No such subcategory.");
            }
            return Done(ctx, "ShopSubcategoryDelete", "Deleted subcategory " + id + ".");
        }).Need("economy.shop");

        app.MapPost("/admin/shop/categories/reorder", async (HttpContext ctx) =>
        {
            var ids = (await Store.BodyAsync(ctx))["Ids"]?.AsArray().Select(n => (int)n).ToList() ?? new();
            lock (Store.Gate)
            {
                if (ids.Count != Categories.Count || ids.Any(id => !Categories.Any(c => c.Id == id))) return Store.Fail("The list doesn't match the categories; refresh.");
                foreach (var c in Categories) c.SortOrder = ids.IndexOf(c.Id);
            }
            return Done(ctx, "ShopReorder", "Categories reordered.");
        }).Need("economy.shop");

        app.MapPost("/admin/shop/subcategories/reorder", async (HttpContext ctx) =>
        {
            var items = (await Store.BodyAsync(ctx))["Items"]?.AsArray().Select(n => (Id: (int)n["Id"], Cat: (int)n["CategoryId"])).ToList() ?? new();
            lock (Store.Gate)
            {
                if (items.Any(p => !Subcategories.Any(s => s.Id == p.Id) || !Categories.Any(c => c.Id == p.Cat))) return Store.Fail("The list doesn't match the catalog; refresh.");
                foreach (var g in items.GroupBy(p => p.Cat))
                    foreach (var (p, place) in g.Select((p, place) => (p, place)))
                    {
                        var s = Subcategories.First(x => x.Id == p.Id);
                        (s.CategoryId, s.SortOrder) = (p.Cat, place);
                        MoveItems(s);
                    }
            }
            return Done(ctx, "ShopReorder", "Subcategories reordered.");
        }).Need("economy.shop");

        app.MapPost("/admin/shop/items", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var item = new JsonObject();
            foreach (var kv in b) item[char.ToLowerInvariant(kv.Key[0]) + kv.Key.Substring(1)] = kv.Value?.DeepClone();
            int cat = (int?)item["categoryId"] ?? 0;
            int? sub = (int?)item["subCategoryId"];
            if (string.IsNullOrWhiteSpace((string)item["name"]) || ((int?)item["price"] ?? 0) <= 0) return Store.Fail("An item needs a name and a price.");
            lock (Store.Gate)
            {
                if (!Categories.Any(c => c.Id == cat) || (sub != null && !Subcategories.Any(s => s.Id == sub && s.CategoryId == cat))) return Store.Fail("Pick a category (and a subcategory of it).");
                int? id = (int?)item["id"];
                if (id != null && Items.RemoveAll(i => Id(i) == id) == 0) return Store.Fail("No such item.");
                item["id"] = id ?? ++_lastId;
                Items.Add(item);
            }
            return Done(ctx, "ShopItem", "Saved " + (string)item["name"] + ".");
        }).Need("economy.shop");

        app.MapDelete("/admin/shop/items/{id:int}", (HttpContext ctx, int id) =>
        {
            lock (Store.Gate)
                if (Items.RemoveAll(i => Id(i) == id) == 0) return Store.Fail("No such item.");
            return Done(ctx, "ShopItemDelete", "Deleted item " + id + ".");
        }).Need("economy.shop");
    }
}
