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
            int id = (int?)(await Store.BodyAsync(ctx))["ShopItemId"] ?? 0;
            lock (Store.Gate)
            {
                if (!Items.TryGetValue(id, out var item) || !item.OnSale(DateTime.UtcNow)) return Store.Fail("That item isn't for sale.");
                if (item.IsLimitedStock && !(item.StockRemaining > 0)) return Store.Fail("That item is sold out.");
                if (!CashRoutes.Add(a, -item.EffectivePrice, "ShopPurchase", item.Name))
                    return Store.Fail($"Not enough cash: {item.Name} costs {item.EffectivePrice:N0} and you have {a.CashBalance:N0}.");
                if (item.IsLimitedStock) item.StockRemaining--;
                return Results.Json(new { success = true, message = "Purchase complete. " + item.Name + " is on its way to your in-game mail.", newBalance = a.CashBalance, purchaseId = Guid.NewGuid() });
            }
        });

        app.MapPost("/admin/shop/items", async (HttpContext ctx) =>
        {
            if (CashRoutes.NotAdmin(Store.Caller(ctx)) is { } refused) return refused;
            var b = await Store.BodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(b.Str("Name"))) return Store.Fail("The item needs a name.");
            if ((int?)b["Price"] < 0 || (int?)b["DiscountPct"] is < 0 or > 100) return Store.Fail("Check the price and discount.");
            lock (Store.Gate)
            {
                int id = (int?)b["Id"] ?? Items.Keys.DefaultIfEmpty().Max() + 1;
                if (!Items.TryGetValue(id, out var i)) Items[id] = i = new Item { Id = id };
                i.CategoryId = (int?)b["CategoryId"] ?? 0; i.SubCategoryId = (int?)b["SubCategoryId"];
                i.GameItemId = (long?)b["GameItemId"] ?? 0; i.EnchantLevel = (int?)b["EnchantLevel"] ?? 0; i.Quantity = (long?)b["QuantityPerPurchase"] ?? 0;
                i.Name = b.Str("Name"); i.Description = b.Str("Description"); i.ImageUrl = b.Str("ImageUrl");
                i.Price = (int?)b["Price"] ?? 0; i.DiscountPct = (int?)b["DiscountPct"] ?? 0; i.SortOrder = (int?)b["SortOrder"] ?? 0;
                i.IsLimitedStock = (bool?)b["IsLimitedStock"] == true; i.IsVisible = (bool?)b["IsVisible"] == true;
                i.StockRemaining = (long?)b["StockRemaining"];
                i.ValidFrom = (DateTime?)b["ValidFrom"]; i.ValidTo = (DateTime?)b["ValidTo"];
            }
            return Store.Ok("Saved.");
        });
    }
}
