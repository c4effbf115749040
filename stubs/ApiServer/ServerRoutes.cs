// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The server's switches and queues: maintenance and the hero banner (set by staff, read by every
/// launcher), whitelist mode, the port gate (a signed-in launcher opens the game port for its
/// address; whitelist mode refuses players not on the list, the Discord require-link switch
/// unlinked players), the server-command queue and the
/// close-for-a-patch steps. No game server manager reads the queue here, so commands stay waiting;
/// no reconciler turns the grants into firewall rules either, so the port-gate status names none.
/// </summary>
public static class ServerRoutes
{
    public sealed record Grant(Guid AccountId, string IpAddress, DateTime GrantedAt, DateTime LastSeenAt, DateTime ExpiresAt, string Username);

    private sealed class Command
    {
        public long CommandNo;
        public string Text;
        public DateTime RegisteredUtc = DateTime.UtcNow;
        public DateTime? ReserveUtc, EndUtc;
        public long IntervalMinutes;
    }

    private sealed class Patch
    {
        public string Phase = "idle", Message;
        public DateTime? StartedUtc, EndUtc, KickedUtc;
        public int Minutes, Kicked;
        public bool KickStaff, StopServers, MaintenanceSet;
    }

    private static bool _maintenance, _whitelistMode, _enforcing;
    private static string _maintenanceMessage, _whitelistMessage;
    private static JsonObject _hero = new() { ["pill"] = null, ["title"] = null, ["body"] = null };
    private static readonly List<Grant> Grants = new();
    private static readonly List<Command> Commands = new();
    private static Patch _patch = new();
    private static long _lastCommandNo;
    private const int GrantMinutes = 60;

    public sealed record Field(string Kind, string Label, bool Optional);
    public sealed record Info(string Name, string Args, string What, bool NeedConfirm, Field[] Fields);

    /// <summary>The commands staff may queue besides /notify, and whether one must be confirmed.</summary>
    private static readonly Info[] Catalog =
    {
        new("kickByUserNo", "<userNo>", "Kicks one player from the game.", false, new[] { new Field("family", "Player", false) }),
        new("stopServer", "", "Stops every game server.", true, Array.Empty<Field>()),
    };

    /// <summary>Closes the account's game port (a kick or a ban ends its play).</summary>
    public static void CloseGrants(Guid accountId)
    {
        lock (Store.Gate) Grants.RemoveAll(g => g.AccountId == accountId);
    }

    private static void SetMaintenance(bool on, string message)
    {
        lock (Store.Gate) { _maintenance = on; _maintenanceMessage = message; }
    }

    private static object PatchState()
    {
        lock (Store.Gate)
        {
            var p = _patch;
            return new
            {
                active = p.Phase != "idle", phase = p.Phase, startedUtc = p.StartedUtc, endUtc = p.EndUtc, minutes = p.Minutes, message = p.Message,
                kickStaff = p.KickStaff, stopServers = p.StopServers, maintenanceSet = p.MaintenanceSet, maintenanceOn = _maintenance,
                kickedUtc = p.KickedUtc, kicked = p.Kicked, managerPolling = false,
                secondsLeft = p.EndUtc is DateTime e && p.Phase == "counting" ? (int?)Math.Max(0, (e - DateTime.UtcNow).TotalSeconds) : null,
            };
        }
    }

    /// <summary>The patch close's kick: every game port closes, staff's only when asked.</summary>
    private static void KickEveryone()
    {
        var p = _patch;
        lock (Store.Gate)
            p.Kicked = Grants.RemoveAll(g => p.KickStaff || !(Store.FindById(g.AccountId)?.Privilege > 0));
        p.Phase = "closed";
        p.KickedUtc = DateTime.UtcNow;
    }

    /// <summary>Staff and listed players are let in whatever whitelist mode says.</summary>
    private static bool Allowed(Account a) => a.Privilege > 0 || AdminUserRoutes.Whitelisted(a);

    /// <summary>Staff are never made to link Discord, so the switch asks a link of players alone.</summary>
    private static bool DiscordRequired(Account a) => CommunityAdminRoutes.RequireLink && a.Privilege == 0;

    /// <summary>
    /// Whitelist mode keeps players who aren't on the list out of the game, and the require-link
    /// switch unlinked players: the 403 naming the access code, else null.
    /// </summary>
    public static IResult PlayRefusal(Account a) =>
        _whitelistMode && !Allowed(a) ? Results.Json(new { code = "whitelist", message = _whitelistMessage }, statusCode: 403)
        : DiscordRequired(a) && !a.DiscordLinked ? Results.Json(new { code = "discord", message = "Link your Discord account to download and play." }, statusCode: 403)
        : null;

