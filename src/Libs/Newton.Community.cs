/*
 * Declares the JSON data shapes nested in the Newton class for community, admin, Discord and
 * game-data payloads. Each property is bound to a camel-case key through Json.NET's JsonProperty
 * attribute, so C# names can differ from wire names. The classes carry no behaviour except two
 * computed flags on WhitelistStatus. They connect only by composition, such as a module history
 * list, profile encounter lists or leaderboard rows under a payload. Nullable value types mark
 * fields that may be absent or null. Non-nullable ones fall back to their default when a key is
 * missing, so a zero or a minimum date can mean either a real value or no value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        public sealed partial class WhitelistStatus
        {
            /// <summary>
            /// Json.NET leaves Message null when the payload has no message key.
            /// </summary>
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("discordRequired")] public bool DiscordRequired { get; set; }
            [JsonProperty("discordLinked")] public bool DiscordLinked { get; set; }
            /// <summary>
            /// True only when Enabled is set and Allowed is not. For example, Enabled true with
            /// Allowed false gives true, and Enabled false gives false whatever Allowed holds. With
            /// no setter and no JsonProperty attribute, Json.NET cannot fill it when reading, and
            /// when writing it emits it under its C# name.
            /// </summary>
            public bool WhitelistBlocked => Enabled && !Allowed;
            /// <summary>
            /// Same pattern for Discord: DiscordRequired true with DiscordLinked false yields true,
            /// so callers check one flag instead of combining two. Both inputs default to false
            /// when their keys are absent, which leaves this false.
            /// </summary>
            public bool DiscordBlocked => DiscordRequired && !DiscordLinked;
        }

        /// <summary>
        /// One uploaded module record, used both as the single Active entry and as each History
        /// item of GameModuleAdminView.
        /// </summary>
        public sealed class GameModuleInfo
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("channel")] public string Channel { get; set; }
            /// <summary>
            /// Sha256 is kept as text, so comparing it with a locally computed hash depends on both
            /// sides using the same hex letter case.
            /// </summary>
            [JsonProperty("sha256")] public string Sha256 { get; set; }
            /// <summary>
            /// As an int this caps the recorded size at int.MaxValue bytes, just under 2 GiB, and a
            /// larger JSON number cannot be read into it.
            /// </summary>
            [JsonProperty("sizeBytes")] public int SizeBytes { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
            /// <summary>
            /// Not nullable, so a missing uploadedAt key leaves DateTime.MinValue rather than null.
            /// </summary>
            [JsonProperty("uploadedAt")] public DateTime UploadedAt { get; set; }
            [JsonProperty("active")] public bool Active { get; set; }
        }

        public sealed class GameModuleAdminView
        {
            [JsonProperty("channel")] public string Channel { get; set; }
            /// <summary>
            /// Null when the payload carries no active key. History is likewise null, not empty, if
            /// its key is absent.
            /// </summary>
            [JsonProperty("active")] public GameModuleInfo Active { get; set; }
            [JsonProperty("history")] public List<GameModuleInfo> History { get; set; }
        }

        public sealed class TradeBanRow
        {
            /// <summary>
            /// One row per banned MainKey. Reason stays null when omitted, and AddedAt falls back
            /// to DateTime.MinValue.
            /// </summary>
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
            [JsonProperty("addedAt")] public DateTime AddedAt { get; set; }
        }

        /// <summary>
        /// One entry of ItemStatsResult.Levels. Almost every numeric field is nullable, so readers
        /// must treat null as not given rather than as zero.
        /// </summary>
        public sealed class ItemStatsLevel
        {
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("needItemId")] public int? NeedItemId { get; set; }
            [JsonProperty("needItemCount")] public int? NeedItemCount { get; set; }
            [JsonProperty("successRate")] public int? SuccessRate { get; set; }
            [JsonProperty("endurance")] public int? Endurance { get; set; }
            [JsonProperty("brokenRate")] public int? BrokenRate { get; set; }
            [JsonProperty("downRate")] public int? DownRate { get; set; }
            /// <summary>
            /// Ddd is carried as a string, unlike the integer AddedDDD beside it, so no numeric
            /// parsing happens here.
            /// </summary>
            [JsonProperty("ddd")] public string Ddd { get; set; }
            [JsonProperty("addedDDD")] public int? AddedDDD { get; set; }
            [JsonProperty("dhit")] public int? Dhit { get; set; }
            [JsonProperty("ddv")] public int? Ddv { get; set; }
            [JsonProperty("hddv")] public int? Hddv { get; set; }
            [JsonProperty("dpv")] public int? Dpv { get; set; }
            [JsonProperty("hdpv")] public int? Hdpv { get; set; }
            [JsonProperty("hiddenMonsterDDD")] public int? HiddenMonsterDDD { get; set; }
            /// <summary>
            /// Pattern is free text and is passed through unparsed.
            /// </summary>
            [JsonProperty("pattern")] public string Pattern { get; set; }
        }

        public sealed class ItemStatsResult
        {
            /// <summary>
            /// EnchantKey is nullable, so a result can arrive with no enchant data while MainKey
            /// still defaults to 0 if missing.
            /// </summary>
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("iconPath")] public string IconPath { get; set; }
            [JsonProperty("enchantKey")] public int? EnchantKey { get; set; }
            [JsonProperty("enchantType")] public string EnchantType { get; set; }
            /// <summary>
            /// MaxLevel is sent separately and is not checked against Levels.Count, so code
            /// indexing Levels should bound itself by the list, not by MaxLevel.
            /// </summary>
            [JsonProperty("maxLevel")] public int MaxLevel { get; set; }
            [JsonProperty("levels")] public List<ItemStatsLevel> Levels { get; set; }
        }

        public sealed class UpcomingSpawn
        {
            /// <summary>
            /// One computed upcoming spawn per entry. DurationMinutes here is non-nullable, unlike
            /// BossScheduleRow, so an absent key yields 0 minutes.
            /// </summary>
            [JsonProperty("bossCharacterKey")] public int BossCharacterKey { get; set; }
            [JsonProperty("eventName")] public string EventName { get; set; }
            /// <summary>
            /// The Utc suffix is only a name. With default settings Json.NET sets the DateTime Kind
            /// from the text, so a value without an offset arrives as Unspecified.
            /// </summary>
            [JsonProperty("nextSpawnUtc")] public DateTime NextSpawnUtc { get; set; }
            [JsonProperty("durationMinutes")] public int DurationMinutes { get; set; }
            [JsonProperty("spawnFunction")] public string SpawnFunction { get; set; }
        }

        public sealed class BossScheduleRow
        {
            /// <summary>
            /// One weekly schedule row, identified by EventNo and pointing at a boss through
            /// BossCharacterKey.
            /// </summary>
            [JsonProperty("eventNo")] public int EventNo { get; set; }
            [JsonProperty("eventName")] public string EventName { get; set; }
            [JsonProperty("bossCharacterKey")] public int BossCharacterKey { get; set; }
            /// <summary>
            /// Weekday, StartHour and StartMinute are bytes, so each JSON number must fit 0 to 255.
            /// Nothing here limits hours to 23 or minutes to 59.
            /// </summary>
            [JsonProperty("weekday")] public byte Weekday { get; set; }
            [JsonProperty("startHour")] public byte StartHour { get; set; }
            [JsonProperty("startMinute")] public byte StartMinute { get; set; }
            [JsonProperty("durationMinutes")] public int? DurationMinutes { get; set; }
            /// <summary>
            /// Both window ends are nullable, leaving either side open when its key is absent.
            /// </summary>
            [JsonProperty("activeFrom")] public DateTime? ActiveFrom { get; set; }
            [JsonProperty("activeTo")] public DateTime? ActiveTo { get; set; }
            [JsonProperty("spawnFunction")] public string SpawnFunction { get; set; }
            /// <summary>
            /// NextSpawnUtc arrives already computed. Nothing here derives it from the weekday and
            /// start fields.
            /// </summary>
            [JsonProperty("nextSpawnUtc")] public DateTime NextSpawnUtc { get; set; }
        }

        public sealed class BossAlertSub
        {
            /// <summary>
            /// One subscription per entry as delivered. The type itself does not stop a list from
            /// holding duplicate boss keys.
            /// </summary>
            [JsonProperty("bossCharacterKey")] public int BossCharacterKey { get; set; }
            /// <summary>
            /// Lead time is kept in whole minutes as an int.
            /// </summary>
            [JsonProperty("leadTimeMinutes")] public int LeadTimeMinutes { get; set; }
            [JsonProperty("subscribedAt")] public DateTime SubscribedAt { get; set; }
        }

        public sealed class ItemCatalogReimportQueued
        {
            /// <summary>
            /// Success and Queued are separate flags, so a reply can report success without
            /// queuing. JobId is 0 when its key is absent.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("queued")] public bool Queued { get; set; }
            [JsonProperty("jobId")] public long JobId { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        public sealed class ItemCatalogStatus
        {
            /// <summary>
            /// False when the key is missing. Id and StartedAt then fall back to 0 and
            /// DateTime.MinValue.
            /// </summary>
            [JsonProperty("hasHistory")] public bool HasHistory { get; set; }
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
            /// <summary>
            /// FinishedAt is nullable and InProgress is its own flag, so the run state should be
            /// read from InProgress rather than inferred from a null FinishedAt.
            /// </summary>
            [JsonProperty("finishedAt")] public DateTime? FinishedAt { get; set; }
            [JsonProperty("inProgress")] public bool InProgress { get; set; }
            /// <summary>
            /// Items and Stats are nullable counts, so a run can report one without the other.
            /// </summary>
            [JsonProperty("items")] public int? Items { get; set; }
            [JsonProperty("stats")] public int? Stats { get; set; }
            /// <summary>
            /// Errors is a single string, not a list.
            /// </summary>
            [JsonProperty("errors")] public string Errors { get; set; }
        }

        public sealed class HeroBanner
        {
            /// <summary>
            /// Three plain text fields, each null if its key is missing.
            /// </summary>
            [JsonProperty("pill")] public string Pill { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("body")] public string Body { get; set; }
        }

        public sealed class AnnouncementRow
        {
            /// <summary>
            /// The id must be a string Json.NET can parse as a Guid, or reading the row fails.
            /// </summary>
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("body")] public string Body { get; set; }
            [JsonProperty("severity")] public string Severity { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Not nullable, so a missing key gives DateTime.MinValue, which compares as already
            /// past.
            /// </summary>
            [JsonProperty("expiresAt")] public DateTime ExpiresAt { get; set; }
            [JsonProperty("active")] public bool Active { get; set; }
        }

        /* ---- Player profile ---- */

        public sealed class PlayerProfile
        {
            /// <summary>
            /// UserId is a string here, while WhitelistAccount pairs a string UserId with a Guid
            /// AccountId.
            /// </summary>
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("online")] public bool Online { get; set; }
            [JsonProperty("accountCreatedAt")] public DateTime? AccountCreatedAt { get; set; }
            [JsonProperty("lastSeenAt")] public DateTime? LastSeenAt { get; set; }
            /// <summary>
            /// A long count of minutes. For example, 1500 means 25 hours.
            /// </summary>
            [JsonProperty("totalPlayTimeMin")] public long TotalPlayTimeMin { get; set; }
            [JsonProperty("kills")] public int Kills { get; set; }
            /// <summary>
            /// Kills and Deaths are plain ints, so a ratio computed from them must handle Deaths of
            /// 0.
            /// </summary>
            [JsonProperty("deaths")] public int Deaths { get; set; }
            [JsonProperty("bestStreak")] public int BestStreak { get; set; }
            /// <summary>
            /// Both lists reuse MyStatsAgg and are null, not empty, when their keys are absent.
            /// </summary>
            [JsonProperty("topVictims")] public List<MyStatsAgg> TopVictims { get; set; }
            [JsonProperty("topKillers")] public List<MyStatsAgg> TopKillers { get; set; }
            [JsonProperty("className")] public string ClassName { get; set; }
            /// <summary>
            /// ClassType and Level are nullable, so a profile without a current character leaves
            /// them null while ClassName may also be null.
            /// </summary>
            [JsonProperty("classType")] public int? ClassType { get; set; }
            [JsonProperty("level")] public int? Level { get; set; }
            [JsonProperty("guild")] public string Guild { get; set; }
            /// <summary>
            /// Nullable independently of BestStreak, so a streak can be present with no date.
            /// </summary>
            [JsonProperty("bestStreakDate")] public DateTime? BestStreakDate { get; set; }
            /// <summary>
            /// Each item is a PlayerEncounter, and the list is null when the key is absent.
            /// </summary>
            [JsonProperty("recentEncounters")] public List<PlayerEncounter> RecentEncounters { get; set; }
        }

        public sealed class PlayerEncounter
        {
            /// <summary>
            /// Kind is free text rather than an enum, so callers compare it as a string.
            /// </summary>
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("other")] public string Other { get; set; }
            [JsonProperty("where")] public string Where { get; set; }
            [JsonProperty("when")] public DateTime When { get; set; }
        }

        /* ---- Wishlist ---- */

        public sealed class WishlistEntry
        {
            /// <summary>
            /// MaxPrice is a long, matching PricePerOne in WishlistAlertRow, so the two compare
            /// without narrowing.
            /// </summary>
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("maxPrice")] public long MaxPrice { get; set; }
            [JsonProperty("addedAt")] public DateTime AddedAt { get; set; }
            /// <summary>
            /// Null when the payload has no lastTrigger value.
            /// </summary>
            [JsonProperty("lastTrigger")] public DateTime? LastTrigger { get; set; }
        }

        public sealed class WishlistAlertRow
        {
            /// <summary>
            /// Id is a long, and StockMatched is the int count that came with the alert.
            /// </summary>
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("stockMatched")] public int StockMatched { get; set; }
            [JsonProperty("firedAt")] public DateTime FiredAt { get; set; }
            /// <summary>
            /// SeenAt is nullable while FiredAt is not, so an unseen alert is the one with a null
            /// SeenAt.
            /// </summary>
            [JsonProperty("seenAt")] public DateTime? SeenAt { get; set; }
        }

        /* ---- Silver history ---- */

        public sealed class SilverHistoryPoint
        {
            /// <summary>
            /// Silver is a long per dated point.
            /// </summary>
            [JsonProperty("date")] public DateTime Date { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
        }

        public sealed class SilverHistory
        {
            /// <summary>
            /// Points keep payload order, and nothing here sorts them by Date.
            /// </summary>
            [JsonProperty("points")] public List<SilverHistoryPoint> Points { get; set; }
        }

        /* ---- Giphy ---- */

        public sealed class GiphyResult
        {
            /// <summary>
            /// Width and Height default to 0 when absent, so aspect-ratio math must guard a zero
            /// Height.
            /// </summary>
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("previewUrl")] public string PreviewUrl { get; set; }
            [JsonProperty("fullUrl")] public string FullUrl { get; set; }
            [JsonProperty("width")] public int Width { get; set; }
            [JsonProperty("height")] public int Height { get; set; }
        }

        public sealed class GiphyResponse
        {
            /// <summary>
            /// Configured separates an unconfigured service from a search with no hits. Results can
            /// still be null in either case.
            /// </summary>
            [JsonProperty("configured")] public bool Configured { get; set; }
            [JsonProperty("results")] public List<GiphyResult> Results { get; set; }
        }

        public sealed class WhitelistAccount
        {
            /// <summary>
            /// AccountId is a required Guid here, parsed from a string.
            /// </summary>
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            /// <summary>
            /// LastLoginAt is nullable, so an account can be listed without any login time.
            /// </summary>
            [JsonProperty("lastLoginAt")] public DateTime? LastLoginAt { get; set; }
        }

        public sealed class WhitelistAdminView
        {
            /// <summary>
            /// Enabled and Message mirror the whitelist state, and Accounts lists entries as
            /// WhitelistAccount rows.
            /// </summary>
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("accounts")] public List<WhitelistAccount> Accounts { get; set; }
        }

        public sealed class AdminOnlineUser
        {
            /// <summary>
            /// Nullable here, unlike WhitelistAccount, so an online row can exist without an
            /// account id.
            /// </summary>
            [JsonProperty("accountId")] public Guid? AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("gameUserNo")] public long? GameUserNo { get; set; }
            [JsonProperty("lastSeenAt")] public DateTime? LastSeenAt { get; set; }
            [JsonProperty("whitelisted")] public bool Whitelisted { get; set; }
            [JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
            [JsonProperty("discordId")] public string DiscordId { get; set; }
            /// <summary>
            /// LauncherOpen and InGameServerNo are independent. InGameServerNo is null when no
            /// server number is given.
            /// </summary>
            [JsonProperty("launcherOpen")] public bool LauncherOpen { get; set; }
            [JsonProperty("inGameServerNo")] public int? InGameServerNo { get; set; }
            [JsonProperty("character")] public string Character { get; set; }
            /// <summary>
            /// The character fields are all nullable or reference types, so a row with no character
            /// leaves them null.
            /// </summary>
            [JsonProperty("characterClass")] public int? CharacterClass { get; set; }
            [JsonProperty("characterLevel")] public int? CharacterLevel { get; set; }
            [JsonProperty("characterMinutes")] public int? CharacterMinutes { get; set; }
        }

        /* ---- Leaderboards ---- */

        public sealed class LeaderboardEntry
        {
            /// <summary>
            /// Rank is taken from the payload as sent, and nothing here recomputes it from Value.
            /// </summary>
            [JsonProperty("rank")] public int Rank { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("guild")] public string Guild { get; set; }
            [JsonProperty("online")] public bool Online { get; set; }
            /// <summary>
            /// Value is a long shared by every board. Label and Detail carry text to show with it.
            /// </summary>
            [JsonProperty("value")] public long Value { get; set; }
            [JsonProperty("trend")] public int Trend { get; set; }
            /// <summary>
            /// A string here rather than a Guid as in the admin views, so any parsing is left to
            /// the caller.
            /// </summary>
            [JsonProperty("accountId")] public string AccountId { get; set; }
            [JsonProperty("character")] public string Character { get; set; }
            [JsonProperty("classType")] public int? ClassType { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("detail")] public string Detail { get; set; }
        }

        public sealed class LeaderboardMyRank
        {
            /// <summary>
            /// Carries only rank fields, without the name, guild or online state of a full row.
            /// </summary>
            [JsonProperty("rank")] public int Rank { get; set; }
            [JsonProperty("value")] public long Value { get; set; }
            [JsonProperty("trend")] public int Trend { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("character")] public string Character { get; set; }
            [JsonProperty("detail")] public string Detail { get; set; }
        }

        public sealed class LeaderboardPayload
        {
            /// <summary>
            /// Total is sent apart from Rows, so it need not equal Rows.Count.
            /// </summary>
            [JsonProperty("total")] public int Total { get; set; }
            [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
            /// <summary>
            /// Null when the payload has no myRank object.
            /// </summary>
            [JsonProperty("myRank")] public LeaderboardMyRank MyRank { get; set; }
            [JsonProperty("rows")] public List<LeaderboardEntry> Rows { get; set; }
            /// <summary>
            /// WarmingUp is a separate flag, and a payload can set it alongside any rows.
            /// </summary>
            [JsonProperty("warmingUp")] public bool WarmingUp { get; set; }
        }

        /* ---- Discord connection ---- */

        public sealed class DiscordStartResult
        {
            /// <summary>
            /// Success and Message report the outcome, while AuthorizeUrl and State are returned
            /// together as strings.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("authorizeUrl")] public string AuthorizeUrl { get; set; }
            [JsonProperty("state")] public string State { get; set; }
        }

        public sealed class DiscordStatus
        {
            /// <summary>
            /// Linked, the handle fields and the role fields arrive together, and the Last fields
            /// hold the most recent attempt details as sent.
            /// </summary>
            [JsonProperty("linked")] public bool Linked { get; set; }
            [JsonProperty("discordId")] public string DiscordId { get; set; }
            [JsonProperty("handle")] public string Handle { get; set; }
            [JsonProperty("roleState")] public string RoleState { get; set; }
            [JsonProperty("roleMessage")] public string RoleMessage { get; set; }
            /// <summary>
            /// Fully qualified System.DateTime, nullable like the other timestamps here.
            /// </summary>
            [JsonProperty("lastAttemptAt")] public System.DateTime? LastAttemptAt { get; set; }
            [JsonProperty("lastUsedAt")] public System.DateTime? LastUsedAt { get; set; }
            [JsonProperty("lastHandle")] public string LastHandle { get; set; }
            [JsonProperty("lastError")] public string LastError { get; set; }
        }

        public sealed class DiscordRoleCheck
        {
            [JsonProperty("linked")] public bool Linked { get; set; }
            [JsonProperty("state")] public string State { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        public sealed class DiscordBoosterStatus
        {
            /// <summary>
            /// IsBooster and Linked are separate flags. Error is null when the key is absent.
            /// </summary>
            [JsonProperty("linked")] public bool Linked { get; set; }
            [JsonProperty("isBooster")] public bool IsBooster { get; set; }
            [JsonProperty("lastClaimAt")] public System.DateTime? LastClaimAt { get; set; }
            /// <summary>
            /// NextClaimAt comes from the payload, and nothing here adds CooldownDays to
            /// LastClaimAt.
            /// </summary>
            [JsonProperty("nextClaimAt")] public System.DateTime? NextClaimAt { get; set; }
            [JsonProperty("cooldownDays")] public int CooldownDays { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
        }

        public sealed class DiscordClaimBoosterResult
        {
            /// <summary>
            /// NextClaimAt is nullable, so a result can omit the next claim time.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("nextClaimAt")] public System.DateTime? NextClaimAt { get; set; }
        }

        public sealed class AdminDiscordSettings
        {
            /// <summary>
            /// RequireLink and LinkingConfigured are independent flags.
            /// </summary>
            [JsonProperty("requireLink")] public bool RequireLink { get; set; }
            [JsonProperty("linkingConfigured")] public bool LinkingConfigured { get; set; }
            /// <summary>
            /// These three counts are nullable, so each can be absent apart from the others.
            /// </summary>
            [JsonProperty("linkedAccounts")] public int? LinkedAccounts { get; set; }
            [JsonProperty("unlinkedPlayers")] public int? UnlinkedPlayers { get; set; }
            [JsonProperty("unlinkedRecentPlayers")] public int? UnlinkedRecentPlayers { get; set; }
            [JsonProperty("guildId")] public string GuildId { get; set; }
            [JsonProperty("memberRoleId")] public string MemberRoleId { get; set; }
            /// <summary>
            /// LinkBonusCash is an int, while the item keys and counts for link and booster rewards
            /// are longs.
            /// </summary>
            [JsonProperty("linkBonusCash")] public int LinkBonusCash { get; set; }
            [JsonProperty("linkBonusItemKey")] public long LinkBonusItemKey { get; set; }
            [JsonProperty("linkBonusItemCount")] public long LinkBonusItemCount { get; set; }
            [JsonProperty("linkBonusMessage")] public string LinkBonusMessage { get; set; }
            [JsonProperty("boosterRewardItemKey")] public long BoosterRewardItemKey { get; set; }
            [JsonProperty("boosterRewardItemCount")] public long BoosterRewardItemCount { get; set; }
            [JsonProperty("boosterRewardMessage")] public string BoosterRewardMessage { get; set; }
            /// <summary>
            /// BoosterCooldownDays is a plain int and defaults to 0 when absent.
            /// </summary>
            [JsonProperty("boosterCooldownDays")] public int BoosterCooldownDays { get; set; }
            /// <summary>
            /// Channel and role identifiers are held as strings, not parsed numbers.
            /// </summary>
            [JsonProperty("wallOfShameChannelId")] public string WallOfShameChannelId { get; set; }
            [JsonProperty("killFeedChannelId")] public string KillFeedChannelId { get; set; }
            [JsonProperty("worldChatChannelId")] public string WorldChatChannelId { get; set; }
            [JsonProperty("staffChatChannelId")] public string StaffChatChannelId { get; set; }
            [JsonProperty("leaderboardChannelId")] public string LeaderboardChannelId { get; set; }
            [JsonProperty("statusChannelId")] public string StatusChannelId { get; set; }
            [JsonProperty("antiCheatChannelId")] public string AntiCheatChannelId { get; set; }
            /// <summary>
            /// Sent next to AntiCheatChannelId as its own string, and nothing here ties the two
            /// together.
            /// </summary>
            [JsonProperty("antiCheatChannelEffective")] public string AntiCheatChannelEffective { get; set; }
            /// <summary>
            /// One string rather than a list, so splitting into words is left to the reader.
            /// </summary>
            [JsonProperty("chatFilterWords")] public string ChatFilterWords { get; set; }
            /// <summary>
            /// A double, so fractional hours are allowed. For example, 1.5 means 90 minutes.
            /// </summary>
            [JsonProperty("memberMinPlayHours")] public double MemberMinPlayHours { get; set; }
            [JsonProperty("memberActiveDays")] public int MemberActiveDays { get; set; }
        }

        public sealed class AdminDiscordCheck
        {
            /// <summary>
            /// Each check line pairs a State string with display Text.
            /// </summary>
            [JsonProperty("checks")] public List<AdminDiscordCheckLine> Checks { get; set; }
            /// <summary>
            /// Every count is nullable, so any subset can be missing from a reply.
            /// </summary>
            [JsonProperty("linked")] public int? Linked { get; set; }
            [JsonProperty("holding")] public int? Holding { get; set; }
            [JsonProperty("notInServer")] public int? NotInServer { get; set; }
            [JsonProperty("pending")] public int? Pending { get; set; }
            [JsonProperty("topError")] public string TopError { get; set; }
            [JsonProperty("waitingOnPlay")] public int? WaitingOnPlay { get; set; }
        }

        public sealed class AdminDiscordCheckLine
        {
            /// <summary>
            /// State is a plain string, not an enum.
            /// </summary>
            [JsonProperty("state")] public string State { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
        }

        public sealed class VoteSitesResponse
        {
            /// <summary>
            /// Success and CanVote are separate, so a successful reply can still say voting is not
            /// allowed.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("canVote")] public bool CanVote { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("sites")] public List<VoteSite> Sites { get; set; }
        }

        public sealed partial class VoteSite
        {
            /// <summary>
            /// Key and Name are both strings and are null when their keys are missing.
            /// </summary>
            [JsonProperty("key")] public string Key { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
        }
    }
}
