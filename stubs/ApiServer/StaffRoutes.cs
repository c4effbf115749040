// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /admin/staff: the staff ladder. An account's staff level is its Privilege (0 = player, 5 = full
/// admin); each launcher permission opens from a lowest level the top level may change, and every
/// admin route checks its permission through Need. Until changed, each permission is for level 5.
/// The top level also keeps the hidden staff accounts, each shown as a main account.
/// </summary>
public static class StaffRoutes
{
    private static readonly (string Key, string Area, string Title)[] Perms =
    {
        ("players.view", "players", "See players and their profiles"),
        ("players.identity", "players", "See alts, devices and HWID changes"),
        ("players.online", "players", "See who is online"),
        ("players.ban", "players", "Ban and unban"),
        ("players.kick", "players", "Kick"),
        ("players.fine", "players", "Fine"),
        ("players.tradeblock", "players", "Block trading"),
        ("players.support", "players", "Support: whitelist, passwords, Discord"),
        ("chat.view", "chat", "Read the chat log"),
        ("chat.mute", "chat", "Mute in chat"),
        ("bans.devices", "players", "Device bans"),
        ("leaderboards.hide", "players", "Hide from leaderboards"),
        ("staff.manage", "staff", "Set staff levels"),
        ("staff.hidden", "staff", "Hidden staff accounts"),
        ("server.access", "server", "Maintenance, whitelist and banner"),
        ("server.notice", "server", "Send notices"),
        ("server.commands", "server", "Queue server commands"),
        ("economy.cash", "economy", "Cash and premium"),
        ("economy.shop", "economy", "Cash shop and server shop"),
        ("economy.giftcodes", "economy", "Gift codes"),
        ("economy.trades", "economy", "Trades"),
        ("economy.mail", "economy", "Mail and deliveries"),
        ("economy.market", "economy", "Market admin"),
        ("content.news", "community", "Patch notes"),
        ("discord.settings", "community", "Discord settings"),
        ("votes.referrals", "community", "Vote sites and referrals"),
        ("logs.audit", "logs", "Audit log"),
        ("logs.kills", "logs", "Kill log"),
        ("anticheat.view", "logs", "Cheats detected"),
        ("support.issues", "logs", "Launcher issues"),
        ("stats.view", "logs", "Overview"),
        ("system.ops", "system", "Port gate"),
    };

    private const int Top = 5;
    private static readonly Dictionary<string, int> MinLevel = Perms.ToDictionary(p => p.Key, _ => Top);
    private static readonly Dictionary<int, string> Names = new() { [1] = "Trainee CM", [2] = "CM", [3] = "Senior CM", [4] = "GM", [5] = "Admin" };
    /// <summary>Hidden staff accounts and the main account each is shown as.</summary>
    private static readonly Dictionary<Guid, Guid> HiddenAs = new();

    public static bool Can(Account a, string perm)
    {
        lock (Store.Gate) return a.Privilege > 0 && MinLevel.TryGetValue(perm, out var min) && a.Privilege >= min;
    }

    public static string LevelName(int level)
    {
        lock (Store.Gate) return level == 0 ? "Player" : Names.TryGetValue(level, out var n) ? n : "Level " + level;
    }

    /// <summary>The route answers 401 without a signed-in caller and 403 unless the caller's level opens one of perms.</summary>
    public static RouteHandlerBuilder Need(this RouteHandlerBuilder route, params string[] perms) => route.AddEndpointFilter(async (f, next) =>
    {
        var a = Store.Caller(f.HttpContext);
        if (a == null) return Results.Unauthorized();
        return perms.Any(p => Can(a, p)) ? await next(f) : Results.StatusCode(403);
    });

