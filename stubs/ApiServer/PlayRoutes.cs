using System.Security.Cryptography;

namespace ApiServer;

/// <summary>
/// What PLAY asks of the server before the game starts: the port gate (a signed-in launcher opens
/// the game port for its address and gets the knock credential the game connects with) and the
/// companion half of the sealed-asset key, 48 bytes the stand-in draws once at start. An account
/// locked through /_standin/lock (FileRoutes) is refused both, with its code.
///
/// POST /_standin/gamemodule/damage?on= plays a bad CDN between the server and the launcher: the
/// game module's bytes arrive changed while its X-Quavilia-Sha256 header still names the real ones.
/// </summary>
public static class PlayRoutes
{
    private static readonly byte[] SealKey = RandomNumberGenerator.GetBytes(48);
    private static volatile bool _moduleDamaged;
    private const int GrantMinutes = 60;
    /// <summary>The game's login ports, as Config pings them.</summary>
    private static readonly int[] GatedPorts = { 8887, 8889 };

    private static IResult Locked(Account a) =>
        FileRoutes.Locks.TryGetValue(a.AccountId, out var r) ? Results.Json(new { code = r.code, message = r.message }, statusCode: 403) : null;

    public static void Map(WebApplication app)
    {
        app.MapPost("/launcher/portgate/open", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (Locked(a) is IResult no) return no;
            var now = DateTime.UtcNow;
            var expires = now.AddMinutes(GrantMinutes);
            return Results.Json(new
            {
                success = true, enforcing = false, ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString(), addressFamily = "InterNetwork",
                usableForGame = true, expiresAtUtc = expires, ttlSeconds = GrantMinutes * 60,
                knock = new
                {
                    port = GatedPorts[0], gatedPorts = GatedPorts, token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                    key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), serverTimeUnix = new DateTimeOffset(now).ToUnixTimeSeconds(), expiresAtUtc = expires,
                },
            });
        });

        app.MapGet("/api/assets/sealkey", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return Locked(a) ?? Results.Json(new { key = Convert.ToHexStringLower(SealKey) });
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
