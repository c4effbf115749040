// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// What launchers report and staff review: the device each sign-in came from (an HWID other than
/// the last one is an HWID change), the alt accounts those devices tie together, launcher issues
/// and crash reports, and anti-cheat detections (promoting one bans the account for good). Staff
/// mark them seen, dismiss or promote them.
/// </summary>
public static class SupportRoutes
{
    private sealed record Device(string Ip, string Mac, string Hwid, string[] Hardware, DateTime At);

    private sealed class Change
    {
        public long Id;
        public Guid AccountId;
        public string Kind, FromHwid, ToHwid, FromIp, ToIp;
        public DateTime At;
        public bool Seen, HwRead;
        public List<string> SharedHw;
    }

    private sealed class Issue
    {
        public long Id;
        public Guid? AccountId;
        public string UserId, Kind, Code, Detail, Version, Ip;
        public int HitCount = 1;
        public DateTime CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow;
        public bool Seen;
    }

    private sealed class Crash
    {
        public long Id;
        public Guid? AccountId;
        public string UserId, Version, OsVersion, Source, ExceptionType, Message, StackTrace;
        public DateTime OccurredAt = DateTime.UtcNow;
        public bool Seen;
    }

    private sealed class Detection
    {
        public long Id;
        public Guid? AccountId;
        public string UserId, Value, Ip, Status = "pending";
        public int Kind, HitCount = 1;
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    private static readonly Dictionary<Guid, List<Device>> Devices = new();
    private static readonly List<Change> Changes = new();
    private static readonly List<Issue> Issues = new();
    private static readonly List<Crash> Crashes = new();
    private static readonly List<Detection> Detections = new();

    /// <summary>The fingerprint's parts that name hardware; unlike the HWID they outlast a new Windows.</summary>
    private static readonly string[] Serials = { "uuid", "board", "bios", "disk", "mac" };
    /// <summary>An address or adapter shared by this many accounts is a VPN or a café, not a tie: the alt groups leave it out.</summary>
    private const int Crowd = 8;

