// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The game module (version.dll) per channel, live or test: an admin pushes a build and reads what
/// each channel hands out; a signed-in player fetches the active build with its SHA-256 in the
/// X-Quavilia-Sha256 header. Pushing a build the channel already had makes it active again.
///
/// POST /_standin/gamemodule/damage?on= plays a bad CDN between the server and the launcher: the
/// game module's bytes arrive changed while its X-Quavilia-Sha256 header still names the real ones.
/// </summary>
public static class GameModuleRoutes
{
    private sealed class Build
    {
        public int Id;
        public string Channel, Sha256, Note;
        public byte[] Bytes;
        public DateTime UploadedAt;
        public bool Active;

        public JsonObject ToJson() => new()
        {
            ["id"] = Id, ["channel"] = Channel, ["sha256"] = Sha256, ["sizeBytes"] = Bytes.Length,
            ["note"] = Note, ["uploadedAt"] = UploadedAt, ["active"] = Active,
        };
    }

    private static readonly List<Build> Builds = new();
    private static int _lastId;
    private static volatile bool _damaged;

    private static string Channel(HttpContext ctx)
    {
        string c = ctx.Request.Query["channel"].ToString().ToLowerInvariant();
        return c == "live" || c == "test" ? c : null;
    }

    /// <summary>401 without a sign-in, 403 for anyone below admin (privilege 5), else null.</summary>
    private static IResult Refusal(Account a) =>
        a == null ? Results.Unauthorized()
        : a.Privilege < 5 ? Results.Json(new { success = false, message = "Only admins can manage the game module." }, statusCode: 403)
        : null;

    public static void Map(WebApplication app)
    {
        app.MapPost("/admin/gamemodule", async (HttpContext ctx) =>
        {
            if (Refusal(Store.Caller(ctx)) is IResult no) return no;
            string channel = Channel(ctx);
            if (channel == null) return Results.Json(new { success = false, message = "Unknown channel." }, statusCode: 400);
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            if (body.Length == 0) return Results.Json(new { success = false, message = "The upload was empty." }, statusCode: 400);

            byte[] bytes = body.ToArray();
            string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            lock (Builds)
            {
                var build = Builds.FirstOrDefault(b => b.Channel == channel && b.Sha256 == sha);
                bool reused = build != null;
                foreach (var b in Builds.Where(b => b.Channel == channel)) b.Active = false;
                build ??= new Build { Id = ++_lastId, Channel = channel, Sha256 = sha, Bytes = bytes, UploadedAt = DateTime.UtcNow };
                if (!reused) Builds.Add(build);
                build.Active = true;
                build.Note = ctx.Request.Query["note"].ToString() is { Length: > 0 } note ? note : build.Note;
                return Results.Json(new JsonObject { ["success"] = true, ["reused"] = reused, ["dll"] = build.ToJson() });
            }
        });

        app.MapGet("/admin/gamemodule", (HttpContext ctx) =>
        {
            if (Refusal(Store.Caller(ctx)) is IResult no) return no;
            string channel = Channel(ctx);
            if (channel == null) return Results.Json(new { success = false, message = "Unknown channel." }, statusCode: 400);
            lock (Builds)
            {
                var mine = Builds.Where(b => b.Channel == channel).OrderByDescending(b => b.Id).ToList();
                return Results.Json(new JsonObject
                {
                    ["channel"] = channel,
                    ["active"] = mine.FirstOrDefault(b => b.Active)?.ToJson(),
                    ["history"] = new JsonArray(mine.Select(b => (JsonNode)b.ToJson()).ToArray()),
                });
            }
        });

        app.MapGet("/launcher/gamemodule", (HttpContext ctx) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            string channel = Channel(ctx);
            Build active;
            lock (Builds) active = Builds.FirstOrDefault(b => b.Channel == channel && b.Active);
            if (active == null) return Results.NotFound();
            ctx.Response.Headers["X-Quavilia-Sha256"] = active.Sha256;
            byte[] sent = (byte[])active.Bytes.Clone();
            if (_damaged) sent[^1] ^= 0xFF;
            return Results.Bytes(sent, "application/octet-stream");
        });

        app.MapPost("/_standin/gamemodule/damage", (bool on) => { _damaged = on; return Results.Ok(); });
    }
}
