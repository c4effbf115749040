using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// Community settings: the Discord bot's settings (no bot runs here, so the check only reads
/// what is set), vote sites with their secret callback URLs, and referrals. A player names who
/// referred them at /account/referral; when the two accounts share a device or an address the
/// referral is held for staff to approve.
/// </summary>
public static class CommunityRoutes
{
    private static readonly string[] DiscordIds = { "guildId", "memberRoleId", "wallOfShameChannelId", "killFeedChannelId", "worldChatChannelId", "staffChatChannelId", "leaderboardChannelId", "statusChannelId", "antiCheatChannelId" };
    private static readonly JsonObject Discord = new();
    private static bool _requireLink;

    private static readonly Dictionary<string, JsonObject> Sites = new();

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

    private static string Callback(HttpContext ctx, JsonObject site)
        => $"{ctx.Request.Scheme}://{ctx.Request.Host}/vote/callback/{(string)site["key"]}/{(string)site["secret"]}{(string)site["callbackSuffix"]}";

    private static JsonObject SiteView(HttpContext ctx, JsonObject site)
    {
        var v = (JsonObject)site.DeepClone();
        v.Remove("secret");
        var problems = new JsonArray();
        if (string.IsNullOrWhiteSpace((string)site["voteUrl"])) problems.Add("No vote URL.");
        if (((int?)site["rewardCash"] ?? 0) <= 0 && ((long?)site["rewardItemKey"] ?? 0) <= 0) problems.Add("No reward.");
        v["callbackUrl"] = Callback(ctx, site);
        v["problems"] = problems;
        v["live"] = (bool?)site["enabled"] == true && problems.Count == 0;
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
                s["requireLink"] = _requireLink;
                s["linkingConfigured"] = false;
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
                        ? new { state = "failure", text = k.Item2 + " isn't set." }
                        : new { state = "ok", text = k.Item2 + " is " + (string)Discord[k.Item1] + "." }).Append(new { state = "warning", text = "No bot is connected here, so membership and roles can't be read." }).ToList(),
                    linked = Store.Accounts.Values.Count(a => a.DiscordLinked),
                });
        }).Need("discord.settings");

        app.MapPost("/admin/discord/require-link", async (HttpContext ctx) =>
        {
            _requireLink = (bool?)(await Store.BodyAsync(ctx))["Enabled"] == true;
            AuditRoutes.Add(Store.Caller(ctx), "DiscordRequireLink", null, _requireLink.ToString());
            return Store.Ok(_requireLink ? "Players must link Discord to play." : "Linking Discord is optional.");
        }).Need("discord.settings");

        app.MapGet("/admin/vote/sites", (HttpContext ctx) =>
        {
            lock (Store.Gate) return Results.Json(Sites.Values.OrderBy(s => (int?)s["sortOrder"] ?? 0).Select(s => SiteView(ctx, s)).ToList());
        }).Need("votes.referrals");

        app.MapPost("/admin/vote/sites/{key}", async (HttpContext ctx, string key, string create) =>
        {
            var b = await Store.BodyAsync(ctx);
            lock (Store.Gate)
            {
                if (create == "true")
                {
                    if (string.IsNullOrEmpty(key) || !key.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c))) return Store.Fail("A site id is lowercase letters and digits.");
                    if (Sites.ContainsKey(key)) return Store.Fail("There is already a site " + key + ".");
                    Sites[key] = new JsonObject { ["key"] = key, ["enabled"] = false, ["secret"] = Guid.NewGuid().ToString("N") };
                }
                if (!Sites.TryGetValue(key, out var site)) return Store.Fail("No site " + key + ".");
                foreach (var kv in b) site[kv.Key == "displayName" ? "name" : Camel(kv.Key)] = kv.Value?.DeepClone();
            }
            AuditRoutes.Add(Store.Caller(ctx), "VoteSite", null, key);
            return Store.Ok("Saved " + key + ".");
        }).Need("votes.referrals");

        app.MapPost("/admin/vote/sites/{key}/rotate-key", (HttpContext ctx, string key) =>
        {
            JsonObject site;
            lock (Store.Gate)
            {
                if (!Sites.TryGetValue(key, out site)) return Results.Json(new { success = false, message = "No site " + key + "." });
                site["secret"] = Guid.NewGuid().ToString("N");
            }
            AuditRoutes.Add(Store.Caller(ctx), "VoteSiteRotate", null, key);
            return Results.Json(new { success = true, message = "New callback URL made; paste it into the site.", callbackUrl = Callback(ctx, site) });
        }).Need("votes.referrals");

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
