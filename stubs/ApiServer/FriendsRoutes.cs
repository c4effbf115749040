// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /social: friends, friend requests, direct messages with replies and the typing state, account
/// search, the DM GIF picker's search, and /account/player profiles. Online is the server's presence
/// (Store.Online): signed in, with the launcher calling in lately.
/// </summary>
public static class FriendsRoutes
{
    private sealed class Request { public long Id; public Account From, To; public string Status = "pending"; public DateTime CreatedAt = DateTime.UtcNow; }
    private sealed class Message { public long Id; public Account From, To; public string Body; public long? ReplyToId; public DateTime SentAt = DateTime.UtcNow; public DateTime? ReadAt; }

    private static readonly object Gate = new();
    private static readonly List<Request> Requests = new();
    /// <summary>Each friendship once, under both accounts' ids, with the time it began.</summary>
    private static readonly Dictionary<(Guid, Guid), DateTime> Friends = new();
    private static readonly List<Message> Messages = new();
    /// <summary>(typist, reader) → the typist's last ping.</summary>
    private static readonly Dictionary<(Guid, Guid), DateTime> Typing = new();
    private static long _nextId;
    private static readonly TimeSpan TypingFor = TimeSpan.FromSeconds(5);

    /// <summary>The few GIFs the stand-in's GIF search holds, on giphy.com, the host GifUrlPolicy lets chat show.</summary>
    private sealed record Gif(string Id, string Title, int Width, int Height);
    private static readonly Gif[] Gifs =
    {
        new("standin-gg", "Good game", 480, 270), new("standin-thumbs-up", "Thumbs up", 480, 480), new("standin-laugh", "Laughing so hard", 480, 360),
        new("standin-facepalm", "Facepalm", 480, 270), new("standin-victory", "Victory dance", 360, 480), new("standin-boss-down", "Boss down, good game", 480, 270),
    };

    private static (Guid, Guid) Pair(Guid a, Guid b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);
    private static bool AreFriends(Account a, Account b) => Friends.ContainsKey(Pair(a.AccountId, b.AccountId));
    private static bool Between(Message m, Account a, Account b)
        => (m.From == a && m.To == b) || (m.From == b && m.To == a);

    /// <summary>An account by user id or nickname, the handles the launcher sends.</summary>
    private static Account ByHandle(string handle) => AdminUserRoutes.Resolve(handle);

    private static object MessageJson(Message m, Account me)
    {
        var r = m.ReplyToId is long id ? Messages.FirstOrDefault(x => x.Id == id) : null;
        return new
        {
            id = m.Id, fromUserId = m.From.UserId, fromNickname = m.From.Nickname, toUserId = m.To.UserId, body = m.Body,
            sentAt = m.SentAt, readAt = m.ReadAt, fromMe = m.From == me, replyToId = r?.Id, replyToBody = r?.Body,
            replyToFromUserId = r?.From.UserId, replyToFromNickname = r?.From.Nickname, replyToFromMe = r?.From == me,
        };
    }

    /// <summary>The account's pending requests, incoming or outgoing; the live bundle carries the incoming ones.</summary>
    public static List<object> PendingRequests(Account me, string direction)
    {
        lock (Gate)
            return Requests.Where(r => r.Status == "pending" && (direction == "outgoing" ? r.From == me : r.To == me))
                .Select(r => (object)new
                {
                    id = r.Id, fromUserId = r.From.UserId, fromNickname = r.From.Nickname, toUserId = r.To.UserId,
                    toNickname = r.To.Nickname, status = r.Status, createdAt = r.CreatedAt,
                }).ToList();
    }

