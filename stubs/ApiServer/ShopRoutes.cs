using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The cash shop: the catalog players see, a purchase paid from the account's cash (the game
/// would mail the item; there is no game here), and the admin route that puts an item on sale.
/// The shop starts empty.
/// </summary>
public static class ShopRoutes
{
    public sealed class Item
    {
        public int Id, CategoryId, EnchantLevel, Price, DiscountPct, SortOrder;
        public int? SubCategoryId;
        public long GameItemId, Quantity;
        public string Name, Description, ImageUrl;
        public bool IsLimitedStock, IsVisible;
        public long? StockRemaining;
        public DateTime? ValidFrom, ValidTo;
        public int EffectivePrice => Price * (100 - DiscountPct) / 100;
        public bool OnSale(DateTime now) => IsVisible && !(ValidFrom > now) && !(ValidTo < now);
    }

    public static readonly Dictionary<int, Item> Items = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/shop/catalog", () =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    categories = Array.Empty<object>(),
                    items = Items.Values.Where(i => i.OnSale(DateTime.UtcNow)).OrderBy(i => i.SortOrder).Select(i => new
                    {
                        id = i.Id, categoryId = i.CategoryId, subCategoryId = i.SubCategoryId, gameItemId = i.GameItemId,
                        enchantLevel = i.EnchantLevel, quantity = i.Quantity, name = i.Name, description = i.Description,
                        imageUrl = i.ImageUrl, price = i.Price, discountPct = i.DiscountPct, effectivePrice = i.EffectivePrice,
                        isLimitedStock = i.IsLimitedStock, stockRemaining = i.StockRemaining, validTo = i.ValidTo,
                    }).ToList(),
                });
        });

        app.MapPost("/shop/purchase", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            int id = (int)(await Store.BodyAsync(ctx)).Long("ShopItemId");
            lock (Store.Gate)
            {
                if (!Items.TryGetValue(id, out var item) || !item.OnSale(DateTime.UtcNow)) return Store.Fail("That item isn't for sale.");
                if (item.IsLimitedStock && !(item.StockRemaining > 0)) return Store.Fail("That item is sold out.");
                if (!AccountRoutes.Move(a, -item.EffectivePrice, "ShopPurchase", item.Name))
                    return Store.Fail($"Not enough cash: {item.Name} costs {item.EffectivePrice:N0} and you have {a.CashBalance:N0}.");
                if (item.IsLimitedStock) item.StockRemaining--;
                return Results.Json(new { success = true, message = "Purchase complete. " + item.Name + " is on its way to your in-game mail.", newBalance = a.CashBalance, purchaseId = Guid.NewGuid() });
            }
        });

        app.MapPost("/admin/shop/items", async (HttpContext ctx) =>
        {
            if (AccountRoutes.NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(b.Str("Name"))) return Store.Fail("The item needs a name.");
            if (b.Long("Price") < 0 || b.Long("DiscountPct") is < 0 or > 100) return Store.Fail("Check the price and discount.");
            lock (Store.Gate)
            {
                int id = b["Id"] == null ? Items.Keys.DefaultIfEmpty().Max() + 1 : (int)b.Long("Id");
                if (!Items.TryGetValue(id, out var i)) Items[id] = i = new Item { Id = id };
                i.CategoryId = (int)b.Long("CategoryId"); i.SubCategoryId = b["SubCategoryId"] == null ? null : (int)b.Long("SubCategoryId");
                i.GameItemId = b.Long("GameItemId"); i.EnchantLevel = (int)b.Long("EnchantLevel"); i.Quantity = b.Long("QuantityPerPurchase");
                i.Name = b.Str("Name"); i.Description = b.Str("Description"); i.ImageUrl = b.Str("ImageUrl");
                i.Price = (int)b.Long("Price"); i.DiscountPct = (int)b.Long("DiscountPct"); i.SortOrder = (int)b.Long("SortOrder");
                i.IsLimitedStock = b["IsLimitedStock"]?.GetValue<bool>() == true; i.IsVisible = b["IsVisible"]?.GetValue<bool>() == true;
                i.StockRemaining = b["StockRemaining"] == null ? null : b.Long("StockRemaining");
                i.ValidFrom = b["ValidFrom"]?.GetValue<DateTime>(); i.ValidTo = b["ValidTo"]?.GetValue<DateTime>();
            }
            return Store.Ok("Saved.");
        });
    }
}
