// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// The game server's side, which the stand-in has no game for. Routes under /_standin/game play
/// what the game itself would write: an account's game account made at its first play (its game
/// user number), its characters entering and leaving a server (/_standin/game/character), chat
/// lines and kills, and each game server's population report (/_standin/game/status; a server
/// that is down reports nothing). Staff read the chat and kill logs at /admin/chat and
/// /admin/kills, newest first, after a cursor, and an account's characters, to which they grant
/// titles; launchers read the servers' reports at /account/server-status.
/// The game's own cash shop records what it sells (/_standin/game/purchase, paid from the
/// account's cash); the account reads it at /account/ingame-purchases.
/// </summary>
public static class GameRoutes
{
    public sealed record Chat(long LogNo, int ChatType, string Message, long UserNo, string Nickname, DateTime When);
    public sealed record Kill(long KillNo, DateTime When, string Killer, string KillerGuild, string Victim, string VictimGuild, int KillStreak, string TypeOfKill);

    public sealed record Status(int WorldNo, int ServerNo, int LoggingIn, int Playing, int PcRoom, DateTime UpdatedAt);
    public sealed record Character(long UserNo, string Name, int ClassType, int Level, int LastServerNo, DateTime? LastLoginTime, DateTime? LastLogoutTime, bool CurrentlyOnline);

    public sealed record Charge(long ChargeNo, string ProductName, long CashProductNo, int Quantity, long OnePrice, long TotalPrice, string CharacterName,
        int? WorldNo, bool IsGift, string ToCharacterName, long BalanceAfter, DateTime CreatedAt);

    public static readonly List<Chat> ChatLog = new();
    /// <summary>Each account's in-game cash shop purchases, oldest first.</summary>
    private static readonly Dictionary<Guid, List<Charge>> Charges = new();
    private static long _lastChargeNo;
    public static readonly List<Kill> KillLog = new();
    /// <summary>The last report of each game server that is up, by server number.</summary>
    private static readonly Dictionary<int, Status> Servers = new();
    private static readonly List<Character> Characters = new();
    /// <summary>Minutes each game account played, between the game's enter and leave reports of its characters.</summary>
    private static readonly Dictionary<long, double> Played = new();
    /// <summary>The titles each game account holds, as (game user number, title key).</summary>
    private static readonly HashSet<(long, int)> Titles = new();
    private static int _lastUserNo = 100000;

