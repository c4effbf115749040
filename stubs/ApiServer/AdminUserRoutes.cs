// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// /admin/users and the moderation around an account: list and search, a user's detail, ban
/// (a lock that refuses sign-in until it ends, with device bans if asked), premium, the
/// per-account whitelist and the support switches (trade block, VM approval, Discord age waiver),
/// a fine from the market wallet, a password reset, kick, who is online, leaderboard exclusions
/// and chat mutes (kept by game user number, as the game does).
/// </summary>
public static class AdminUserRoutes
{
    private sealed class Flags
    {
        public bool Locked, Whitelisted, TradeBlocked, AgeWaived;
        public DateTime? LockedUntil, PremiumUntil;
        public string LockReason;
    }

    public sealed record Hidden(Guid AccountId, string Note, DateTime AddedAt, string AddedBy, Guid AddedByAccountId);
    private sealed record Mute(DateTime UntilUtc, string Reason);

    private static readonly Dictionary<Guid, Flags> State = new();
    private static readonly Dictionary<Guid, Hidden> LeaderboardHidden = new();
    private static readonly Dictionary<long, Mute> Mutes = new();
    private const int MaxHidden = 50;

    private static Flags Of(Account a)
    {
        lock (Store.Gate) return State.TryGetValue(a.AccountId, out var f) ? f : State[a.AccountId] = new Flags();
    }

    private static bool IsLocked(Flags f) => f.Locked && (f.LockedUntil == null || f.LockedUntil > DateTime.UtcNow);

    public static bool Whitelisted(Account a) => Of(a).Whitelisted;

