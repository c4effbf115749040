// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Security.Cryptography;

namespace ApiServer;

/// <summary>
/// What PLAY asks of the server besides the port gate (ServerRoutes) and the game module
/// (GameModuleRoutes): the companion half of the sealed-asset key, 48 bytes the stand-in draws once
/// at start, refused like the port gate (ServerRoutes.PlayRefusal).
/// </summary>
public static class PlayRoutes
{
    private static readonly byte[] SealKey = RandomNumberGenerator.GetBytes(48);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/assets/sealkey", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return ServerRoutes.PlayRefusal(a) ?? Results.Json(new { key = Convert.ToHexStringLower(SealKey) });
        });
    }
}