    private static bool Has(string s, string part) => s?.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase) == true;

    public static List<Status> ServerStatus()
    {
        lock (Servers) return Servers.Values.OrderBy(x => x.ServerNo).ToList();
    }

    /// <summary>An account's in-game cash shop purchases, newest first.</summary>
    public static IResult InGamePurchases(Account a, int? limit)
    {
        lock (Store.Gate) return Results.Json((Charges.GetValueOrDefault(a.AccountId) ?? new()).AsEnumerable().Reverse().Take(limit ?? 50).ToList());
    }

    public static List<Character> CharactersOf(Account a)
    {
        lock (Characters) return Characters.Where(c => a.GameUserNo != null && c.UserNo == a.GameUserNo).ToList();
    }

    /// <summary>The account's character that is in the game now, or null.</summary>
    public static Character Playing(Account a) => CharactersOf(a).FirstOrDefault(c => c.CurrentlyOnline);

    public static long PlayMinutes(Account a)
    {
        lock (Characters) return a.GameUserNo is int no ? (long)Played.GetValueOrDefault(no) : 0;
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/server-status", (HttpContext ctx) => Store.Caller(ctx) == null ? Results.Unauthorized() : Results.Json(ServerStatus()));

        app.MapPost("/_standin/game/status", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            int no = (int?)b["ServerNo"] ?? 0;
            lock (Servers)
                if ((bool?)b["Down"] == true) Servers.Remove(no);
                else Servers[no] = new(13, no, (int?)b["LoggingIn"] ?? 0, (int?)b["Playing"] ?? 0, 0, DateTime.UtcNow);
            return Results.Ok();
        });

        app.MapPost("/_standin/game/link/{userId}", (string userId) =>
        {
            var a = Store.Find(userId);
            if (a == null) return Results.NotFound();
            lock (Store.Gate) a.GameUserNo ??= ++_lastUserNo;
            return Results.Json(new { gameUserNo = a.GameUserNo });
        });

        app.MapPost("/_standin/game/character", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            bool on = (bool?)b["Online"] == true;
            lock (Characters)
            {
                var old = Characters.FirstOrDefault(c => c.Name == b.Str("Name"));
                Characters.Remove(old);
                if (!on && old is { CurrentlyOnline: true, LastLoginTime: DateTime since }) Played[old.UserNo] = Played.GetValueOrDefault(old.UserNo) + (DateTime.UtcNow - since).TotalMinutes;
                Characters.Add(new Character((long?)b["UserNo"] ?? 0, b.Str("Name"), (int?)b["ClassType"] ?? 0, (int?)b["Level"] ?? 1, (int?)b["ServerNo"] ?? old?.LastServerNo ?? 0,
                    on ? DateTime.UtcNow : old?.LastLoginTime, on ? old?.LastLogoutTime : DateTime.UtcNow, on));
            }
            return Results.Ok();
        });

        app.MapPost("/_standin/game/chat", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (ChatLog) ChatLog.Add(new Chat(ChatLog.Count + 1, (int?)b["ChatType"] ?? 3, b.Str("Message"), (long?)b["UserNo"] ?? 0, b.Str("Nickname"), DateTime.UtcNow));
            return Results.Ok();
        });

        app.MapPost("/_standin/game/kill", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (KillLog) KillLog.Add(new Kill(KillLog.Count + 1, DateTime.UtcNow, b.Str("Killer"), b.Str("KillerGuild"), b.Str("Victim"), b.Str("VictimGuild"), (int?)b["KillStreak"] ?? 0, "pvp"));
            return Results.Ok();
        });

        // The game's cash shop sells to a character of the account with that game user number.
        app.MapPost("/_standin/game/purchase", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            long userNo = (long?)b["UserNo"] ?? 0, one = (long?)b["OnePrice"] ?? 0;
            int qty = (int?)b["Quantity"] ?? 1;
            lock (Store.Gate)
            {
                var a = Store.Accounts.Values.FirstOrDefault(x => x.GameUserNo == userNo);
                if (a == null) return Results.NotFound();
                if (!CashRoutes.Add(a, -one * qty, "InGameShop", b.Str("ProductName"))) return Results.Conflict("Not enough cash.");
                if (!Charges.TryGetValue(a.AccountId, out var list)) Charges[a.AccountId] = list = new();
                list.Add(new Charge(++_lastChargeNo, b.Str("ProductName"), (long?)b["CashProductNo"] ?? 0, qty, one, one * qty, b.Str("CharacterName"),
                    (int?)b["WorldNo"], b.Str("ToCharacterName") != null, b.Str("ToCharacterName"), a.CashBalance, DateTime.UtcNow));
            }
            return Results.Ok();
        });

        app.MapGet("/account/ingame-purchases", (HttpContext ctx, int? limit) => Store.Caller(ctx) is { } a ? InGamePurchases(a, limit) : Results.Unauthorized());

        app.MapGet("/admin/chat", (long? sinceLogNo, int? limit, int? chatType, string player, DateTime? fromUtc, DateTime? toUtc, string keyword) =>
        {
            lock (ChatLog)
                return Results.Json(ChatLog.Where(c => c.LogNo > (sinceLogNo ?? 0) && (chatType == null || c.ChatType == chatType)
                        && (string.IsNullOrWhiteSpace(player) || Has(c.Nickname, player) || c.UserNo.ToString() == player.Trim())
                        && (string.IsNullOrWhiteSpace(keyword) || Has(c.Message, keyword))
                        && (fromUtc == null || c.When >= fromUtc.Value.ToUniversalTime()) && (toUtc == null || c.When < toUtc.Value.ToUniversalTime()))
                    .Reverse().Take(limit ?? 100).ToList());
        }).Need("chat.view");

        app.MapGet("/admin/kills", (long? sinceKillNo, int? limit, string player) =>
        {
            lock (KillLog)
                return Results.Json(KillLog.Where(k => k.KillNo > (sinceKillNo ?? 0) && (string.IsNullOrWhiteSpace(player) || Has(k.Killer, player) || Has(k.Victim, player)))
                    .Reverse().Take(limit ?? 100).ToList());
        }).Need("logs.kills");

        app.MapGet("/admin/users/{id:guid}/characters", (Guid id) => Store.FindById(id) is { } a ? Results.Json(CharactersOf(a)) : Results.NotFound()).Need("players.view");

        app.MapPost("/admin/users/{id:guid}/title", async (HttpContext ctx, Guid id) =>
        {
            int key = (int?)(await Store.BodyAsync(ctx))["TitleKey"] ?? 0;
            var a = Store.FindById(id);
            if (a?.GameUserNo is not int no) return Store.Fail("They have no game account yet.");
            if (key <= 0) return Store.Fail("Give a title key.");
            lock (Titles)
                if (!Titles.Add((no, key))) return Store.Fail(a.UserId + " already has title " + key + ".");
            AuditRoutes.Add(Store.Caller(ctx), "Title", a.UserId, "title=" + key);
            return Store.Ok("Granted title " + key + " to " + a.UserId + ".");
        }).Need("players.view");
    }
}