    /// <summary>The family names of the game-linked accounts staff left out of the leaderboards.</summary>
    public static HashSet<string> LeaderboardExcludedFamilies()
    {
        lock (Store.Gate)
            return Store.Accounts.Values.Where(a => a.GameLinked && LeaderboardHidden.ContainsKey(a.AccountId)).Select(a => a.Nickname).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Why the account is banned, while it is.</summary>
    public static string BanReason(Account a) => IsLocked(Of(a)) ? Of(a).LockReason : null;

    /// <summary>When the premium staff gave the account ends, or null.</summary>
    public static DateTime? PremiumUntil(Account a) => Of(a).PremiumUntil;

    /// <summary>Staff blocked the account from trading: it can neither propose nor accept a trade.</summary>
    public static bool TradeBlocked(Account a) => Of(a).TradeBlocked;

    /// <summary>Why sign-in is refused (a current ban), or null. The text names the lock, which LoginAsync reads.</summary>
    public static string LoginRefusal(Account a)
    {
        var f = Of(a);
        if (!IsLocked(f)) return null;
        return "This account is locked" + (f.LockedUntil is DateTime u ? " until " + u.ToString("yyyy-MM-dd HH:mm") + " UTC" : "") + (string.IsNullOrEmpty(f.LockReason) ? "." : ": " + f.LockReason);
    }

    /// <summary>Ends every session of the account: its bearer tokens stop working and its game port closes.</summary>
    public static void SignOut(Account a)
    {
        foreach (var t in Store.Tokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) Store.Tokens.TryRemove(t, out _);
        ServerRoutes.CloseGrants(a.AccountId);
    }

    /// <summary>An account named by login, family name or account id.</summary>
    public static Account Resolve(string who)
    {
        who = who?.Trim();
        if (string.IsNullOrEmpty(who)) return null;
        if (Guid.TryParse(who, out var id)) return Store.FindById(id);
        lock (Store.Gate) return Store.Find(who) ?? Store.Accounts.Values.FirstOrDefault(a => string.Equals(a.Nickname, who, StringComparison.OrdinalIgnoreCase));
    }

    private static JsonObject Summary(Account a)
    {
        var o = a.ToJson();
        o["createdAt"] = a.CreatedUtc;
        o["lastLoginAt"] = SupportRoutes.LastLogin(a);
        o["locked"] = IsLocked(Of(a));
        o["isAdmin"] = a.Privilege >= 5;
        o["staffLevel"] = (int)a.Privilege;
        return o;
    }

    private static JsonObject Detail(Account a)
    {
        var o = Summary(a);
        var f = Of(a);
        var (ip, mac, hwid) = SupportRoutes.LastDevice(a);
        Mute mute = null;
        lock (Store.Gate)
        {
            if (a.GameUserNo is int no) Mutes.TryGetValue(no, out mute);
            LeaderboardHidden.TryGetValue(a.AccountId, out var hidden);
            o["leaderboardHidden"] = hidden != null;
            o["leaderboardNote"] = hidden?.Note;
        }
        o["lockedUntil"] = IsLocked(f) ? f.LockedUntil : null;
        o["lockReason"] = IsLocked(f) ? f.LockReason : null;
        o["premiumExpiresAt"] = f.PremiumUntil;
        o["whitelisted"] = f.Whitelisted;
        o["chatMutedUntil"] = mute?.UntilUtc;
        o["chatMuteReason"] = mute?.Reason;
        o["lastKnownIp"] = ip;
        o["lastKnownMac"] = mac;
        o["lastKnownHwid"] = hwid;
        o["twoFactorEnabled"] = a.TwoFactor;
        o["tradeBlocked"] = f.TradeBlocked;
        o["discordAgeWaived"] = f.AgeWaived;
        (o["discordId"], o["discordHandle"]) = AccountRoutes.DiscordOf(a);
        o["activeSessionCount"] = Store.Tokens.Count(t => t.Value == a);
        o["launcherOnline"] = Store.Online(a);
        o["inGameServerNo"] = GameRoutes.Playing(a)?.LastServerNo;
        o["staffLevelName"] = StaffRoutes.LevelName(a.Privilege);
        o["totalCashEver"] = CashRoutes.TotalEver(a);
        o["totalCashDonated"] = CashRoutes.TotalDonated(a);
        return o;
    }

    /// <summary>Locks the account, for good when minutes is null, and ends its sessions; devices names the device bans to add from its last sign-in.</summary>
    public static string Ban(Account by, Account a, int? minutes, string reason, params string[] devices)
    {
        var f = Of(a);
        lock (Store.Gate)
        {
            f.Locked = true;
            f.LockedUntil = minutes == null ? null : DateTime.UtcNow.AddMinutes(minutes.Value);
            f.LockReason = reason;
        }
        SignOut(a);
        BanRoutes.Add(by, a, devices, reason, f.LockedUntil);
        var done = "Banned " + a.UserId + (minutes == null ? " for good" : " for " + minutes + " min") + ".";
        AuditRoutes.Add(by, "Ban", a.UserId, done + " " + reason);
        return done;
    }

    /// <summary>Runs change on the account named in the path and records it in the audit log.</summary>
    private static IResult Act(HttpContext ctx, Guid id, string action, Func<Account, string> change)
    {
        var a = Store.FindById(id);
        if (a == null) return Store.Fail("No such account.");
        string done;
        lock (Store.Gate) done = change(a);
        AuditRoutes.Add(Store.Caller(ctx), action, a.UserId, done);
        return Store.Ok(done);
    }

    /// <summary>Maps a POST that turns one of the account's switches on or off from the body's named bool.</summary>
    private static void Switch(WebApplication app, string path, string field, string perm, string action, Action<Account, bool> set, string on, string off)
        => app.MapPost("/admin/users/{id:guid}/" + path, async (HttpContext ctx, Guid id) =>
        {
            bool value = (bool?)(await Store.BodyAsync(ctx))[field] == true;
            return Act(ctx, id, action, a => { set(a, value); return a.UserId + (value ? on : off); });
        }).Need(perm);

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/users", (string search, int? limit, int? offset) =>
        {
            List<Account> all;
            lock (Store.Gate) all = Store.Accounts.Values.ToList();
            var q = search?.Trim();
            return Results.Json(all.Where(a => string.IsNullOrEmpty(q) || a.AccountId.ToString() == q.ToLowerInvariant() || a.GameUserNo?.ToString() == q
                    || new[] { a.UserId, a.Nickname, a.Email }.Any(s => s?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(a => a.CreatedUtc).Skip(offset ?? 0).Take(limit ?? 100).Select(Summary).ToList());
        }).Need("players.view");

        app.MapGet("/admin/users/{id:guid}", (Guid id) => Store.FindById(id) is { } a ? Results.Json(Detail(a)) : Results.NotFound()).Need("players.view");

        app.MapPost("/admin/users/{id:guid}/lock", async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            int? minutes = (int?)b["Minutes"];
            var a = Store.FindById(id);
            if (a == null) return Store.Fail("No such account.");
            if (minutes <= 0) return Store.Fail("A ban lasts at least a minute.");
            var devices = new[] { "ip", "mac", "hwid" }.Where(k => (bool?)b["Ban" + k] == true).ToArray();
            return Store.Ok(Ban(Store.Caller(ctx), a, minutes, b.Str("Reason"), devices));
        }).Need("players.ban");

        app.MapPost("/admin/users/{id:guid}/unlock", (HttpContext ctx, Guid id) => Act(ctx, id, "Unban", a =>
        {
            var f = Of(a);
            f.Locked = false;
            f.LockedUntil = null;
            f.LockReason = null;
            return "Unbanned " + a.UserId + ".";
        })).Need("players.ban");

        app.MapPost("/admin/users/{id:guid}/premium", async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            int? days = (int?)b["AddDays"];
            DateTime? at = (DateTime?)b["ExpiresAt"];
            bool revoke = (bool?)b["Revoke"] == true;
            if (!revoke && at == null && (days ?? 0) == 0) return Store.Fail("Give days to add or take off, an end date or revoke.");
            return Act(ctx, id, "Premium", a =>
            {
                var f = Of(a);
                var from = f.PremiumUntil > DateTime.UtcNow ? f.PremiumUntil.Value : DateTime.UtcNow;
                // Negative days take days off; taking off all that is left ends premium.
                DateTime? until = revoke ? null : at?.ToUniversalTime() ?? from.AddDays(days.Value);
                f.PremiumUntil = until > DateTime.UtcNow ? until : null;
                return f.PremiumUntil == null ? "Premium revoked." : "Premium until " + f.PremiumUntil.Value.ToString("yyyy-MM-dd") + ".";
            });
        }).Need("economy.cash");

