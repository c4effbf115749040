// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// Top-up packages, vote sites and their outcomes, leaderboards, the boss schedule with each
/// account's alerts, and patch notes. Vote sites and patch notes are the admins' (the admin routes
/// write these lists); what the real server has from its config and no launcher call sets (the
/// packages, the boss timetable) starts here with a few entries. POST /_standin/vote/{site}/{userId}
/// plays a vote site confirming a player's vote, and POST /_standin/game/record what the game
/// records for the leaderboards.
/// </summary>
public static class CommunityRoutes
{
    public sealed record TopupPackage(int Id, string Name, int Cash, int CashBonus, decimal PriceUsd);

    public static readonly List<TopupPackage> Packages = new()
    {
        new(1, "Starter", 500, 0, 4.99m), new(2, "Adventurer", 1000, 100, 9.99m), new(3, "Hero", 2500, 400, 24.99m),
    };

    /// <summary>A vote site as an admin sets it up; the player's vote address carries their user id in TokenParam.</summary>
    public sealed class VoteSite
    {
        public string Key, Name, VoteUrl, TokenParam = "user";
        public bool Enabled = true;
        public int CooldownHours, RewardCash;
        public long RewardItemKey, RewardItemCount;
    }

    public static readonly List<VoteSite> VoteSites = new();

    /// <summary>One account's record on one site.</summary>
    private sealed class Vote { public DateTime? LastRewardAt, LastOutcomeAt; public string LastOutcome, LastOutcomeText; }
    private static readonly Dictionary<(Guid, string), Vote> Votes = new();

    /// <summary>Each vote a site confirmed, as the admin vote log shows it; Token is the user id the vote address carried, the item and delivery the reward item mailed.</summary>
    public sealed record VoteLogRow(Guid Id, DateTime CreatedAt, string Site, string Outcome, string Token, Guid AccountId, string UserId, string Family, string CallerIp, int CashAwarded, string Detail,
        long? ItemKey = null, long? ItemCount = null, Guid? DeliveryId = null);
    public static readonly List<VoteLogRow> VoteLog = new();

    /// <summary>One slot of the boss timetable; Weekday counts from Sunday (0), times are UTC.</summary>
    public sealed record BossSlot(int EventNo, string EventName, int BossCharacterKey, byte Weekday, byte StartHour, byte StartMinute, int DurationMinutes);

    public static readonly List<BossSlot> BossSchedule = new()
    {
        new(1, "Northern Ridge", 23001, 1, 19, 0, 30), new(2, "Northern Ridge", 23001, 4, 19, 0, 30),
        new(3, "Sunken Temple", 23002, 2, 21, 30, 45), new(4, "Ashen Field", 23003, 6, 15, 0, 60),
    };

    /// <summary>The timetable's bosses by name, which only the game's client holds (FileRoutes writes them into its loc file).</summary>
    public static readonly Dictionary<int, string> BossNames = new() { [23001] = "Ridge Warden", [23002] = "Drowned Oracle", [23003] = "Ashen Colossus" };

    /// <summary>Per account: boss key → (lead minutes, subscribed at).</summary>
    private static readonly Dictionary<Guid, Dictionary<int, (int Lead, DateTime At)>> BossAlerts = new();

    public sealed class PatchNote
    {
        public Guid Id = Guid.NewGuid();
        public string Version, Title, Summary, Body, Tags;
        public DateTime PublishedAt;
        public bool IsPublished = true, Pinned;
    }

    public static readonly List<PatchNote> PatchNotes = new();

    /// <summary>What the game records and the leaderboards add up: a character's points in a category at a time.</summary>
    private sealed record GameRecord(string Family, string Character, int ClassType, string Guild, string Cat, long Value, DateTime At);

    private static readonly List<GameRecord> Records = new();

    private static DateTime NextSpawn(BossSlot s, DateTime now)
    {
        var at = now.Date.AddDays(((s.Weekday - (int)now.DayOfWeek) + 7) % 7).AddHours(s.StartHour).AddMinutes(s.StartMinute);
        return at <= now ? at.AddDays(7) : at;
    }

