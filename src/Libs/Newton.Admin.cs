/*
 * Data shapes that Newtonsoft.Json fills from, or writes to, the admin and account JSON, each
 * property bound to a key by its JsonProperty name. All types nest inside the static partial class
 * Newton, and several contain others: HwidChanges holds HwidChange rows carrying HwidAround and
 * AltOther lists, ServerCommands holds ServerCommandRow rows and a ServerCommandInfo catalog whose
 * fields hold choices, and ReferralReward, with AdminGiftCodeItem entries, is reused by Referrals
 * and AdminReferralSettings. Almost every type is a plain property bag. The only logic is
 * ServerCommandInfo.Display, which builds a label, and ReferralReward.IsEmpty and Describe, which
 * turn a reward into a test and a text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        public sealed partial class HwidChanges
        {
            /// <summary>
            /// Stays null when the payload has no "rows" key, so callers must handle null as well
            /// as an empty list.
            /// </summary>
            [JsonProperty("rows")] public List<HwidChange> Rows { get; set; }
        }

        /// <summary>
        /// One row of HwidChanges. It joins account facts (login, family, ban and admin flags) with
        /// a change from one hash, HWID and IP to another, plus lists of related data.
        /// </summary>
        public sealed class HwidChange
        {
            /// <summary>
            /// The row key is a long, while the account is keyed separately by AccountId, so
            /// several rows can belong to one account.
            /// </summary>
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("login")] public string Login { get; set; }
            [JsonProperty("family")] public string Family { get; set; }
            /// <summary>
            /// Non-nullable DateTime properties such as this one, At and LastAt take the default
            /// DateTime when the key is missing, and Newtonsoft throws on a JSON null. Nullable
            /// ones elsewhere in the document accept null.
            /// </summary>
            [JsonProperty("accountCreatedAt")] public DateTime AccountCreatedAt { get; set; }
            [JsonProperty("banned")] public bool Banned { get; set; }
            [JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
            /// <summary>
            /// Nullable, so a missing or null value stays distinct from zero minutes played.
            /// </summary>
            [JsonProperty("playMinutes")] public long? PlayMinutes { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
            /// <summary>
            /// At and LastAt are read together with Hits, giving the first time, the latest time
            /// and the count of the same change.
            /// </summary>
            [JsonProperty("at")] public DateTime At { get; set; }
            [JsonProperty("lastAt")] public DateTime LastAt { get; set; }
            [JsonProperty("hits")] public int Hits { get; set; }
            [JsonProperty("fromHash")] public string FromHash { get; set; }
            [JsonProperty("toHash")] public string ToHash { get; set; }
            [JsonProperty("fromHwid")] public string FromHwid { get; set; }
            [JsonProperty("toHwid")] public string ToHwid { get; set; }
            [JsonProperty("fromIp")] public string FromIp { get; set; }
            [JsonProperty("toIp")] public string ToIp { get; set; }
            /// <summary>
            /// A list of plain strings that is null when absent, like every List property in these
            /// types.
            /// </summary>
            [JsonProperty("sharedHw")] public List<string> SharedHw { get; set; }
            [JsonProperty("hwRead")] public bool HwRead { get; set; }
            [JsonProperty("seen")] public bool Seen { get; set; }
            /// <summary>
            /// AlsoOnNew and AlsoOnOld reuse the AltOther shape for the new and old sides of the
            /// change. Either list may be null.
            /// </summary>
            [JsonProperty("alsoOnNew")] public List<AltOther> AlsoOnNew { get; set; }
            [JsonProperty("alsoOnOld")] public List<AltOther> AlsoOnOld { get; set; }
            [JsonProperty("around")] public List<HwidAround> Around { get; set; }
        }

        /// <summary>
        /// A timestamped label entry. Around holds a list of these for a HwidChange row.
        /// </summary>
        public sealed class HwidAround
        {
            [JsonProperty("what")] public string What { get; set; }
            [JsonProperty("at")] public DateTime At { get; set; }
        }

        /// <summary>
        /// Ready and Unseen come back together, so an Unseen of 0 with Ready false cannot be taken
        /// as a confirmed zero from the count alone.
        /// </summary>
        public sealed class HwidChangeCount
        {
            [JsonProperty("ready")] public bool Ready { get; set; }
            [JsonProperty("unseen")] public int Unseen { get; set; }
        }

        public sealed class TopDonor
        {
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("total")] public long Total { get; set; }
        }

        /// <summary>
        /// The account's own profile. Unlike AdminUserSummary it has no Guid account key, only the
        /// string UserId.
        /// </summary>
        public sealed class MyInfo
        {
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Nullable, unlike CreatedAt, so an account with no login time still deserializes.
            /// </summary>
            [JsonProperty("lastLoginAt")] public DateTime? LastLoginAt { get; set; }
            [JsonProperty("lastKnownIp")] public string LastKnownIp { get; set; }
            [JsonProperty("lastKnownMac")] public string LastKnownMac { get; set; }
            [JsonProperty("lastKnownHwid")] public string LastKnownHwid { get; set; }
            /// <summary>
            /// The three cash totals are long, so large values fit without overflow. The same types
            /// recur in AdminUserSummary and AdminUserDetail.
            /// </summary>
            [JsonProperty("cashBalance")] public long CashBalance { get; set; }
            [JsonProperty("totalCashEver")] public long TotalCashEver { get; set; }
            [JsonProperty("totalCashDonated")] public long TotalCashDonated { get; set; }
            [JsonProperty("gameLinked")] public bool GameLinked { get; set; }
            /// <summary>
            /// Nullable, so GameLinked false can come with no number. An int? still cannot hold
            /// values past Int32 range.
            /// </summary>
            [JsonProperty("gameUserNo")] public int? GameUserNo { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
        }

        /// <summary>
        /// An identifier ban row where Kind names what Value holds. A null ExpiresAt reads as no
        /// expiry date given.
        /// </summary>
        public sealed class AdminIdentifierBan
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("value")] public string Value { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
            [JsonProperty("byUserId")] public string ByUserId { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("expiresAt")] public DateTime? ExpiresAt { get; set; }
        }

        /// <summary>
        /// Same core fields as AdminIdentifierBan, without ByUserId and with OtherAccounts and
        /// Shared added for a ban seen from one account.
        /// </summary>
        public sealed class AdminAccountDeviceBan
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("value")] public string Value { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("expiresAt")] public DateTime? ExpiresAt { get; set; }
            [JsonProperty("otherAccounts")] public int OtherAccounts { get; set; }
            [JsonProperty("shared")] public bool Shared { get; set; }
        }

        /// <summary>
        /// Left unsealed because AdminUserDetail derives from it. Deserializing into the detail
        /// type also fills every property declared here from the same JSON object.
        /// </summary>
        public class AdminUserSummary
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("cashBalance")] public long CashBalance { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("lastLoginAt")] public DateTime? LastLoginAt { get; set; }
            [JsonProperty("locked")] public bool Locked { get; set; }
            [JsonProperty("gameLinked")] public bool GameLinked { get; set; }
            [JsonProperty("gameUserNo")] public int? GameUserNo { get; set; }
            [JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("discordId")] public string DiscordId { get; set; }
            [JsonProperty("discordHandle")] public string DiscordHandle { get; set; }
            [JsonProperty("launcherOnline")] public bool LauncherOnline { get; set; }
            /// <summary>
            /// Nullable, so "not on a server" stays distinct from server number 0.
            /// </summary>
            [JsonProperty("inGameServerNo")] public int? InGameServerNo { get; set; }
            /// <summary>
            /// StaffLevel arrives both as a number and as StaffLevelName. The two are read
            /// independently and nothing here keeps them in agreement.
            /// </summary>
            [JsonProperty("staffLevel")] public int StaffLevel { get; set; }
            [JsonProperty("staffLevelName")] public string StaffLevelName { get; set; }
            [JsonProperty("identityHidden")] public bool IdentityHidden { get; set; }
        }

        /// <summary>
        /// Extends the summary with lock, device, trade, Discord, mute, leaderboard and play-block
        /// fields. One JSON object carries both the inherited and the new keys.
        /// </summary>
        public sealed class AdminUserDetail : AdminUserSummary
        {
            [JsonProperty("totalCashEver")] public long TotalCashEver { get; set; }
            [JsonProperty("totalCashDonated")] public long TotalCashDonated { get; set; }
            [JsonProperty("activeSessionCount")] public int ActiveSessionCount { get; set; }
            /// <summary>
            /// LockedUntil and LockReason sit beside the inherited Locked flag. A locked account
            /// may have a null LockedUntil.
            /// </summary>
            [JsonProperty("lockedUntil")] public DateTime? LockedUntil { get; set; }
            [JsonProperty("lockReason")] public string LockReason { get; set; }
            [JsonProperty("lastKnownIp")] public string LastKnownIp { get; set; }
            [JsonProperty("lastKnownMac")] public string LastKnownMac { get; set; }
            [JsonProperty("lastKnownHwid")] public string LastKnownHwid { get; set; }
            [JsonProperty("tradeBlocked")] public bool TradeBlocked { get; set; }
            [JsonProperty("vmApproved")] public bool VmApproved { get; set; }
            [JsonProperty("twoFactorEnabled")] public bool TwoFactorEnabled { get; set; }
            [JsonProperty("discordRole")] public string DiscordRole { get; set; }
            [JsonProperty("premiumExpiresAt")] public DateTime? PremiumExpiresAt { get; set; }
            [JsonProperty("whitelisted")] public bool Whitelisted { get; set; }
            [JsonProperty("chatMutedUntil")] public DateTime? ChatMutedUntil { get; set; }
            [JsonProperty("chatMuteReason")] public string ChatMuteReason { get; set; }
            /// <summary>
            /// A tri-state bool?: null when the key is absent or null, otherwise true or false. It
            /// must not be read as false by default.
            /// </summary>
            [JsonProperty("leaderboardHidden")] public bool? LeaderboardHidden { get; set; }
            [JsonProperty("leaderboardNote")] public string LeaderboardNote { get; set; }
            [JsonProperty("discordCreatedAt")] public DateTime? DiscordCreatedAt { get; set; }
            /// <summary>
            /// DiscordCreatedAt, DiscordOldEnoughAt and DiscordAgeWaived are separate keys. Nothing
            /// here derives one from another.
            /// </summary>
            [JsonProperty("discordOldEnoughAt")] public DateTime? DiscordOldEnoughAt { get; set; }
            [JsonProperty("discordAgeWaived")] public bool DiscordAgeWaived { get; set; }
            /// <summary>
            /// Play block code and message are independent strings, and either may be null.
            /// </summary>
            [JsonProperty("playBlockCode")] public string PlayBlockCode { get; set; }
            [JsonProperty("playBlockMessage")] public string PlayBlockMessage { get; set; }
        }

        /// <summary>
        /// A list wrapper with Ready and Max beside Rows. Rows may be null when the key is missing.
        /// </summary>
        public sealed class AdminLeaderboardHidden
        {
            [JsonProperty("ready")] public bool Ready { get; set; }
            [JsonProperty("max")] public int Max { get; set; }
            [JsonProperty("rows")] public List<AdminLeaderboardHiddenRow> Rows { get; set; }
        }

        public sealed class AdminLeaderboardHiddenRow
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("login")] public string Login { get; set; }
            [JsonProperty("family")] public string Family { get; set; }
            /// <summary>
            /// A long? here, while other types use int? for GameUserNo, so values past Int32 range
            /// bind only in this row type.
            /// </summary>
            [JsonProperty("gameUserNo")] public long? GameUserNo { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
            [JsonProperty("addedAt")] public DateTime AddedAt { get; set; }
            [JsonProperty("addedBy")] public string AddedBy { get; set; }
            /// <summary>
            /// Nullable, unlike AccountId, so a row added without a recorded account still binds.
            /// AddedBy is a separate display string.
            /// </summary>
            [JsonProperty("addedByAccountId")] public Guid? AddedByAccountId { get; set; }
        }

        /// <summary>
        /// The mute state for one UserNo. UntilUtc is nullable and may be null whether Muted is
        /// true or false.
        /// </summary>
        public sealed class AdminChatMute
        {
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("muted")] public bool Muted { get; set; }
            [JsonProperty("untilUtc")] public DateTime? UntilUtc { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
        }

        /// <summary>
        /// The reply to a mute change. Via is a free string reported by the server.
        /// </summary>
        public sealed class AdminChatMuteResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("untilUtc")] public DateTime? UntilUtc { get; set; }
            [JsonProperty("via")] public string Via { get; set; }
        }

        /// <summary>
        /// The command queue view for one world: poll status, operator, queued rows and the catalog
        /// of commands that can be issued.
        /// </summary>
        public sealed class ServerCommands
        {
            [JsonProperty("worldNo")] public int WorldNo { get; set; }
            [JsonProperty("managerPolling")] public bool ManagerPolling { get; set; }
            /// <summary>
            /// Nullable, so a world that was never polled gives null rather than a default date.
            /// </summary>
            [JsonProperty("lastPollUtc")] public DateTime? LastPollUtc { get; set; }
            [JsonProperty("operatorUserNo")] public long? OperatorUserNo { get; set; }
            [JsonProperty("operatorFamily")] public string OperatorFamily { get; set; }
            [JsonProperty("rows")] public List<ServerCommandRow> Rows { get; set; }
            [JsonProperty("catalog")] public List<ServerCommandInfo> Catalog { get; set; }
        }

        /// <summary>
        /// One queued command, with Status kept as a raw int. The Utc-suffixed times are all
        /// nullable.
        /// </summary>
        public sealed class ServerCommandRow
        {
            [JsonProperty("commandNo")] public long CommandNo { get; set; }
            [JsonProperty("command")] public string Command { get; set; }
            [JsonProperty("status")] public int Status { get; set; }
            [JsonProperty("registeredUtc")] public DateTime? RegisteredUtc { get; set; }
            [JsonProperty("reserveUtc")] public DateTime? ReserveUtc { get; set; }
            /// <summary>
            /// Non-nullable and always present as a number, where the time fields around it may be
            /// null. IsCycle is sent as its own flag.
            /// </summary>
            [JsonProperty("intervalMinutes")] public long IntervalMinutes { get; set; }
            [JsonProperty("endUtc")] public DateTime? EndUtc { get; set; }
            [JsonProperty("isCycle")] public bool IsCycle { get; set; }
        }

        /// <summary>
        /// A catalog entry describing one command: its argument text, description, a confirm flag
        /// and typed input fields.
        /// </summary>
        public sealed class ServerCommandInfo
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("args")] public string Args { get; set; }
            [JsonProperty("what")] public string What { get; set; }
            [JsonProperty("needConfirm")] public bool NeedConfirm { get; set; }
            /// <summary>
            /// Null when the command has no "fields" key. Code that builds inputs from it must
            /// check for null.
            /// </summary>
            [JsonProperty("fields")] public List<ServerCommandField> Fields { get; set; }

            /// <summary>Display form of a catalog row: "/" and the name, then the "what" column.</summary>
            public string Display => "/" + Name + (string.IsNullOrEmpty(What) ? "" : "   ·   " + What);
        }

        /// <summary>
        /// One input of a catalog command. Kind is a free string, and Min, Max and Choices are null
        /// when not sent.
        /// </summary>
        public sealed class ServerCommandField
        {
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("help")] public string Help { get; set; }
            /// <summary>
            /// Kept as a string for every Kind, so numeric defaults need parsing before they are
            /// compared with Min and Max.
            /// </summary>
            [JsonProperty("default")] public string Default { get; set; }
            [JsonProperty("optional")] public bool Optional { get; set; }
            /// <summary>
            /// Min and Max are long? and may each be null on its own, leaving that side unbounded
            /// as far as this type goes.
            /// </summary>
            [JsonProperty("min")] public long? Min { get; set; }
            [JsonProperty("max")] public long? Max { get; set; }
            [JsonProperty("choices")] public List<ServerCommandChoice> Choices { get; set; }
        }

        /// <summary>
        /// A value and label pair. Value is what gets used and Label is what is shown.
        /// </summary>
        public sealed class ServerCommandChoice
        {
            [JsonProperty("value")] public string Value { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
        }

        /// <summary>
        /// Same value and label pair as a choice, with an extra Detail string.
        /// </summary>
        public sealed class ServerCommandHit
        {
            [JsonProperty("value")] public string Value { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("detail")] public string Detail { get; set; }
        }

        /// <summary>
        /// Patch and maintenance progress. Nullable time and count fields stay null when the server
        /// leaves them out.
        /// </summary>
        public sealed class PatchState
        {
            [JsonProperty("active")] public bool Active { get; set; }
            [JsonProperty("phase")] public string Phase { get; set; }
            [JsonProperty("startedUtc")] public DateTime? StartedUtc { get; set; }
            [JsonProperty("endUtc")] public DateTime? EndUtc { get; set; }
            /// <summary>
            /// Nullable, so a countdown not yet running stays distinct from zero seconds left.
            /// </summary>
            [JsonProperty("secondsLeft")] public int? SecondsLeft { get; set; }
            [JsonProperty("minutes")] public int? Minutes { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("kickStaff")] public bool KickStaff { get; set; }
            [JsonProperty("stopServers")] public bool StopServers { get; set; }
            [JsonProperty("maintenanceSet")] public bool MaintenanceSet { get; set; }
            [JsonProperty("maintenanceOn")] public bool MaintenanceOn { get; set; }
            [JsonProperty("kickedUtc")] public DateTime? KickedUtc { get; set; }
            /// <summary>
            /// A plain int, while InGame and StaffInGame below are nullable, so a missing kick
            /// count reads as 0.
            /// </summary>
            [JsonProperty("kicked")] public int Kicked { get; set; }
            [JsonProperty("managerPolling")] public bool ManagerPolling { get; set; }
            [JsonProperty("inGame")] public int? InGame { get; set; }
            [JsonProperty("staffInGame")] public int? StaffInGame { get; set; }
        }

        /// <summary>
        /// The referral view for the current account: settings, who invited it, whom it invited and
        /// the two rewards.
        /// </summary>
        public sealed class Referrals
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("hours")] public int Hours { get; set; }
            [JsonProperty("myFamily")] public string MyFamily { get; set; }
            [JsonProperty("canSet")] public bool CanSet { get; set; }
            /// <summary>
            /// A single link, null when the key is missing. Invited is the list of links going the
            /// other way.
            /// </summary>
            [JsonProperty("invitedBy")] public ReferralLink InvitedBy { get; set; }
            [JsonProperty("invited")] public List<ReferralLink> Invited { get; set; }
            [JsonProperty("rewardForInvited")] public ReferralReward RewardForInvited { get; set; }
            [JsonProperty("rewardForReferrer")] public ReferralReward RewardForReferrer { get; set; }
        }

        /// <summary>
        /// One referral link as shown to a player, with play time, a status string and whether this
        /// side was paid.
        /// </summary>
        public sealed class ReferralLink
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("setAt")] public DateTime SetAt { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("playedMinutes")] public long PlayedMinutes { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("rewardedAt")] public DateTime? RewardedAt { get; set; }
            [JsonProperty("youWerePaid")] public bool YouWerePaid { get; set; }
        }

        /// <summary>
        /// A reward of cash plus items, shared by Referrals and AdminReferralSettings.
        /// </summary>
        public sealed class ReferralReward
        {
            [JsonProperty("cash")] public long Cash { get; set; }
            [JsonProperty("items")] public List<AdminGiftCodeItem> Items { get; set; }
            /// <summary>
            /// Has no JsonProperty, yet Newtonsoft still writes public getters by default, so
            /// serializing a reward also emits "IsEmpty". It has no setter, so incoming JSON never
            /// sets it. Cash of 0 or less counts as none, the same test Describe uses.
            /// </summary>
            public bool IsEmpty { get { return Cash <= 0 && (Items == null || Items.Count == 0); } }

            /// <summary>"2,500 cash · +9 Dragon Sword ×1" style summary.</summary>
            public string Describe()
            {
                // Describe shares its condition with IsEmpty, so it returns "Nothing" exactly when
                // IsEmpty is true.
                List<string> parts = new List<string>();
                // "N0" groups digits by the current culture. Cash 2500 under a culture using
                // commas gives "2,500 cash".
                if (Cash > 0) parts.Add(Cash.ToString("N0") + " cash");
                // A null Items list is swapped for an empty one, so no items just adds no parts.
                foreach (AdminGiftCodeItem it in Items ?? new List<AdminGiftCodeItem>())
                    parts.Add((it.EnchantLevel > 0 ? "+" + it.EnchantLevel + " " : "") +
                              MarketItemNames.Lookup((int)it.GameItemId) + " ×" + it.Quantity.ToString("N0"));
                // With Cash 2500 and one item at enchant 9 and quantity 1, the two parts join as
                // "2,500 cash · +9 <name> ×1", where the name comes from MarketItemNames.Lookup.
                return parts.Count > 0 ? string.Join(" · ", parts) : "Nothing";
            }
        }

        /// <summary>
        /// The admin referral page: settings, rows and a count summary. Each of the three is null
        /// when its key is missing.
        /// </summary>
        public sealed class AdminReferrals
        {
            [JsonProperty("settings")] public AdminReferralSettings Settings { get; set; }
            [JsonProperty("rows")] public List<AdminReferralRow> Rows { get; set; }
            [JsonProperty("counts")] public AdminReferralCounts Counts { get; set; }
        }

        /// <summary>
        /// Admin-side settings. ForNew and ForReferrer are ReferralReward objects, so IsEmpty and
        /// Describe work on them too.
        /// </summary>
        public sealed class AdminReferralSettings
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("hours")] public int Hours { get; set; }
            /// <summary>
            /// A per-referrer limit as a plain int. Nothing in this type enforces it.
            /// </summary>
            [JsonProperty("maxPerReferrer")] public int MaxPerReferrer { get; set; }
            [JsonProperty("forNew")] public ReferralReward ForNew { get; set; }
            [JsonProperty("forReferrer")] public ReferralReward ForReferrer { get; set; }
        }

        /// <summary>
        /// One referral pairing as admins see it, with review, approval, reward and payment fields.
        /// </summary>
        public sealed class AdminReferralRow
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("login")] public string Login { get; set; }
            [JsonProperty("family")] public string Family { get; set; }
            /// <summary>
            /// A non-nullable Guid, unlike the nullable approval and reward times, so every row
            /// carries a referrer key.
            /// </summary>
            [JsonProperty("referrerId")] public Guid ReferrerId { get; set; }
            [JsonProperty("referrerLogin")] public string ReferrerLogin { get; set; }
            [JsonProperty("referrerFamily")] public string ReferrerFamily { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("playedMinutes")] public long PlayedMinutes { get; set; }
            [JsonProperty("reviewReason")] public string ReviewReason { get; set; }
            /// <summary>
            /// ApprovedAt and RewardedAt are nullable and each stays null until the server sends a
            /// time.
            /// </summary>
            [JsonProperty("approvedAt")] public DateTime? ApprovedAt { get; set; }
            [JsonProperty("rewardedAt")] public DateTime? RewardedAt { get; set; }
            [JsonProperty("referrerPaid")] public bool ReferrerPaid { get; set; }
            [JsonProperty("rewardDetail")] public string RewardDetail { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
        }

        /// <summary>
        /// Per-status counts sent by the server. Nothing here checks that they add up to Total.
        /// </summary>
        public sealed class AdminReferralCounts
        {
            [JsonProperty("total")] public int Total { get; set; }
            [JsonProperty("counting")] public int Counting { get; set; }
            [JsonProperty("review")] public int Review { get; set; }
            [JsonProperty("due")] public int Due { get; set; }
            [JsonProperty("rewarded")] public int Rewarded { get; set; }
        }

        /// <summary>
        /// The reply to setting a referrer. Review is a flag separate from Success.
        /// </summary>
        public sealed class ReferralSetResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("review")] public bool Review { get; set; }
        }

        /// <summary>
        /// The reply to queueing a server command. CommandNo is nullable, so a reply without a
        /// number leaves it null rather than 0.
        /// </summary>
        public sealed class ServerCommandQueued
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("commandNo")] public long? CommandNo { get; set; }
            [JsonProperty("command")] public string Command { get; set; }
        }

        /// <summary>
        /// The one trading flag, false when the key is absent.
        /// </summary>
        public sealed class TradeControls
        {
            [JsonProperty("tradingEnabled")] public bool TradingEnabled { get; set; }
        }

        /// <summary>
        /// Maintenance flag and message. Message may be null.
        /// </summary>
        public sealed class MaintenanceStatus
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        public sealed partial class WhitelistStatus
        {
            /// <summary>
            /// Enabled and Allowed are separate flags, and both read false when absent.
            /// </summary>
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("allowed")] public bool Allowed { get; set; }
        }
    }
}
