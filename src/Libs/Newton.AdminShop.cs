/*
 * Data shapes that Newtonsoft.Json reads from and writes to the server for admin and player tools.
 * They cover vote sites and their reward log, the shop catalog, gift codes, dashboard and audit
 * figures, chat and kill logs, and market browsing and orders. Each class maps camelCase JSON keys
 * to properties through JsonProperty, and on deserialization a missing key leaves the property at
 * its default (0, false or null). A few classes add JsonIgnore properties that format raw values
 * for display and stay out of serialized output. Item keys become names through
 * MarketItemNames.Lookup, which takes an int, so the long keys are cast before lookup.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        public sealed partial class VoteSite
        {
            /// <summary>
            /// Vote site fields as the player side reads them; cooldown and reward values mirror
            /// the admin configuration, while the timestamps and outcome fields describe this
            /// player's recent activity.
            /// </summary>
            [JsonProperty("url")] public string Url { get; set; }
            [JsonProperty("cooldownHours")] public int CooldownHours { get; set; }
            [JsonProperty("rewardCash")] public int RewardCash { get; set; }
            [JsonProperty("rewardItemKey")] public long RewardItemKey { get; set; }
            [JsonProperty("rewardItemCount")] public long RewardItemCount { get; set; }
            /// <summary>
            /// The nullable timestamps stay null when the JSON value is null or absent, so callers
            /// must check HasValue before reading Value.
            /// </summary>
            [JsonProperty("lastRewardAt")] public DateTime? LastRewardAt { get; set; }
            [JsonProperty("nextVoteAt")] public DateTime? NextVoteAt { get; set; }
            [JsonProperty("waitSeconds")] public int WaitSeconds { get; set; }
            [JsonProperty("lastOutcome")] public string LastOutcome { get; set; }
            [JsonProperty("lastOutcomeAt")] public DateTime? LastOutcomeAt { get; set; }
            [JsonProperty("lastOutcomeText")] public string LastOutcomeText { get; set; }
        }

        /// <summary>
        /// One voting site as an admin sees it: the server's stored configuration, whether it is live,
        /// what it pays, and its reward totals.
        /// </summary>
        public sealed class AdminVoteSite
        {
            /// <summary>
            /// Most fields here are stored configuration sent back and forth as-is; Live, Problems,
            /// Rewarded24h, Rewarded30d and LastCallbackAt are read from the server and only feed
            /// the display properties below.
            /// </summary>
            [JsonProperty("key")] public string Key { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
            [JsonProperty("voteUrl")] public string VoteUrl { get; set; }
            [JsonProperty("callbackUrl")] public string CallbackUrl { get; set; }
            [JsonProperty("siteSecret")] public string SiteSecret { get; set; }
            /// <summary>
            /// AllowedIps and SuccessValues are each a single string; nothing in this class splits
            /// them into separate entries.
            /// </summary>
            [JsonProperty("allowedIps")] public string AllowedIps { get; set; }
            [JsonProperty("cooldownHours")] public int CooldownHours { get; set; }
            [JsonProperty("rewardCash")] public int RewardCash { get; set; }
            [JsonProperty("rewardItemKey")] public long RewardItemKey { get; set; }
            [JsonProperty("rewardItemCount")] public long RewardItemCount { get; set; }
            [JsonProperty("rewardMessage")] public string RewardMessage { get; set; }
            [JsonProperty("tokenParam")] public string TokenParam { get; set; }
            [JsonProperty("voterIpParam")] public string VoterIpParam { get; set; }
            [JsonProperty("successParam")] public string SuccessParam { get; set; }
            [JsonProperty("successValues")] public string SuccessValues { get; set; }
            [JsonProperty("secretParam")] public string SecretParam { get; set; }
            [JsonProperty("reasonParam")] public string ReasonParam { get; set; }
            [JsonProperty("responseBody")] public string ResponseBody { get; set; }
            [JsonProperty("callbackSuffix")] public string CallbackSuffix { get; set; }
            [JsonProperty("notes")] public string Notes { get; set; }
            [JsonProperty("live")] public bool Live { get; set; }
            /// <summary>
            /// Problems is null, not an empty list, when the key is missing, so iterating it needs
            /// a null check.
            /// </summary>
            [JsonProperty("problems")] public List<string> Problems { get; set; }
            [JsonProperty("rewarded24h")] public int Rewarded24h { get; set; }
            [JsonProperty("rewarded30d")] public int Rewarded30d { get; set; }
            [JsonProperty("lastCallbackAt")] public DateTime? LastCallbackAt { get; set; }

            /// <summary>
            /// Enabled takes priority over Live: a disabled site reads "Off" even when Live is
            /// true, and only an enabled site shows "Live" or, when Live is false, "Needs setup".
            /// </summary>
            [JsonIgnore] public string StateDisplay => !Enabled ? "Off" : (Live ? "Live" : "Needs setup");
            [JsonIgnore] public string RewardDisplay
            {
                get
                {
                    // Collects up to two reward parts and joins them with " + ". For example,
                    // RewardCash 1500 with RewardItemKey 42 and RewardItemCount 0 yields "1,500
                    // cash + <name of 42> ×1" under an English culture, because the count is
                    // raised to at least 1 and N0 groups thousands using the current culture.
                    var parts = new List<string>();
                    if (RewardCash > 0) parts.Add(RewardCash.ToString("N0") + " cash");
                    // A zero or negative RewardItemKey counts as no item, so the item part is
                    // skipped entirely instead of looking up a name.
                    if (RewardItemKey > 0) parts.Add(MarketItemNames.Lookup((int)RewardItemKey)
                        + " ×" + (Math.Max(1, RewardItemCount)).ToString("N0"));
                    // When neither cash nor an item is configured, the text is an em dash rather
                    // than an empty string, so the cell never shows up blank.
                    return parts.Count > 0 ? string.Join(" + ", parts) : "—";
                }
            }
            /// <summary>
            /// Shows the raw hour count with an "h" suffix, so 48 shows as "48h" and is never
            /// converted to days.
            /// </summary>
            [JsonIgnore] public string CooldownDisplay => CooldownHours + "h";
            /// <summary>
            /// A null timestamp shows "never". Otherwise the value is converted to local time
            /// (DateTime.ToLocalTime treats an Unspecified kind as UTC) and formatted with the
            /// invariant culture as abbreviated month, unpadded day and 24-hour time, so month
            /// names do not follow the user's language.
            /// </summary>
            [JsonIgnore] public string LastCallbackDisplay =>
                LastCallbackAt == null ? "never" : LastCallbackAt.Value.ToLocalTime().ToString("MMM d HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>One row of the reward attempt log.</summary>
        public sealed class AdminVoteLogRow
        {
            /// <summary>
            /// One logged reward attempt; AccountId, ItemKey, ItemCount and DeliveryId are
            /// nullable, so a row can record an attempt that has no linked account, item or
            /// delivery.
            /// </summary>
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("site")] public string Site { get; set; }
            [JsonProperty("outcome")] public string Outcome { get; set; }
            [JsonProperty("token")] public string Token { get; set; }
            [JsonProperty("accountId")] public Guid? AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("family")] public string Family { get; set; }
            [JsonProperty("voterIp")] public string VoterIp { get; set; }
            [JsonProperty("callerIp")] public string CallerIp { get; set; }
            [JsonProperty("cashAwarded")] public int CashAwarded { get; set; }
            [JsonProperty("itemKey")] public long? ItemKey { get; set; }
            [JsonProperty("itemCount")] public long? ItemCount { get; set; }
            [JsonProperty("deliveryId")] public Guid? DeliveryId { get; set; }
            [JsonProperty("detail")] public string Detail { get; set; }

            /// <summary>
            /// Local time with seconds in a year-month-day layout and the invariant culture, so
            /// sorting the text also orders rows in time.
            /// </summary>
            [JsonIgnore] public string When => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
            /// <summary>
            /// Picks the first non-blank identity: Family, then UserId, then Token with a "token "
            /// prefix, otherwise an em dash. Whitespace-only values count as blank, so Family "  "
            /// with UserId "abc" gives "abc".
            /// </summary>
            [JsonIgnore] public string Player => !string.IsNullOrWhiteSpace(Family) ? Family
                : (!string.IsNullOrWhiteSpace(UserId) ? UserId
                : (!string.IsNullOrWhiteSpace(Token) ? "token " + Token : "—"));
            [JsonIgnore] public string Paid
            {
                get
                {
                    // Built like AdminVoteSite.RewardDisplay with two differences: a null
                    // ItemCount shows as 1 but a stored 0 is shown as 0, and with nothing paid the
                    // result is an empty string instead of a dash.
                    var parts = new List<string>();
                    if (CashAwarded > 0) parts.Add(CashAwarded.ToString("N0") + " cash");
                    if (ItemKey.HasValue && ItemKey.Value > 0)
                        parts.Add(MarketItemNames.Lookup((int)ItemKey.Value) + " ×" + (ItemCount ?? 1).ToString("N0"));
                    return parts.Count > 0 ? string.Join(" + ", parts) : "";
                }
            }
            /// <summary>
            /// A null VoterIp shows as an em dash; CallerIp is appended after two spaces and "via"
            /// only when it is non-blank, so a row with only a caller shows the dash followed by
            /// the via part.
            /// </summary>
            [JsonIgnore] public string Addresses => (VoterIp ?? "—") + (string.IsNullOrWhiteSpace(CallerIp) ? "" : "  via " + CallerIp);
        }

        /// <summary>
        /// Result of a vote site change that reports success and a message along with the callback
        /// URL, which the caller can copy back into its AdminVoteSite.
        /// </summary>
        public sealed class AdminVoteRotateResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("callbackUrl")] public string CallbackUrl { get; set; }
        }

        /// <summary>
        /// Wraps only a list of AdminDiscordCheckLine, the same line type that
        /// AdminGameLoginLock.Checks uses, so both results can be shown the same way.
        /// </summary>
        public sealed class AdminWhitelistCheck
        {
            [JsonProperty("checks")] public List<AdminDiscordCheckLine> Checks { get; set; }
        }

        /// <summary>
        /// Status of the game login lock: two flags, four integer row counts, and the same
        /// check-line list as the whitelist check.
        /// </summary>
        public sealed class AdminGameLoginLock
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("hashKnown")] public bool HashKnown { get; set; }
            [JsonProperty("armedNow")] public int ArmedNow { get; set; }
            [JsonProperty("lockedRows")] public int LockedRows { get; set; }
            [JsonProperty("onlineRows")] public int OnlineRows { get; set; }
            [JsonProperty("validRows")] public int ValidRows { get; set; }
            [JsonProperty("checks")] public List<AdminDiscordCheckLine> Checks { get; set; }
        }
        /// <summary>
        /// Top level of the shop catalog; subcategories and items point back to a category through
        /// their CategoryId.
        /// </summary>
        public sealed class AdminCategory
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
            [JsonProperty("isVisible")] public bool IsVisible { get; set; }
        }
        /// <summary>
        /// CategoryId is a plain int, so every subcategory belongs to exactly one category.
        /// </summary>
        public sealed class AdminSubcategory
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("categoryId")] public int CategoryId { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
            [JsonProperty("isVisible")] public bool IsVisible { get; set; }
        }
        /// <summary>
        /// One catalog entry. SubCategoryId is nullable, so an item can sit directly under its
        /// category.
        /// </summary>
        public sealed class AdminShopItem
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("categoryId")] public int CategoryId { get; set; }
            [JsonProperty("subCategoryId")] public int? SubCategoryId { get; set; }
            [JsonProperty("gameItemId")] public long GameItemId { get; set; }
            [JsonProperty("enchantLevel")] public int EnchantLevel { get; set; }
            /// <summary>
            /// QuantityPerPurchase and GameItemId are long, while Price and DiscountPct are int;
            /// values sent to the server must fit those widths.
            /// </summary>
            [JsonProperty("quantityPerPurchase")] public long QuantityPerPurchase { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("imageUrl")] public string ImageUrl { get; set; }
            [JsonProperty("price")] public int Price { get; set; }
            [JsonProperty("discountPct")] public int DiscountPct { get; set; }
            [JsonProperty("isLimitedStock")] public bool IsLimitedStock { get; set; }
            /// <summary>
            /// StockRemaining is nullable and kept apart from the IsLimitedStock flag, so the flag
            /// and the count have to be read together.
            /// </summary>
            [JsonProperty("stockRemaining")] public long? StockRemaining { get; set; }
            /// <summary>
            /// ValidFrom and ValidTo are each nullable, so either end of the sale window can be
            /// left open in the JSON.
            /// </summary>
            [JsonProperty("validFrom")] public DateTime? ValidFrom { get; set; }
            [JsonProperty("validTo")] public DateTime? ValidTo { get; set; }
            [JsonProperty("isVisible")] public bool IsVisible { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
        }
        /// <summary>
        /// Left unsealed so AdminGiftCodeDetail can extend it. MaxRedemptions is nullable while
        /// RedemptionsUsed is a plain count that defaults to 0.
        /// </summary>
        public class AdminGiftCodeSummary
        {
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("code")] public string Code { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("maxRedemptions")] public int? MaxRedemptions { get; set; }
            [JsonProperty("redemptionsUsed")] public int RedemptionsUsed { get; set; }
            [JsonProperty("oncePerAccount")] public bool OncePerAccount { get; set; }
            [JsonProperty("validFrom")] public DateTime? ValidFrom { get; set; }
            [JsonProperty("validTo")] public DateTime? ValidTo { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("cashAmount")] public int CashAmount { get; set; }
            /// <summary>
            /// ItemCount is an int taken straight from the summary JSON; the item rows themselves
            /// arrive only in AdminGiftCodeDetail.Items.
            /// </summary>
            [JsonProperty("itemCount")] public int ItemCount { get; set; }
        }
        /// <summary>
        /// Inherits every summary key, so a single deserialization of a detail response fills the
        /// summary fields as well as the Items and Redemptions lists.
        /// </summary>
        public sealed class AdminGiftCodeDetail : AdminGiftCodeSummary
        {
            [JsonProperty("items")] public List<AdminGiftCodeItem> Items { get; set; }
            [JsonProperty("redemptions")] public List<AdminGiftCodeRedemption> Redemptions { get; set; }
        }
        public sealed class AdminGiftCodeItem
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("gameItemId")] public long GameItemId { get; set; }
            [JsonProperty("enchantLevel")] public int EnchantLevel { get; set; }
            /// <summary>
            /// Quantity is long, while EnchantLevel is int, matching the widths AdminShopItem uses
            /// for the same ideas.
            /// </summary>
            [JsonProperty("quantity")] public long Quantity { get; set; }
        }
        public sealed class AdminGiftCodeRedemption
        {
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("redeemedAt")] public DateTime RedeemedAt { get; set; }
        }
        /// <summary>
        /// The Id and Code of the created gift code sit next to Success and Message; when a key is
        /// absent they keep their defaults (Guid.Empty and null).
        /// </summary>
        public sealed class AdminCreateGiftCodeResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("code")] public string Code { get; set; }
        }
        /// <summary>Numbers for the admin dashboard.</summary>
        public sealed class AdminDashboardStats
        {
            /// <summary>
            /// User counts are int, while the cash totals and revenue are long, so large totals can
            /// exceed the int range.
            /// </summary>
            [JsonProperty("totalUsers")] public int TotalUsers { get; set; }
            [JsonProperty("activeLast7d")] public int ActiveLast7d { get; set; }
            [JsonProperty("activeLast30d")] public int ActiveLast30d { get; set; }
            [JsonProperty("cashInCirculation")] public long CashInCirculation { get; set; }
            [JsonProperty("lifetimeCashIssued")] public long LifetimeCashIssued { get; set; }
            [JsonProperty("lifetimeCashDonated")] public long LifetimeCashDonated { get; set; }
            [JsonProperty("pendingDeliveries")] public int PendingDeliveries { get; set; }
            [JsonProperty("purchasesLast7d")] public int PurchasesLast7d { get; set; }
            [JsonProperty("revenueLast7d")] public long RevenueLast7d { get; set; }
            /// <summary>
            /// Both nested lists stay null when the server omits them, so the dashboard must check
            /// before binding them.
            /// </summary>
            [JsonProperty("topItems")] public List<AdminTopItem> TopItems { get; set; }
            [JsonProperty("recentAuditEntries")] public List<AdminAuditEntry> RecentAuditEntries { get; set; }
        }
        /// <summary>A shop item with its units sold and revenue.</summary>
        public sealed class AdminTopItem
        {
            /// <summary>
            /// Units sold and revenue are long and are taken as sent; nothing here computes them.
            /// </summary>
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("unitsSold")] public long UnitsSold { get; set; }
            [JsonProperty("revenue")] public long Revenue { get; set; }
        }
        /// <summary>One line of the recent admin audit log.</summary>
        public sealed class AdminAuditEntry
        {
            /// <summary>
            /// Id is long and Details is free text; ActionType is a string, not an enum, so new
            /// action names deserialize without changes to this class.
            /// </summary>
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("actionType")] public string ActionType { get; set; }
            [JsonProperty("byUserId")] public string ByUserId { get; set; }
            [JsonProperty("targetUserId")] public string TargetUserId { get; set; }
            [JsonProperty("details")] public string Details { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
        }
        /// <summary>One row of the chat log.</summary>
        public sealed class ChatLogEntry
        {
            /// <summary>
            /// LogNo is a long row number; ChatType stays a raw int with no mapping in this class.
            /// </summary>
            [JsonProperty("logNo")] public long LogNo { get; set; }
            [JsonProperty("chatType")] public int ChatType { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            /// <summary>
            /// The JSON key is "when"; the C# property keeps the same name.
            /// </summary>
            [JsonProperty("when")] public DateTime When { get; set; }
        }

        /// <summary>One kill, with both parties' guilds.</summary>
        public sealed class KillLogEntry
        {
            /// <summary>
            /// KillNo is long, and the guild fields are strings that can be null when the JSON
            /// leaves them out.
            /// </summary>
            [JsonProperty("killNo")] public long KillNo { get; set; }
            [JsonProperty("when")] public DateTime When { get; set; }
            [JsonProperty("killer")] public string Killer { get; set; }
            [JsonProperty("killerGuild")] public string KillerGuild { get; set; }
            [JsonProperty("victim")] public string Victim { get; set; }
            [JsonProperty("victimGuild")] public string VictimGuild { get; set; }
            [JsonProperty("killStreak")] public int KillStreak { get; set; }
            [JsonProperty("typeOfKill")] public string TypeOfKill { get; set; }
        }

        /// <summary>
        /// Carries one long under "latestLogNo", the same type as ChatLogEntry.LogNo.
        /// </summary>
        public sealed class LatestLogNoResponse
        {
            [JsonProperty("latestLogNo")] public long LatestLogNo { get; set; }
        }
        /// <summary>
        /// Carries one long under "latestKillNo", the same type as KillLogEntry.KillNo.
        /// </summary>
        public sealed class LatestKillNoResponse
        {
            [JsonProperty("latestKillNo")] public long LatestKillNo { get; set; }
        }

        /// <summary>
        /// MainKey is int here, while the vote and shop classes keep item keys as long;
        /// MarketItemNames.Lookup takes this int directly without a cast.
        /// </summary>
        public sealed class MarketBrowseRow
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("basePrice")] public long BasePrice { get; set; }
            [JsonProperty("totalStock")] public long TotalStock { get; set; }
            /// <summary>
            /// Stock, pre-order and trade totals are long, and VariantCount is a plain int count.
            /// </summary>
            [JsonProperty("preOrderTotal")] public long PreOrderTotal { get; set; }
            [JsonProperty("variantCount")] public int VariantCount { get; set; }
            [JsonProperty("mainCategory")] public int MainCategory { get; set; }
            [JsonProperty("subCategory")] public int SubCategory { get; set; }
            [JsonProperty("totalTrades")] public long TotalTrades { get; set; }
        }

        /// <summary>
        /// The C# property Sealed maps to the JSON key "sealedItem", so renaming the property does
        /// not change the wire format.
        /// </summary>
        public sealed class MyWalletItem
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("count")] public long Count { get; set; }
            [JsonProperty("sealedItem")] public bool Sealed { get; set; }
        }

        public sealed class MarketAccountInfo
        {
            /// <summary>
            /// When the key is missing, Ready defaults to false, ValuePackUntil to null and
            /// ValuePackActive to false.
            /// </summary>
            [JsonProperty("ready")] public bool Ready { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
            [JsonProperty("valuePackUntil")] public DateTime? ValuePackUntil { get; set; }
            [JsonProperty("valuePackActive")] public bool ValuePackActive { get; set; }
            /// <summary>
            /// TaxBonus and SaleKeepRate are doubles taken as sent; nothing here derives one from
            /// the other.
            /// </summary>
            [JsonProperty("taxBonus")] public double TaxBonus { get; set; }
            [JsonProperty("saleKeepRate")] public double SaleKeepRate { get; set; }
        }

        /// <summary>
        /// RomanFrom is nullable here, while EnchantNameInfo.RomanFrom is a plain int that becomes
        /// 0 when the key is missing.
        /// </summary>
        public sealed class MarketItemDetail
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("mainCategory")] public int MainCategory { get; set; }
            [JsonProperty("subCategory")] public int SubCategory { get; set; }
            [JsonProperty("isPearlItem")] public bool IsPearlItem { get; set; }
            /// <summary>
            /// Entries stays null if absent; each MarketEntry brings its own Levels and PriceTable
            /// lists.
            /// </summary>
            [JsonProperty("entries")] public List<MarketEntry> Entries { get; set; }
            [JsonProperty("romanFrom")] public int? RomanFrom { get; set; }
        }

        public sealed class EnchantNameInfo
        {
            /// <summary>
            /// Max is nullable, so an absent or null max stays distinct from 0.
            /// </summary>
            [JsonProperty("max")] public int? Max { get; set; }
            [JsonProperty("romanFrom")] public int RomanFrom { get; set; }
        }

        public sealed class MarketEntry
        {
            /// <summary>
            /// Prices, trade bounds and counts are all long, and LastTradeTime is nullable for
            /// entries with no recorded trade.
            /// </summary>
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("minLevel")] public int MinLevel { get; set; }
            [JsonProperty("maxLevel")] public int MaxLevel { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("minPrice")] public long MinPrice { get; set; }
            [JsonProperty("maxPrice")] public long MaxPrice { get; set; }
            [JsonProperty("tradeLow")] public long TradeLow { get; set; }
            [JsonProperty("tradeHigh")] public long TradeHigh { get; set; }
            [JsonProperty("lastTradePrice")] public long LastTradePrice { get; set; }
            [JsonProperty("lastTradeTime")] public DateTime? LastTradeTime { get; set; }
            [JsonProperty("totalTrades")] public long TotalTrades { get; set; }
            [JsonProperty("forSale")] public long ForSale { get; set; }
            [JsonProperty("wanted")] public long Wanted { get; set; }
            /// <summary>
            /// Blocked is a plain bool, so an entry without the key deserializes as not blocked.
            /// </summary>
            [JsonProperty("blocked")] public bool Blocked { get; set; }
            [JsonProperty("levels")] public List<MarketLevel> Levels { get; set; }
            [JsonProperty("priceTable")] public List<MarketPriceRow> PriceTable { get; set; }
        }

        public sealed class MarketLevel
        {
            /// <summary>
            /// Level is int; MaterialKey is an int item key, the same type as
            /// MarketBrowseRow.MainKey.
            /// </summary>
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("materialKey")] public int MaterialKey { get; set; }
            [JsonProperty("materialCount")] public long MaterialCount { get; set; }
            [JsonProperty("materialPrice")] public long MaterialPrice { get; set; }
            [JsonProperty("extraPerOne")] public long ExtraPerOne { get; set; }
        }

        public sealed class MarketPriceRow
        {
            /// <summary>
            /// A single price step with its for-sale and wanted counts, the same count fields that
            /// MarketEntry keeps as totals.
            /// </summary>
            [JsonProperty("price")] public long Price { get; set; }
            [JsonProperty("forSale")] public long ForSale { get; set; }
            [JsonProperty("wanted")] public long Wanted { get; set; }
        }

        public sealed class MarketPriceLevels
        {
            /// <summary>
            /// Prices is a list of long and can be null even when Success is true, if the server
            /// leaves it out.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("prices")] public List<long> Prices { get; set; }
        }

        public sealed class MarketOrders
        {
            /// <summary>
            /// TradingOpen is bool? so an absent or null value stays distinct from false, while
            /// GameLinked is a plain bool and defaults to false.
            /// </summary>
            [JsonProperty("gameLinked")] public bool GameLinked { get; set; }
            [JsonProperty("tradingOpen")] public bool? TradingOpen { get; set; }
            [JsonProperty("tradingClosedReason")] public string TradingClosedReason { get; set; }
            /// <summary>
            /// Account, Listings and Preorders stay null when their keys are missing.
            /// </summary>
            [JsonProperty("account")] public MarketAccountInfo Account { get; set; }
            [JsonProperty("listings")] public List<MarketListingView> Listings { get; set; }
            [JsonProperty("preorders")] public List<MarketPreorderView> Preorders { get; set; }
        }

        public sealed partial class MarketListingView
        {
            /// <summary>
            /// SellNo is long; MainKey, SubKey and Level are int, the same types MarketEntry and
            /// MyWalletItem use for these keys.
            /// </summary>
            [JsonProperty("sellNo")] public long SellNo { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
        }
    }
}
