// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The server's switches and queues: maintenance and the hero banner (set by staff, read by every
/// launcher), whitelist mode, the port gate (a signed-in launcher opens the game port for its
/// address; whitelist mode refuses players not on the list, the Discord require-link switch
/// unlinked players), the game login lock, the server-command queue and the close-for-a-patch
/// steps. POST /_standin/game/login/{userId} plays the game taking a login by game id, which the
/// lock holds. No game server manager reads the queue here, so commands stay waiting; no
/// reconciler turns the grants into firewall rules either, so the port-gate status names none.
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
        /// <summary>
        /// StopServers is only stored and echoed by PatchState; no game server is stopped by this
        /// code, and the close's kick only removes port-gate grants.
        /// </summary>
        public bool KickStaff, StopServers, MaintenanceSet;
    }

    private static bool _maintenance, _whitelistMode, _enforcing, _gameLoginLock;
    private static string _maintenanceMessage, _whitelistMessage;
    private static JsonObject _hero = new() { ["pill"] = null, ["title"] = null, ["body"] = null };
    private static readonly List<Grant> Grants = new();
    private static readonly List<Command> Commands = new();
    private static Patch _patch = new();
    private static long _lastCommandNo;
    private const int GrantMinutes = 60;

    /// <summary>
    /// Under the game login lock, who was in game when it went on (their game account keeps the
    /// shared password until their next PLAY) and when each owner last pressed PLAY, which opens
    /// its game account's login for a few minutes.
    /// </summary>
    private static readonly HashSet<Guid> InGameAtLock = new();
    private static readonly Dictionary<Guid, DateTime> PlayedAt = new();
    private const int LoginOpenMinutes = 5;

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

    /// <summary>In game: the game reports one of the account's characters on a server, as the online list reads it.</summary>
    private static bool InGame(Account a) => GameRoutes.Playing(a) != null;

    private static bool LoginOpened(Account a) => PlayedAt.TryGetValue(a.AccountId, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(LoginOpenMinutes);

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

        app.MapGet("/admin/whitelist/check", () =>
        {
            lock (Store.Gate)
            {
                var players = Store.Accounts.Values.Where(a => a.Privilege == 0).ToList();
                int listed = players.Count(AdminUserRoutes.Whitelisted);
                var checks = new List<object>
                {
                    _whitelistMode ? new { state = "ok", text = "Whitelist mode is on: the signed-in file list, PLAY's port gate and the seal key refuse players who aren't on the list." }
                        : new { state = "info", text = "Whitelist mode is off: every player can download and launch." },
                    new { state = _whitelistMode && listed == 0 ? "warning" : "info", text = $"{listed} of {players.Count} players are on the list; staff are let in whatever it says." },
                };
                if (CommunityAdminRoutes.RequireLink)
                    checks.Add(new { state = "info", text = $"Discord linking is required: {players.Count(a => !a.DiscordLinked)} unlinked players are refused too." });
                if (_whitelistMode)
                    checks.Add(new { state = "warning", text = "The public file list (/GameFileList.json) and /files aren't gated: a refused launcher stops, but anyone with the address can still fetch the files." });
                return Results.Json(new { checks });
            }
        }).Need("server.access");

        // HashKnown: the client's shared password is read off a game account that has it, so with
        // no game account made yet the lock can't go on.
        app.MapGet("/admin/game-login-lock", () =>
        {
            lock (Store.Gate)
            {
                var game = Store.Accounts.Values.Where(a => a.GameLinked).ToList();
                int own = _gameLoginLock ? game.Count - InGameAtLock.Count : 0, opened = _gameLoginLock ? game.Count(LoginOpened) : 0;
                var checks = new List<object>();
                if (game.Count == 0) checks.Add(new { state = "warning", text = "No game account has been made yet, so the client's shared password isn't known." });
                else if (!_gameLoginLock) checks.Add(new { state = "warning", text = $"All {game.Count} game accounts use the client's shared password." });
                else checks.Add(new { state = "ok", text = $"{own} of {game.Count} game accounts have their own password; {opened} opened by PLAY in the last {LoginOpenMinutes} minutes." });
                if (_gameLoginLock && InGameAtLock.Count > 0)
                    checks.Add(new { state = "warning", text = $"{InGameAtLock.Count} were in game when the lock went on and keep the shared password until their next PLAY." });
                return Results.Json(new { enabled = _gameLoginLock, hashKnown = game.Count > 0, armedNow = opened, lockedRows = own, onlineRows = game.Count(InGame), validRows = game.Count, checks });
            }
        }).Need("server.access");

        app.MapPost("/admin/game-login-lock", async (HttpContext ctx) =>
        {
            bool on = (bool?)(await Store.BodyAsync(ctx))["Enabled"] == true;
            lock (Store.Gate)
            {
                var game = Store.Accounts.Values.Where(a => a.GameLinked).ToList();
                if (on && game.Count == 0) return Store.Fail("No game account has been made yet, so the shared password isn't known.");
                _gameLoginLock = on;
                InGameAtLock.Clear();
                PlayedAt.Clear();
                if (on) InGameAtLock.UnionWith(game.Where(InGame).Select(a => a.AccountId));
            }
            AuditRoutes.Add(Store.Caller(ctx), "GameLoginLock", null, on ? "on" : "off");
            return Store.Ok(on ? "The game login lock is on." : "The game login lock is off.");
        }).Need("server.access");

        // The game taking a login by game id (the account's user id): under the lock, only within
        // minutes of the owner's PLAY, or while its game account still has the shared password.
        app.MapPost("/_standin/game/login/{userId}", (string userId) =>
        {
            var a = Store.Find(userId);
            if (a?.GameLinked != true) return Results.NotFound();
            lock (Store.Gate) return !_gameLoginLock || InGameAtLock.Contains(a.AccountId) || LoginOpened(a) ? Results.Ok() : Results.StatusCode(403);
        });

        app.MapPost("/launcher/portgate/open", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (PlayRefusal(a) is IResult no) return no;
            var ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString();
            var now = DateTime.UtcNow;
            var grant = new Grant(a.AccountId, ip, now, now, now.AddMinutes(GrantMinutes), a.UserId);
            lock (Store.Gate)
            {
                Grants.RemoveAll(g => g.IpAddress == ip);
                Grants.Add(grant);
                if (_gameLoginLock) { InGameAtLock.Remove(a.AccountId); PlayedAt[a.AccountId] = now; }
            }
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
            // managerPolling is always false and every row's status always 0 here, because nothing
            // takes a queued command off this list: a command leaves it only through the cancel
            // route, whatever its reserve time, end time or repeat.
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

        // The composer's player picker for the catalog's family fields: families with a game
        // account by name, those in game first.
        app.MapGet("/admin/server-commands/lookup", (string kind, string q) =>
        {
            if (kind != "family") return Results.Json(Array.Empty<object>());
            lock (Store.Gate)
                return Results.Json(Store.Accounts.Values.Where(a => a.GameLinked && a.Nickname.Contains((q ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(InGame).ThenBy(a => a.Nickname).Take(20)
                    .Select(a => new { value = a.GameUserNo.ToString(), label = a.Nickname, detail = a.UserId + (InGame(a) ? " · in game" : "") }).ToList());
        }).Need("server.commands");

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
