// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// /auth: register, sign-in with an e-mailed second factor, reset with the recovery code,
/// two-factor on and off, trusted devices, the signed-in account's password and recovery code,
/// and sign-out. A code "sent by mail" lands in Store.Outbox.
/// </summary>
public static class AuthRoutes
{
    private sealed class Pending
    {
        public Account Account;
        public string Kind, Code, NewPassword;
        public int Misses;
    }

    private static readonly ConcurrentDictionary<string, Pending> Challenges = new();
    private const int MaxMisses = 5;

    private static string Flat(string code) => new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string Challenge(Account a, string kind, string newPassword = null)
    {
        var id = Guid.NewGuid().ToString("N");
        var code = Store.NewCode(6);
        Challenges[id] = new Pending { Account = a, Kind = kind, Code = code, NewPassword = newPassword };
        Store.Outbox[a.UserId] = code;
        return id;
    }

    /// <summary>A pending challenge of the right kind, with the code checked; misses count towards a block.</summary>
    private static (Pending p, bool blocked) Check(string challenge, string kind, string code)
    {
        if (challenge == null || !Challenges.TryGetValue(challenge, out var p) || p.Kind != kind) return (null, false);
        if (p.Code == code) { Challenges.TryRemove(challenge, out _); return (p, false); }
        if (++p.Misses >= MaxMisses) { Challenges.TryRemove(challenge, out _); return (null, true); }
        return (null, false);
    }

    /// <summary>
    /// A signed-in answer. An account made without a recovery code (the seeded admin) is given one
    /// here, at its first sign-in, and shown it this once.
    /// </summary>
    private static JsonObject SignedIn(Account a, string deviceToken = null)
    {
        string generated = null;
        lock (Store.Gate) a.RecoveryCode ??= generated = Flat(Store.NewRecoveryCode());
        return new()
        {
            ["authenticated"] = true,
            ["token"] = Store.IssueToken(a).ToString("N"),
            ["tokenExpiresAt"] = DateTime.UtcNow.AddDays(7),
            ["user"] = a.ToJson(),
            ["hasRecoveryCode"] = true,
            ["generatedRecoveryCode"] = generated,
            ["deviceToken"] = deviceToken,
        };
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/_standin/outbox/{userId}", (string userId) =>
            Store.Outbox.TryGetValue(userId, out var code) ? Results.Text(code) : Results.NotFound());