    private static DateTime PeriodStart(string period, DateTime now) => period switch
    {
        "today" => now.Date,
        "week" => now.AddDays(-7),
        "month" => now.AddDays(-30),
        _ => DateTime.MinValue,
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/topup/packages", (HttpContext ctx) => Store.Caller(ctx) == null ? Results.Unauthorized()
            : Results.Json(Packages.Select(p => new { id = p.Id, name = p.Name, cash = p.Cash, cashBonus = p.CashBonus, priceUsd = p.PriceUsd })));

        app.MapGet("/vote/sites", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var now = DateTime.UtcNow;
            lock (Store.Gate)
                return Results.Json(new
                {
                    success = true, canVote = true, message = (string)null,
                    sites = VoteSites.Where(s => s.Enabled).Select(s =>
                    {
                        Votes.TryGetValue((a.AccountId, s.Key), out var v);
                        var next = v?.LastRewardAt?.AddHours(s.CooldownHours);
                        return new
                        {
                            key = s.Key, name = s.Name, url = $"{s.VoteUrl}?{s.TokenParam}={Uri.EscapeDataString(a.UserId)}",
                            cooldownHours = s.CooldownHours, rewardCash = s.RewardCash, rewardItemKey = s.RewardItemKey, rewardItemCount = s.RewardItemCount,
                            lastRewardAt = v?.LastRewardAt, nextVoteAt = next, waitSeconds = next > now ? (int)(next.Value - now).TotalSeconds : 0,
                            lastOutcome = v?.LastOutcome, lastOutcomeAt = v?.LastOutcomeAt, lastOutcomeText = v?.LastOutcomeText,
                        };
                    }).ToList(),
                });
        });

        // The vote site's confirmation: a reward (cash, and the item to the game's mail) once per cooldown, anything sooner earns nothing.
        app.MapPost("/_standin/vote/{site}/{userId}", (HttpContext ctx, string site, string userId) =>
        {
            var a = Store.Find(userId);
            var s = VoteSites.FirstOrDefault(x => x.Key == site);
            if (a == null || s == null) return Results.NotFound();
            var now = DateTime.UtcNow;
            MailRoutes.Delivery item = null;
            lock (Store.Gate)
            {
                if (!Votes.TryGetValue((a.AccountId, s.Key), out var v)) Votes[(a.AccountId, s.Key)] = v = new Vote();
                if (v.LastRewardAt is DateTime last && now < last.AddHours(s.CooldownHours))
                    (v.LastOutcome, v.LastOutcomeText) = ("Cooldown", $"Your vote on {s.Name} came within {s.CooldownHours} h of the last one, so it earned nothing.");
                else
                {
                    CashRoutes.Add(a, s.RewardCash, "Vote", s.Name);
                    if (s.RewardItemKey > 0 && s.RewardItemCount > 0) item = MailRoutes.Deliver(a, s.RewardItemKey, 0, s.RewardItemCount, "Vote");
                    v.LastRewardAt = now;
                    (v.LastOutcome, v.LastOutcomeText) = ("Rewarded", $"Thanks for voting on {s.Name}: {s.RewardCash} cash added.");
                }
                v.LastOutcomeAt = now;
                VoteLog.Add(new(Guid.NewGuid(), now, s.Key, v.LastOutcome, userId, a.AccountId, a.UserId, a.Nickname, ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString(),
                    v.LastOutcome == "Rewarded" ? s.RewardCash : 0, v.LastOutcomeText, item?.GameItemId, item?.Quantity, item?.Id));
                return Results.Text(v.LastOutcome);
            }
        });

        app.MapPost("/_standin/game/record", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var at = b["At"] is { } when ? DateTime.Parse(when.ToString()).ToUniversalTime() : DateTime.UtcNow;
            lock (Records) Records.Add(new GameRecord(b.Str("Family"), b.Str("Character"), (int?)b["ClassType"] ?? 0, b.Str("Guild"), b.Str("Cat"), (long?)b["Value"] ?? 0, at));
            return Results.Ok();
        });

        app.MapGet("/leaderboard", (HttpContext ctx, string cat, string period, int? limit) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            var now = DateTime.UtcNow;
            var from = PeriodStart(period, now);
            List<((string Family, string Character, int ClassType, string Guild) Key, long Value)> ranked;
            var excluded = AdminUserRoutes.LeaderboardExcludedFamilies();
            lock (Records)
                ranked = Records.Where(r => r.Cat == cat && r.At >= from && !excluded.Contains(r.Family))
                    .GroupBy(r => (r.Family, r.Character, r.ClassType, r.Guild))
                    .Select(g => (g.Key, Value: g.Sum(r => r.Value)))
                    .OrderByDescending(x => x.Value).ToList();
            // A family is the game-linked account of that nickname; the caller's best row is its rank.
            bool Online(string family)
            {
                lock (Store.Gate) return Store.Accounts.Values.FirstOrDefault(a => a.GameLinked && string.Equals(a.Nickname, family, StringComparison.OrdinalIgnoreCase)) is { } a && Store.Online(a);
            }
            int mine = ranked.FindIndex(x => string.Equals(x.Key.Family, me.Nickname, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new
            {
                total = ranked.Count, updatedAt = now, warmingUp = false,
                myRank = mine < 0 ? null : new { rank = mine + 1, value = ranked[mine].Value, trend = 0, character = ranked[mine].Key.Character },
                rows = ranked.Take(limit ?? 20).Select((x, i) => new
                {
                    rank = i + 1, name = x.Key.Family, character = x.Key.Character, classType = x.Key.ClassType,
                    guild = x.Key.Guild, online = Online(x.Key.Family), value = x.Value, trend = 0,
                }).ToList(),
            });
        });

        app.MapGet("/boss/schedule", (HttpContext ctx) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var now = DateTime.UtcNow;
            return Results.Json(BossSchedule.Select(s => new
            {
                eventNo = s.EventNo, eventName = s.EventName, bossCharacterKey = s.BossCharacterKey, weekday = s.Weekday,
                startHour = s.StartHour, startMinute = s.StartMinute, durationMinutes = s.DurationMinutes, nextSpawnUtc = NextSpawn(s, now),
            }));
        });

        // The spawns due within the next hours, soonest first: what the launcher's boss alerts watch.
        app.MapGet("/boss/upcoming", (HttpContext ctx, int? hours, int? limit) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var now = DateTime.UtcNow;
            return Results.Json(BossSchedule.Select(s => (s, At: NextSpawn(s, now))).Where(x => x.At <= now.AddHours(hours ?? 72))
                .OrderBy(x => x.At).Take(limit ?? 50)
                .Select(x => new { bossCharacterKey = x.s.BossCharacterKey, eventName = x.s.EventName, nextSpawnUtc = x.At, durationMinutes = x.s.DurationMinutes }));
        });

        app.MapGet("/boss/alerts", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(BossAlerts.TryGetValue(a.AccountId, out var subs)
                    ? subs.Select(kv => new { bossCharacterKey = kv.Key, leadTimeMinutes = kv.Value.Lead, subscribedAt = kv.Value.At }).ToList()
                    : new());
        });

        app.MapPost("/boss/alerts", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (!int.TryParse(b.Str("BossCharacterKey"), out var key) || BossSchedule.All(s => s.BossCharacterKey != key))
                return Store.Fail("There is no such boss on the schedule.");
            if (!int.TryParse(b.Str("LeadMinutes"), out var lead) || lead <= 0) return Store.Fail("Pick how many minutes before the spawn to be told.");
            lock (Store.Gate)
            {
                if (!BossAlerts.TryGetValue(a.AccountId, out var subs)) BossAlerts[a.AccountId] = subs = new();
                subs[key] = (lead, subs.TryGetValue(key, out var old) ? old.At : DateTime.UtcNow);
            }
            return Store.Ok("Alert saved.");
        });

        app.MapDelete("/boss/alerts/{key:int}", (HttpContext ctx, int key) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                if (BossAlerts.TryGetValue(a.AccountId, out var subs)) subs.Remove(key);
            return Store.Ok("Alert removed.");
        });

        app.MapGet("/patchnotes", (HttpContext ctx, int? limit) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            lock (Store.Gate)
            {
                var notes = PatchNotes.Where(n => n.IsPublished).OrderByDescending(n => n.Pinned).ThenByDescending(n => n.PublishedAt).Take(limit ?? 20).ToList();
                return Results.Json(new
                {
                    source = "api",
                    lastUpdated = notes.Count == 0 ? null : notes.Max(n => n.PublishedAt).ToString("o"),
                    notes = notes.Select(n => new
                    {
                        id = n.Id.ToString(), version = n.Version, title = n.Title, date = n.PublishedAt.ToString("yyyy-MM-dd"),
                        tags = (n.Tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        summary = n.Summary, body = n.Body,
                    }),
                });
            }
        });
    }
}
