using System.Globalization;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The Central Market as the launcher reaches it: each account's web wallet (its game account
/// number, silver and item stacks), sell listings and buy pre-orders matched at a price, the server
/// shop, wishlist alerts, proposed trades and live trades, and the staff settings for the A Coin
/// exchange and the sell-to-server vendor. The catalogue (the game's item table with each item's
/// market base price) and the shop rows start here with a few entries, the way the real server has
/// them from the game's database and its admins. Wallets start empty: staff fill them through the
/// market admin wallet calls, as the game would when a player moves goods to the web.
/// </summary>
public static class MarketRoutes
{
    public sealed class CatalogItem
    {
        public int MainKey, SubKey, MainCategory, SubCategory;
        public string Name;
        public long BasePrice, LastTradePrice, TotalTrades;
        public DateTime? LastTradeTime;
        public bool Blocked;
    }

    /// <summary>The silver "item" in staff wallet edits, and the A Coin the coin exchange trades.</summary>
    public const int SilverKey = 1, CoinKey = 44001;

    public static readonly List<CatalogItem> Catalog = new()
    {
        new() { MainKey = 10001, SubKey = 0, MainCategory = 1, SubCategory = 1, Name = "Iron Longsword", BasePrice = 120_000 },
        new() { MainKey = 10001, SubKey = 10, MainCategory = 1, SubCategory = 1, Name = "Iron Longsword", BasePrice = 1_500_000 },
        new() { MainKey = 11001, SubKey = 0, MainCategory = 15, SubCategory = 3, Name = "Leather Gloves", BasePrice = 80_000 },
        new() { MainKey = 20001, SubKey = 0, MainCategory = 30, SubCategory = 1, Name = "Black Stone", BasePrice = 2_500 },
        new() { MainKey = 20002, SubKey = 0, MainCategory = 25, SubCategory = 1, Name = "Copper Ore", BasePrice = 1_000 },
        new() { MainKey = 30001, SubKey = 0, MainCategory = 25, SubCategory = 8, Name = "Old Relic Shard", BasePrice = 50_000, Blocked = true },
        new() { MainKey = CoinKey, SubKey = 0, MainCategory = 35, SubCategory = 8, Name = "A Coin", BasePrice = 1_500_000 },
    };

    /// <summary>What a seller keeps of a sale without a Value Pack; sealed sales keep it all.</summary>
    public const double KeepRate = 0.845;

    public sealed class Wallet
    {
        public long UserNo, Silver;
        public readonly Dictionary<(int Main, int Sub, bool Sealed), long> Items = new();
    }

    public sealed class Listing
    {
        public long SellNo, Price, Left, SoldToCollect, SilverToCollect, GrossToCollect;
        public Account Seller;
        public int MainKey, SubKey, Level;
        public bool Sealed;
        public DateTime At = DateTime.UtcNow;
    }

    public sealed class Preorder
    {
        public long BuyNo, Price, Left, ItemsToCollect;
        public Account Buyer;
        public int MainKey, SubKey, Level;
        public DateTime At = DateTime.UtcNow;
    }

    public sealed record TradeLogRow(int MainKey, long Quantity, long Price, DateTime At);

    public sealed class ShopRow
    {
        public int Id, MainKey, SubKey, SortOrder;
        public string ItemName, Notes;
        public decimal Multiplier;
        public int? MaxPerPurchase, DailyLimit;
        public bool IsActive = true;
    }

    public static readonly List<ShopRow> Shop = new()
    {
        new() { Id = 1, MainKey = 20001, ItemName = "Black Stone", Multiplier = 1.2m, MaxPerPurchase = 100, DailyLimit = 500, SortOrder = 1 },
        new() { Id = 2, MainKey = 20002, ItemName = "Copper Ore", Multiplier = 1.5m, MaxPerPurchase = 10, DailyLimit = 20, SortOrder = 2 },
    };

    public sealed class CoinExchangeSettings { public bool Enabled; public long BasePrice = 1_500_000; }
    public sealed class SellToServerSettings { public bool Enabled; public decimal Rate = 0.5m; public int WaitHours = 24; public long DailyLimit; public string RefuseCategories = ""; }
    public static readonly CoinExchangeSettings CoinExchange = new();
    public static readonly SellToServerSettings SellToServer = new();

    public sealed record WishAlert(long Id, int MainKey, long PricePerOne, long StockMatched, DateTime FiredAt) { public DateTime? SeenAt; }

    public sealed class Trade
    {
        public Guid Id = Guid.NewGuid();
        public Account From, To;
        public long OfferedSilver, AskingSilver;
        public string Message, Status = "Pending", StatusReason;
        public DateTime CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddDays(7);
        public DateTime? RespondedAt;
        public List<(int Main, int Sub, long Qty)> OfferItems = new(), AskItems = new();
    }

    public sealed class LiveSession
    {
        public Guid Id = Guid.NewGuid();
        public Account A, B;
        public long SilverA, SilverB, Revision;
        public bool LockedA, LockedB, AcceptedA, AcceptedB;
        public string Status = "Pending", StatusReason;
        public DateTime CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.Add(InviteLife);
        public readonly Dictionary<(int Main, int Sub), long> ItemsA = new(), ItemsB = new();
    }

    /// <summary>An invite lapses unanswered after this; an open session after this long idle.</summary>
    private static readonly TimeSpan InviteLife = TimeSpan.FromMinutes(5), IdleLife = TimeSpan.FromMinutes(15);

    public static readonly Dictionary<Guid, Wallet> Wallets = new();
    public static readonly List<Listing> Listings = new();
    public static readonly List<Preorder> Preorders = new();
    public static readonly List<TradeLogRow> TradeLog = new();
    public static readonly Dictionary<Guid, Dictionary<int, (long MaxPrice, DateTime AddedAt, DateTime? LastTrigger)>> Wishlists = new();
    public static readonly Dictionary<Guid, List<WishAlert>> WishAlerts = new();
    public static readonly List<Trade> Trades = new();
    public static readonly List<LiveSession> LiveSessions = new();
    /// <summary>Per account and day: silver bought from the shop per row, and paid by the sell-to-server vendor.</summary>
    private static readonly Dictionary<(Guid, int, DateTime), long> ShopBought = new();
    private static readonly Dictionary<(Guid, DateTime), long> VendorPaid = new();
    private static long _nextUserNo = 100_001, _nextOrderNo = 1, _nextAlertNo = 1;

    // ---------------------------------------------------------------- helpers (callers hold Store.Gate)

