using System.Security.Cryptography;

namespace ApiServer;

/// <summary>
/// What PLAY asks of the server besides the port gate (ServerRoutes) and the game module
/// (GameModuleRoutes): the companion half of the sealed-asset key, 48 bytes the stand-in draws once
/// at start, refused like the port gate to a player whitelist mode keeps out.
///
/// POST /_standin/gamemodule/damage?on= plays a bad CDN between the server and the launcher: the
/// game module's bytes arrive changed while its X-Quavilia-Sha256 header still names the real ones.
/// </summary>
public static class PlayRoutes
{
    private static readonly byte[] SealKey = RandomNumberGenerator.GetBytes(48);
    private static volatile bool _moduleDamaged;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/assets/sealkey", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return ServerRoutes.PlayRefusal(a) ?? Results.Json(new { key = Convert.ToHexStringLower(SealKey) });
        });

        app.MapPost("/_standin/gamemodule/damage", (bool on) => { _moduleDamaged = on; return Results.Ok(); });
        app.Use(async (ctx, next) =>
        {
            if (!_moduleDamaged || ctx.Request.Path != "/launcher/gamemodule") { await next(); return; }
            var wire = ctx.Response.Body;
            using var sent = new MemoryStream();
            ctx.Response.Body = sent;
            await next();
            byte[] bytes = sent.ToArray();
            if (ctx.Response.StatusCode == 200 && bytes.Length > 0) bytes[^1] ^= 0xFF;
            ctx.Response.Body = wire;
            await wire.WriteAsync(bytes);
        });
    }
}
