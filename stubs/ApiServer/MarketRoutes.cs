// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The Central Market as players reach it from the launcher, over the state the market admin
/// routes keep (registered entries, game users' wallets with silver as the 1/0 row, sell listings)
/// and the trade routes keep (proposals): browsing, buying (what is left may wait as a pre-order,
/// its silver held), selling (filling pre-orders first), collecting and cancelling, wishlist
/// alerts, answering proposed trades, and live trades. It also holds the staff settings for the
/// A Coin exchange (the A Coin trades within 7.5% of a price staff set), the sell-to-server
/// vendor (it buys listings that waited long enough at its rate of the base price, untaxed) and
/// web trading (off, the launcher can browse but not buy, sell or manage orders), with the log of
/// the launcher's buy and sell orders staff read; and the item data the market windows draw with.
/// </summary>
public static class MarketRoutes
{
    /// <summary>The A Coin, the item the coin exchange trades.</summary>
    public const int CoinKey = 44001;
    /// <summary>What a seller keeps of a sale without a Value Pack.</summary>
    public const double KeepRate = 0.845;
    private const int SilverKey = MarketAdminRoutes.SilverKey;

    public sealed class Preorder
    {
        public long BuyNo, Price, Left, ItemsToCollect, UserNo;
        public int MainKey, SubKey, Level;
        public DateTime At = DateTime.UtcNow;
    }

    public sealed record TradeLogRow(int MainKey, int SubKey, long Quantity, long Price, DateTime At);

    public sealed class CoinExchangeSettings { public bool Enabled; public long BasePrice = 1_500_000; }
    public sealed class SellToServerSettings { public bool Enabled; public decimal Rate = 0.5m; public int WaitHours = 24; public long DailyLimit; public string RefuseCategories = ""; }
    public static readonly CoinExchangeSettings CoinExchange = new();
    public static readonly SellToServerSettings SellToServer = new();
    private static bool _webTrading = true;
    private const string WebTradingOff = "Staff have turned launcher trading off for now.";

    public sealed record WebLogRow(DateTime At, long UserNo, string Action, int MainKey, int Level, long Price, long Quantity, long OrderNo, bool Success, string Result);
    private static readonly List<WebLogRow> WebLog = new();

    public sealed record WishAlert(long Id, int MainKey, long PricePerOne, long StockMatched, DateTime FiredAt) { public DateTime? SeenAt; }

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

    public static readonly List<Preorder> Preorders = new();
    public static readonly List<TradeLogRow> TradeLog = new();
    public static readonly Dictionary<Guid, Dictionary<int, (long MaxPrice, DateTime AddedAt, DateTime? LastTrigger)>> Wishlists = new();
    public static readonly Dictionary<Guid, List<WishAlert>> WishAlerts = new();
    public static readonly List<LiveSession> LiveSessions = new();
    /// <summary>Silver the sell-to-server vendor paid each game user per day, for its daily limit.</summary>
    private static readonly Dictionary<(long, DateTime), long> VendorPaid = new();
    /// <summary>What a listing's uncollected silver was before tax, by sell number.</summary>
    private static readonly Dictionary<long, long> GrossToCollect = new();
    private static long _nextBuyNo = 1, _nextAlertNo = 1;

    // ---------------------------------------------------------------- helpers (callers hold Store.Gate)

    private static Dictionary<(int Main, int Sub), long> WalletOf(Account a) => a?.GameUserNo is int no ? MarketAdminRoutes.Wallet(no) : null;
    private static long Held(Dictionary<(int, int), long> w, int main, int sub) => w.GetValueOrDefault((main, sub));
    private static long Silver(Dictionary<(int, int), long> w) => Held(w, SilverKey, 0);
    /// <summary>Adds (or, negative, takes) silver or a stack; false, and nothing changes, if it would go below zero.</summary>
    private static bool Give(Dictionary<(int, int), long> w, int main, int sub, long n) => MarketAdminRoutes.Move(w, main, sub, n);
    private static bool GiveSilver(Dictionary<(int, int), long> w, long n) => Give(w, SilverKey, 0, n);

    private static bool Has(Dictionary<(int, int), long> w, long silver, IEnumerable<(int Main, int Sub, long Qty)> items)
        => Silver(w) >= silver && items.GroupBy(i => (i.Main, i.Sub)).All(g => Held(w, g.Key.Main, g.Key.Sub) >= g.Sum(i => i.Qty));

    /// <summary>Moves silver and stacks from one wallet to another; the caller checked <see cref="Has"/>.</summary>
    private static void Move(Dictionary<(int, int), long> from, Dictionary<(int, int), long> to, long silver, IEnumerable<(int Main, int Sub, long Qty)> items)
    {
        GiveSilver(from, -silver);
        GiveSilver(to, silver);
        foreach (var i in items)
        {
            Give(from, i.Main, i.Sub, -i.Qty);
            Give(to, i.Main, i.Sub, i.Qty);
        }
    }

    private static Account ByHandle(string handle) => AdminUserRoutes.Resolve(handle);

    private static MarketAdminRoutes.Entry Entry(int main, int sub) => MarketAdminRoutes.Find(main, sub);

