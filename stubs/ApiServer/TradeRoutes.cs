// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// Player-to-player trades as staff oversee them: the trading switch, the items banned from
/// trading, and the list of proposals. A game-linked player proposes a trade at /market/trade
/// with what their market wallet holds; it is refused while trading is off or staff blocked the
/// player from trading (so is accepting one, in MarketRoutes) or when it names a banned item (as
/// is a banned item put into a live trade).
/// </summary>
public static class TradeRoutes
{
    public sealed record Ban(int MainKey, string Reason, DateTime AddedAt);
    public sealed record TradeItem(int MainKey, int SubKey, long Quantity);

    public static readonly List<JsonObject> Trades = new();
    private static readonly List<Ban> Bans = new();
    internal static bool _tradingEnabled = true;

    /// <summary>Whether staff banned the item from trading; the caller holds Store.Gate.</summary>
    public static bool Banned(int mainKey) => Bans.Any(x => x.MainKey == mainKey);

    private static List<TradeItem> ItemsOf(JsonNode list) => list?.AsArray().Select(n => new TradeItem((int)n["MainKey"], (int?)n["SubKey"] ?? 0, (long)n["Quantity"])).ToList() ?? new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/trade-controls", () => Results.Json(new { tradingEnabled = _tradingEnabled })).Need("economy.trades");

        app.MapPost("/admin/trade-controls", async (HttpContext ctx) =>
        {
            _tradingEnabled = (bool?)(await Store.BodyAsync(ctx))["TradingEnabled"] == true;
            AuditRoutes.Add(Store.Caller(ctx), "TradingSwitch", null, _tradingEnabled ? "on" : "off");
            return Store.Ok(_tradingEnabled ? "Trading is on." : "Trading is off.");
        }).Need("economy.trades");

        app.MapGet("/admin/trades", (string status, int? limit, int? offset) =>
        {
            lock (Store.Gate)
                return Results.Json(Trades.Where(t => string.IsNullOrEmpty(status) || status == "All" || (string)t["status"] == status).Reverse()
                    .Skip(offset ?? 0).Take(limit ?? 200).Select(t => t.DeepClone()).ToList());
        }).Need("economy.trades");

        app.MapGet("/admin/trade-bans", () => { lock (Store.Gate) return Results.Json(Bans.ToList()); }).Need("economy.trades");
        app.MapGet("/market/trade-bans", (HttpContext ctx) => { if (Store.Caller(ctx) == null) return Results.Unauthorized(); lock (Store.Gate) return Results.Json(Bans.ToList()); });

        app.MapPost("/admin/trade-bans", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            int key = (int?)b["MainKey"] ?? 0;
            if (key <= 0) return Store.Fail("Give the item's main key.");
            lock (Store.Gate)
            {
                if (Bans.Any(x => x.MainKey == key)) return Store.Fail("Item " + key + " is already banned from trading.");
                Bans.Add(new Ban(key, b.Str("Reason"), DateTime.UtcNow));
            }
            AuditRoutes.Add(Store.Caller(ctx), "TradeBan", null, "item=" + key + " " + b.Str("Reason"));
            return Store.Ok("Item " + key + " can't be traded now.");
        }).Need("economy.trades");

        app.MapDelete("/admin/trade-bans/{key:int}", (HttpContext ctx, int key) =>
        {
            lock (Store.Gate)
                if (Bans.RemoveAll(x => x.MainKey == key) == 0) return Store.Fail("Item " + key + " isn't banned.");
            AuditRoutes.Add(Store.Caller(ctx), "TradeUnban", null, "item=" + key);
            return Store.Ok("Item " + key + " can be traded again.");
        }).Need("economy.trades");

        app.MapPost("/market/trade", async (HttpContext ctx) =>
        {
            var from = Store.Caller(ctx);
            if (from == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            var to = AdminUserRoutes.Resolve(b.Str("RecipientUserId"));
            var offer = ItemsOf(b["OfferItems"]);
            var ask = ItemsOf(b["AskItems"]);
            long silver = (long?)b["OfferedSilver"] ?? 0, asking = (long?)b["AskingSilver"] ?? 0;
            IResult No(string why) => Results.Json(new { success = false, message = why });
            if (!_tradingEnabled) return No("Trading is switched off for now.");
            if (AdminUserRoutes.TradeBlocked(from)) return No("Staff have blocked you from trading.");
            if (from.GameUserNo is not int fromNo || to?.GameUserNo is not int toNo) return No("Both players need a character.");
            if (to == from) return No("You can't trade with yourself.");
            lock (Store.Gate)
            {
                if (offer.Concat(ask).FirstOrDefault(i => Banned(i.MainKey)) is { } banned) return No("Item " + banned.MainKey + " can't be traded.");
                var w = MarketAdminRoutes.Wallet(fromNo);
                if (w.GetValueOrDefault((MarketAdminRoutes.SilverKey, 0)) < silver || offer.Any(i => w.GetValueOrDefault((i.MainKey, i.SubKey)) < i.Quantity)) return No("Your market wallet doesn't hold what you offer.");
                var id = Guid.NewGuid();
                var now = DateTime.UtcNow;
                Trades.Add(new JsonObject
                {
                    ["id"] = id, ["fromUserId"] = from.UserId, ["fromNickname"] = from.Nickname, ["fromGameUserNo"] = fromNo, ["toUserId"] = to.UserId, ["toNickname"] = to.Nickname,
                    ["toGameUserNo"] = toNo, ["offeredSilver"] = silver, ["askingSilver"] = asking, ["message"] = b.Str("Message"), ["status"] = "Pending",
                    ["createdAt"] = now, ["expiresAt"] = now.AddDays(3),
                    ["offerItems"] = JsonSerializer.SerializeToNode(offer, JsonSerializerOptions.Web), ["askItems"] = JsonSerializer.SerializeToNode(ask, JsonSerializerOptions.Web),
                });
                return Results.Json(new { success = true, message = "Trade proposed.", tradeId = id });
            }
        });
    }
}