    /// <summary>Messages sent to the account and not read yet.</summary>
    public static int Unread(Account me)
    {
        lock (Gate) return Messages.Count(m => m.To == me && m.ReadAt == null);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/social/friends", (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            lock (Gate)
                return Results.Json(Friends.Where(f => f.Key.Item1 == me.AccountId || f.Key.Item2 == me.AccountId)
                    .Select(f => Store.FindById(f.Key.Item1 == me.AccountId ? f.Key.Item2 : f.Key.Item1))
                    .Where(o => o != null)
                    .Select(o => new { accountId = o.AccountId, userId = o.UserId, nickname = o.Nickname, since = Friends[Pair(me.AccountId, o.AccountId)], online = Store.Online(o) })
                    .OrderBy(o => o.nickname, StringComparer.OrdinalIgnoreCase).ToList());
        });

        app.MapDelete("/social/friends/{other:guid}", (HttpContext ctx, Guid other) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            lock (Gate) return Friends.Remove(Pair(me.AccountId, other)) ? Store.Ok("Friend removed.") : Store.Fail("You aren't friends with that player.");
        });

        app.MapGet("/social/friend-requests", (HttpContext ctx, string direction) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            return Results.Json(PendingRequests(me, direction));
        });

        app.MapPost("/social/friend-requests", async (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            var to = Store.Find((await Store.BodyAsync(ctx)).Str("UserId")?.Trim());
            if (to == null) return Store.Fail("No player has that user id.");
            if (to == me) return Store.Fail("You can't add yourself.");
            lock (Gate)
            {
                if (AreFriends(me, to)) return Store.Fail("You're already friends.");
                if (Requests.Any(r => r.Status == "pending" && ((r.From == me && r.To == to) || (r.From == to && r.To == me))))
                    return Store.Fail("A friend request between you is already waiting.");
                Requests.Add(new Request { Id = ++_nextId, From = me, To = to });
            }
            return Store.Ok("Friend request sent.");
        });

        app.MapPost("/social/friend-requests/{id:long}/{verb}", (HttpContext ctx, long id, string verb) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            if (verb != "accept" && verb != "reject") return Results.NotFound();
            lock (Gate)
            {
                var r = Requests.FirstOrDefault(x => x.Id == id && x.To == me && x.Status == "pending");
                if (r == null) return Store.Fail("That friend request is no longer waiting.");
                r.Status = verb == "accept" ? "accepted" : "rejected";
                if (verb == "reject") return Store.Ok("Request rejected.");
                Friends[Pair(r.From.AccountId, me.AccountId)] = DateTime.UtcNow;
                return Store.Ok("You're now friends.");
            }
        });

        app.MapGet("/social/accounts/search", (HttpContext ctx, string q) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            q = q?.Trim() ?? "";
            if (q.Length == 0) return Results.Json(Array.Empty<object>());
            List<Account> found;
            lock (Store.Gate)
                found = Store.Accounts.Values.Where(a => a != me && (a.UserId.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (a.Nickname ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))).Take(20).ToList();
            return Results.Json(found.Select(a => new { accountId = a.AccountId, userId = a.UserId, nickname = a.Nickname, online = Store.Online(a) }));
        });

        app.MapPost("/social/dms/{handle}", (HttpContext ctx, string handle) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            var other = ByHandle(handle);
            if (other == null) return Results.Json(new { success = false, message = "No player goes by that name." });
            if (other == me) return Results.Json(new { success = false, message = "You can't message yourself." });
            return Results.Json(new { success = true, message = "OK", accountId = other.AccountId });
        });

        app.MapGet("/social/messages", (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            lock (Gate)
                return Results.Json(Messages.Where(m => m.From == me || m.To == me)
                    .GroupBy(m => m.From == me ? m.To : m.From)
                    .Select(g =>
                    {
                        var last = g.Last();
                        return new
                        {
                            otherAccountId = g.Key.AccountId, otherUserId = g.Key.UserId, otherNickname = g.Key.Nickname,
                            lastBody = last.Body, lastAt = last.SentAt, lastFromMe = last.From == me,
                            unreadCount = g.Count(m => m.To == me && m.ReadAt == null),
                        };
                    }).OrderByDescending(c => c.lastAt).ToList());
        });

        app.MapGet("/social/messages/unread-count", (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            return Results.Json(new { unread = Unread(me) });
        });

        // Reading a thread marks what the other party sent as read.
        app.MapGet("/social/messages/{other:guid}", (HttpContext ctx, Guid other, int? limit) =>
        {
            var me = Store.Caller(ctx);
            var them = Store.FindById(other);
            if (me == null) return Results.Unauthorized();
            if (them == null) return Results.NotFound();
            lock (Gate)
            {
                var thread = Messages.Where(m => Between(m, me, them)).ToList();
                thread = thread.Skip(Math.Max(0, thread.Count - Math.Max(1, limit ?? 200))).ToList();
                var rows = thread.Select(m => MessageJson(m, me)).ToList();
                foreach (var m in thread) if (m.To == me) m.ReadAt ??= DateTime.UtcNow;
                return Results.Json(rows);
            }
        });

        app.MapPost("/social/messages", async (HttpContext ctx) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            var to = ByHandle(b.Str("To"));
            var body = b.Str("Body")?.Trim();
            long? replyTo = long.TryParse(b.Str("ReplyToId"), out var rid) ? rid : null;
            if (to == null) return Store.Fail("No player goes by that name.");
            if (to == me) return Store.Fail("You can't message yourself.");
            if (string.IsNullOrEmpty(body)) return Store.Fail("Write a message first.");
            lock (Gate)
            {
                if (replyTo.HasValue && !Messages.Any(m => m.Id == replyTo && Between(m, me, to)))
                    return Store.Fail("That message isn't in this conversation.");
                Messages.Add(new Message { Id = ++_nextId, From = me, To = to, Body = body, ReplyToId = replyTo });
                Typing.Remove((me.AccountId, to.AccountId));
            }
            return Store.Ok("Sent.");
        });

        app.MapPost("/social/messages/{other:guid}/typing", (HttpContext ctx, Guid other) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            lock (Gate) Typing[(me.AccountId, other)] = DateTime.UtcNow;
            return Store.Ok();
        });

        app.MapGet("/social/messages/{other:guid}/typing", (HttpContext ctx, Guid other) =>
        {
            var me = Store.Caller(ctx);
            if (me == null) return Results.Unauthorized();
            lock (Gate) return Results.Json(new { typing = Typing.TryGetValue((other, me.AccountId), out var at) && DateTime.UtcNow - at < TypingFor });
        });

        // The GIF search: an empty query lists them all, as the picker asks when it opens.
        app.MapGet("/social/gif-search", (HttpContext ctx, string q, int? limit) => Store.Caller(ctx) == null ? Results.Unauthorized() : Results.Json(new
        {
            configured = true,
            results = Gifs.Where(g => string.IsNullOrWhiteSpace(q) || g.Title.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).Take(limit ?? 24).Select(g => new
            {
                id = g.Id, title = g.Title, width = g.Width, height = g.Height,
                previewUrl = $"https://media.giphy.com/media/{g.Id}/200w.gif", fullUrl = $"https://media.giphy.com/media/{g.Id}/giphy.gif",
            }).ToList(),
        }));

        // A profile by nickname or user id. The game's own figures (kills, play time, class) come
        // from its database, which the stand-in doesn't have: an account here has none yet.
        app.MapGet("/account/player/{key}", (HttpContext ctx, string key) =>
        {
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            var a = ByHandle(key);
            if (a == null) return Results.NotFound();
            Store.LastSeen.TryGetValue(a.AccountId, out var seen);
            return Results.Json(new
            {
                userId = a.UserId, nickname = a.Nickname, online = Store.Online(a), accountCreatedAt = a.CreatedUtc,
                lastSeenAt = seen == default ? (DateTime?)null : seen,
            });
        });
    }
}