    /// <summary>
    /// Prices offered for an entry today: its base ±30% in 5% steps, inside the band it was
    /// registered with; the A Coin at the exchange price ±7.5% in 2.5% steps.
    /// </summary>
    private static List<long> PriceSteps(MarketAdminRoutes.Entry e)
    {
        bool coin = e.MainKey == CoinKey;
        long basis = coin ? CoinExchange.BasePrice : e.BasePrice;
        decimal step = coin ? 0.025m : 0.05m;
        int n = coin ? 3 : 6;
        return Enumerable.Range(-n, 2 * n + 1).Select(k => (long)(basis * (1 + k * step)))
            .Where(p => coin || (p >= e.RealMinPrice && p <= e.RealMaxPrice)).ToList();
    }

    private static (long Low, long High) Band(MarketAdminRoutes.Entry e)
    {
        if (e.MainKey != CoinKey) return (e.RealMinPrice, e.RealMaxPrice);
        var steps = PriceSteps(e);
        return (steps[0], steps[^1]);
    }

    private static bool InBand(MarketAdminRoutes.Entry e, long price) => e != null && price >= Band(e).Low && price <= Band(e).High;

    private static long Keep(long gross) => (long)(gross * KeepRate);

    private static void LogTrade(int main, int sub, long qty, long price) => TradeLog.Add(new(main, sub, qty, price, DateTime.UtcNow));

    /// <summary>Units of a listing sold for gross silver, of which its seller collects net; the caller holds Store.Gate.</summary>
    public static void Sold(MarketAdminRoutes.Sell l, long units, long gross, long net)
    {
        (l.LeftCount, l.SoldCount, l.AccumulateMoney) = (l.LeftCount - units, l.SoldCount + units, l.AccumulateMoney + net);
        GrossToCollect[l.SellNo] = GrossToCollect.GetValueOrDefault(l.SellNo) + gross;
    }

    /// <summary>Notes a launcher order (body as /market/buy and /market/sell take it) in the web log, and gives back its answer.</summary>
    private static IResult Logged(Account a, string action, JsonObject b, long orderNo, bool ok, string result, IResult answer)
    {
        WebLog.Add(new(DateTime.UtcNow, a.GameUserNo ?? 0, action, I(b, "MainKey"), I(b, "Level"), L(b, "PricePerOne"), L(b, "Quantity"), orderNo, ok, result));
        return answer;
    }

    /// <summary>Closes a pre-order for its owner: what it bought is delivered and the silver still held goes back.</summary>
    public static void Close(Preorder p)
    {
        lock (Store.Gate)
        {
            var w = MarketAdminRoutes.Wallet(p.UserNo);
            Give(w, p.MainKey, p.SubKey, p.ItemsToCollect);
            GiveSilver(w, p.Left * p.Price);
            Preorders.Remove(p);
        }
    }

    /// <summary>Why an order can't be placed, or null.</summary>
    private static string Refusal(Account a, MarketAdminRoutes.Entry e, long price, long qty)
    {
        if (!_webTrading) return WebTradingOff;
        if (a.GameUserNo == null) return "Launch the game once so your character gets linked.";
        if (e == null) return "That item isn't on the market.";
        if (e.Blocked) return "This item can't be traded right now.";
        if (e.MainKey == CoinKey && !CoinExchange.Enabled) return "The A Coin exchange is closed.";
        if (qty <= 0) return "Enter a quantity of 1 or more.";
        if (!InBand(e, price)) return "That price is outside today's range.";
        return null;
    }

