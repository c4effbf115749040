// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>An account as the stand-in keeps it, in memory only.</summary>
public sealed class Account
{
    public Guid AccountId = Guid.NewGuid();
    public string UserId, Nickname, Email, Password, RecoveryCode;
    public int CashBalance;
    public byte Privilege;
    public bool DiscordLinked, VmApproved, TwoFactor;
    public int? GameUserNo;
    /// <summary>Linked once the game has made the account's game account (its user number).</summary>
    public bool GameLinked => GameUserNo != null;
    public DateTime CreatedUtc = DateTime.UtcNow;
    public readonly HashSet<string> DeviceTokens = new();
    /// <summary>Each new password, recovery code and Discord link, for the HWID changes' "around" column.</summary>
    public readonly List<(string What, DateTime At)> SecurityChanges = new();

    public JsonObject ToJson() => new()
    {
        ["accountId"] = AccountId, ["userId"] = UserId, ["nickname"] = Nickname, ["email"] = Email,
        ["cashBalance"] = CashBalance, ["privilege"] = Privilege, ["gameLinked"] = GameLinked,
        ["gameUserNo"] = GameUserNo, ["discordLinked"] = DiscordLinked, ["vmApproved"] = VmApproved,
    };
}

/// <summary>The stand-in's whole state: accounts, bearer tokens, pending codes and the outbox.</summary>
public static class Store
{
    public static readonly object Gate = new();
    public static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public static readonly ConcurrentDictionary<Guid, Account> Tokens = new();
    /// <summary>Codes "mailed" to an account, newest last; /_standin/outbox reads them.</summary>
    public static readonly ConcurrentDictionary<string, string> Outbox = new(StringComparer.OrdinalIgnoreCase);

    public static void SeedAdmin(string userAndPassword)
    {
        var parts = userAndPassword?.Split(':', 2);
        if (parts?.Length != 2) return;
        lock (Gate) Accounts[parts[0]] = new Account { UserId = parts[0], Nickname = parts[0], Email = parts[0] + "@standin.local", Password = parts[1], Privilege = 5 };
    }

    public static Account Find(string userId)
    {
        lock (Gate) return userId != null && Accounts.TryGetValue(userId, out var a) ? a : null;
    }

    public static Account FindById(Guid id)
    {
        lock (Gate) return Accounts.Values.FirstOrDefault(a => a.AccountId == id);
    }

    public static string NewCode(int digits)
        => RandomNumberGenerator.GetInt32(0, (int)Math.Pow(10, digits)).ToString("D" + digits);

    /// <summary>Recovery codes read XXXX-XXXX-XXXX-XXXX, the shape RecoveryCode.Normalize keeps.</summary>
    public static string NewRecoveryCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = Enumerable.Range(0, 16).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray();
        return string.Join("-", Enumerable.Range(0, 4).Select(i => new string(chars, i * 4, 4)));
    }

    /// <summary>
    /// The signed-in account for the request's bearer, or null (the caller answers 401). Every call
    /// with a bearer is the launcher calling in, which keeps the account's presence fresh.
    /// </summary>
    public static Account Caller(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Guid.TryParse(header.Substring(7).Trim(), out var token) || !Tokens.TryGetValue(token, out var a)) return null;
        LastSeen[a.AccountId] = DateTime.UtcNow;
        return a;
    }

    /// <summary>When each account's launcher last called in with a bearer.</summary>
    public static readonly ConcurrentDictionary<Guid, DateTime> LastSeen = new();

    /// <summary>Online: still signed in, and its launcher called in within the admin online list's 90 seconds (or the seconds given).</summary>
    public static bool Online(Account a, int seconds = 90)
        => LastSeen.TryGetValue(a.AccountId, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(seconds) && Tokens.Values.Contains(a);

    public static Guid IssueToken(Account a)
    {
        var token = Guid.NewGuid();
        Tokens[token] = a;
        return token;
    }

    /// <summary>A JSON body read with the launcher's PascalCase names matched case-insensitively.</summary>
    public static async Task<JsonObject> BodyAsync(HttpContext ctx)
    {
        if (ctx.Request.HasFormContentType)
        {
            var form = await ctx.Request.ReadFormAsync();
            var o = new JsonObject(new System.Text.Json.Nodes.JsonNodeOptions { PropertyNameCaseInsensitive = true });
            foreach (var kv in form) o[kv.Key] = kv.Value.ToString();
            return o;
        }
        using var reader = new StreamReader(ctx.Request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject
               ?? new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
    }

    public static string Str(this JsonObject o, string name) => o[name]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)o[name] : o[name]?.ToString();

    public static IResult Ok(string message = "OK") => Results.Json(new { success = true, message });
    public static IResult Fail(string message) => Results.Json(new { success = false, message });
}
