/*
 * Defines the value types that the account calls return: an exception carrying a play-denial code,
 * the fixed set of those codes, and plain property holders for login, general API, password reset,
 * registration, purchase and redeem outcomes. Nothing here talks to a server. The only logic is
 * the code check and the default network-error message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Windows;

namespace Quavilia.Libs
{
    /// <summary>
    /// Thrown when the account may not play. Carries the denial code (<see cref="AccessCodes"/>).
    /// </summary>
    internal sealed class PlayLockedException : Exception
    {
        public string Code { get; }
        /// <summary>
        /// The code is stored as given and is not checked against AccessCodes.IsKnown here.
        /// </summary>
        public PlayLockedException(string code, string message) : base(message) { Code = code; }
    }

    internal static class AccessCodes
    {
        public const string Whitelist = "whitelist";
        public const string Discord = "discord";
        public const string Device = "device";
        public const string DiscordAge = "discordage";
        public const string Banned = "banned";
        public const string Unverified = "unverified";

        /// <summary>
        /// Plain string equality, so the match is case-sensitive. For example, "Banned" or null
        /// returns false, and only the six lowercase constants above return true.
        /// </summary>
        public static bool IsKnown(string c) =>
            c == Whitelist || c == Discord || c == Device || c == DiscordAge || c == Banned || c == Unverified;
    }

    internal sealed class LoginResult
    {
        public LoginOutcome Outcome { get; set; }
        public string Message { get; set; }
        public Newton.Account User { get; set; }
        public string Token { get; set; }
        public DateTime TokenExpiresAt { get; set; }
        public bool HasRecoveryCode { get; set; }
        public string GeneratedRecoveryCode { get; set; }
        public string Challenge { get; set; }
        public string DeviceToken { get; set; }
    }

    internal sealed class ApiResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RecoveryCode { get; set; }

        /// <summary>
        /// NetworkError() gives Success false with the connection message below.
        /// NetworkError("Timed out") also has Success false but uses "Timed out" as its Message.
        /// </summary>
        public static ApiResult NetworkError(string msg = null) => new ApiResult
        {
            Success = false,
            Message = msg ?? "Couldn't reach the server. Check your connection."
        };
    }

    internal sealed class ResetResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RecoveryCode { get; set; }
        public bool TwoFactorRequired { get; set; }
        public bool TwoFactorBlocked { get; set; }
        public string Challenge { get; set; }
        public bool NetworkError { get; set; }
    }

    internal sealed class RegisterResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RecoveryCode { get; set; }
        public string UserId { get; set; }
        public string Field { get; set; }
    }

    internal sealed class PurchaseResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long NewBalance { get; set; }
    }

    internal sealed class RedeemResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int CashAwarded { get; set; }
        public int ItemsAwarded { get; set; }
        public long NewBalance { get; set; }
    }
}
