// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// Community settings as staff edit them: the Discord bot's settings (no bot runs here, so the
/// check only reads what is set), the vote sites players see (CommunityRoutes.VoteSites) with
/// their secret callback URLs and the log of confirmed votes, and referrals. A player names who
/// referred them at /account/referral, and reads both sides there; when the two accounts share a
/// device or an address the referral is held for staff to approve.
/// </summary>
public static class CommunityAdminRoutes
{
    private static readonly string[] DiscordIds = { "guildId", "memberRoleId", "wallOfShameChannelId", "killFeedChannelId", "worldChatChannelId", "staffChatChannelId", "leaderboardChannelId", "statusChannelId", "antiCheatChannelId" };
    private static readonly JsonObject Discord = new();
    /// <summary>Players must link Discord to play (ServerRoutes.PlayRefusal enforces it).</summary>
    public static bool RequireLink { get; private set; }

    /// <summary>A Discord setting as staff saved it (such as the booster reward's), or null.</summary>
    public static JsonNode DiscordSetting(string key)
    {
        lock (Store.Gate) return Discord[key]?.DeepClone();
    }

    /// <summary>A vote site's settings that only staff and the site's callback use, with its secret.</summary>
    private static readonly Dictionary<string, JsonObject> SiteExtras = new();

    private sealed class Referral
    {
        public Guid AccountId, ReferrerId;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? ApprovedAt;
        public string ReviewReason;
    }

    private static readonly List<Referral> Referrals = new();
    private static JsonObject _referralSettings = new() { ["enabled"] = false, ["hours"] = 10, ["maxPerReferrer"] = 0, ["forNew"] = new JsonObject { ["cash"] = 0 }, ["forReferrer"] = new JsonObject { ["cash"] = 0 } };

    private static string Camel(string key) => char.ToLowerInvariant(key[0]) + key.Substring(1);

    private static JsonObject Extra(string key)
        => SiteExtras.TryGetValue(key, out var x) ? x : SiteExtras[key] = new JsonObject { ["secret"] = Guid.NewGuid().ToString("N") };

    private static string Callback(HttpContext ctx, string key)
        => $"{ctx.Request.Scheme}://{ctx.Request.Host}/vote/callback/{key}/{(string)Extra(key)["secret"]}{(string)Extra(key)["callbackSuffix"]}";

    /// <summary>Writes a save's fields: what players see onto the site, the rest beside it.</summary>
    private static void Apply(CommunityRoutes.VoteSite s, JsonObject b)
    {
        foreach (var (k, v) in b)
            switch (k)
            {
                case "displayName": s.Name = (string)v; break;
                case "enabled": s.Enabled = (bool)v; break;
                case "voteUrl": s.VoteUrl = (string)v; break;
                case "tokenParam": s.TokenParam = string.IsNullOrWhiteSpace((string)v) ? s.TokenParam : (string)v; break;
                case "cooldownHours": s.CooldownHours = (int)v; break;
                case "rewardCash": s.RewardCash = (int)v; break;
                case "rewardItemKey": s.RewardItemKey = (long)v; break;
                case "rewardItemCount": s.RewardItemCount = (long)v; break;
                default: Extra(s.Key)[k] = v?.DeepClone(); break;
            }
    }

    private static JsonObject SiteView(HttpContext ctx, CommunityRoutes.VoteSite s)
    {
        var v = (JsonObject)Extra(s.Key).DeepClone();
        v.Remove("secret");
        var problems = new JsonArray();
        if (string.IsNullOrWhiteSpace(s.VoteUrl)) problems.Add("No vote URL.");
        if (s.RewardCash <= 0 && s.RewardItemKey <= 0) problems.Add("No reward.");
        (v["key"], v["name"], v["enabled"], v["voteUrl"], v["tokenParam"]) = (s.Key, s.Name, s.Enabled, s.VoteUrl, s.TokenParam);
        (v["cooldownHours"], v["rewardCash"], v["rewardItemKey"], v["rewardItemCount"]) = (s.CooldownHours, s.RewardCash, s.RewardItemKey, s.RewardItemCount);
        v["callbackUrl"] = Callback(ctx, s.Key);
        v["problems"] = problems;
        v["live"] = s.Enabled && problems.Count == 0;
        return v;
    }