        app.MapPost("/auth/register", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            string user = b.Str("Username")?.Trim(), pass = b.Str("Password"), email = b.Str("Email")?.Trim();
            if (string.IsNullOrEmpty(user) || user.Length < 3 || !user.All(char.IsLetterOrDigit))
                return Results.Json(new { success = false, message = "Pick a username of 3 or more letters and digits.", field = "username" });
            if (string.IsNullOrEmpty(pass) || pass.Length < 6)
                return Results.Json(new { success = false, message = "The password needs at least 6 characters.", field = "password" });
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return Results.Json(new { success = false, message = "Enter a valid e-mail address.", field = "email" });
            var a = new Account { UserId = user, Nickname = user, Email = email, Password = pass, RecoveryCode = Flat(Store.NewRecoveryCode()) };
            lock (Store.Gate)
            {
                if (Store.Accounts.ContainsKey(user))
                    return Results.Json(new { success = false, message = "That username is taken.", field = "username" });
                Store.Accounts[user] = a;
            }
            return Results.Json(new { success = true, accountId = a.AccountId, userId = a.UserId, recoveryCode = a.RecoveryCode, message = "Account created." });
        });

        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.Find(b.Str("Username"));
            if (a == null || a.Password != b.Str("Password"))
                return Results.Json(new { authenticated = false, message = "Invalid username or password." }, statusCode: 401);
            if ((AdminUserRoutes.LoginRefusal(a) ?? BanRoutes.LoginRefusal(b, ctx)) is { } locked) return Results.Json(new { authenticated = false, message = locked }, statusCode: 403);
            SupportRoutes.SignedIn(a, b, ctx);
            if (a.TwoFactor && !a.DeviceTokens.Contains(b.Str("DeviceToken") ?? ""))
                return Results.Json(new { authenticated = false, twoFactorRequired = true, challenge = Challenge(a, "login"), message = "We sent a code to your e-mail." });
            return Results.Json(SignedIn(a));
        });

        app.MapPost("/auth/login/verify", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var (p, blocked) = Check(b.Str("Challenge"), "login", b.Str("Code"));
            if (blocked) return Results.Json(new { authenticated = false, twoFactorBlocked = true, message = "Too many wrong codes. Sign in again." });
            if (p == null) return Results.Json(new { authenticated = false, twoFactorRequired = true, challenge = b.Str("Challenge"), message = "That code isn't right." });
            string device = null;
            if (b["RememberDevice"]?.GetValue<bool>() == true) lock (Store.Gate) p.Account.DeviceTokens.Add(device = Guid.NewGuid().ToString("N"));
            return Results.Json(SignedIn(p.Account, device));
        });

        app.MapPost("/auth/login/resend", async Task<IResult> (HttpContext ctx) => Resend(await Store.BodyAsync(ctx), "login"));
        app.MapPost("/auth/reset-password/resend", async Task<IResult> (HttpContext ctx) => Resend(await Store.BodyAsync(ctx), "reset"));

        app.MapPost("/auth/logout", (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (Store.Caller(ctx) == null) return Results.Unauthorized();
            Store.Tokens.TryRemove(Guid.Parse(header.Substring(7).Trim()), out _);
            return Store.Ok();
        });

        app.MapPost("/auth/reset-password", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var a = Store.Find(b.Str("Username"));
            if (a == null || a.RecoveryCode != Flat(b.Str("RecoveryCode")))
                return Results.Json(new { success = false, message = "That username and recovery code don't match." });
            if (string.IsNullOrEmpty(b.Str("NewPassword")) || b.Str("NewPassword").Length < 6)
                return Results.Json(new { success = false, message = "The password needs at least 6 characters." });
            if (a.TwoFactor)
                return Results.Json(new { success = false, twoFactorRequired = true, challenge = Challenge(a, "reset", b.Str("NewPassword")), message = "We sent a code to your e-mail." });
            return Reset(a, b.Str("NewPassword"));
        });

        app.MapPost("/auth/reset-password/verify", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            var (p, blocked) = Check(b.Str("Challenge"), "reset", b.Str("Code"));
            if (blocked) return Results.Json(new { success = false, twoFactorBlocked = true, message = "Too many wrong codes. Start again." });
            if (p == null) return Results.Json(new { success = false, twoFactorRequired = true, challenge = b.Str("Challenge"), message = "That code isn't right." });
            return Reset(p.Account, p.NewPassword);
        });

        app.MapPost("/auth/2fa/enable/start", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (a.Password != b.Str("CurrentPassword")) return Store.Fail("Your current password isn't right.");
            if (a.TwoFactor) return Store.Fail("Two-factor is already on.");
            return Results.Json(new { success = true, challenge = Challenge(a, "enable"), message = "We sent a code to your e-mail." });
        });

        app.MapPost("/auth/2fa/enable/confirm", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            var (p, blocked) = Check(b.Str("Challenge"), "enable", b.Str("Code"));
            if (p == null || p.Account != a) return Results.Json(new { success = false, canRetry = !blocked, message = "That code isn't right." });
            string device = Guid.NewGuid().ToString("N");
            lock (Store.Gate) { a.TwoFactor = true; a.DeviceTokens.Add(device); }
            return Results.Json(new { success = true, deviceToken = device, message = "Two-factor is on." });
        });

        app.MapGet("/auth/2fa/status", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            lock (Store.Gate)
                return Results.Json(new { available = true, enabled = a.TwoFactor, discordLinked = a.DiscordLinked, trustedDevices = a.DeviceTokens.Count, trustDays = 30 });
        });

        app.MapPost("/auth/2fa/disable/start", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (a.Password != b.Str("CurrentPassword")) return Store.Fail("Your current password isn't right.");
            if (!a.TwoFactor) return Store.Fail("Two-factor is already off.");
            return Results.Json(new { success = true, challenge = Challenge(a, "disable"), message = "We sent a code to your e-mail." });
        });

        app.MapPost("/auth/2fa/disable/confirm", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            var (p, blocked) = Check(b.Str("Challenge"), "disable", b.Str("Code"));
            if (p == null || p.Account != a) return Results.Json(new { success = false, canRetry = !blocked, message = "That code isn't right." });
            lock (Store.Gate) { a.TwoFactor = false; a.DeviceTokens.Clear(); }
            return Store.Ok("Two-factor is off.");
        });

        // A new code only for the caller's own pending enable or disable challenge.
        app.MapPost("/auth/2fa/resend", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            bool mine = Challenges.TryGetValue(b.Str("Challenge") ?? "", out var p) && p.Account == a && p.Kind is "enable" or "disable";
            return Resend(b, mine ? p.Kind : null);
        });

        app.MapPost("/auth/2fa/devices/forget", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (a.Password != (await Store.BodyAsync(ctx)).Str("CurrentPassword")) return Store.Fail("Your current password isn't right.");
            lock (Store.Gate) a.DeviceTokens.Clear();
            return Store.Ok("Every remembered PC is forgotten.");
        });

        app.MapPost("/auth/change-password", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            var b = await Store.BodyAsync(ctx);
            if (a.Password != b.Str("CurrentPassword")) return Store.Fail("Your current password isn't right.");
            if (string.IsNullOrEmpty(b.Str("NewPassword")) || b.Str("NewPassword").Length < 6) return Store.Fail("The password needs at least 6 characters.");
            lock (Store.Gate) { a.Password = b.Str("NewPassword"); a.SecurityChanges.Add(("new password", DateTime.UtcNow)); }
            return Store.Ok("Your password was changed.");
        });

        app.MapPost("/auth/regenerate-recovery-code", async (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            if (a.Password != (await Store.BodyAsync(ctx)).Str("CurrentPassword")) return Store.Fail("Your current password isn't right.");
            string code;
            lock (Store.Gate) { a.RecoveryCode = code = Flat(Store.NewRecoveryCode()); a.SecurityChanges.Add(("new recovery code", DateTime.UtcNow)); }
            return Results.Json(new { success = true, recoveryCode = code, message = "Your new recovery code is ready." });
        });
    }

    private static IResult Resend(JsonObject b, string kind)
    {
        var id = b.Str("Challenge");
        if (id == null || !Challenges.TryGetValue(id, out var p) || p.Kind != kind) return Store.Fail("That code request has expired. Start again.");
        p.Code = Store.NewCode(6);
        Store.Outbox[p.Account.UserId] = p.Code;
        return Results.Json(new { success = true, challenge = id, message = "We sent a new code." });
    }

    private static IResult Reset(Account a, string newPassword)
    {
        string code;
        lock (Store.Gate) { a.Password = newPassword; a.RecoveryCode = code = Flat(Store.NewRecoveryCode()); a.SecurityChanges.Add(("new password", DateTime.UtcNow)); }
        AdminUserRoutes.SignOut(a);
        return Results.Json(new { success = true, recoveryCode = code, message = "Your password was changed." });
    }
}