    /// <summary>Every account has a game account here; its number is handed out on first use.</summary>
    public static Wallet WalletOf(Account a)
    {
        if (!Wallets.TryGetValue(a.AccountId, out var w)) Wallets[a.AccountId] = w = new Wallet { UserNo = _nextUserNo++ };
        return w;
    }

    private static Account ByUserNo(long userNo)
    {
        var id = Wallets.FirstOrDefault(kv => kv.Value.UserNo == userNo).Key;
        return Store.Accounts.Values.FirstOrDefault(a => a.AccountId == id && id != Guid.Empty);
    }

    private static Account ByHandle(string handle)
        => Store.Accounts.Values.FirstOrDefault(a => string.Equals(a.UserId, handle, StringComparison.OrdinalIgnoreCase))
           ?? Store.Accounts.Values.FirstOrDefault(a => string.Equals(a.Nickname, handle, StringComparison.OrdinalIgnoreCase));

    private static long Held(Wallet w, int main, int sub, bool sealedItem = false)
        => w.Items.TryGetValue((main, sub, sealedItem), out var n) ? n : 0;

    private static void Give(Wallet w, int main, int sub, long n, bool sealedItem = false)
    {
        long now = Held(w, main, sub, sealedItem) + n;
        if (now > 0) w.Items[(main, sub, sealedItem)] = now; else w.Items.Remove((main, sub, sealedItem));
    }

    private static bool Has(Wallet w, long silver, IEnumerable<(int Main, int Sub, long Qty)> items)
        => w.Silver >= silver && items.GroupBy(i => (i.Main, i.Sub)).All(g => Held(w, g.Key.Main, g.Key.Sub) >= g.Sum(i => i.Qty));

    /// <summary>Moves silver and unsealed stacks between wallets; null is the trade's own hold.</summary>
    private static void Move(Wallet from, Wallet to, long silver, IEnumerable<(int Main, int Sub, long Qty)> items)
    {
        foreach (var (w, sign) in new[] { (from, -1), (to, 1) })
        {
            if (w == null) continue;
            w.Silver += sign * silver;
            foreach (var i in items) Give(w, i.Main, i.Sub, sign * i.Qty);
        }
    }

    private static CatalogItem Item(int main, int sub) => Catalog.FirstOrDefault(c => c.MainKey == main && c.SubKey == sub);

    /// <summary>
    /// Prices an item may trade at today: base ±30% in 5% steps; the A Coin at its exchange price
    /// ±7.5% in 2.5% steps.
    /// </summary>
    private static List<long> PriceSteps(CatalogItem c)
    {
        bool coin = c.MainKey == CoinKey;
        long basis = coin ? CoinExchange.BasePrice : c.BasePrice;
        decimal step = coin ? 0.025m : 0.05m;
        int n = coin ? 3 : 6;
        return Enumerable.Range(-n, 2 * n + 1).Select(k => (long)(basis * (1 + k * step))).ToList();
    }

    private static bool InBand(CatalogItem c, long price)
    {
        var steps = PriceSteps(c);
        return price >= steps[0] && price <= steps[^1];
    }

    private static long KeepOf(bool sealedItem, long gross) => sealedItem ? gross : (long)(gross * KeepRate);

    private static void LogTrade(CatalogItem c, long qty, long price)
    {
        TradeLog.Add(new(c.MainKey, qty, price, DateTime.UtcNow));
        c.LastTradePrice = price;
        c.LastTradeTime = DateTime.UtcNow;
        c.TotalTrades += qty;
    }

    /// <summary>Why an item can't be ordered right now, or null.</summary>
    private static string Refusal(CatalogItem c, long price, long qty)
    {
        if (c == null) return "That item isn't on the market.";
        if (c.Blocked) return "This item can't be traded right now.";
        if (c.MainKey == CoinKey && !CoinExchange.Enabled) return "The A Coin exchange is closed.";
        if (qty <= 0) return "Enter a quantity of 1 or more.";
        if (!InBand(c, price)) return "That price is outside today's range.";
        return null;
    }