    public static void Map(WebApplication app)
    {
        app.MapGet("/account/maintenance", () => { lock (Store.Gate) return Results.Json(new { enabled = _maintenance, message = _maintenanceMessage }); });

        app.MapPost("/admin/maintenance", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            bool on = (bool?)b["Enabled"] == true;
            SetMaintenance(on, b.Str("Message"));
            AuditRoutes.Add(Store.Caller(ctx), "Maintenance", null, (on ? "on " : "off ") + b.Str("Message"));
            return Store.Ok(on ? "Maintenance is on." : "Maintenance is off.");
        }).Need("server.access");

        app.MapGet("/hero", (HttpContext ctx) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate) return Results.Json(_hero.DeepClone());
        });

        app.MapPost("/admin/hero", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate) _hero = new JsonObject { ["pill"] = b.Str("Pill"), ["title"] = b.Str("Title"), ["body"] = b.Str("Body") };
            AuditRoutes.Add(Store.Caller(ctx), "HeroBanner", null, b.Str("Title"));
            return Store.Ok("Banner saved.");
        }).Need("server.access");

        app.MapGet("/account/whitelist-status", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(new
                {
                    enabled = _whitelistMode, allowed = Allowed(a), message = _whitelistMessage,
                    discordRequired = DiscordRequired(a), discordLinked = a.DiscordLinked,
                });
        });

        app.MapGet("/admin/whitelist", () =>
        {
            List<Account> on;
            lock (Store.Gate) on = Store.Accounts.Values.Where(AdminUserRoutes.Whitelisted).ToList();
            return Results.Json(new
            {
                enabled = _whitelistMode, message = _whitelistMessage,
                accounts = on.Select(a => new { accountId = a.AccountId, userId = a.UserId, email = a.Email, lastLoginAt = SupportRoutes.LastLogin(a) }).ToList(),
            });
        }).Need("server.access");

        app.MapPost("/admin/whitelist/mode", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate) { _whitelistMode = (bool?)b["Enabled"] == true; _whitelistMessage = b.Str("Message"); }
            AuditRoutes.Add(Store.Caller(ctx), "WhitelistMode", null, (_whitelistMode ? "on " : "off ") + _whitelistMessage);
            return Store.Ok(_whitelistMode ? "Whitelist mode is on." : "Whitelist mode is off.");
        }).Need("server.access");

        app.MapPost("/launcher/portgate/open", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (PlayRefusal(a) is IResult no) return no;
            var ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString();
            var now = DateTime.UtcNow;
            var grant = new Grant(a.AccountId, ip, now, now, now.AddMinutes(GrantMinutes), a.UserId);
            lock (Store.Gate) { Grants.RemoveAll(g => g.IpAddress == ip); Grants.Add(grant); }
            return Results.Json(new { success = true, enforcing = _enforcing, ip, addressFamily = "InterNetwork", usableForGame = true, expiresAtUtc = grant.ExpiresAt, ttlSeconds = GrantMinutes * 60 });
        });

        app.MapGet("/admin/portgate/status", () =>
        {
            lock (Store.Gate) return Results.Json(new { enforcing = _enforcing, liveAddresses = Grants.Count, grantMinutes = GrantMinutes });
        }).Need("system.ops");

        app.MapGet("/admin/portgate/grants", (int? limit) => { lock (Store.Gate) return Results.Json(Grants.AsEnumerable().Reverse().Take(limit ?? 500).ToList()); }).Need("system.ops");

        app.MapPost("/admin/portgate/enforcing", async (HttpContext ctx) =>
        {
            _enforcing = (bool?)(await Store.BodyAsync(ctx))["Enforcing"] == true;
            AuditRoutes.Add(Store.Caller(ctx), "PortGateEnforcing", null, _enforcing.ToString());
            return Store.Ok();
        }).Need("system.ops");

        app.MapPost("/admin/portgate/revoke", async (HttpContext ctx) =>
        {
            var ip = (await Store.BodyAsync(ctx)).Str("Ip");
            int n;
            lock (Store.Gate) n = Grants.RemoveAll(g => g.IpAddress == ip);
            if (n == 0) return Store.Fail("No grant for " + ip + ".");
            AuditRoutes.Add(Store.Caller(ctx), "PortGateRevoke", null, ip);
            return Store.Ok("Revoked " + ip + ".");
        }).Need("system.ops");

        app.MapGet("/admin/server-commands", (int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    worldNo = 13, managerPolling = false, catalog = Catalog,
                    rows = Commands.AsEnumerable().Reverse().Take(limit ?? 100).Select(c => new
                    {
                        commandNo = c.CommandNo, command = c.Text, status = 0, registeredUtc = c.RegisteredUtc, reserveUtc = c.ReserveUtc,
                        intervalMinutes = c.IntervalMinutes, endUtc = c.EndUtc, isCycle = c.IntervalMinutes > 0,
                    }).ToList(),
                });
        }).Need("server.notice", "server.commands");

        app.MapPost("/admin/server-commands", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var me = Store.Caller(ctx);
            string text = b.Str("Command")?.Trim() ?? "";
            string name = text.TrimStart('/').Split(' ')[0];
            int repeat = (int?)b["RepeatMinutes"] ?? 0;
            var spec = Catalog.FirstOrDefault(c => c.Name == name);
            if (!text.StartsWith('/') || (name != "notify" && spec == null))
                return Results.Json(new { success = false, message = "Unknown command /" + name + "." });
            if (!StaffRoutes.Can(me, name == "notify" ? "server.notice" : "server.commands")) return Results.StatusCode(403);
            if (spec?.NeedConfirm == true && (bool?)b["Confirm"] != true)
                return Results.Json(new { success = false, message = "/" + name + " must be confirmed." });
            if (repeat < 0) return Results.Json(new { success = false, message = "The repeat can't be negative." });
            var c = new Command { Text = text, ReserveUtc = ((DateTime?)b["AtUtc"])?.ToUniversalTime() ?? DateTime.UtcNow, EndUtc = ((DateTime?)b["UntilUtc"])?.ToUniversalTime(), IntervalMinutes = repeat };
            lock (Store.Gate) { c.CommandNo = ++_lastCommandNo; Commands.Add(c); }
            AuditRoutes.Add(me, "ServerCommand", null, "#" + c.CommandNo + " " + text);
            return Results.Json(new { success = true, message = "Queued #" + c.CommandNo + ".", commandNo = c.CommandNo, command = text });
        }).Need("server.notice", "server.commands");

        app.MapPost("/admin/server-commands/{no:long}/cancel", (HttpContext ctx, long no) =>
        {
            int n;
            lock (Store.Gate) n = Commands.RemoveAll(c => c.CommandNo == no);
            if (n == 0) return Store.Fail("#" + no + " isn't waiting.");
            AuditRoutes.Add(Store.Caller(ctx), "ServerCommandCancel", null, "#" + no);
            return Store.Ok("Cancelled #" + no + ".");
        }).Need("server.notice", "server.commands");

        app.MapGet("/admin/patch", () => Results.Json(PatchState())).Need("server.commands");

        app.MapPost("/admin/patch/start", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            int minutes = (int?)b["Minutes"] ?? -1;
            if (minutes < 0) return Store.Fail("Pick when to close.");
            lock (Store.Gate)
            {
                if (_patch.Phase != "idle") return Store.Fail("A close is already under way.");
                _patch = new Patch
                {
                    Phase = "counting", Message = b.Str("Message"), Minutes = minutes, StartedUtc = DateTime.UtcNow, EndUtc = DateTime.UtcNow.AddMinutes(minutes),
                    KickStaff = (bool?)b["KickStaff"] == true, StopServers = (bool?)b["StopServers"] == true, MaintenanceSet = (bool?)b["Maintenance"] == true,
                };
                if (_patch.MaintenanceSet) SetMaintenance(true, _patch.Message);
                if (minutes == 0) KickEveryone();
            }
            AuditRoutes.Add(Store.Caller(ctx), "PatchClose", null, "minutes=" + minutes);
            return Store.Ok(minutes == 0 ? "Closed." : "Closing in " + minutes + " min.");
        }).Need("server.commands");

        app.MapPost("/admin/patch/{step}", (HttpContext ctx, string step) =>
        {
            lock (Store.Gate)
            {
                var p = _patch;
                if (step == "kick-now" && p.Phase == "counting") KickEveryone();
                else if ((step == "cancel" && p.Phase == "counting") || (step == "open" && p.Phase == "closed"))
                {
                    if (p.MaintenanceSet) SetMaintenance(false, null);
                    _patch = new Patch();
                }
                else return Store.Fail("Can't " + step + " now (" + p.Phase + ").");
            }
            AuditRoutes.Add(Store.Caller(ctx), "PatchClose", null, step);
            return Store.Ok(step == "kick-now" ? "Everyone was kicked." : step == "cancel" ? "Called off." : "The game is open.");
        }).Need("server.commands");
    }
}