        Switch(app, "whitelist", "Whitelisted", "players.support", "Whitelist", (a, on) => Of(a).Whitelisted = on, " is on the whitelist.", " is off the whitelist.");
        Switch(app, "trade-block", "Blocked", "players.tradeblock", "TradeBlock", (a, on) => Of(a).TradeBlocked = on, " can't trade now.", " can trade again.");
        Switch(app, "vm-approval", "Approved", "players.support", "VmApproval", (a, on) => a.VmApproved = on, " may play from a VM or Linux.", " may no longer play from a VM or Linux.");
        Switch(app, "discord-age-waiver", "Waive", "players.support", "DiscordAgeWaiver", (a, on) => Of(a).AgeWaived = on, " may play with a new Discord account.", " is held to the Discord age rule.");

        app.MapPost("/admin/users/{id:guid}/unlink-discord", (HttpContext ctx, Guid id) =>
            Act(ctx, id, "DiscordUnlink", a => { a.DiscordLinked = false; return a.UserId + "'s Discord is unlinked."; })).Need("players.support");

        app.MapPost("/admin/users/{id:guid}/2fa/disable", (HttpContext ctx, Guid id) =>
            Act(ctx, id, "TwoFactorOff", a => { a.TwoFactor = false; a.DeviceTokens.Clear(); return a.UserId + "'s sign-in codes are off."; })).Need("players.support");

