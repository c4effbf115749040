// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// The market as the market admin window edits it: registered entries (a base price kept inside
/// the band the entry was registered with), game users' market wallets (silver is the key 1/0
/// row) and listings, including the server's own, which the server can buy from and close for
/// their owner. The players' own market routes (MarketRoutes) share this state, and staff see
/// their pre-orders here too, which the server can fill and close for their owner. A blocked
/// entry can't be bought or sold; a broadcast puts an item in every game account's wallet.
/// </summary>
public static class MarketAdminRoutes
{
    public const int SilverKey = 1;
    private const int ServerUserNo = 0;

    public sealed class Entry
    {
        public int MainCategory, SubCategory, MainKey, SubKey;
        public long BasePrice, RealMinPrice, RealMaxPrice;
        public bool Blocked;
    }

    public sealed class Sell
    {
        public long SellNo, PricePerOne, LeftCount, SoldCount, AccumulateMoney, UserNo;
        public int MainKey, SubKey, Level;
        public string Nickname;
        public DateTime RegisterDate = DateTime.UtcNow;
    }

    public static readonly List<Entry> Entries = new();
    private static readonly Dictionary<long, Dictionary<(int Main, int Sub), long>> Wallets = new();
    public static readonly List<Sell> Sells = new();
    /// <summary>Each game user's silver at the end of each day it changed, for the account's silver chart.</summary>
    public static readonly Dictionary<(long UserNo, DateTime Day), long> SilverByDay = new();
    internal static long _lastSellNo;

    public static Entry Find(int mainKey, int subKey)
    {
        lock (Store.Gate) return Entries.FirstOrDefault(e => e.MainKey == mainKey && e.SubKey == subKey);
    }

    /// <summary>A game user's wallet, or null when no account has that game user number.</summary>
    public static Dictionary<(int Main, int Sub), long> Wallet(long userNo)
    {
        lock (Store.Gate)
        {
            if (!Store.Accounts.Values.Any(a => a.GameUserNo == userNo)) return null;
            return Wallets.TryGetValue(userNo, out var w) ? w : Wallets[userNo] = new();
        }
    }

    /// <summary>Moves a wallet row by delta; false, and nothing changes, if it would go below zero.</summary>
    public static bool Move(Dictionary<(int, int), long> w, int mainKey, int subKey, long delta)
    {
        lock (Store.Gate)
        {
            long now = w.GetValueOrDefault((mainKey, subKey)) + delta;
            if (now < 0) return false;
            if (now == 0) w.Remove((mainKey, subKey)); else w[(mainKey, subKey)] = now;
            if (mainKey == SilverKey && subKey == 0) SilverByDay[(Wallets.First(kv => kv.Value == w).Key, DateTime.UtcNow.Date)] = now;
            return true;
        }
    }