    /// <summary>
    /// Listing-side work the real server does on its own clock: the sell-to-server vendor buys
    /// what has waited long enough, at its rate of the base price and with no tax.
    /// </summary>
    private static void RunVendor()
    {
        var s = SellToServer;
        if (!s.Enabled || s.Rate <= 0 || s.Rate > 1) return;
        var refused = (s.RefuseCategories ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var now = DateTime.UtcNow;
        foreach (var l in Listings.Where(l => l.Left > 0 && l.MainKey != CoinKey && l.At.AddHours(s.WaitHours) <= now))
        {
            var c = Item(l.MainKey, l.SubKey);
            if (c == null || refused.Contains(c.MainCategory.ToString(CultureInfo.InvariantCulture))) continue;
            long pay = (long)(c.BasePrice * s.Rate);
            VendorPaid.TryGetValue((l.Seller.AccountId, now.Date), out var paid);
            long units = s.DailyLimit > 0 ? Math.Min(l.Left, pay > 0 ? (s.DailyLimit - paid) / pay : 0) : l.Left;
            if (units <= 0) continue;
            l.Left -= units;
            l.SoldToCollect += units;
            l.SilverToCollect += units * pay;
            l.GrossToCollect += units * pay;
            VendorPaid[(l.Seller.AccountId, now.Date)] = paid + units * pay;
            LogTrade(c, units, pay);
        }
    }

    /// <summary>Lapses proposals and live sessions past their time; a lapsed proposal returns the offer.</summary>
    private static void Expire()
    {
        var now = DateTime.UtcNow;
        foreach (var t in Trades.Where(t => t.Status == "Pending" && t.ExpiresAt < now))
        {
            Move(null, WalletOf(t.From), t.OfferedSilver, t.OfferItems);
            (t.Status, t.RespondedAt) = ("Expired", now);
        }
        foreach (var s in LiveSessions.Where(s => (s.Status == "Pending" || s.Status == "Active") && s.ExpiresAt < now))
            (s.Status, s.StatusReason) = ("Expired", "No activity.");
    }

    private static void FireWishlists(Listing l)
    {
        foreach (var (accountId, wishes) in Wishlists)
        {
            if (accountId == l.Seller.AccountId || !wishes.TryGetValue(l.MainKey, out var w)) continue;
            if (w.MaxPrice > 0 && l.Price > w.MaxPrice) continue;
            if (!WishAlerts.TryGetValue(accountId, out var alerts)) WishAlerts[accountId] = alerts = new();
            alerts.Add(new(_nextAlertNo++, l.MainKey, l.Price, l.Left, DateTime.UtcNow));
            wishes[l.MainKey] = w with { LastTrigger = DateTime.UtcNow };
        }
    }

    private static int I(JsonObject b, string n) => int.TryParse(b.Str(n), out var v) ? v : 0;
    private static long L(JsonObject b, string n) => long.TryParse(b.Str(n), out var v) ? v : 0;
    private static bool B(JsonObject b, string n) => bool.TryParse(b.Str(n), out var v) && v;

    private static List<(int Main, int Sub, long Qty)> Items(JsonObject b, string n)
        => (b[n] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => (I(o, "MainKey"), I(o, "SubKey"), L(o, "Quantity"))).Where(i => i.Item3 > 0).ToList();

    /// <summary>A caller with staff rights over the market, or null.</summary>
    private static Account Staff(HttpContext ctx) => Store.Caller(ctx) is { Privilege: >= 5 } a ? a : null;

    private static IResult Denied(HttpContext ctx) => Store.Caller(ctx) == null ? Results.Unauthorized() : Results.StatusCode(403);

    // ---------------------------------------------------------------- JSON shapes

    private static object WalletJson(Account a, Wallet w) => new
    {
        gameLinked = true, userNo = w.UserNo, nickname = a.Nickname, silver = w.Silver,
        items = w.Items.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, count = kv.Value, sealedItem = kv.Key.Sealed }).ToList(),
        market = AccountJson(w),
    };

    private static object AccountJson(Wallet w) => new
    {
        ready = true, silver = w.Silver, valuePackUntil = (DateTime?)null, valuePackActive = false, taxBonus = 0.0, saleKeepRate = KeepRate,
    };

    private static object TradeJson(Trade t) => new
    {
        id = t.Id, fromUserId = t.From.UserId, fromNickname = t.From.Nickname, fromGameUserNo = WalletOf(t.From).UserNo,
        toUserId = t.To.UserId, toNickname = t.To.Nickname, toGameUserNo = WalletOf(t.To).UserNo,
        offeredSilver = t.OfferedSilver, askingSilver = t.AskingSilver, message = t.Message, status = t.Status, statusReason = t.StatusReason,
        createdAt = t.CreatedAt, respondedAt = t.RespondedAt, expiresAt = t.ExpiresAt,
        offerItems = t.OfferItems.Select(i => new { mainKey = i.Main, subKey = i.Sub, quantity = i.Qty }).ToList(),
        askItems = t.AskItems.Select(i => new { mainKey = i.Main, subKey = i.Sub, quantity = i.Qty }).ToList(),
    };

    private static object LiveJson(LiveSession s) => new
    {
        id = s.Id, userAId = s.A.UserId, nickA = s.A.Nickname, gameUserAId = WalletOf(s.A).UserNo,
        userBId = s.B.UserId, nickB = s.B.Nickname, gameUserBId = WalletOf(s.B).UserNo,
        silverA = s.SilverA, silverB = s.SilverB, lockedA = s.LockedA, lockedB = s.LockedB, acceptedA = s.AcceptedA, acceptedB = s.AcceptedB,
        status = s.Status, statusReason = s.StatusReason, revision = s.Revision, createdAt = s.CreatedAt, updatedAt = s.UpdatedAt, expiresAt = s.ExpiresAt,
        itemsA = s.ItemsA.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, quantity = kv.Value }).ToList(),
        itemsB = s.ItemsB.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, quantity = kv.Value }).ToList(),
    };

    public static void Map(WebApplication app)
    {
        MapOrders(app);
        MapShopAndWishlist(app);
        MapTrades(app);
        MapLiveTrades(app);
        MapStaff(app);
    }

    // ---------------------------------------------------------------- browse, wallet, orders

    private static void MapOrders(WebApplication app)
    {
        app.MapGet("/market/browse", (HttpContext ctx, bool? activeOnly, string q, string keys, int? mainCategory, int? subCategory) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var keySet = keys?.Split(',').Select(k => int.TryParse(k, out var v) ? v : -1).ToHashSet();
            lock (Store.Gate)
            {
                var rows = Catalog.Where(c => activeOnly == false || !c.Blocked)
                    .Where(c => string.IsNullOrWhiteSpace(q)
                        ? keySet == null || keySet.Contains(c.MainKey)
                        : int.TryParse(q, out var id) ? c.MainKey == id : c.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Where(c => (mainCategory == null || c.MainCategory == mainCategory) && (subCategory == null || c.SubCategory == subCategory))
                    .GroupBy(c => c.MainKey)
                    .Select(g => new
                    {
                        mainKey = g.Key, basePrice = g.Min(c => c.BasePrice), variantCount = g.Count(),
                        totalStock = Listings.Where(l => l.MainKey == g.Key).Sum(l => l.Left),
                        preOrderTotal = Preorders.Where(p => p.MainKey == g.Key).Sum(p => p.Left),
                        mainCategory = g.First().MainCategory, subCategory = g.First().SubCategory, totalTrades = g.Sum(c => c.TotalTrades),
                    }).ToList();
                return Results.Json(rows);
            }
        });

        app.MapGet("/market/item/{mainKey:int}", (HttpContext ctx, int mainKey) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                var variants = Catalog.Where(c => c.MainKey == mainKey).ToList();
                if (variants.Count == 0) return Results.NotFound();
                return Results.Json(new
                {
                    mainKey, mainCategory = variants[0].MainCategory, subCategory = variants[0].SubCategory, isPearlItem = false, romanFrom = (int?)null,
                    entries = variants.Select(c =>
                    {
                        var steps = PriceSteps(c);
                        var selling = Listings.Where(l => l.MainKey == mainKey && l.SubKey == c.SubKey && l.Left > 0).ToList();
                        var wanted = Preorders.Where(p => p.MainKey == mainKey && p.SubKey == c.SubKey && p.Left > 0).ToList();
                        return new
                        {
                            subKey = c.SubKey, minLevel = c.SubKey, maxLevel = c.SubKey, pricePerOne = c.MainKey == CoinKey ? CoinExchange.BasePrice : c.BasePrice,
                            minPrice = steps[0], maxPrice = steps[^1], tradeLow = steps[0], tradeHigh = steps[^1],
                            lastTradePrice = c.LastTradePrice, lastTradeTime = c.LastTradeTime, totalTrades = c.TotalTrades,
                            forSale = selling.Sum(l => l.Left), wanted = wanted.Sum(p => p.Left), blocked = c.Blocked,
                            levels = new[] { new { level = c.SubKey, materialKey = 0, materialCount = 0L, materialPrice = 0L, extraPerOne = 0L } },
                            priceTable = selling.Select(l => l.Price).Concat(wanted.Select(p => p.Price)).Distinct().Select(p => new
                            {
                                price = p, forSale = selling.Where(l => l.Price == p).Sum(l => l.Left), wanted = wanted.Where(w => w.Price == p).Sum(w => w.Left),
                            }).ToList(),
                        };
                    }).ToList(),
                });
            }
        });

        app.MapGet("/market/item/{mainKey:int}/{subKey:int}/prices", (HttpContext ctx, int mainKey, int subKey) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Item(mainKey, subKey) is { } c
                    ? Results.Json(new { success = true, message = (string)null, prices = PriceSteps(c) })
                    : Store.Fail("That item isn't on the market.");
        });

        app.MapGet("/market/wallet", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate) return Results.Json(WalletJson(a, WalletOf(a)));
        });

        app.MapGet("/market/orders", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                RunVendor();
                return Results.Json(new
                {
                    gameLinked = true, tradingOpen = true, tradingClosedReason = (string)null, account = AccountJson(WalletOf(a)),
                    listings = Listings.Where(l => l.Seller == a).Select(l => new
                    {
                        sellNo = l.SellNo, mainKey = l.MainKey, subKey = l.SubKey, level = l.Level, sealedItem = l.Sealed, pricePerOne = l.Price,
                        left = l.Left, soldToCollect = l.SoldToCollect, silverToCollect = l.SilverToCollect, payoutIfCollectedNow = l.SilverToCollect,
                        inBand = Item(l.MainKey, l.SubKey) is { } c && InBand(c, l.Price), registeredAt = l.At,
                    }).ToList(),
                    preorders = Preorders.Where(p => p.Buyer == a).Select(p => new
                    {
                        buyNo = p.BuyNo, mainKey = p.MainKey, subKey = p.SubKey, level = p.Level, pricePerOne = p.Price, left = p.Left,
                        itemsToCollect = p.ItemsToCollect, escrow = p.Price * p.Left,
                        inBand = Item(p.MainKey, p.SubKey) is { } c && InBand(c, p.Price), registeredAt = p.At,
                    }).ToList(),
                });
            }
        });

        // A buy takes the cheapest listings at or under the price (never the buyer's own); what is
        // left may wait as a pre-order, its silver held until it fills or is cancelled.
        app.MapPost("/market/buy", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            int main = I(b, "MainKey"), sub = I(b, "SubKey"), level = I(b, "Level");
            long price = L(b, "PricePerOne"), qty = L(b, "Quantity"), relist = L(b, "RelistBuyNo");
            bool preorder = B(b, "PreorderRemainder");
            lock (Store.Gate)
            {
                var c = Item(main, sub);
                var w = WalletOf(a);
                if (Refusal(c, price, qty) is string why) return Store.Fail(why);
                if (Listings.Any(l => l.Seller == a && l.MainKey == main && l.SubKey == sub && l.Left > 0))
                    return Store.Fail("You can't buy an item you're selling.");
                var old = relist > 0 ? Preorders.FirstOrDefault(p => p.BuyNo == relist && p.Buyer == a) : null;
                if (relist > 0 && old == null) return Store.Fail($"Pre-order #{relist} no longer exists.");
                if (relist == 0 && preorder && Preorders.Any(p => p.Buyer == a && p.MainKey == main && p.SubKey == sub))
                    return Store.Fail("You already have a pre-order for this item.");
                long refund = old == null ? 0 : old.Price * old.Left;
                if (w.Silver + refund < price * qty) return Store.Fail("You don't have enough silver in your market wallet.");
                if (old != null)
                {
                    w.Silver += refund;
                    Give(w, old.MainKey, old.SubKey, old.ItemsToCollect);
                    Preorders.Remove(old);
                }

                long bought = 0, spent = 0;
                foreach (var l in Listings.Where(l => l.MainKey == main && l.SubKey == sub && l.Seller != a && l.Left > 0 && l.Price <= price)
                             .OrderBy(l => l.Price).ThenBy(l => l.SellNo).ToList())
                {
                    long n = Math.Min(qty - bought, l.Left);
                    if (n <= 0) break;
                    l.Left -= n;
                    l.SoldToCollect += n;
                    l.GrossToCollect += n * l.Price;
                    l.SilverToCollect += KeepOf(l.Sealed, n * l.Price);
                    bought += n;
                    spent += n * l.Price;
                    LogTrade(c, n, l.Price);
                }
                w.Silver -= spent;
                Give(w, main, sub, bought);

                long rest = qty - bought;
                if (rest > 0 && preorder)
                {
                    var p = new Preorder { BuyNo = _nextOrderNo++, Buyer = a, MainKey = main, SubKey = sub, Level = level, Price = price, Left = rest };
                    Preorders.Add(p);
                    w.Silver -= price * rest;
                    return Results.Json(new
                    {
                        success = true, message = $"Bought {bought:N0}; pre-ordered {rest:N0} at {price:N0}.", bought, spent,
                        preorderNo = p.BuyNo, preordered = rest, escrow = price * rest, notFilled = 0L, collectedItems = bought, silverAfter = w.Silver,
                    });
                }
                if (bought == 0) return Store.Fail("None are for sale at that price.");
                return Results.Json(new
                {
                    success = true, message = $"Bought {bought:N0} for {spent:N0} silver.", bought, spent,
                    preorderNo = 0L, preordered = 0L, escrow = 0L, notFilled = rest, collectedItems = bought, silverAfter = w.Silver,
                });
            }
        });

        // A sale fills the highest pre-orders at or above the price first (the buyer's items wait
        // in the pre-order), then lists the rest; a new listing may fire others' wishlist alerts.
        app.MapPost("/market/sell", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            int main = I(b, "MainKey"), sub = I(b, "SubKey"), level = I(b, "Level");
            long price = L(b, "PricePerOne"), qty = L(b, "Quantity"), relist = L(b, "RelistSellNo");
            bool sealedItem = B(b, "Sealed");
            lock (Store.Gate)
            {
                var c = Item(main, sub);
                var w = WalletOf(a);
                if (Refusal(c, price, qty) is string why) return Store.Fail(why);
                if (Preorders.Any(p => p.Buyer == a && p.MainKey == main && p.SubKey == sub && p.Left > 0))
                    return Store.Fail("You can't sell an item you've pre-ordered.");
                var old = relist > 0 ? Listings.FirstOrDefault(l => l.SellNo == relist && l.Seller == a) : null;
                if (relist > 0 && old == null) return Store.Fail($"Listing #{relist} no longer exists.");
                if (relist == 0 && Listings.Any(l => l.Seller == a && l.MainKey == main && l.SubKey == sub && l.Left > 0))
                    return Store.Fail("You already have a listing for this item.");
                long back = old?.Left ?? 0;
                if (Held(w, main, sub, sealedItem) + (old?.Sealed == sealedItem ? back : 0) < qty) return Store.Fail("You don't have that many in your market wallet.");
                long collected = 0;
                if (old != null)
                {
                    Give(w, old.MainKey, old.SubKey, back, old.Sealed);
                    collected = old.SilverToCollect;
                    w.Silver += collected;
                    Listings.Remove(old);
                }
                Give(w, main, sub, -qty, sealedItem);

                long sold = 0, gross = 0;
                foreach (var p in Preorders.Where(p => p.MainKey == main && p.SubKey == sub && p.Buyer != a && p.Left > 0 && p.Price >= price)
                             .OrderByDescending(p => p.Price).ThenBy(p => p.BuyNo).ToList())
                {
                    long n = Math.Min(qty - sold, p.Left);
                    if (n <= 0) break;
                    p.Left -= n;
                    p.ItemsToCollect += n;
                    sold += n;
                    gross += n * p.Price;
                    LogTrade(c, n, p.Price);
                }
                long earned = KeepOf(sealedItem, gross);
                w.Silver += earned;

                long rest = qty - sold;
                Listing listing = null;
                if (rest > 0)
                {
                    listing = new Listing { SellNo = _nextOrderNo++, Seller = a, MainKey = main, SubKey = sub, Level = level, Sealed = sealedItem, Price = price, Left = rest };
                    Listings.Add(listing);
                    FireWishlists(listing);
                }
                return Results.Json(new
                {
                    success = true,
                    message = (sold > 0 ? $"Sold {sold:N0} to pre-orders for {earned:N0} silver. " : "") + (rest > 0 ? $"Listed {rest:N0} at {price:N0}." : ""),
                    sold, earned, earnedBeforeTax = gross, listingNo = listing?.SellNo ?? 0, listed = rest, queueNo = 0L, notPlaced = 0L,
                    collectedSilver = collected, silverAfter = w.Silver,
                });
            }
        });

        // Collecting takes what sold (or filled); cancelling also hands back what is unsold (or
        // the held silver). An order with nothing left to sell, fill or collect closes.
        app.MapPost("/market/listings/{sellNo:long}/{action}", async (HttpContext ctx, long sellNo, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                RunVendor();
                var l = Listings.FirstOrDefault(x => x.SellNo == sellNo && x.Seller == a);
                if (l == null) return Store.Fail("That listing isn't yours or no longer exists.");
                var w = WalletOf(a);
                long count = l.SoldToCollect, silver = l.SilverToCollect, gross = l.GrossToCollect;
                if (action == "cancel")
                {
                    long n = b["Quantity"] == null ? l.Left : Math.Min(l.Left, L(b, "Quantity"));
                    l.Left -= n;
                    Give(w, l.MainKey, l.SubKey, n, l.Sealed);
                    count = n;
                }
                else if (action != "collect") return Results.NotFound();
                w.Silver += silver;
                l.SoldToCollect = l.SilverToCollect = l.GrossToCollect = 0;
                if (l.Left == 0) Listings.Remove(l);
                return Results.Json(new { success = true, message = action == "cancel" ? $"Withdrew {count:N0}." : $"Collected {silver:N0} silver.", count, silver, silverBeforeTax = gross, closed = l.Left == 0 });
            }
        });

        app.MapPost("/market/preorders/{buyNo:long}/{action}", async (HttpContext ctx, long buyNo, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                var p = Preorders.FirstOrDefault(x => x.BuyNo == buyNo && x.Buyer == a);
                if (p == null) return Store.Fail("That pre-order isn't yours or no longer exists.");
                var w = WalletOf(a);
                long count = p.ItemsToCollect, silver = 0;
                if (action == "cancel")
                {
                    long n = b["Quantity"] == null ? p.Left : Math.Min(p.Left, L(b, "Quantity"));
                    p.Left -= n;
                    silver = n * p.Price;
                    w.Silver += silver;
                }
                else if (action != "collect") return Results.NotFound();
                Give(w, p.MainKey, p.SubKey, p.ItemsToCollect);
                p.ItemsToCollect = 0;
                if (p.Left == 0) Preorders.Remove(p);
                return Results.Json(new { success = true, message = action == "cancel" ? $"Cancelled; {silver:N0} silver returned." : $"Collected {count:N0}.", count, silver, silverBeforeTax = silver, closed = p.Left == 0 });
            }
        });
    }

    // ---------------------------------------------------------------- server shop and wishlist

    private static object ShopJson(ShopRow r, Account a, DateTime today)
    {
        var c = Item(r.MainKey, r.SubKey);
        ShopBought.TryGetValue((a.AccountId, r.Id, today), out var bought);
        long soldToday = ShopBought.Where(kv => kv.Key.Item2 == r.Id && kv.Key.Item3 == today).Sum(kv => kv.Value);
        return new
        {
            id = r.Id, mainKey = r.MainKey, subKey = r.SubKey, itemName = r.ItemName, unitPrice = UnitPrice(r),
            marketMultiplier = r.Multiplier, marketPrice = c?.BasePrice, maxPerPurchase = r.MaxPerPurchase, dailyLimit = r.DailyLimit,
            boughtToday = bought, leftToday = r.DailyLimit - bought, resetsAt = today.AddDays(1), soldToday,
            sortOrder = r.SortOrder, notes = r.Notes, isActive = r.IsActive,
        };
    }

    /// <summary>The shop sells at its multiplier of the item's market base price, rounded up.</summary>
    private static long UnitPrice(ShopRow r) => (long)Math.Ceiling((Item(r.MainKey, r.SubKey)?.BasePrice ?? 0) * r.Multiplier);

    private static IResult ShopFail(string headline, params string[] messages)
        => Results.Json(new { success = false, headline, outputCount = 0L, spentSilver = 0L, messages });

    private static void MapShopAndWishlist(WebApplication app)
    {
        app.MapGet("/wallet/tools/shop/items", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(Shop.Where(r => r.IsActive).OrderBy(r => r.SortOrder).Select(r => ShopJson(r, a, DateTime.UtcNow.Date)).ToList());
        });

        app.MapPost("/wallet/tools/shop/buy", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            int id = I(b, "ItemId");
            long qty = L(b, "Quantity"), expected = L(b, "ExpectedUnitPrice");
            var today = DateTime.UtcNow.Date;
            lock (Store.Gate)
            {
                var r = Shop.FirstOrDefault(x => x.Id == id && x.IsActive);
                if (r == null) return ShopFail("That item isn't in the shop any more.");
                long unit = UnitPrice(r);
                if (unit != expected) return ShopFail("The price changed.", $"It is now {unit:N0} silver each. Check it and buy again.");
                if (qty <= 0 || (r.MaxPerPurchase is int max && qty > max)) return ShopFail("Too many at once.", $"Buy 1 to {r.MaxPerPurchase} at a time.");
                ShopBought.TryGetValue((a.AccountId, id, today), out var bought);
                if (r.DailyLimit is int day && bought + qty > day) return ShopFail("Today's limit reached.", $"You can buy {Math.Max(0, day - bought):N0} more today.");
                var w = WalletOf(a);
                if (w.Silver < unit * qty) return ShopFail("Not enough silver.", $"That costs {unit * qty:N0} silver; your market wallet has {w.Silver:N0}.");
                w.Silver -= unit * qty;
                Give(w, r.MainKey, r.SubKey, qty);
                ShopBought[(a.AccountId, id, today)] = bought + qty;
                return Results.Json(new { success = true, headline = $"Bought {qty:N0}× {r.ItemName}.", outputCount = qty, spentSilver = unit * qty, messages = new[] { "The items are in your market wallet." } });
            }
        });

        app.MapGet("/account/wishlist", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(Wishlists.TryGetValue(a.AccountId, out var wishes)
                    ? wishes.Select(kv => new { mainKey = kv.Key, maxPrice = kv.Value.MaxPrice, addedAt = kv.Value.AddedAt, lastTrigger = kv.Value.LastTrigger }).ToList()
                    : new());
        });

        app.MapPost("/account/wishlist", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            int main = I(b, "MainKey");
            long max = L(b, "MaxPrice");
            lock (Store.Gate)
            {
                if (Catalog.All(c => c.MainKey != main)) return Store.Fail("That item isn't on the market.");
                if (max < 0) return Store.Fail("The max price can't be negative.");
                if (!Wishlists.TryGetValue(a.AccountId, out var wishes)) Wishlists[a.AccountId] = wishes = new();
                wishes[main] = wishes.TryGetValue(main, out var old) ? old with { MaxPrice = max } : (max, DateTime.UtcNow, null);
            }
            return Store.Ok(max > 0 ? $"You'll be told when it's listed at {max:N0} or less." : "You'll be told when it's listed.");
        });

        app.MapDelete("/account/wishlist/{mainKey:int}", (HttpContext ctx, int mainKey) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Wishlists.TryGetValue(a.AccountId, out var wishes) && wishes.Remove(mainKey)
                    ? Store.Ok("Removed.") : Store.Fail("That item isn't on your wishlist.");
        });

        app.MapGet("/account/wishlist/alerts", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json((WishAlerts.TryGetValue(a.AccountId, out var alerts) ? alerts : new()).OrderByDescending(x => x.Id)
                    .Select(x => new { id = x.Id, mainKey = x.MainKey, pricePerOne = x.PricePerOne, stockMatched = x.StockMatched, firedAt = x.FiredAt, seenAt = x.SeenAt }).ToList());
        });

        app.MapPost("/account/wishlist/alerts/mark-seen", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                if (WishAlerts.TryGetValue(a.AccountId, out var alerts))
                    foreach (var x in alerts) x.SeenAt ??= DateTime.UtcNow;
            return Store.Ok();
        });
    }

    // ---------------------------------------------------------------- proposed trades

    private static void MapTrades(WebApplication app)
    {
        // The offer is held from the sender's wallet until the trade is answered; accepting also
        // needs the recipient to have what was asked.
        app.MapPost("/market/trade", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                var to = ByHandle(b.Str("RecipientUserId"));
                if (to == null) return Store.Fail("There is no such player.");
                if (to == a) return Store.Fail("You can't trade with yourself.");
                var t = new Trade
                {
                    From = a, To = to, OfferedSilver = L(b, "OfferedSilver"), AskingSilver = L(b, "AskingSilver"), Message = b.Str("Message"),
                    OfferItems = Items(b, "OfferItems"), AskItems = Items(b, "AskItems"),
                };
                if (t.OfferedSilver < 0 || t.AskingSilver < 0) return Store.Fail("Silver can't be negative.");
                if (t.OfferedSilver == 0 && t.AskingSilver == 0 && t.OfferItems.Count == 0 && t.AskItems.Count == 0) return Store.Fail("The trade is empty.");
                var w = WalletOf(a);
                if (!Has(w, t.OfferedSilver, t.OfferItems)) return Store.Fail("You don't have everything you offered.");
                Move(w, null, t.OfferedSilver, t.OfferItems);
                Trades.Add(t);
                return Results.Json(new { success = true, message = $"Trade sent to {to.Nickname ?? to.UserId}.", tradeId = t.Id });
            }
        });

        app.MapGet("/market/trade/{direction}", (HttpContext ctx, string direction, int? limit) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (direction != "incoming" && direction != "outgoing") return Results.NotFound();
            lock (Store.Gate)
            {
                Expire();
                return Results.Json(Trades.Where(t => direction == "incoming" ? t.To == a : t.From == a)
                    .OrderByDescending(t => t.CreatedAt).Take(limit ?? 50).Select(TradeJson).ToList());
            }
        });

        app.MapPost("/market/trade/{id:guid}/{action}", (HttpContext ctx, Guid id, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Expire();
                var t = Trades.FirstOrDefault(x => x.Id == id);
                if (t == null || (t.From != a && t.To != a)) return Store.Fail("There is no such trade.");
                if (t.Status != "Pending") return Store.Fail($"This trade is already {t.Status.ToLowerInvariant()}.");
                var from = WalletOf(t.From);
                switch (action)
                {
                    case "accept" when t.To == a:
                        var to = WalletOf(a);
                        if (!Has(to, t.AskingSilver, t.AskItems)) return Store.Fail("You don't have everything this trade asks for.");
                        Move(to, from, t.AskingSilver, t.AskItems);
                        Move(null, to, t.OfferedSilver, t.OfferItems);
                        t.Status = "Accepted";
                        break;
                    case "reject" when t.To == a:
                    case "cancel" when t.From == a:
                        Move(null, from, t.OfferedSilver, t.OfferItems);
                        t.Status = action == "reject" ? "Rejected" : "Cancelled";
                        break;
                    default:
                        return Store.Fail("Only the recipient may accept or reject a trade, and only its sender cancel it.");
                }
                t.RespondedAt = DateTime.UtcNow;
                return Store.Ok("Trade " + t.Status.ToLowerInvariant() + ".");
            }
        });
    }

    // ---------------------------------------------------------------- live trades

    private static void MapLiveTrades(WebApplication app)
    {
        app.MapPost("/market/livetrade/invite", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                var to = ByHandle(b.Str("UserId"));
                if (to == null) return Store.Fail("There is no such player.");
                if (to == a) return Store.Fail("You can't trade with yourself.");
                var s = new LiveSession { A = a, B = to };
                LiveSessions.Add(s);
                return Results.Json(new { success = true, message = $"Invited {to.Nickname ?? to.UserId}.", sessionId = s.Id });
            }
        });

        app.MapGet("/market/livetrade/mine", (HttpContext ctx, int? limit) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Expire();
                return Results.Json(LiveSessions.Where(s => s.A == a || s.B == a).OrderByDescending(s => s.UpdatedAt).Take(limit ?? 50).Select(LiveJson).ToList());
            }
        });

        app.MapGet("/market/livetrade/invites", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Expire();
                return Results.Json(LiveSessions.Where(s => s.B == a && s.Status == "Pending").Select(LiveJson).ToList());
            }
        });

        app.MapGet("/market/livetrade/{id:guid}/state", (HttpContext ctx, Guid id) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Expire();
                var s = LiveSessions.FirstOrDefault(x => x.Id == id && (x.A == a || x.B == a));
                return s == null ? Results.NotFound() : Results.Json(LiveJson(s));
            }
        });

        // Every step below is one participant acting on a session that is still open.
        app.MapPost("/market/livetrade/{id:guid}/{action}", async (HttpContext ctx, Guid id, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                Expire();
                var s = LiveSessions.FirstOrDefault(x => x.Id == id && (x.A == a || x.B == a));
                if (s == null) return Store.Fail("There is no such trade.");
                bool mineA = s.A == a;
                if (s.Status != "Pending" && s.Status != "Active") return Store.Fail($"This trade is already {s.Status.ToLowerInvariant()}.");
                if (action == "cancel")
                {
                    (s.Status, s.StatusReason, s.UpdatedAt) = ("Cancelled", b.Str("Reason") ?? $"Cancelled by {a.Nickname ?? a.UserId}.", DateTime.UtcNow);
                    return Store.Ok("Trade cancelled.");
                }
                if (action == "accept")
                {
                    if (mineA || s.Status != "Pending") return Store.Fail("Only the invited player can accept, once.");
                    (s.Status, s.UpdatedAt, s.ExpiresAt) = ("Active", DateTime.UtcNow, DateTime.UtcNow.Add(IdleLife));
                    s.Revision++;
                    return Store.Ok("Joined the trade.");
                }
                if (s.Status != "Active") return Store.Fail("Your partner hasn't joined yet.");
                var w = WalletOf(a);
                var myItems = mineA ? s.ItemsA : s.ItemsB;
                switch (action)
                {
                    case "silver":
                    case "item":
                        if (mineA ? s.LockedA : s.LockedB) return Store.Fail("Unlock your side first.");
                        if (action == "silver")
                        {
                            long silver = L(b, "Silver");
                            if (silver < 0 || silver > w.Silver) return Store.Fail("You don't have that much silver in your market wallet.");
                            if (mineA) s.SilverA = silver; else s.SilverB = silver;
                        }
                        else
                        {
                            int main = I(b, "MainKey"), sub = I(b, "SubKey");
                            long qty = L(b, "Quantity");
                            if (qty < 0 || qty > Held(w, main, sub)) return Store.Fail("You don't have that many in your market wallet.");
                            if (qty == 0) myItems.Remove((main, sub)); else myItems[(main, sub)] = qty;
                        }
                        // A change voids the partner's lock: it was on the offer before it.
                        s.LockedA = s.LockedB = false;
                        s.AcceptedA = s.AcceptedB = false;
                        s.Revision++;
                        break;
                    case "lockin":
                        if (L(b, "ExpectedRevision") != s.Revision)
                            return Results.Json(new { success = false, message = "The offer changed. Check it and lock in again.", executed = false });
                        if (mineA) s.LockedA = true; else s.LockedB = true;
                        break;
                    case "unlock":
                        if (mineA) s.LockedA = false; else s.LockedB = false;
                        s.AcceptedA = s.AcceptedB = false;
                        break;
                    case "confirm":
                        if (!s.LockedA || !s.LockedB)
                            return Results.Json(new { success = false, message = "Both sides must lock in first.", executed = false });
                        if (mineA) s.AcceptedA = true; else s.AcceptedB = true;
                        if (s.AcceptedA && s.AcceptedB) Settle(s);
                        break;
                    default:
                        return Results.NotFound();
                }
                s.UpdatedAt = DateTime.UtcNow;
                s.ExpiresAt = s.UpdatedAt.Add(IdleLife);
                if (action == "lockin" || action == "confirm")
                    return Results.Json(new { success = s.Status != "Failed", message = s.Status == "Failed" ? s.StatusReason : s.Status == "Completed" ? "Trade complete." : "Done.", executed = s.Status == "Completed" });
                return Store.Ok();
            }
        });
    }

    /// <summary>Both accepted: swap both offers if both sides still have them, else the trade fails.</summary>
    private static void Settle(LiveSession s)
    {
        Wallet wa = WalletOf(s.A), wb = WalletOf(s.B);
        var ia = s.ItemsA.Select(kv => (kv.Key.Main, kv.Key.Sub, kv.Value)).ToList();
        var ib = s.ItemsB.Select(kv => (kv.Key.Main, kv.Key.Sub, kv.Value)).ToList();
        if (!Has(wa, s.SilverA, ia) || !Has(wb, s.SilverB, ib))
        {
            (s.Status, s.StatusReason) = ("Failed", "One side no longer has what it offered.");
            return;
        }
        Move(wa, wb, s.SilverA, ia);
        Move(wb, wa, s.SilverB, ib);
        s.Status = "Completed";
    }

    // ---------------------------------------------------------------- staff: wallets, coin exchange, sell to server

    private static object CoinJson()
    {
        var steps = PriceSteps(Item(CoinKey, 0));
        var coinLists = Listings.Where(l => l.MainKey == CoinKey && l.Left > 0).ToList();
        var coinPres = Preorders.Where(p => p.MainKey == CoinKey && p.Left > 0).ToList();
        var trades = TradeLog.Where(t => t.MainKey == CoinKey).ToList();
        var day = trades.Where(t => t.At > DateTime.UtcNow.AddDays(-1)).ToList();
        return new
        {
            enabled = CoinExchange.Enabled, basePrice = CoinExchange.BasePrice, low = steps[0], high = steps[^1], levels = steps.Count,
            listedCoins = coinLists.Sum(l => l.Left), listings = coinLists.Count,
            preorderedCoins = coinPres.Sum(p => p.Left), heldSilver = coinPres.Sum(p => p.Left * p.Price), preorders = coinPres.Count,
            trades = trades.Count, tradedCoins = trades.Sum(t => t.Quantity), tradedSilver = trades.Sum(t => t.Quantity * t.Price),
            coins24h = day.Sum(t => t.Quantity), silver24h = day.Sum(t => t.Quantity * t.Price),
        };
    }

    private static object VendorJson()
    {
        var s = SellToServer;
        return new
        {
            enabled = s.Enabled, working = s.Enabled && s.Rate > 0 && s.Rate <= 1 && Catalog.Count > 0, rate = s.Rate,
            waitHours = s.WaitHours, dailyLimit = s.DailyLimit, refuseCategories = s.RefuseCategories, npcPrices = Catalog.Count,
        };
    }

    private static void MapStaff(WebApplication app)
    {
        app.MapGet("/admin/market/users", (HttpContext ctx, string search, int? limit) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            lock (Store.Gate)
                return Results.Json(Store.Accounts.Values
                    .Where(a => string.IsNullOrWhiteSpace(search) || a.UserId.Contains(search, StringComparison.OrdinalIgnoreCase)
                                || (a.Nickname ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Take(limit ?? 500)
                    .Select(a => (a, w: WalletOf(a)))
                    .Select(x => new { userNo = x.w.UserNo, nickname = x.a.Nickname, userId = x.a.UserId, discordId = (string)null, silver = x.w.Silver, walletRows = x.w.Items.Count })
                    .ToList());
        });

        app.MapGet("/admin/market/users/{userNo:long}/wallet", (HttpContext ctx, long userNo) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            lock (Store.Gate)
            {
                if (ByUserNo(userNo) is not { } a) return Results.NotFound();
                var w = WalletOf(a);
                return Results.Json(new { silver = w.Silver, items = w.Items.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, count = kv.Value, @sealed = kv.Key.Sealed }).ToList() });
            }
        });

        app.MapPost("/admin/market/users/{userNo:long}/wallet", async (HttpContext ctx, long userNo) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            var b = await Store.BodyAsync(ctx);
            long qty = L(b, "Quantity");
            lock (Store.Gate)
            {
                if (ByUserNo(userNo) is not { } a) return Results.NotFound();
                if (qty <= 0) return Results.BadRequest();
                var w = WalletOf(a);
                if (I(b, "MainKey") == SilverKey) w.Silver += qty; else Give(w, I(b, "MainKey"), I(b, "SubKey"), qty);
                return Store.Ok();
            }
        });

        // Silver is set through the same call as a stack, under SilverKey.
        app.MapMethods("/admin/market/users/{userNo:long}/wallet/{mainKey:int}/{subKey:int}", new[] { "PATCH", "DELETE" }, async (HttpContext ctx, long userNo, int mainKey, int subKey) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            var b = await Store.BodyAsync(ctx);
            long qty = ctx.Request.Method == "DELETE" ? 0 : L(b, "Quantity");
            lock (Store.Gate)
            {
                if (ByUserNo(userNo) is not { } a) return Results.NotFound();
                if (qty < 0) return Results.Json(new { rows = 0, success = false, message = "The count can't be negative." });
                var w = WalletOf(a);
                if (mainKey == SilverKey) w.Silver = qty;
                else Give(w, mainKey, subKey, qty - Held(w, mainKey, subKey));
                return Results.Json(new { rows = 1, success = true, message = "Saved." });
            }
        });

        app.MapGet("/admin/market/coin-exchange", (HttpContext ctx) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            lock (Store.Gate) return Results.Json(CoinJson());
        });

        app.MapPost("/admin/market/coin-exchange", async (HttpContext ctx) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            var b = await Store.BodyAsync(ctx);
            long basePrice = L(b, "BasePrice");
            if (basePrice <= 0) return Results.BadRequest();
            lock (Store.Gate)
            {
                (CoinExchange.Enabled, CoinExchange.BasePrice) = (B(b, "Enabled"), basePrice);
                return Results.Json(CoinJson());
            }
        });

        // Takes a player's A Coin orders off the exchange: coins and held silver go back.
        app.MapPost("/admin/market/coin-exchange/cancel", async (HttpContext ctx) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                if (ByUserNo(L(b, "UserNo")) is not { } a) return Store.Fail("There is no such game account.");
                var w = WalletOf(a);
                var lists = Listings.Where(l => l.Seller == a && l.MainKey == CoinKey).ToList();
                var pres = Preorders.Where(p => p.Buyer == a && p.MainKey == CoinKey).ToList();
                foreach (var l in lists) { Give(w, CoinKey, 0, l.Left, l.Sealed); w.Silver += l.SilverToCollect; Listings.Remove(l); }
                foreach (var p in pres) { Give(w, CoinKey, 0, p.ItemsToCollect); w.Silver += p.Left * p.Price; Preorders.Remove(p); }
                return Store.Ok($"Cancelled {lists.Count} listing(s) and {pres.Count} pre-order(s) for userNo {w.UserNo}.");
            }
        });

        app.MapGet("/admin/market/sell-to-server", (HttpContext ctx) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            lock (Store.Gate) return Results.Json(VendorJson());
        });

        app.MapPost("/admin/market/sell-to-server", async (HttpContext ctx) =>
        {
            if (Staff(ctx) == null) return Denied(ctx);
            var b = await Store.BodyAsync(ctx);
            decimal.TryParse(b.Str("Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate);
            lock (Store.Gate)
            {
                var s = SellToServer;
                (s.Enabled, s.Rate, s.WaitHours, s.DailyLimit, s.RefuseCategories) = (B(b, "Enabled"), rate, I(b, "WaitHours"), L(b, "DailyLimit"), b.Str("RefuseCategories") ?? "");
                return Results.Json(VendorJson());
            }
        });
    }
}