        // Without the staff ladder's levels the panel's admins make and unmake admins; only an admin may.
        foreach (var (verb, level) in new[] { ("promote", 5), ("demote", 0) })
            app.MapPost("/admin/users/{id:guid}/" + verb, (HttpContext ctx, Guid id) => Store.Caller(ctx).Privilege < 5 ? Results.StatusCode(403)
                : Act(ctx, id, verb == "promote" ? "Promote" : "Demote", a => { a.Privilege = (byte)level; return a.UserId + (level > 0 ? " is an admin." : " is no longer staff."); })).Need("staff.manage");

        app.MapPost("/admin/users/{id:guid}/fine", async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            long amount = (long?)b["Amount"] ?? 0;
            var a = Store.FindById(id);
            if (a == null) return Store.Fail("No such account.");
            if (amount <= 0) return Store.Fail("A fine is above zero.");
            if (a.GameUserNo is not int no) return Store.Fail(a.UserId + " has no character yet.");
            if (!MarketAdminRoutes.Move(MarketAdminRoutes.Wallet(no), MarketAdminRoutes.SilverKey, 0, -amount)) return Store.Fail(a.UserId + " doesn't have that much silver.");
            AuditRoutes.Add(Store.Caller(ctx), "Fine", a.UserId, "amount=" + amount + " " + b.Str("Reason"));
            return Store.Ok("Fined " + a.UserId + " " + amount.ToString("N0") + " silver.");
        }).Need("players.fine");

        app.MapPost("/admin/users/{id:guid}/reset-password", async (HttpContext ctx, Guid id) =>
        {
            var b = await Store.BodyAsync(ctx);
            bool generate = (bool?)b["Generate"] == true;
            string pass = generate ? Store.NewRecoveryCode().Replace("-", "").Substring(0, 12).ToLowerInvariant() : b.Str("NewPassword");
            if (string.IsNullOrEmpty(pass) || pass.Length < 6) return Store.Fail("The password needs at least 6 characters.");
            var a = Store.FindById(id);
            if (a == null) return Store.Fail("No such account.");
            lock (Store.Gate) { a.Password = pass; a.SecurityChanges.Add(("new password", DateTime.UtcNow)); }
            SignOut(a);
            AuditRoutes.Add(Store.Caller(ctx), "ResetPassword", a.UserId, generate ? "generated" : "typed");
            return Results.Json(new { success = true, message = "Password changed; they were signed out.", recoveryCode = generate ? pass : null });
        }).Need("players.support");

        app.MapPost("/admin/kick", async (HttpContext ctx) =>
        {
            var a = Guid.TryParse((await Store.BodyAsync(ctx)).Str("AccountId"), out var id) ? Store.FindById(id) : null;
            if (a == null) return Store.Fail("No such account.");
            SignOut(a);
            AuditRoutes.Add(Store.Caller(ctx), "Kick", a.UserId, null);
            return Store.Ok("Kicked " + a.UserId + ".");
        }).Need("players.kick");

        // Everyone whose launcher called in lately, and everyone with a character in the game.
        app.MapGet("/admin/online-users", (int? withinSeconds, bool? includeInGame) =>
        {
            List<Account> all;
            lock (Store.Gate) all = Store.Accounts.Values.ToList();
            return Results.Json(all.Select(a => (a, open: Store.Online(a, withinSeconds ?? 90), c: includeInGame == true ? GameRoutes.Playing(a) : null)).Where(x => x.open || x.c != null).Select(x => new
            {
                accountId = x.a.AccountId, userId = x.a.UserId, email = x.a.Email, nickname = x.a.Nickname, gameUserNo = x.a.GameUserNo,
                lastSeenAt = Store.LastSeen.TryGetValue(x.a.AccountId, out var at) ? at : (DateTime?)null, whitelisted = Whitelisted(x.a), isAdmin = x.a.Privilege >= 5,
                discordId = AccountRoutes.DiscordOf(x.a).Id, launcherOpen = x.open, inGameServerNo = x.c?.LastServerNo, character = x.c?.Name, characterClass = x.c?.ClassType,
                characterLevel = x.c?.Level, characterMinutes = (int?)(DateTime.UtcNow - x.c?.LastLoginTime)?.TotalMinutes,
            }).ToList());
        }).Need("players.online");

        app.MapGet("/admin/leaderboard-exclusions", () =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    ready = true, max = MaxHidden,
                    rows = LeaderboardHidden.Values.OrderByDescending(h => h.AddedAt).Select(h => Store.FindById(h.AccountId) is { } a
                        ? new { accountId = a.AccountId, login = a.UserId, family = a.Nickname, gameUserNo = a.GameUserNo, note = h.Note, addedAt = h.AddedAt, addedBy = h.AddedBy, addedByAccountId = h.AddedByAccountId }
                        : null).Where(r => r != null).ToList(),
                });
        }).Need("leaderboards.hide");

        app.MapPost("/admin/leaderboard-exclusions", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Resolve(b.Str("Account"));
            var me = Store.Caller(ctx);
            if (a == null) return Store.Fail("No account by that login, family name or ID.");
            lock (Store.Gate)
            {
                if (LeaderboardHidden.ContainsKey(a.AccountId)) return Store.Fail(a.UserId + " is already hidden.");
                if (LeaderboardHidden.Count >= MaxHidden) return Store.Fail("At most " + MaxHidden + " accounts can be hidden.");
                LeaderboardHidden[a.AccountId] = new Hidden(a.AccountId, b.Str("Note"), DateTime.UtcNow, me.UserId, me.AccountId);
            }
            AuditRoutes.Add(me, "LeaderboardHide", a.UserId, b.Str("Note"));
            return Store.Ok(a.UserId + " is hidden from the leaderboards.");
        }).Need("leaderboards.hide");

        app.MapDelete("/admin/leaderboard-exclusions/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            bool removed;
            lock (Store.Gate) removed = LeaderboardHidden.Remove(id);
            if (!removed) return Store.Fail("That account isn't hidden.");
            AuditRoutes.Add(Store.Caller(ctx), "LeaderboardShow", Store.FindById(id)?.UserId, null);
            return Store.Ok("Shown on the leaderboards again.");
        }).Need("leaderboards.hide");

        app.MapGet("/admin/chat-mutes/{userNo:long}", (long userNo) =>
        {
            lock (Store.Gate)
            {
                var m = Mutes.TryGetValue(userNo, out var x) && x.UntilUtc > DateTime.UtcNow ? x : null;
                return Results.Json(new { userNo, muted = m != null, untilUtc = m?.UntilUtc, reason = m?.Reason });
            }
        }).Need("chat.mute");

        app.MapPost("/admin/chat-mutes", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            long userNo = (long?)b["UserNo"] ?? 0;
            int minutes = (int?)b["Minutes"] ?? 0;
            if (userNo <= 0 || minutes <= 0) return Store.Fail("Pick a player and a duration.");
            var until = DateTime.UtcNow.AddMinutes(minutes);
            lock (Store.Gate) Mutes[userNo] = new Mute(until, b.Str("Reason"));
            AuditRoutes.Add(Store.Caller(ctx), "ChatMute", "userNo " + userNo, "minutes=" + minutes + " " + b.Str("Reason"));
            return Results.Json(new { success = true, message = "Muted for " + minutes + " min.", untilUtc = until, via = "standin" });
        }).Need("chat.mute");

        app.MapPost("/admin/chat-mutes/{userNo:long}/lift", (HttpContext ctx, long userNo) =>
        {
            bool lifted;
            lock (Store.Gate) lifted = Mutes.Remove(userNo);
            if (!lifted) return Store.Fail("They aren't muted.");
            AuditRoutes.Add(Store.Caller(ctx), "ChatUnmute", "userNo " + userNo, null);
            return Results.Json(new { success = true, message = "Unmuted.", via = "standin" });
        }).Need("chat.mute");
    }
}