    private static IResult Rows(int rows, string message) => Results.Json(new { rows, success = rows > 0, message });
    private static IResult Refused(string message) => Results.Json(new { rows = 0, success = false, message }, statusCode: 400);

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/market/summaries", (int? mainCategory, int? subCategory, string activeOnly, string q, string keys) =>
        {
            var wanted = (keys ?? q)?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(k => int.TryParse(k.Trim(), out var n) ? n : -1).ToHashSet();
            lock (Store.Gate)
                return Results.Json(Entries.Where(e => (mainCategory == null || e.MainCategory == mainCategory) && (subCategory == null || e.SubCategory == subCategory)
                        && !(activeOnly == "true" && e.Blocked) && (wanted == null || wanted.Contains(e.MainKey)))
                    .GroupBy(e => e.MainKey).Select(g => new
                    {
                        mainKey = g.Key, basePrice = g.OrderBy(e => e.SubKey).First().BasePrice, variantCount = g.Count(),
                        totalStock = Sells.Where(s => s.MainKey == g.Key).Sum(s => s.LeftCount),
                        preOrderTotal = MarketRoutes.Preorders.Where(p => p.MainKey == g.Key).Sum(p => p.Left),
                    }).ToList());
        }).Need("economy.market");

        app.MapGet("/admin/market/items/{main:int}/{sub:int}", (int main, int sub) => Find(main, sub) is { } e
            ? Results.Json(new { mainKey = e.MainKey, subKey = e.SubKey, basePrice = e.BasePrice, realMinPrice = e.RealMinPrice, realMaxPrice = e.RealMaxPrice, minPrice = e.RealMinPrice, maxPrice = e.RealMaxPrice, isDisplay = !e.Blocked, blocked = e.Blocked, isMarketEntry = true })
            : Results.NotFound()).Need("economy.market");

        app.MapPost("/admin/market/items", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var e = new Entry { MainCategory = (int?)b["MainCategory"] ?? 0, SubCategory = (int?)b["SubCategory"] ?? 0, MainKey = (int?)b["MainKey"] ?? 0, SubKey = (int?)b["SubKey"] ?? 0, BasePrice = (long?)b["BasePrice"] ?? 0 };
            if (e.MainKey <= 0 || e.BasePrice <= 0) return Refused("Give a main key and a positive base price.");
            (e.RealMinPrice, e.RealMaxPrice) = (Math.Max(1, e.BasePrice / 10), e.BasePrice * 10);
            lock (Store.Gate)
            {
                if (Find(e.MainKey, e.SubKey) != null) return Refused("That entry is already on the market.");
                Entries.Add(e);
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketItemCreate", null, $"item={e.MainKey}/{e.SubKey} base={e.BasePrice}");
            return Rows(1, "Registered on the market.");
        }).Need("economy.market");

        app.MapMethods("/admin/market/items/{main:int}/{sub:int}", new[] { "PATCH" }, async (HttpContext ctx, int main, int sub) =>
        {
            long price = (long?)(await Store.BodyAsync(ctx))["NewBasePrice"] ?? 0;
            var e = Find(main, sub);
            if (e == null) return Results.NotFound();
            if (price < e.RealMinPrice || price > e.RealMaxPrice) return Refused("The price must stay between " + e.RealMinPrice + " and " + e.RealMaxPrice + ".");
            lock (Store.Gate) e.BasePrice = price;
            AuditRoutes.Add(Store.Caller(ctx), "MarketBasePrice", null, $"item={main}/{sub} base={price}");
            return Rows(1, "Base price set to " + price + ".");
        }).Need("economy.market");

        app.MapPost("/admin/market/items/{main:int}/listings", async (HttpContext ctx, int main) =>
        {
            var b = await Store.BodyAsync(ctx);
            int sub = (int?)b["SubKey"] ?? 0;
            long qty = (long?)b["Quantity"] ?? 0, price = (long?)b["PricePerOne"] ?? 0;
            var e = Find(main, sub);
            if (e == null || e.Blocked) return Refused("That entry isn't open on the market.");
            if (qty <= 0 || price < e.RealMinPrice || price > e.RealMaxPrice) return Refused("Give a quantity and a price inside the entry's band.");
            var s = new Sell { MainKey = main, SubKey = sub, Level = (int?)b["Level"] ?? 0, LeftCount = qty, PricePerOne = price, UserNo = ServerUserNo, Nickname = "Server" };
            lock (Store.Gate) { s.SellNo = ++_lastSellNo; Sells.Add(s); }
            AuditRoutes.Add(Store.Caller(ctx), "MarketListing", null, $"sell={s.SellNo} item={main}/{sub} qty={qty} price={price}");
            return Rows(1, "Listed #" + s.SellNo + ".");
        }).Need("economy.market");

        // The editor's entry list: the item's registered entries, each sub key its one level.
        app.MapGet("/admin/market/items/{main:int}/groups", (int main) =>
        {
            lock (Store.Gate)
                return Results.Json(Entries.Where(e => e.MainKey == main).OrderBy(e => e.SubKey).Select(e => new
                {
                    subKey = e.SubKey, minLevel = e.SubKey, maxLevel = e.SubKey, basePrice = e.BasePrice, realMinPrice = e.RealMinPrice, realMaxPrice = e.RealMaxPrice, onMarket = true, blocked = e.Blocked,
                }).ToList());
        }).Need("economy.market");

        app.MapPost("/admin/market/items/{main:int}/{sub:int}/block", async (HttpContext ctx, int main, int sub) =>
        {
            bool blocked = (bool?)(await Store.BodyAsync(ctx))["Blocked"] == true;
            var e = Find(main, sub);
            if (e == null) return Results.NotFound();
            lock (Store.Gate) e.Blocked = blocked;
            AuditRoutes.Add(Store.Caller(ctx), "MarketBlock", null, $"item={main}/{sub} blocked={blocked}");
            return Rows(1, blocked ? "Trading blocked." : "Trading open.");
        }).Need("economy.market");

        // Moves every entry of the item by a percentage, each kept inside its band.
        app.MapPost("/admin/market/items/{main:int}/adjust-all", async (HttpContext ctx, int main) =>
        {
            double pct = (double?)(await Store.BodyAsync(ctx))["Percent"] ?? 0;
            int rows;
            lock (Store.Gate)
            {
                var entries = Entries.Where(e => e.MainKey == main).ToList();
                foreach (var e in entries) e.BasePrice = Math.Clamp((long)Math.Round(e.BasePrice * (1 + pct / 100)), e.RealMinPrice, e.RealMaxPrice);
                rows = entries.Count;
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketAdjustAll", null, $"item={main} pct={pct}");
            return Rows(rows, "Moved " + rows + " entry price(s) by " + pct + "%.");
        }).Need("economy.market");

        app.MapGet("/admin/market/items/{main:int}/variants", (int main) =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    sells = Sells.Where(s => s.MainKey == main).Select(s => new
                    {
                        sellNo = s.SellNo, mainKey = s.MainKey, subKey = s.SubKey, level = s.Level, pricePerOne = s.PricePerOne, leftCount = s.LeftCount, soldCount = s.SoldCount,
                        accumulateMoney = s.AccumulateMoney, userNo = s.UserNo, registerDate = s.RegisterDate, isActive = s.LeftCount > 0, nickname = s.Nickname,
                    }).ToList(),
                    buys = MarketRoutes.Preorders.Where(p => p.MainKey == main).Select(p => new
                    {
                        buyNo = p.BuyNo, mainKey = p.MainKey, subKey = p.SubKey, level = p.Level, pricePerOne = p.Price, leftCount = p.Left, boughtCount = p.ItemsToCollect,
                        escrow = p.Price * p.Left, userNo = p.UserNo, registerDate = p.At, nickname = Store.Accounts.Values.FirstOrDefault(a => a.GameUserNo == p.UserNo)?.Nickname,
                    }).ToList(),
                });
        }).Need("economy.market");

        app.MapPost("/admin/market/listings/{sellNo:long}/buy", async (HttpContext ctx, long sellNo) =>
        {
            long qty = (long?)(await Store.BodyAsync(ctx))["Quantity"] ?? 0;
            lock (Store.Gate)
            {
                var s = Sells.FirstOrDefault(x => x.SellNo == sellNo);
                if (s == null || qty <= 0 || qty > s.LeftCount) return Refused("Not that many left on #" + sellNo + ".");
                MarketRoutes.Sold(s, qty, qty * s.PricePerOne, qty * s.PricePerOne);
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketServerBuy", null, $"sell={sellNo} qty={qty}");
            return Rows(1, "Bought " + qty + " on #" + sellNo + ".");
        }).Need("economy.market");

        app.MapPost("/admin/market/listings/{sellNo:long}/cancel", (HttpContext ctx, long sellNo) =>
        {
            Sell s;
            lock (Store.Gate)
            {
                s = Sells.FirstOrDefault(x => x.SellNo == sellNo);
                if (s == null) return Refused("No listing #" + sellNo + ".");
                if (Wallet(s.UserNo) is { } w) { Move(w, SilverKey, 0, s.AccumulateMoney); Move(w, s.MainKey, s.SubKey, s.LeftCount); }
                Sells.Remove(s);
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketListingClose", null, $"sell={sellNo}");
            return Results.Json(new { rows = 1, userNo = s.UserNo, refundedQty = s.LeftCount, mainKey = s.MainKey, subKey = s.SubKey, paidSilver = s.AccumulateMoney, message = "Closed #" + sellNo + "." });
        }).Need("economy.market");

        // The server sells into a player's pre-order; the items wait in it for them.
        app.MapPost("/admin/market/preorders/{buyNo:long}/fill", async (HttpContext ctx, long buyNo) =>
        {
            long qty = (long?)(await Store.BodyAsync(ctx))["Quantity"] ?? 0;
            lock (Store.Gate)
            {
                var p = MarketRoutes.Preorders.FirstOrDefault(x => x.BuyNo == buyNo);
                if (p == null || qty <= 0 || qty > p.Left) return Refused("Not that many left on #" + buyNo + ".");
                (p.Left, p.ItemsToCollect) = (p.Left - qty, p.ItemsToCollect + qty);
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketServerFill", null, $"buy={buyNo} qty={qty}");
            return Rows(1, "Filled " + qty + " on #" + buyNo + ".");
        }).Need("economy.market");

        app.MapPost("/admin/market/preorders/{buyNo:long}/cancel", (HttpContext ctx, long buyNo) =>
        {
            MarketRoutes.Preorder p;
            lock (Store.Gate)
            {
                p = MarketRoutes.Preorders.FirstOrDefault(x => x.BuyNo == buyNo);
                if (p == null) return Refused("No pre-order #" + buyNo + ".");
                MarketRoutes.Close(p);
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketPreorderClose", null, $"buy={buyNo}");
            return Results.Json(new { rows = 1, userNo = p.UserNo, refundedSilver = p.Left * p.Price, deliveredItems = p.ItemsToCollect, message = "Closed #" + buyNo + "." });
        }).Need("economy.market");

        app.MapPost("/admin/market/broadcast", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            int main = (int?)b["MainKey"] ?? 0, sub = (int?)b["SubKey"] ?? 0;
            long qty = (long?)b["Quantity"] ?? 0;
            if (main <= 0 || qty <= 0) return Refused("Give an item and a positive quantity.");
            int affected;
            lock (Store.Gate)
            {
                var nos = Store.Accounts.Values.Where(a => a.GameUserNo != null).Select(a => (long)a.GameUserNo).ToList();
                foreach (var no in nos) Move(Wallet(no), main, sub, qty);
                affected = nos.Count;
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketBroadcast", null, $"item={main}/{sub} qty={qty} accounts={affected}");
            return Results.Json(new { affected });
        }).Need("economy.market");

        app.MapGet("/admin/market/users", (string search, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(Store.Accounts.Values.Where(a => a.GameUserNo != null && (string.IsNullOrWhiteSpace(search)
                        || a.UserId.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) || a.Nickname?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                    .Take(limit ?? 500).Select(a => (a, w: Wallet(a.GameUserNo.Value)))
                    .Select(x => new { userNo = (long)x.a.GameUserNo, nickname = x.a.Nickname, userId = x.a.UserId, silver = x.w.GetValueOrDefault((SilverKey, 0)), walletRows = x.w.Count }).ToList());
        }).Need("economy.market");

        app.MapGet("/admin/market/users/{userNo:long}/wallet", (long userNo) =>
        {
            lock (Store.Gate)
                return Wallet(userNo) is { } w
                    ? Results.Json(new { silver = w.GetValueOrDefault((SilverKey, 0)), items = w.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, count = kv.Value, @sealed = false }).ToList() })
                    : Results.NotFound();
        }).Need("economy.market");

        app.MapPost("/admin/market/users/{userNo:long}/wallet", async (HttpContext ctx, long userNo) =>
        {
            var b = await Store.BodyAsync(ctx);
            int main = (int?)b["MainKey"] ?? 0, sub = (int?)b["SubKey"] ?? 0;
            long qty = (long?)b["Quantity"] ?? 0;
            var w = Wallet(userNo);
            if (w == null) return Results.NotFound();
            if (main <= 0 || qty <= 0 || !Move(w, main, sub, qty)) return Refused("Give an item and a positive quantity.");
            AuditRoutes.Add(Store.Caller(ctx), "MarketWalletAdd", "userNo " + userNo, $"item={main}/{sub} qty={qty}");
            return Rows(1, "Added.");
        }).Need("economy.market");

        app.MapMethods("/admin/market/users/{userNo:long}/wallet/{main:int}/{sub:int}", new[] { "PATCH", "DELETE" }, async (HttpContext ctx, long userNo, int main, int sub) =>
        {
            long qty = ctx.Request.Method == "DELETE" ? 0 : (long?)(await Store.BodyAsync(ctx))["Quantity"] ?? -1;
            var w = Wallet(userNo);
            if (w == null) return Results.NotFound();
            if (qty < 0) return Refused("The count can't be negative.");
            lock (Store.Gate)
            {
                if (qty == 0 && !w.ContainsKey((main, sub))) return Refused("No such row.");
                Move(w, main, sub, qty - w.GetValueOrDefault((main, sub)));
            }
            AuditRoutes.Add(Store.Caller(ctx), "MarketWalletSet", "userNo " + userNo, $"item={main}/{sub} qty={qty}");
            return Rows(1, "Set to " + qty + ".");
        }).Need("economy.market");
    }
}
