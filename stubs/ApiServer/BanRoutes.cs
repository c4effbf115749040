// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// Device bans: a ban with IP, MAC or HWID ticked also bans those of the account's last sign-in
/// device, until the ban ends, and a sign-in from a banned device is refused whatever the account.
/// Staff list and lift them at /admin/bans, and see and clear an account's (the bans on devices it
/// signed in from); a clear keeps those that match other accounts too, so no one else is unblocked.
/// </summary>
public static class BanRoutes
{
    public sealed record Ban(long Id, string Kind, string Value, string Reason, string ByUserId, DateTime CreatedAt, DateTime? ExpiresAt);

    private static readonly List<Ban> Bans = new();
    private static long _lastId;

    private static List<Ban> Current()
    {
        lock (Store.Gate) return Bans.Where(b => b.ExpiresAt == null || b.ExpiresAt > DateTime.UtcNow).ToList();
    }

    /// <summary>Bans the kinds named ("ip", "mac", "hwid") of the account's last sign-in device, until the given end.</summary>
    public static void Add(Account by, Account a, IEnumerable<string> kinds, string reason, DateTime? until)
    {
        var (ip, mac, hwid) = SupportRoutes.LastDevice(a);
        var device = new Dictionary<string, string> { ["ip"] = ip, ["mac"] = mac, ["hwid"] = hwid };
        lock (Store.Gate)
            foreach (var k in kinds.Where(k => !string.IsNullOrEmpty(device[k])))
                Bans.Add(new Ban(++_lastId, k, device[k], reason, by?.UserId, DateTime.UtcNow, until));
    }

    /// <summary>Why a sign-in from the request's device is refused (a current device ban), or null. The text says locked, which LoginAsync reads.</summary>
    public static string LoginRefusal(JsonObject body, HttpContext ctx)
    {
        var device = new[] { ("ip", SupportRoutes.Ip(ctx)), ("mac", body.Str("Mac")), ("hwid", body.Str("Hwid")) };
        return Current().FirstOrDefault(b => device.Contains((b.Kind, b.Value))) is { } ban
            ? "This device is locked out" + (string.IsNullOrEmpty(ban.Reason) ? "." : ": " + ban.Reason) : null;
    }

    /// <summary>The current bans on devices the account signed in from, each with how many other accounts it also matches.</summary>
    private static List<(Ban Ban, int Others)> Of(Account a)
    {
        var mine = SupportRoutes.IdsOf(a);
        return Current().Where(b => mine.Contains((b.Kind, b.Value))).Select(b => (b, SupportRoutes.Having(b.Kind, b.Value).Count(o => o != a))).ToList();
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/bans", (int? limit) => Results.Json(Current().AsEnumerable().Reverse().Take(limit ?? 200).ToList())).Need("bans.devices");

        app.MapDelete("/admin/bans/{id:long}", (HttpContext ctx, long id) =>
        {
            Ban gone;
            lock (Store.Gate)
            {
                gone = Bans.FirstOrDefault(b => b.Id == id);
                if (gone == null) return Store.Fail("No such ban.");
                Bans.Remove(gone);
            }
            AuditRoutes.Add(Store.Caller(ctx), "DeviceUnban", null, gone.Kind + " " + gone.Value);
            return Store.Ok("Removed the " + gone.Kind + " ban.");
        }).Need("bans.devices");

        app.MapGet("/admin/users/{id:guid}/device-bans", (Guid id) => Store.FindById(id) is { } a
            ? Results.Json(Of(a).Select(x => new { id = x.Ban.Id, kind = x.Ban.Kind, value = x.Ban.Value, reason = x.Ban.Reason, createdAt = x.Ban.CreatedAt, expiresAt = x.Ban.ExpiresAt, otherAccounts = x.Others, shared = x.Others > 0 }).ToList())
            : Results.NotFound()).Need("bans.devices", "players.identity");

        app.MapPost("/admin/users/{id:guid}/device-bans/clear", async (HttpContext ctx, Guid id) =>
        {
            var ids = (await Store.BodyAsync(ctx))["Ids"]?.AsArray().Select(n => (long)n).ToList();
            var a = Store.FindById(id);
            if (a == null) return Store.Fail("No such account.");
            var own = Of(a).Where(x => x.Others == 0 && (ids == null || ids.Contains(x.Ban.Id))).Select(x => x.Ban).ToList();
            lock (Store.Gate) Bans.RemoveAll(own.Contains);
            AuditRoutes.Add(Store.Caller(ctx), "DeviceBansClear", a.UserId, "removed=" + own.Count);
            return Store.Ok("Removed " + own.Count + " device ban(s); those that match other accounts too are kept.");
        }).Need("bans.devices");
    }
}