    /// <summary>An account named by family name (or login, or id) or by game account number, as the hidden-staff form takes them.</summary>
    private static Account Named(string who)
    {
        lock (Store.Gate) return AdminUserRoutes.Resolve(who) ?? Store.Accounts.Values.FirstOrDefault(a => a.GameUserNo != null && a.GameUserNo.ToString() == who?.Trim());
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/staff/me", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (a.Privilege == 0) return Results.StatusCode(403);
            return Results.Json(new { level = (int)a.Privilege, levelName = LevelName(a.Privilege), perms = Perms.Select(p => p.Key).Where(k => Can(a, k)).ToList() });
        });

        app.MapGet("/admin/staff", (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            lock (Store.Gate)
                return Results.Json(new
                {
                    me = new { level = (int)me.Privilege, canEditLadder = me.Privilege >= Top },
                    staff = Store.Accounts.Values.Where(x => x.Privilege > 0).OrderByDescending(x => x.Privilege)
                        .Select(x => new { accountId = x.AccountId, login = x.UserId, family = x.Nickname, level = (int)x.Privilege, levelName = LevelName(x.Privilege), gameUserNo = x.GameUserNo }).ToList(),
                    levels = Names.OrderBy(n => n.Key).Select(n => new { level = n.Key, name = n.Value }).ToList(),
                    launcher = Perms.Select(p => new { key = p.Key, area = p.Area, title = p.Title, minLevel = MinLevel[p.Key], @default = Top }).ToList(),
                });
        }).Need("staff.manage");

        app.MapPost("/admin/staff/users/{id:guid}/level", async (HttpContext ctx, Guid id) =>
        {
            var me = Store.Caller(ctx);
            var a = Store.FindById(id);
            int level = (int?)(await Store.BodyAsync(ctx))["level"] ?? -1;
            if (a == null) return Store.Fail("No such account.");
            if (level < 0 || level > Top) return Store.Fail("Pick a level from 0 to " + Top + ".");
            if (a.Privilege >= me.Privilege || level > me.Privilege) return Store.Fail("You can only set levels below your own.");
            lock (Store.Gate) a.Privilege = (byte)level;
            AuditRoutes.Add(me, "StaffLevel", a.UserId, "level=" + level);
            return Store.Ok(a.UserId + " is now " + LevelName(level) + ".");
        }).Need("staff.manage");

        app.MapPost("/admin/staff/ladder", async (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me.Privilege < Top) return Results.StatusCode(403);
            var b = await Store.BodyAsync(ctx);
            var mins = b["minLevels"]?.AsObject().ToDictionary(kv => kv.Key, kv => (int)kv.Value) ?? new();
            var names = b["names"]?.AsObject().ToDictionary(kv => int.Parse(kv.Key), kv => ((string)kv.Value)?.Trim()) ?? new();
            if (mins.Any(m => !MinLevel.ContainsKey(m.Key) || m.Value < 1 || m.Value > Top)) return Store.Fail("Each permission needs a level from 1 to " + Top + ".");
            if (names.Any(n => n.Key < 1 || n.Key > Top || string.IsNullOrEmpty(n.Value))) return Store.Fail("Each level 1 to " + Top + " needs a name.");
            lock (Store.Gate)
            {
                foreach (var m in mins) MinLevel[m.Key] = m.Value;
                foreach (var n in names) Names[n.Key] = n.Value;
            }
            AuditRoutes.Add(me, "StaffLadder", null, string.Join(" ", mins.Select(m => m.Key + "=" + m.Value)));
            return Store.Ok("Ladder saved.");
        }).Need("staff.manage");

        app.MapGet("/admin/staff/hidden", (HttpContext ctx) =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    canEdit = Store.Caller(ctx).Privilege >= Top,
                    hidden = HiddenAs.Select(h => new { hiddenAccountId = h.Key, hiddenFamily = Store.FindById(h.Key).Nickname, mainAccountId = h.Value, mainFamily = Store.FindById(h.Value).Nickname }).ToList(),
                });
        }).Need("staff.hidden");

        // Only the top level edits the list: it adds a pair, or removes the hidden account named by id.
        app.MapPost("/admin/staff/hidden", async (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me.Privilege < Top) return Results.StatusCode(403);
            var b = await Store.BodyAsync(ctx);
            if (Guid.TryParse(b.Str("remove"), out var gone))
            {
                lock (Store.Gate)
                    if (!HiddenAs.Remove(gone)) return Store.Fail("That account isn't hidden.");
                AuditRoutes.Add(me, "StaffShown", Store.FindById(gone)?.UserId, null);
                return Store.Ok("It shows as itself again.");
            }
            Account hidden = Named(b.Str("addHidden")), main = Named(b.Str("addMain"));
            if (hidden == null || main == null) return Store.Fail("No account by that family name or game account number.");
            if (hidden == main) return Store.Fail("An account can't be shown as itself.");
            lock (Store.Gate) HiddenAs[hidden.AccountId] = main.AccountId;
            AuditRoutes.Add(me, "StaffHidden", hidden.UserId, "as " + main.UserId);
            return Store.Ok(hidden.Nickname + " is shown as " + main.Nickname + ".");
        }).Need("staff.hidden");
    }
}
