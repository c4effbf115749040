// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /account/live: the launcher's one poll for what changes while it is open (server chat and kills
/// after its cursors, the servers' status, unread messages, incoming friend requests and trade
/// invites), made of the same answers as the separate routes. An older server lacks the route and
/// answers 404; POST /_standin/live/absent?on=true plays that server.
/// </summary>
public static class LiveRoutes
{
    private static bool _absent;

    public static void Map(WebApplication app)
    {
        app.MapPost("/_standin/live/absent", (bool on) => { _absent = on; return Results.Ok(); });

        app.MapGet("/account/live", (HttpContext ctx, long? chatSince, long? killSince, int? limit) =>
        {
            if (_absent) return Results.NotFound();
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            int take = limit ?? 50;
            List<GameRoutes.Chat> chat;
            List<GameRoutes.Kill> kills;
            lock (GameRoutes.ChatLog) chat = GameRoutes.ChatLog.Where(c => c.LogNo > (chatSince ?? 0)).Take(take).ToList();
            lock (GameRoutes.KillLog) kills = GameRoutes.KillLog.Where(k => k.KillNo > (killSince ?? 0)).Take(take).ToList();
            return Results.Json(new
            {
                chat, kills, status = GameRoutes.ServerStatus(), unread = FriendsRoutes.Unread(me),
                friendRequests = FriendsRoutes.PendingRequests(me, "incoming"), tradeInvites = MarketRoutes.LiveInvites(me),
            });
        });
    }
}