    private static string Status(Referral r) => r.ReviewReason != null && r.ApprovedAt == null ? "review" : "counting";

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/discord/settings", () =>
        {
            lock (Store.Gate)
            {
                var s = (JsonObject)Discord.DeepClone();
                s["requireLink"] = RequireLink;
                // The stand-in links accounts itself (/account/discord/start), so linking is always set up.
                s["linkingConfigured"] = true;
                s["linkedAccounts"] = Store.Accounts.Values.Count(a => a.DiscordLinked);
                s["unlinkedPlayers"] = Store.Accounts.Values.Count(a => !a.DiscordLinked && a.Privilege == 0);
                return Results.Json(s);
            }
        }).Need("discord.settings");

        app.MapPost("/admin/discord/settings", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            if (DiscordIds.FirstOrDefault(k => b.Str(k) is { Length: > 0 } v && !v.All(char.IsDigit)) is { } bad)
                return Store.Fail(bad + " must be a Discord ID (digits only).");
            lock (Store.Gate)
                foreach (var kv in b) Discord[Camel(kv.Key)] = kv.Value?.DeepClone();
            AuditRoutes.Add(Store.Caller(ctx), "DiscordSettings", null, "guild=" + b.Str("guildId"));
            return Store.Ok("Saved.");
        }).Need("discord.settings");

        app.MapGet("/admin/discord/check", () =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    checks = new[] { ("guildId", "Server (guild) ID"), ("memberRoleId", "Member role") }.Select(k => string.IsNullOrEmpty((string)Discord[k.Item1])
                        ? new { state = "fail", text = k.Item2 + " isn't set." }
                        : new { state = "ok", text = k.Item2 + " is " + (string)Discord[k.Item1] + "." }).Append(new { state = "warning", text = "No bot is connected here, so membership and roles can't be read." }).ToList(),
                    linked = Store.Accounts.Values.Count(a => a.DiscordLinked),
                });
        }).Need("discord.settings");

        app.MapPost("/admin/discord/require-link", async (HttpContext ctx) =>
        {
            RequireLink = (bool?)(await Store.BodyAsync(ctx))["Enabled"] == true;
            AuditRoutes.Add(Store.Caller(ctx), "DiscordRequireLink", null, RequireLink.ToString());
            return Store.Ok(RequireLink ? "Players must link Discord to play." : "Linking Discord is optional.");
        }).Need("discord.settings");

        app.MapGet("/admin/vote/sites", (HttpContext ctx) =>
        {
            lock (Store.Gate) return Results.Json(CommunityRoutes.VoteSites.Select(s => SiteView(ctx, s)).OrderBy(v => (int?)v["sortOrder"] ?? 0).ToList());
        }).Need("votes.referrals");

        app.MapPost("/admin/vote/sites/{key}", async (HttpContext ctx, string key, string create) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                var site = CommunityRoutes.VoteSites.FirstOrDefault(s => s.Key == key);
                if (create == "true")
                {
                    if (string.IsNullOrEmpty(key) || !key.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c))) return Store.Fail("A site id is lowercase letters and digits.");
                    if (site != null) return Store.Fail("There is already a site " + key + ".");
                    CommunityRoutes.VoteSites.Add(site = new CommunityRoutes.VoteSite { Key = key, Enabled = false });
                }
                if (site == null) return Store.Fail("No site " + key + ".");
                Apply(site, b);
            }
            AuditRoutes.Add(Store.Caller(ctx), "VoteSite", null, key);
            return Store.Ok("Saved " + key + ".");
        }).Need("votes.referrals");

        app.MapPost("/admin/vote/sites/{key}/rotate-key", (HttpContext ctx, string key) =>
        {
            lock (Store.Gate)
            {
                if (!CommunityRoutes.VoteSites.Any(s => s.Key == key)) return Results.Json(new { success = false, message = "No site " + key + "." });
                Extra(key)["secret"] = Guid.NewGuid().ToString("N");
            }
            AuditRoutes.Add(Store.Caller(ctx), "VoteSiteRotate", null, key);
            return Results.Json(new { success = true, message = "New callback URL made; paste it into the site.", callbackUrl = Callback(ctx, key) });
        }).Need("votes.referrals");

        app.MapGet("/admin/vote/log", (string site, int? limit) =>
        {
            lock (Store.Gate) return Results.Json(CommunityRoutes.VoteLog.AsEnumerable().Reverse().Where(r => string.IsNullOrEmpty(site) || r.Site == site).Take(limit ?? 200).ToList());
        }).Need("votes.referrals");

        app.MapGet("/account/referral", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                object Link(Referral r, Account who) => new { name = who?.Nickname, setAt = r.CreatedAt, source = "account", playedMinutes = 0, status = Status(r) };
                var mine = Referrals.FirstOrDefault(r => r.AccountId == a.AccountId);
                bool on = (bool?)_referralSettings["enabled"] == true;
                return Results.Json(new
                {
                    enabled = on, hours = (int?)_referralSettings["hours"] ?? 10, myFamily = a.GameLinked ? a.Nickname : null,
                    canSet = on && mine == null,
                    invitedBy = mine == null ? null : Link(mine, Store.FindById(mine.ReferrerId)),
                    invited = Referrals.Where(r => r.ReferrerId == a.AccountId).Select(r => Link(r, Store.FindById(r.AccountId))).ToList(),
                    rewardForInvited = _referralSettings["forNew"]?.DeepClone(), rewardForReferrer = _referralSettings["forReferrer"]?.DeepClone(),
                });
            }
        });

        app.MapPost("/account/referral", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var by = AdminUserRoutes.Resolve((await Store.BodyAsync(ctx)).Str("Referrer"));
            IResult No(string why) => Results.Json(new { success = false, message = why });
            if ((bool?)_referralSettings["enabled"] != true) return No("Referrals are off.");
            if (by == null || by == a) return No("No other player by that name.");
            var r = new Referral { AccountId = a.AccountId, ReferrerId = by.AccountId };
            var (ip, mac, hwid) = SupportRoutes.LastDevice(a);
            var (ip2, mac2, hwid2) = SupportRoutes.LastDevice(by);
            if (SupportRoutes.SameMachine(a, by) || (!string.IsNullOrEmpty(mac) && mac == mac2) || (ip != null && ip == ip2))
                r.ReviewReason = "Both accounts signed in from the same machine or address.";
            lock (Store.Gate)
            {
                if (Referrals.Any(x => x.AccountId == a.AccountId)) return No("You already named who referred you.");
                Referrals.Add(r);
            }
            return Results.Json(new { success = true, message = r.ReviewReason == null ? "Saved." : "Saved; staff will check it first.", review = r.ReviewReason != null });
        });

        app.MapGet("/admin/referrals", () =>
        {
            lock (Store.Gate)
            {
                var rows = Referrals.Select(r => (r, a: Store.FindById(r.AccountId), by: Store.FindById(r.ReferrerId))).Where(x => x.a != null && x.by != null).Select(x => new
                {
                    accountId = x.a.AccountId, login = x.a.UserId, family = x.a.Nickname, referrerId = x.by.AccountId, referrerLogin = x.by.UserId, referrerFamily = x.by.Nickname,
                    createdAt = x.r.CreatedAt, source = "account", playedMinutes = 0, reviewReason = x.r.ReviewReason, approvedAt = x.r.ApprovedAt, status = Status(x.r),
                }).ToList();
                return Results.Json(new
                {
                    settings = _referralSettings.DeepClone(), rows,
                    counts = new { total = rows.Count, counting = rows.Count(r => r.status == "counting"), review = rows.Count(r => r.status == "review"), due = 0, rewarded = 0 },
                });
            }
        }).Need("votes.referrals");

        app.MapPost("/admin/referrals/settings", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            if (((int?)b["Hours"] ?? 0) < 1 || ((int?)b["MaxPerReferrer"] ?? 0) < 0) return Store.Fail("Hours is 1 or more, and the limit 0 (none) or more.");
            var s = new JsonObject();
            foreach (var kv in b) s[Camel(kv.Key)] = kv.Value?.DeepClone();
            lock (Store.Gate) _referralSettings = s;
            AuditRoutes.Add(Store.Caller(ctx), "ReferralSettings", null, s.ToJsonString());
            return Store.Ok("Saved.");
        }).Need("votes.referrals");

        app.MapPost("/admin/referrals/{id:guid}/{verdict}", (HttpContext ctx, Guid id, string verdict) =>
        {
            lock (Store.Gate)
            {
                var r = Referrals.FirstOrDefault(x => x.AccountId == id);
                if (r == null || verdict is not ("approve" or "remove")) return Store.Fail("No such referral.");
                if (verdict == "approve" && Status(r) != "review") return Store.Fail("That referral isn't held.");
                if (verdict == "approve") r.ApprovedAt = DateTime.UtcNow; else Referrals.Remove(r);
            }
            AuditRoutes.Add(Store.Caller(ctx), verdict == "approve" ? "ReferralApprove" : "ReferralRemove", Store.FindById(id)?.UserId, null);
            return Store.Ok(verdict == "approve" ? "Approved." : "Removed.");
        }).Need("votes.referrals");
    }
}