    /// <summary>
    /// Work the real server does on its own clock: the sell-to-server vendor buys what has waited
    /// long enough, at its rate of the base price, with no tax, within each seller's daily limit.
    /// </summary>
    private static void RunVendor()
    {
        var s = SellToServer;
        if (!s.Enabled || s.Rate <= 0 || s.Rate > 1) return;
        var refused = (s.RefuseCategories ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var now = DateTime.UtcNow;
        foreach (var l in MarketAdminRoutes.Sells.Where(l => l.LeftCount > 0 && l.UserNo != 0 && l.MainKey != CoinKey && l.RegisterDate.AddHours(s.WaitHours) <= now))
        {
            var e = Entry(l.MainKey, l.SubKey);
            if (e == null || refused.Contains(e.MainCategory.ToString(CultureInfo.InvariantCulture))) continue;
            long pay = (long)(e.BasePrice * s.Rate);
            VendorPaid.TryGetValue((l.UserNo, now.Date), out var paid);
            long units = s.DailyLimit > 0 ? Math.Min(l.LeftCount, pay > 0 ? (s.DailyLimit - paid) / pay : 0) : l.LeftCount;
            if (units <= 0) continue;
            Sold(l, units, units * pay, units * pay);
            VendorPaid[(l.UserNo, now.Date)] = paid + units * pay;
            LogTrade(l.MainKey, l.SubKey, units, pay);
        }
    }

    /// <summary>Lapses proposals and live sessions past their time.</summary>
    private static void Expire()
    {
        var now = DateTime.UtcNow;
        foreach (var t in TradeRoutes.Trades.Where(t => (string)t["status"] == "Pending" && (DateTime)t["expiresAt"] < now))
            (t["status"], t["respondedAt"]) = ("Expired", now);
        foreach (var s in LiveSessions.Where(s => (s.Status == "Pending" || s.Status == "Active") && s.ExpiresAt < now))
            (s.Status, s.StatusReason) = ("Expired", "No activity.");
    }

    private static void FireWishlists(Account seller, MarketAdminRoutes.Sell l)
    {
        foreach (var (accountId, wishes) in Wishlists)
        {
            if (accountId == seller.AccountId || !wishes.TryGetValue(l.MainKey, out var w)) continue;
            if (w.MaxPrice > 0 && l.PricePerOne > w.MaxPrice) continue;
            if (!WishAlerts.TryGetValue(accountId, out var alerts)) WishAlerts[accountId] = alerts = new();
            alerts.Add(new(_nextAlertNo++, l.MainKey, l.PricePerOne, l.LeftCount, DateTime.UtcNow));
            wishes[l.MainKey] = w with { LastTrigger = DateTime.UtcNow };
        }
    }

    private static int I(JsonObject b, string n) => int.TryParse(b.Str(n), out var v) ? v : 0;
    private static long L(JsonObject b, string n) => long.TryParse(b.Str(n), out var v) ? v : 0;
    private static bool B(JsonObject b, string n) => bool.TryParse(b.Str(n), out var v) && v;

    /// <summary>A proposal's item list, as TradeRoutes stored it.</summary>
    private static List<(int Main, int Sub, long Qty)> TradeItems(JsonNode list)
        => (list as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o => ((int)o["mainKey"], (int)o["subKey"], (long)o["quantity"])).ToList();


    // ---------------------------------------------------------------- JSON shapes

    private static object AccountJson(Dictionary<(int, int), long> w) => new
    {
        ready = w != null, silver = w == null ? 0 : Silver(w), valuePackUntil = (DateTime?)null, valuePackActive = false, taxBonus = 0.0, saleKeepRate = KeepRate,
    };

    /// <summary>The live trades the account is invited to and hasn't answered; the live bundle carries them too.</summary>
    public static List<object> LiveInvites(Account a)
    {
        lock (Store.Gate)
        {
            Expire();
            return LiveSessions.Where(s => s.B == a && s.Status == "Pending").Select(LiveJson).ToList();
        }
    }

    private static object LiveJson(LiveSession s) => new
    {
        id = s.Id, userAId = s.A.UserId, nickA = s.A.Nickname, gameUserAId = s.A.GameUserNo ?? 0,
        userBId = s.B.UserId, nickB = s.B.Nickname, gameUserBId = s.B.GameUserNo ?? 0,
        silverA = s.SilverA, silverB = s.SilverB, lockedA = s.LockedA, lockedB = s.LockedB, acceptedA = s.AcceptedA, acceptedB = s.AcceptedB,
        status = s.Status, statusReason = s.StatusReason, revision = s.Revision, createdAt = s.CreatedAt, updatedAt = s.UpdatedAt, expiresAt = s.ExpiresAt,
        itemsA = s.ItemsA.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, quantity = kv.Value }).ToList(),
        itemsB = s.ItemsB.Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, quantity = kv.Value }).ToList(),
    };

    public static void Map(WebApplication app)
    {
        MapOrders(app);
        MapItemData(app);
        MapWishlist(app);
        MapTrades(app);
        MapLiveTrades(app);
        MapStaff(app);
    }

    // ---------------------------------------------------------------- browse, wallet, orders

    private static void MapOrders(WebApplication app)
    {
        // The launcher turns a name search into keys itself; a number in q is an item id.
        app.MapGet("/market/browse", (HttpContext ctx, bool? activeOnly, string q, string keys, int? mainCategory, int? subCategory) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var keySet = keys?.Split(',').Select(k => int.TryParse(k, out var v) ? v : -1).ToHashSet();
            lock (Store.Gate)
                return Results.Json(MarketAdminRoutes.Entries.Where(e => activeOnly != true
                        || (!e.Blocked && MarketAdminRoutes.Sells.Any(l => l.MainKey == e.MainKey && l.SubKey == e.SubKey && l.LeftCount > 0)))
                    .Where(e => string.IsNullOrWhiteSpace(q) ? keySet == null || keySet.Contains(e.MainKey) : int.TryParse(q, out var id) && e.MainKey == id)
                    .Where(e => (mainCategory == null || e.MainCategory == mainCategory) && (subCategory == null || e.SubCategory == subCategory))
                    .GroupBy(e => e.MainKey)
                    .Select(g => new
                    {
                        mainKey = g.Key, basePrice = g.Min(e => e.BasePrice), variantCount = g.Count(),
                        totalStock = MarketAdminRoutes.Sells.Where(l => l.MainKey == g.Key).Sum(l => l.LeftCount),
                        preOrderTotal = Preorders.Where(p => p.MainKey == g.Key).Sum(p => p.Left),
                        mainCategory = g.First().MainCategory, subCategory = g.First().SubCategory,
                        totalTrades = TradeLog.Where(t => t.MainKey == g.Key).Sum(t => t.Quantity),
                    }).ToList());
        });

        app.MapGet("/market/item/{mainKey:int}", (HttpContext ctx, int mainKey) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                var variants = MarketAdminRoutes.Entries.Where(e => e.MainKey == mainKey).OrderBy(e => e.SubKey).ToList();
                if (variants.Count == 0) return Results.NotFound();
                return Results.Json(new
                {
                    mainKey, mainCategory = variants[0].MainCategory, subCategory = variants[0].SubCategory, isPearlItem = false, romanFrom = (int?)null,
                    entries = variants.Select(e =>
                    {
                        var (low, high) = Band(e);
                        var selling = MarketAdminRoutes.Sells.Where(l => l.MainKey == mainKey && l.SubKey == e.SubKey && l.LeftCount > 0).ToList();
                        var wanted = Preorders.Where(p => p.MainKey == mainKey && p.SubKey == e.SubKey && p.Left > 0).ToList();
                        var trades = TradeLog.Where(t => t.MainKey == mainKey && t.SubKey == e.SubKey).ToList();
                        return new
                        {
                            subKey = e.SubKey, minLevel = e.SubKey, maxLevel = e.SubKey, pricePerOne = e.MainKey == CoinKey ? CoinExchange.BasePrice : e.BasePrice,
                            minPrice = low, maxPrice = high, tradeLow = low, tradeHigh = high,
                            lastTradePrice = trades.LastOrDefault()?.Price ?? 0, lastTradeTime = trades.LastOrDefault()?.At, totalTrades = trades.Sum(t => t.Quantity),
                            forSale = selling.Sum(l => l.LeftCount), wanted = wanted.Sum(p => p.Left), blocked = e.Blocked,
                            levels = new[] { new { level = e.SubKey, materialKey = 0, materialCount = 0L, materialPrice = 0L, extraPerOne = 0L } },
                            priceTable = selling.Select(l => l.PricePerOne).Concat(wanted.Select(p => p.Price)).Distinct().Select(p => new
                            {
                                price = p, forSale = selling.Where(l => l.PricePerOne == p).Sum(l => l.LeftCount), wanted = wanted.Where(w => w.Price == p).Sum(w => w.Left),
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
                return Entry(mainKey, subKey) is { } e
                    ? Results.Json(new { success = true, message = (string)null, prices = PriceSteps(e) })
                    : Store.Fail("That item isn't on the market.");
        });

        app.MapGet("/market/wallet", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                var w = WalletOf(a);
                return Results.Json(new
                {
                    gameLinked = w != null, userNo = a.GameUserNo ?? 0, nickname = a.Nickname, silver = w == null ? 0 : Silver(w),
                    items = (w ?? new()).Where(kv => kv.Key != (SilverKey, 0)).Select(kv => new { mainKey = kv.Key.Main, subKey = kv.Key.Sub, count = kv.Value, sealedItem = false }).ToList(),
                    market = AccountJson(w),
                });
            }
        });

        app.MapGet("/market/orders", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                RunVendor();
                long no = a.GameUserNo ?? -1;
                return Results.Json(new
                {
                    gameLinked = a.GameUserNo != null, tradingOpen = _webTrading, tradingClosedReason = _webTrading ? null : WebTradingOff, account = AccountJson(WalletOf(a)),
                    listings = MarketAdminRoutes.Sells.Where(l => l.UserNo == no).Select(l => new
                    {
                        sellNo = l.SellNo, mainKey = l.MainKey, subKey = l.SubKey, level = l.Level, sealedItem = false, pricePerOne = l.PricePerOne,
                        left = l.LeftCount, soldToCollect = l.SoldCount, silverToCollect = GrossToCollect.GetValueOrDefault(l.SellNo), payoutIfCollectedNow = l.AccumulateMoney,
                        inBand = InBand(Entry(l.MainKey, l.SubKey), l.PricePerOne), registeredAt = l.RegisterDate,
                    }).ToList(),
                    preorders = Preorders.Where(p => p.UserNo == no).Select(p => new
                    {
                        buyNo = p.BuyNo, mainKey = p.MainKey, subKey = p.SubKey, level = p.Level, pricePerOne = p.Price, left = p.Left,
                        itemsToCollect = p.ItemsToCollect, escrow = p.Price * p.Left, inBand = InBand(Entry(p.MainKey, p.SubKey), p.Price), registeredAt = p.At,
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
            IResult No(string why) => Logged(a, "Buy", b, 0, false, why, Store.Fail(why));
            lock (Store.Gate)
            {
                if (Refusal(a, Entry(main, sub), price, qty) is string why) return No(why);
                long no = a.GameUserNo.Value;
                var w = WalletOf(a);
                if (MarketAdminRoutes.Sells.Any(l => l.UserNo == no && l.MainKey == main && l.SubKey == sub && l.LeftCount > 0))
                    return No("You can't buy an item you're selling.");
                var old = relist > 0 ? Preorders.FirstOrDefault(p => p.BuyNo == relist && p.UserNo == no) : null;
                if (relist > 0 && old == null) return No($"Pre-order #{relist} no longer exists.");
                if (relist == 0 && preorder && Preorders.Any(p => p.UserNo == no && p.MainKey == main && p.SubKey == sub))
                    return No("You already have a pre-order for this item.");
                long refund = old == null ? 0 : old.Price * old.Left;
                if (Silver(w) + refund < price * qty) return No("You don't have enough silver in your market wallet.");
                if (old != null)
                {
                    GiveSilver(w, refund);
                    Give(w, old.MainKey, old.SubKey, old.ItemsToCollect);
                    Preorders.Remove(old);
                }

                long bought = 0, spent = 0;
                foreach (var l in MarketAdminRoutes.Sells.Where(l => l.MainKey == main && l.SubKey == sub && l.UserNo != no && l.LeftCount > 0 && l.PricePerOne <= price)
                             .OrderBy(l => l.PricePerOne).ThenBy(l => l.SellNo).ToList())
                {
                    long n = Math.Min(qty - bought, l.LeftCount);
                    if (n <= 0) break;
                    Sold(l, n, n * l.PricePerOne, Keep(n * l.PricePerOne));
                    bought += n;
                    spent += n * l.PricePerOne;
                    LogTrade(main, sub, n, l.PricePerOne);
                }
                GiveSilver(w, -spent);
                Give(w, main, sub, bought);

                long rest = qty - bought;
                if (rest > 0 && preorder)
                {
                    var p = new Preorder { BuyNo = _nextBuyNo++, UserNo = no, MainKey = main, SubKey = sub, Level = level, Price = price, Left = rest };
                    Preorders.Add(p);
                    GiveSilver(w, -price * rest);
                    string pre = $"Bought {bought:N0}; pre-ordered {rest:N0} at {price:N0}.";
                    return Logged(a, "Buy", b, p.BuyNo, true, pre, Results.Json(new
                    {
                        success = true, message = pre, bought, spent,
                        preorderNo = p.BuyNo, preordered = rest, escrow = price * rest, notFilled = 0L, collectedItems = bought, silverAfter = Silver(w),
                    }));
                }
                if (bought == 0) return No("None are for sale at that price.");
                string done = $"Bought {bought:N0} for {spent:N0} silver.";
                return Logged(a, "Buy", b, 0, true, done, Results.Json(new
                {
                    success = true, message = done, bought, spent,
                    preorderNo = 0L, preordered = 0L, escrow = 0L, notFilled = rest, collectedItems = bought, silverAfter = Silver(w),
                }));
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
            IResult No(string why) => Logged(a, "Sell", b, 0, false, why, Store.Fail(why));
            lock (Store.Gate)
            {
                if (Refusal(a, Entry(main, sub), price, qty) is string why) return No(why);
                long no = a.GameUserNo.Value;
                var w = WalletOf(a);
                if (Preorders.Any(p => p.UserNo == no && p.MainKey == main && p.SubKey == sub && p.Left > 0))
                    return No("You can't sell an item you've pre-ordered.");
                var old = relist > 0 ? MarketAdminRoutes.Sells.FirstOrDefault(l => l.SellNo == relist && l.UserNo == no) : null;
                if (relist > 0 && old == null) return No($"Listing #{relist} no longer exists.");
                if (relist == 0 && MarketAdminRoutes.Sells.Any(l => l.UserNo == no && l.MainKey == main && l.SubKey == sub && l.LeftCount > 0))
                    return No("You already have a listing for this item.");
                if (Held(w, main, sub) + (old?.LeftCount ?? 0) < qty) return No("You don't have that many in your market wallet.");
                long collected = 0;
                if (old != null)
                {
                    Give(w, old.MainKey, old.SubKey, old.LeftCount);
                    GiveSilver(w, collected = old.AccumulateMoney);
                    MarketAdminRoutes.Sells.Remove(old);
                }
                Give(w, main, sub, -qty);

                long sold = 0, gross = 0;
                foreach (var p in Preorders.Where(p => p.MainKey == main && p.SubKey == sub && p.UserNo != no && p.Left > 0 && p.Price >= price)
                             .OrderByDescending(p => p.Price).ThenBy(p => p.BuyNo).ToList())
                {
                    long n = Math.Min(qty - sold, p.Left);
                    if (n <= 0) break;
                    (p.Left, p.ItemsToCollect) = (p.Left - n, p.ItemsToCollect + n);
                    sold += n;
                    gross += n * p.Price;
                    LogTrade(main, sub, n, p.Price);
                }
                long earned = Keep(gross);
                GiveSilver(w, earned);

                long rest = qty - sold;
                MarketAdminRoutes.Sell listing = null;
                if (rest > 0)
                {
                    listing = new MarketAdminRoutes.Sell { SellNo = ++MarketAdminRoutes._lastSellNo, UserNo = no, Nickname = a.Nickname, MainKey = main, SubKey = sub, Level = level, PricePerOne = price, LeftCount = rest };
                    MarketAdminRoutes.Sells.Add(listing);
                    FireWishlists(a, listing);
                }
                string message = (sold > 0 ? $"Sold {sold:N0} to pre-orders for {earned:N0} silver. " : "") + (rest > 0 ? $"Listed {rest:N0} at {price:N0}." : "");
                return Logged(a, "Sell", b, listing?.SellNo ?? 0, true, message, Results.Json(new
                {
                    success = true, message,
                    sold, earned, earnedBeforeTax = gross, listingNo = listing?.SellNo ?? 0, listed = rest, queueNo = 0L, notPlaced = 0L,
                    collectedSilver = collected, silverAfter = Silver(w),
                }));
            }
        });

        // Collecting takes what sold; cancelling also hands back what is unsold. A listing with
        // nothing left to sell or collect closes.
        app.MapPost("/market/listings/{sellNo:long}/{action}", async (HttpContext ctx, long sellNo, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (action != "cancel" && action != "collect") return Results.NotFound();
            if (!_webTrading) return Store.Fail(WebTradingOff);
            lock (Store.Gate)
            {
                RunVendor();
                var l = MarketAdminRoutes.Sells.FirstOrDefault(x => x.SellNo == sellNo && x.UserNo == (a.GameUserNo ?? -1));
                if (l == null) return Store.Fail("That listing isn't yours or no longer exists.");
                var w = WalletOf(a);
                long count = l.SoldCount, silver = l.AccumulateMoney;
                GrossToCollect.Remove(sellNo, out var gross);
                if (action == "cancel")
                {
                    count = b["Quantity"] == null ? l.LeftCount : Math.Min(l.LeftCount, L(b, "Quantity"));
                    l.LeftCount -= count;
                    Give(w, l.MainKey, l.SubKey, count);
                }
                GiveSilver(w, silver);
                (l.SoldCount, l.AccumulateMoney) = (0, 0);
                if (l.LeftCount == 0) MarketAdminRoutes.Sells.Remove(l);
                return Results.Json(new { success = true, message = action == "cancel" ? $"Withdrew {count:N0}." : $"Collected {silver:N0} silver.", count, silver, silverBeforeTax = gross, closed = l.LeftCount == 0 });
            }
        });

        app.MapPost("/market/preorders/{buyNo:long}/{action}", async (HttpContext ctx, long buyNo, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (action != "cancel" && action != "collect") return Results.NotFound();
            if (!_webTrading) return Store.Fail(WebTradingOff);
            lock (Store.Gate)
            {
                var p = Preorders.FirstOrDefault(x => x.BuyNo == buyNo && x.UserNo == (a.GameUserNo ?? -1));
                if (p == null) return Store.Fail("That pre-order isn't yours or no longer exists.");
                var w = WalletOf(a);
                long count = p.ItemsToCollect, silver = 0;
                if (action == "cancel")
                {
                    long n = b["Quantity"] == null ? p.Left : Math.Min(p.Left, L(b, "Quantity"));
                    p.Left -= n;
                    GiveSilver(w, silver = n * p.Price);
                }
                Give(w, p.MainKey, p.SubKey, p.ItemsToCollect);
                p.ItemsToCollect = 0;
                if (p.Left == 0) Preorders.Remove(p);
                return Results.Json(new { success = true, message = action == "cancel" ? $"Cancelled; {silver:N0} silver returned." : $"Collected {count:N0}.", count, silver, silverBeforeTax = silver, closed = p.Left == 0 });
            }
        });
    }

    // ---------------------------------------------------------------- item data (an entry's sub key is its enchant level)

    /// <summary>Each registered item's top level: the largest sub key it is registered with.</summary>
    private static Dictionary<int, int> TopLevels()
    {
        lock (Store.Gate) return MarketAdminRoutes.Entries.GroupBy(e => e.MainKey).ToDictionary(g => g.Key, g => g.Max(e => e.SubKey));
    }

    /// <summary>The game's icon path of a registered item, as /market/item-icons maps it (the stand-in names it by key).</summary>
    public static string IconPath(int mainKey) => $"items/{mainKey}";

    private static void MapItemData(WebApplication app)
    {
        app.MapGet("/market/enchant-caps", (HttpContext ctx) => Store.Caller(ctx) == null ? Results.Unauthorized() : Results.Json(TopLevels()));
        app.MapGet("/market/enchant-names", (HttpContext ctx) => Store.Caller(ctx) == null ? Results.Unauthorized()
            : Results.Json(TopLevels().ToDictionary(kv => kv.Key, kv => new { max = kv.Value })));

        app.MapGet("/market/item/{mainKey:int}/stats", (HttpContext ctx, int mainKey) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                var levels = MarketAdminRoutes.Entries.Where(e => e.MainKey == mainKey).Select(e => e.SubKey).Order().ToList();
                return levels.Count == 0 ? Results.NotFound() : Results.Json(new { maxLevel = levels[^1], levels = levels.Select(level => new { level }).ToList() });
            }
        });

        // The map's ETag is a hash of it, so an unchanged map answers 304.
        app.MapGet("/market/item-icons", (HttpContext ctx) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var map = TopLevels().Keys.ToDictionary(k => k, IconPath);
            string etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(map)))[..16] + "\"";
            ctx.Response.Headers.ETag = etag;
            return ctx.Request.Headers.IfNoneMatch == etag ? Results.StatusCode(304) : Results.Json(map);
        });
    }

    // ---------------------------------------------------------------- wishlist

    private static void MapWishlist(WebApplication app)
    {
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
                if (MarketAdminRoutes.Entries.All(e => e.MainKey != main)) return Store.Fail("That item isn't on the market.");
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

    // ---------------------------------------------------------------- proposed trades (made at TradeRoutes' /market/trade)

    public static bool Is(JsonObject t, string field, Account a) => string.Equals((string)t[field], a.UserId, StringComparison.OrdinalIgnoreCase);

    private static void MapTrades(WebApplication app)
    {
        app.MapGet("/market/trade/{direction}", (HttpContext ctx, string direction, int? limit) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (direction != "incoming" && direction != "outgoing") return Results.NotFound();
            lock (Store.Gate)
            {
                Expire();
                return Results.Json(TradeRoutes.Trades.Where(t => Is(t, direction == "incoming" ? "toUserId" : "fromUserId", a))
                    .Reverse().Take(limit ?? 50).Select(t => t.DeepClone()).ToList());
            }
        });

        // Accepting swaps both sides, if the sender still has the offer and the recipient what was asked.
        app.MapPost("/market/trade/{id:guid}/{action}", (HttpContext ctx, Guid id, string action) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                Expire();
                var t = TradeRoutes.Trades.FirstOrDefault(x => (Guid)x["id"] == id);
                if (t == null || (!Is(t, "fromUserId", a) && !Is(t, "toUserId", a))) return Store.Fail("There is no such trade.");
                string status = (string)t["status"];
                if (status != "Pending") return Store.Fail($"This trade is already {status.ToLowerInvariant()}.");
                switch (action)
                {
                    case "accept" when Is(t, "toUserId", a):
                        if (!TradeRoutes._tradingEnabled) return Store.Fail("Trading is switched off for now.");
                        if (AdminUserRoutes.TradeBlocked(a)) return Store.Fail("Staff have blocked you from trading.");
                        var from = MarketAdminRoutes.Wallet((int)t["fromGameUserNo"]);
                        var to = WalletOf(a);
                        var offer = TradeItems(t["offerItems"]);
                        var ask = TradeItems(t["askItems"]);
                        if (!Has(from, (long)t["offeredSilver"], offer)) return Store.Fail("The sender no longer has everything offered.");
                        if (to == null || !Has(to, (long)t["askingSilver"], ask)) return Store.Fail("You don't have everything this trade asks for.");
                        Move(from, to, (long)t["offeredSilver"], offer);
                        Move(to, from, (long)t["askingSilver"], ask);
                        t["status"] = "Accepted";
                        break;
                    case "reject" when Is(t, "toUserId", a):
                        t["status"] = "Rejected";
                        break;
                    case "cancel" when Is(t, "fromUserId", a):
                        t["status"] = "Cancelled";
                        break;
                    default:
                        return Store.Fail("Only the recipient may accept or reject a trade, and only its sender cancel it.");
                }
                t["respondedAt"] = DateTime.UtcNow;
                return Store.Ok("Trade " + ((string)t["status"]).ToLowerInvariant() + ".");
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
                if (a.GameUserNo == null || to.GameUserNo == null) return Store.Fail("Both players need a character.");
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

        app.MapGet("/admin/livetrades", (string status, int? limit, int? offset) =>
        {
            lock (Store.Gate)
            {
                Expire();
                return Results.Json(LiveSessions.Where(s => string.IsNullOrEmpty(status) || status == "All" || s.Status == status).OrderByDescending(s => s.CreatedAt)
                    .Skip(offset ?? 0).Take(limit ?? 200).Select(LiveJson).ToList());
            }
        }).Need("economy.trades");

        app.MapGet("/market/livetrade/invites", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return Results.Json(LiveInvites(a));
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
                switch (action)
                {
                    case "silver":
                    case "item":
                        if (mineA ? s.LockedA : s.LockedB) return Store.Fail("Unlock your side first.");
                        if (action == "silver")
                        {
                            long silver = L(b, "Silver");
                            if (silver < 0 || silver > Silver(w)) return Store.Fail("You don't have that much silver in your market wallet.");
                            if (mineA) s.SilverA = silver; else s.SilverB = silver;
                        }
                        else
                        {
                            int main = I(b, "MainKey"), sub = I(b, "SubKey");
                            long qty = L(b, "Quantity");
                            var mine = mineA ? s.ItemsA : s.ItemsB;
                            if (qty > 0 && TradeRoutes.Banned(main)) return Store.Fail("Item " + main + " can't be traded.");
                            if (qty < 0 || qty > Held(w, main, sub)) return Store.Fail("You don't have that many in your market wallet.");
                            if (qty == 0) mine.Remove((main, sub)); else mine[(main, sub)] = qty;
                        }
                        // A change voids the partner's lock: it was on the offer before it.
                        s.LockedA = s.LockedB = s.AcceptedA = s.AcceptedB = false;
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
        var (wa, wb) = (WalletOf(s.A), WalletOf(s.B));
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

    // ---------------------------------------------------------------- staff: coin exchange, sell to server

    private static object CoinJson()
    {
        var (low, high) = Entry(CoinKey, 0) is { } e ? Band(e) : (0, 0);
        var lists = MarketAdminRoutes.Sells.Where(l => l.MainKey == CoinKey && l.LeftCount > 0).ToList();
        var pres = Preorders.Where(p => p.MainKey == CoinKey && p.Left > 0).ToList();
        var trades = TradeLog.Where(t => t.MainKey == CoinKey).ToList();
        var day = trades.Where(t => t.At > DateTime.UtcNow.AddDays(-1)).ToList();
        return new
        {
            enabled = CoinExchange.Enabled, basePrice = CoinExchange.BasePrice, low, high, levels = 7,
            listedCoins = lists.Sum(l => l.LeftCount), listings = lists.Count,
            preorderedCoins = pres.Sum(p => p.Left), heldSilver = pres.Sum(p => p.Left * p.Price), preorders = pres.Count,
            trades = trades.Count, tradedCoins = trades.Sum(t => t.Quantity), tradedSilver = trades.Sum(t => t.Quantity * t.Price),
            coins24h = day.Sum(t => t.Quantity), silver24h = day.Sum(t => t.Quantity * t.Price),
        };
    }

    /// <summary>The vendor's price list is the market's base prices, so it works once entries exist.</summary>
    private static object VendorJson()
    {
        var s = SellToServer;
        int prices = MarketAdminRoutes.Entries.Count;
        return new
        {
            enabled = s.Enabled, working = s.Enabled && s.Rate > 0 && s.Rate <= 1 && prices > 0, rate = s.Rate,
            waitHours = s.WaitHours, dailyLimit = s.DailyLimit, refuseCategories = s.RefuseCategories, npcPrices = prices,
        };
    }

    private static void MapStaff(WebApplication app)
    {
        app.MapGet("/admin/market/web-trading", () => Results.Json(new { enabled = _webTrading })).Need("economy.market");

        app.MapPost("/admin/market/web-trading", async (HttpContext ctx) =>
        {
            _webTrading = B(await Store.BodyAsync(ctx), "Enabled");
            AuditRoutes.Add(Store.Caller(ctx), "MarketWebTrading", null, _webTrading ? "on" : "off");
            return Results.Json(new { enabled = _webTrading });
        }).Need("economy.market");

        app.MapGet("/admin/market/web-log", (long? userNo, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(WebLog.Where(r => userNo == null || r.UserNo == userNo).Reverse().Take(limit ?? 100).ToList());
        }).Need("economy.market");

        app.MapGet("/admin/market/coin-exchange", (HttpContext ctx) =>
        {
            lock (Store.Gate) return Results.Json(CoinJson());
        }).Need("economy.market");

        app.MapPost("/admin/market/coin-exchange", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            long basePrice = L(b, "BasePrice");
            if (basePrice <= 0) return Results.BadRequest();
            lock (Store.Gate)
            {
                (CoinExchange.Enabled, CoinExchange.BasePrice) = (B(b, "Enabled"), basePrice);
                return Results.Json(CoinJson());
            }
        }).Need("economy.market");

        // Takes a player's A Coin orders off the exchange: coins and held silver go back.
        app.MapPost("/admin/market/coin-exchange/cancel", async (HttpContext ctx) =>
        {
            long no = L(await Store.BodyAsync(ctx), "UserNo");
            lock (Store.Gate)
            {
                if (MarketAdminRoutes.Wallet(no) is not { } w) return Store.Fail("There is no such game account.");
                var lists = MarketAdminRoutes.Sells.Where(l => l.UserNo == no && l.MainKey == CoinKey).ToList();
                var pres = Preorders.Where(p => p.UserNo == no && p.MainKey == CoinKey).ToList();
                foreach (var l in lists) { Give(w, CoinKey, 0, l.LeftCount); GiveSilver(w, l.AccumulateMoney); MarketAdminRoutes.Sells.Remove(l); }
                foreach (var p in pres) Close(p);
                return Store.Ok($"Cancelled {lists.Count} listing(s) and {pres.Count} pre-order(s) for userNo {no}.");
            }
        }).Need("economy.market");

        app.MapGet("/admin/market/sell-to-server", (HttpContext ctx) =>
        {
            lock (Store.Gate) return Results.Json(VendorJson());
        }).Need("economy.market");

        app.MapPost("/admin/market/sell-to-server", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            decimal.TryParse(b.Str("Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate);
            lock (Store.Gate)
            {
                var s = SellToServer;
                (s.Enabled, s.Rate, s.WaitHours, s.DailyLimit, s.RefuseCategories) = (B(b, "Enabled"), rate, I(b, "WaitHours"), L(b, "DailyLimit"), b.Str("RefuseCategories") ?? "");
                return Results.Json(VendorJson());
            }
        }).Need("economy.market");
    }
}