    public static string Ip(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString();

    /// <summary>The hardware serials of a launcher's fingerprint ([{k, v}]), as "kind:hash".</summary>
    private static string[] Hardware(string fingerprint)
        => JsonNode.Parse(string.IsNullOrEmpty(fingerprint) ? "[]" : fingerprint).AsArray()
            .Where(c => Serials.Contains((string)c["k"])).Select(c => (string)c["k"] + ":" + (string)c["v"]).ToArray();

    /// <summary>
    /// Called at each sign-in: keeps the device, and an HWID other than the last is a change: back
    /// to an earlier one, the same PC under a new Windows (hardware in common with the last), or a new PC.
    /// </summary>
    public static void SignedIn(Account a, JsonObject body, HttpContext ctx)
    {
        var d = new Device(Ip(ctx), body.Str("Mac"), body.Str("Hwid"), Hardware(body.Str("Fingerprint")), DateTime.UtcNow);
        lock (Store.Gate)
        {
            if (!Devices.TryGetValue(a.AccountId, out var seen)) Devices[a.AccountId] = seen = new();
            var last = seen.LastOrDefault();
            if (last != null && !string.IsNullOrEmpty(d.Hwid) && d.Hwid != last.Hwid)
            {
                var shared = d.Hardware.Intersect(last.Hardware).Select(h => h.Split(':')[0]).Distinct().ToList();
                Changes.Add(new Change
                {
                    Id = Changes.Count + 1, AccountId = a.AccountId, Kind = seen.Any(x => x.Hwid == d.Hwid) ? "back" : shared.Count > 0 ? "samepc" : "newpc",
                    FromHwid = last.Hwid, ToHwid = d.Hwid, FromIp = last.Ip, ToIp = d.Ip, At = d.At, SharedHw = shared, HwRead = d.Hardware.Length > 0,
                });
            }
            seen.Add(d);
        }
    }

    /// <summary>What identifies a sign-in's device, by the alt finder's kinds: address, adapter, Windows install (HWID) and hardware.</summary>
    private static IEnumerable<(string Kind, string Value)> Ids(Device d)
        => new[] { ("ip", d.Ip), ("mac", d.Mac), ("hwid", d.Hwid) }.Concat(d.Hardware.Select(h => ("hardware", h))).Where(x => !string.IsNullOrEmpty(x.Item2));

    /// <summary>Every identifier the account has signed in with.</summary>
    public static HashSet<(string Kind, string Value)> IdsOf(Account a)
    {
        lock (Store.Gate) return Devices.TryGetValue(a.AccountId, out var l) ? l.SelectMany(Ids).ToHashSet() : new();
    }

    /// <summary>The accounts that have signed in with the identifier.</summary>
    public static List<Account> Having(string kind, string value)
    {
        lock (Store.Gate) return Devices.Where(kv => kv.Value.SelectMany(Ids).Contains((kind, value))).Select(kv => Store.FindById(kv.Key)).ToList();
    }

    /// <summary>The other accounts that share an identifier with the account, with what they share.</summary>
    private static List<(Account Other, List<(string Kind, string Value)> Ids)> Matches(Account a)
    {
        var mine = IdsOf(a);
        lock (Store.Gate)
            return Devices.Keys.Where(k => k != a.AccountId).Select(Store.FindById).Select(o => (o, IdsOf(o).Where(mine.Contains).ToList())).Where(x => x.Item2.Count > 0).ToList();
    }

    private static bool Banned(Account a) => AdminUserRoutes.LoginRefusal(a) != null;

    /// <summary>The other accounts that signed in on the Windows install, as the alt views name them.</summary>
    private static List<object> Others(string hwid, Account a)
        => Having("hwid", hwid).Where(o => o != a).Select(o => (object)new { accountId = o.AccountId, login = o.UserId, family = o.Nickname, banned = Banned(o) }).ToList();

    private static object ChangeJson(Change c)
    {
        var a = Store.FindById(c.AccountId);
        return new
        {
            id = c.Id, accountId = c.AccountId, login = a.UserId, family = a.Nickname, accountCreatedAt = a.CreatedUtc,
            banned = Banned(a), isAdmin = a.Privilege >= 5, kind = c.Kind, source = "login", at = c.At, lastAt = c.At, hits = 1,
            fromHwid = c.FromHwid, toHwid = c.ToHwid, fromIp = c.FromIp, toIp = c.ToIp, seen = c.Seen, sharedHw = c.SharedHw, hwRead = c.HwRead,
            alsoOnNew = Others(c.ToHwid, a), alsoOnOld = Others(c.FromHwid, a),
            around = a.SecurityChanges.Where(x => x.At >= c.At.AddDays(-1) && x.At <= c.At.AddDays(3)).Select(x => new { what = x.What, at = x.At }).ToList(),
        };
    }

    /// <summary>An account as the alt views show it; shares names the kinds it matched on.</summary>
    private static object AltJson(Account a, IEnumerable<string> shares)
    {
        var (discordId, discordHandle) = AccountRoutes.DiscordOf(a);
        return new
        {
            accountId = a.AccountId, login = a.UserId, family = a.Nickname, createdAt = a.CreatedUtc, lastLoginAt = LastLogin(a), banned = Banned(a), banReason = AdminUserRoutes.BanReason(a),
            isAdmin = a.Privilege >= 5, discordId, discordHandle, launcherOnline = Store.Online(a), inGameServerNo = GameRoutes.Playing(a)?.LastServerNo, shares = shares.ToList(),
        };
    }

    public static DateTime? LastLogin(Account a)
    {
        lock (Store.Gate) return Devices.TryGetValue(a.AccountId, out var l) ? l.Last().At : null;
    }

    public static (string ip, string mac, string hwid) LastDevice(Account a)
    {
        lock (Store.Gate) return Devices.TryGetValue(a.AccountId, out var l) ? (l.Last().Ip, l.Last().Mac, l.Last().Hwid) : (null, null, null);
    }

    /// <summary>Whether two accounts have signed in from one machine (the same HWID).</summary>
    public static bool SameMachine(Account a, Account b)
    {
        lock (Store.Gate)
            return Devices.TryGetValue(a.AccountId, out var x) && Devices.TryGetValue(b.AccountId, out var y)
                && x.Any(d => !string.IsNullOrEmpty(d.Hwid) && y.Any(e => e.Hwid == d.Hwid));
    }

    private static bool Flag(string v) => v == "true";

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/alts/changes", (string unseenOnly, string samePc, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    ready = true, unseen = Changes.Count(c => !c.Seen),
                    rows = Changes.AsEnumerable().Reverse().Where(c => !(Flag(unseenOnly) && c.Seen) && !(Flag(samePc) && c.Kind != "samepc")).Take(limit ?? 300).Select(ChangeJson).ToList(),
                });
        }).Need("players.identity");

        app.MapGet("/admin/users/{id:guid}/alts", (Guid id) => Store.FindById(id) is { } a
            ? Results.Json(Matches(a).SelectMany(m => m.Ids.Where(x => x.Kind != "hardware").Select(x => new { accountId = m.Other.AccountId, userId = m.Other.UserId, matchKind = x.Kind, matchValue = x.Value, createdAt = m.Other.CreatedUtc, lastLoginAt = LastLogin(m.Other) })).ToList())
            : Results.NotFound()).Need("players.identity");

        app.MapGet("/admin/alts/account/{id:guid}", (Guid id) =>
        {
            var a = Store.FindById(id);
            if (a == null) return Results.NotFound();
            lock (Store.Gate)
            {
                var mine = Devices.GetValueOrDefault(id) ?? new();
                return Results.Json(new
                {
                    ready = true,
                    machines = mine.Where(d => !string.IsNullOrEmpty(d.Hwid)).GroupBy(d => d.Hwid).Select(g => new
                    {
                        hwid = g.Key, current = g.Key == mine.Last().Hwid, firstSeen = g.First().At, lastSeen = g.Last().At, ips = g.Select(d => d.Ip).Distinct().ToList(),
                        alsoUsedBy = Others(g.Key, a),
                    }).ToList(),
                    changes = Changes.Where(c => c.AccountId == id).Reverse().Select(ChangeJson).ToList(),
                    alts = Matches(a).Select(m => new { account = AltJson(m.Other, m.Ids.Select(x => x.Kind).Distinct()), matches = m.Ids.Select(x => new { kind = x.Kind, value = x.Value }).ToList() }).ToList(),
                });
            }
        }).Need("players.identity");

        // Accounts tied by a shared identifier of the kinds asked for, however indirectly, are one group.
        app.MapGet("/admin/alts", (string by, string staff) =>
        {
            var kinds = (by ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            lock (Store.Gate)
            {
                var ties = Devices.Keys.Select(Store.FindById).Where(a => Flag(staff) || a.Privilege == 0)
                    .SelectMany(a => IdsOf(a).Where(x => kinds.Contains(x.Kind)).Select(x => (x, a))).GroupBy(p => p.x, p => p.a).Where(t => t.Count() > 1).ToList();
                var crowded = ties.Where(t => t.Key.Kind is "ip" or "mac" && t.Count() >= Crowd).ToList();
                var groups = new List<(HashSet<Account> Accounts, List<IGrouping<(string Kind, string Value), Account>> Links)>();
                foreach (var tie in ties.Except(crowded))
                {
                    var hit = groups.Where(g => g.Accounts.Overlaps(tie)).ToList();
                    groups.RemoveAll(hit.Contains);
                    groups.Add((hit.SelectMany(g => g.Accounts).Concat(tie).ToHashSet(), hit.SelectMany(g => g.Links).Append(tie).ToList()));
                }
                return Results.Json(new
                {
                    by = kinds, staff = Flag(staff), leftOut = crowded.GroupBy(t => t.Key.Kind).ToDictionary(k => k.Key, k => k.Count()),
                    groups = groups.Select(g => new
                    {
                        lastLoginAt = g.Accounts.Max(LastLogin),
                        accounts = g.Accounts.Select(a => AltJson(a, g.Links.Where(l => l.Contains(a)).Select(l => l.Key.Kind).Distinct())).ToList(),
                        links = g.Links.Select(l => new
                        {
                            kind = l.Key.Kind, value = l.Key.Value, accounts = l.Select(a => a.AccountId).ToList(),
                            current = l.Where(a => Ids(Devices[a.AccountId].Last()).Contains(l.Key)).Select(a => a.AccountId).ToList(),
                        }).ToList(),
                    }).OrderByDescending(g => g.lastLoginAt).ToList(),
                });
            }
        }).Need("players.identity");

        app.MapGet("/admin/alts/changes/count", () => { lock (Store.Gate) return Results.Json(new { ready = true, unseen = Changes.Count(c => !c.Seen) }); }).Need("players.identity");

        app.MapPost("/admin/alts/changes/seen", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var ids = b["Ids"]?.AsArray().Select(n => (long)n).ToHashSet();
            int n;
            lock (Store.Gate)
            {
                var hit = Changes.Where(c => !c.Seen && ((bool?)b["All"] == true || ids?.Contains(c.Id) == true)).ToList();
                hit.ForEach(c => c.Seen = true);
                n = hit.Count;
            }
            return Store.Ok(n + " marked as seen.");
        }).Need("players.identity");

        app.MapPost("/launcher/issue", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.Caller(ctx);
            string user = a?.UserId ?? b.Str("UserId"), kind = b.Str("Kind"), code = b.Str("Code");
            lock (Store.Gate)
            {
                var same = Issues.FirstOrDefault(i => i.UserId == user && i.Kind == kind && i.Code == code);
                if (same != null) { same.HitCount++; same.LastSeen = DateTime.UtcNow; same.Detail = b.Str("Detail"); same.Seen = false; }
                else Issues.Add(new Issue { Id = Issues.Count + 1, AccountId = a?.AccountId, UserId = user, Kind = kind, Code = code, Detail = b.Str("Detail"), Version = b.Str("Version"), Ip = Ip(ctx) });
            }
            return Results.Json(new { success = true });
        });

        app.MapPost("/launcher/crash-report", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.Caller(ctx);
            lock (Store.Gate)
                Crashes.Add(new Crash
                {
                    Id = Crashes.Count + 1, AccountId = a?.AccountId, UserId = a?.UserId ?? b.Str("UserId"), Version = b.Str("Version"), OsVersion = b.Str("OsVersion"),
                    Source = b.Str("Source"), ExceptionType = b.Str("ExceptionType"), Message = b.Str("Message"), StackTrace = b.Str("StackTrace"),
                });
            return Results.Json(new { success = true });
        });

        app.MapGet("/admin/launch-issues", (string unseenOnly, Guid? accountId, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(Issues.Where(i => !(Flag(unseenOnly) && i.Seen) && (accountId == null || i.AccountId == accountId)).OrderByDescending(i => i.LastSeen).Take(limit ?? 200)
                    .Select(i => new { id = i.Id, accountId = i.AccountId, userId = i.UserId, source = "launcher", kind = i.Kind, code = i.Code, label = i.Kind, detail = i.Detail, version = i.Version, ip = i.Ip, hitCount = i.HitCount, createdAt = i.CreatedAt, lastSeen = i.LastSeen, seen = i.Seen }).ToList());
        }).Need("support.issues");

        app.MapGet("/admin/launch-issues/crashes", (string unseenOnly, Guid? accountId, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(Crashes.Where(c => !(Flag(unseenOnly) && c.Seen) && (accountId == null || c.AccountId == accountId)).OrderByDescending(c => c.OccurredAt).Take(limit ?? 100)
                    .Select(c => new { id = c.Id, occurredAt = c.OccurredAt, accountId = c.AccountId, userId = c.UserId, version = c.Version, osVersion = c.OsVersion, source = c.Source, exceptionType = c.ExceptionType, message = c.Message, stackTrace = c.StackTrace, seen = c.Seen }).ToList());
        }).Need("support.issues");

        app.MapGet("/admin/launch-issues/counts", () => { lock (Store.Gate) return Results.Json(new { issues = Issues.Count(i => !i.Seen), crashes = Crashes.Count(c => !c.Seen) }); }).Need("support.issues");

        app.MapPost("/admin/launch-issues/mark-seen", () =>
        {
            lock (Store.Gate) { Issues.ForEach(i => i.Seen = true); Crashes.ForEach(c => c.Seen = true); }
            return Store.Ok("Marked as seen.");
        }).Need("support.issues");

        app.MapPost("/api/anticheat/report", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.Caller(ctx);
            lock (Store.Gate)
                foreach (var r in b["Reports"]?.AsArray() ?? new JsonArray())
                {
                    int kind = (int?)r["Kind"] ?? 0;
                    string value = (string)r["Value"];
                    var same = Detections.FirstOrDefault(d => d.AccountId == a?.AccountId && d.Kind == kind && d.Value == value && d.Status == "pending");
                    if (same != null) same.HitCount++;
                    else Detections.Add(new Detection { Id = Detections.Count + 1, AccountId = a?.AccountId, UserId = a?.UserId, Kind = kind, Value = value, Ip = Ip(ctx) });
                }
            return Results.Json(new { success = true });
        });

        app.MapGet("/api/anticheat/admin/detections", (string filter, string user, Guid? accountId, int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(new
                {
                    pending = Detections.Count(d => d.Status == "pending"),
                    rows = Detections.AsEnumerable().Reverse()
                        .Where(d => (filter is null or "all" || d.Status == filter) && (accountId == null || d.AccountId == accountId)
                            && (string.IsNullOrWhiteSpace(user) || d.UserId?.Contains(user.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                        .Take(limit ?? 200)
                        .Select(d => new { id = d.Id, createdAt = d.CreatedAt, userId = d.UserId, accountId = d.AccountId, kind = d.Kind, kindLabel = "Kind " + d.Kind, value = d.Value, ip = d.Ip, status = d.Status, hitCount = d.HitCount }).ToList(),
                });
        }).Need("anticheat.view");

        app.MapGet("/api/anticheat/admin/count", () => { lock (Store.Gate) return Results.Json(new { pending = Detections.Count(d => d.Status == "pending") }); }).Need("anticheat.view");

        app.MapPost("/api/anticheat/admin/detections/{id:long}/{verdict}", (HttpContext ctx, long id, string verdict) =>
        {
            Detection d;
            lock (Store.Gate) d = Detections.FirstOrDefault(x => x.Id == id && x.Status == "pending");
            if (d == null || verdict is not ("dismiss" or "promote")) return Results.NotFound();
            d.Status = verdict == "dismiss" ? "dismissed" : "banned";
            var me = Store.Caller(ctx);
            if (verdict == "promote" && d.AccountId is Guid acct && Store.FindById(acct) is { } a)
                AdminUserRoutes.Ban(me, a, null, "Anti-cheat detection #" + d.Id);
            AuditRoutes.Add(me, verdict == "dismiss" ? "AntiCheatDismiss" : "AntiCheatPromote", d.UserId, "detection=" + d.Id);
            return Results.Json(new { success = true });
        }).Need("anticheat.view");
    }
}
