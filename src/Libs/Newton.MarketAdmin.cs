/*
 * Defines the plain data classes, nested in the static Newton class, that Newtonsoft.Json fills
 * from JSON text and writes back out. Each property is mapped to a JSON key by a JsonProperty
 * attribute, so renaming a C# property leaves the wire format unchanged and only the attribute
 * string decides it. GameFile and LauncherInfo have their own FromJson helpers, and both pass the
 * shared Converter.Settings so they parse under one configuration. The private JTokenConverter's
 * write side passes JToken values through unchanged and writes null for anything else. The classes
 * hold no shared state, and their get/set properties can be set in any order.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Windows.Media.Animation;

namespace Quavilia.Libs {
    internal static partial class Newton {
        private sealed partial class JTokenConverter : JsonConverter {
            /// <summary>
            /// Writes the value without looking at the serializer s, so settings such as formatting
            /// converters on s do not reshape the token; the token's own structure is emitted as
            /// is.
            /// </summary>
            public override void WriteJson(Newtonsoft.Json.JsonWriter w, object value, Newtonsoft.Json.JsonSerializer s) 
            { 
                var t = value as Newtonsoft.Json.Linq.JToken; 
                // The `as` cast turns both a null value and a non-JToken value into null, so both
                // take the JSON null path below instead of throwing an invalid cast.
                if (t != null) 
                { 
                    t.WriteTo(w); 
                    // Returning here is required: falling through would also call WriteNull,
                    // leaving two values where one was expected and making the writer reject the
                    // second token or produce malformed JSON.
                    return; 
                } 
                // Reached for null and for any object that is not a JToken, for example a plain
                // string, which is written as JSON null rather than as its text.
                w.WriteNull(); 
            } 
        }
        /// <summary>
        /// One patch note as JSON; the id is read from a GUID string, and a malformed GUID string
        /// fails deserialization of the whole row.
        /// </summary>
        public sealed class AdminPatchNoteRow
        {
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("summary")] public string Summary { get; set; }
            [JsonProperty("body")] public string Body { get; set; }
            /// <summary>
            /// Tags is a single string rather than a list, so any separator inside it is kept as is
            /// and never split here.
            /// </summary>
            [JsonProperty("tags")] public string Tags { get; set; }
            /// <summary>
            /// PublishedAt, CreatedAt and UpdatedAt are non-nullable, so under Newtonsoft's default
            /// handling a JSON null for them fails deserialization, and an absent key leaves
            /// DateTime.MinValue.
            /// </summary>
            [JsonProperty("publishedAt")] public DateTime PublishedAt { get; set; }
            [JsonProperty("isPublished")] public bool IsPublished { get; set; }
            [JsonProperty("pinned")] public bool Pinned { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
        }

        /// <summary>
        /// One element of a JSON array describing a downloadable file.
        /// </summary>
        public sealed class GameFile
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("url")] public string Url { get; set; }
            /// <summary>
            /// Size is a long, so files larger than int.MaxValue bytes (about 2 GB) still fit
            /// without overflow.
            /// </summary>
            [JsonProperty("size")] public long Size { get; set; }
            /// <summary>
            /// LastModified stays a raw integer rather than a DateTime, so no date parsing or
            /// time-zone conversion happens on read; callers choose how to interpret it.
            /// </summary>
            [JsonProperty("last_modified")] public long LastModified { get; set; }
            /// <summary>
            /// Hash is kept as text exactly as received; nothing here checks its length or format.
            /// </summary>
            [JsonProperty("hash")] public string Hash { get; set; }

            /// <summary>
            /// Expects a top-level JSON array: "[]" gives an empty list, the literal "null" gives a
            /// null list, and a top-level object fails because it cannot become a List.
            /// </summary>
            public static List<GameFile> FromJson(string json)
            {
                return JsonConvert.DeserializeObject<List<GameFile>>(json, Converter.Settings);
            }
        }

        /// <summary>
        /// Snake_case keys are mapped explicitly, so the C# names need not match the JSON spelling.
        /// </summary>
        public sealed class LauncherInfo
        {
            [JsonProperty("launcher_version")] public string LauncherVersion { get; set; }
            [JsonProperty("launcher_url")] public string LauncherUrl { get; set; }
            /// <summary>
            /// Both SHA-256 values are plain strings; no comparison or hex parsing happens in this
            /// class.
            /// </summary>
            [JsonProperty("launcher_sha256")] public string LauncherSha256 { get; set; }
            [JsonProperty("bundle_url")] public string BundleUrl { get; set; }
            [JsonProperty("bundle_sha256")] public string BundleSha256 { get; set; }
            [JsonProperty("bundle_size")] public long BundleSize { get; set; }
            [JsonProperty("icon_base")] public string IconBase { get; set; }

            /// <summary>
            /// Same shared settings as GameFile.FromJson, but here the top level must be a JSON
            /// object; the literal "null" returns null.
            /// </summary>
            public static LauncherInfo FromJson(string json) => JsonConvert.DeserializeObject<LauncherInfo>(json, Converter.Settings);
        }

        /// <summary>
        /// Totals are longs while MainKey and VariantCount are ints, so a variantCount above
        /// int.MaxValue fails to convert.
        /// </summary>
        public sealed class MarketSummary
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("basePrice")] public long BasePrice { get; set; }
            [JsonProperty("totalStock")] public long TotalStock { get; set; }
            [JsonProperty("preOrderTotal")] public long PreOrderTotal { get; set; }
            [JsonProperty("variantCount")] public int VariantCount { get; set; }
        }

        /// <summary>
        /// One sell row; only RegisterDate is nullable, so it alone accepts a JSON null, while a
        /// null in any numeric or bool field fails under default handling.
        /// </summary>
        public sealed class MarketSell
        {
            [JsonProperty("sellNo")] public long SellNo { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("leftCount")] public long LeftCount { get; set; }
            [JsonProperty("soldCount")] public long SoldCount { get; set; }
            [JsonProperty("accumulateMoney")] public long AccumulateMoney { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("serverNo")] public int ServerNo { get; set; }
            [JsonProperty("registerDate")] public DateTime? RegisterDate { get; set; }
            /// <summary>
            /// The three flags are plain bools, so an absent key reads as false, the same as an
            /// explicit false.
            /// </summary>
            [JsonProperty("isSealed")] public bool IsSealed { get; set; }
            [JsonProperty("isRingBuff")] public bool IsRingBuff { get; set; }
            [JsonProperty("isActive")] public bool IsActive { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
        }

        /// <summary>
        /// Shaped like MarketSell but with boughtCount and escrow in place of soldCount and
        /// accumulateMoney, and without the flag fields.
        /// </summary>
        public sealed class MarketBuy
        {
            [JsonProperty("buyNo")] public long BuyNo { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("leftCount")] public long LeftCount { get; set; }
            [JsonProperty("boughtCount")] public long BoughtCount { get; set; }
            [JsonProperty("escrow")] public long Escrow { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("serverNo")] public int ServerNo { get; set; }
            [JsonProperty("registerDate")] public DateTime? RegisterDate { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
        }

        /// <summary>
        /// Neither list has an initializer, so an absent or null key leaves it null rather than
        /// empty; code that iterates Sells or Buys must handle null.
        /// </summary>
        public sealed class MarketVariants
        {
            [JsonProperty("sells")] public List<MarketSell> Sells { get; set; }
            [JsonProperty("buys")] public List<MarketBuy> Buys { get; set; }
        }

        /// <summary>
        /// Minimum and maximum prices come in plain and "real" pairs held independently; nothing in
        /// this class relates or checks them against each other.
        /// </summary>
        public sealed class MarketItem
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("basePrice")] public long BasePrice { get; set; }
            [JsonProperty("minPrice")] public long MinPrice { get; set; }
            [JsonProperty("realMinPrice")] public long RealMinPrice { get; set; }
            [JsonProperty("maxPrice")] public long MaxPrice { get; set; }
            [JsonProperty("realMaxPrice")] public long RealMaxPrice { get; set; }
            [JsonProperty("isDisplay")] public bool IsDisplay { get; set; }
            /// <summary>
            /// CurrentTrend and FluctuationType are bytes, so a JSON number outside 0 to 255, such
            /// as 300, fails conversion instead of wrapping.
            /// </summary>
            [JsonProperty("currentTrend")] public byte CurrentTrend { get; set; }
            [JsonProperty("fluctuationType")] public byte FluctuationType { get; set; }
            [JsonProperty("fluctuationPrice")] public long FluctuationPrice { get; set; }
            [JsonProperty("totalTradeCount")] public long TotalTradeCount { get; set; }
            [JsonProperty("sumTradeCount")] public long SumTradeCount { get; set; }
            [JsonProperty("sumTradePrice")] public long SumTradePrice { get; set; }
            [JsonProperty("accumulateBiddingCount")] public long AccumulateBiddingCount { get; set; }
            /// <summary>
            /// Nullable, so a row that has never traded can carry null here while LastTradePrice, a
            /// plain long, reads as 0.
            /// </summary>
            [JsonProperty("lastTradeTime")] public DateTime? LastTradeTime { get; set; }
            [JsonProperty("lastTradePrice")] public long LastTradePrice { get; set; }
            [JsonProperty("priceGroupKey")] public long PriceGroupKey { get; set; }
            [JsonProperty("blocked")] public bool Blocked { get; set; }
            [JsonProperty("isMarketEntry")] public bool IsMarketEntry { get; set; }
        }

        /// <summary>
        /// Level bounds arrive as two separate ints; no rule here keeps MinLevel at or below
        /// MaxLevel.
        /// </summary>
        public sealed class MarketGroupInfo
        {
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("minLevel")] public int MinLevel { get; set; }
            [JsonProperty("maxLevel")] public int MaxLevel { get; set; }
            [JsonProperty("basePrice")] public long BasePrice { get; set; }
            [JsonProperty("realMinPrice")] public long RealMinPrice { get; set; }
            [JsonProperty("realMaxPrice")] public long RealMaxPrice { get; set; }
            [JsonProperty("onMarket")] public bool OnMarket { get; set; }
            [JsonProperty("blocked")] public bool Blocked { get; set; }
        }

        /// <summary>
        /// Status block with a free-text error and a nullable load time, which stays null when the
        /// JSON carries null or omits the key.
        /// </summary>
        public sealed class MarketDataStatus
        {
            [JsonProperty("loaded")] public bool Loaded { get; set; }
            [JsonProperty("verified")] public bool Verified { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("items")] public int Items { get; set; }
            [JsonProperty("loadedAtUtc")] public DateTime? LoadedAtUtc { get; set; }
            /// <summary>
            /// Inside this class the name Directory resolves to this property, so any code added
            /// here that needs System.IO.Directory must qualify it in full.
            /// </summary>
            [JsonProperty("directory")] public string Directory { get; set; }
        }

        /// <summary>
        /// Wraps a MarketDataStatus under the "data" key; Data stays null when that key is absent
        /// or null.
        /// </summary>
        public sealed class MarketWebTrading
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("data")] public MarketDataStatus Data { get; set; }
        }

        /// <summary>
        /// Rate is a decimal, so a value like 0.85 is held exactly instead of as a binary
        /// approximation; RefuseCategories is one string rather than a list.
        /// </summary>
        public sealed class MarketSellToServer
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("working")] public bool Working { get; set; }
            [JsonProperty("rate")] public decimal Rate { get; set; }
            [JsonProperty("waitHours")] public int WaitHours { get; set; }
            [JsonProperty("dailyLimit")] public long DailyLimit { get; set; }
            [JsonProperty("refuseCategories")] public string RefuseCategories { get; set; }
            /// <summary>
            /// NpcPrices is an int, unlike the long counters in this class, so JSON values above
            /// int.MaxValue fail to convert.
            /// </summary>
            [JsonProperty("npcPrices")] public int NpcPrices { get; set; }
        }

        /// <summary>
        /// Coin and silver totals are longs while the listing, preorder and level counts are ints;
        /// a mismatched JSON type on any of them fails the whole object.
        /// </summary>
        public sealed class MarketCoinExchange
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("basePrice")] public long BasePrice { get; set; }
            [JsonProperty("low")] public long Low { get; set; }
            [JsonProperty("high")] public long High { get; set; }
            [JsonProperty("levels")] public int Levels { get; set; }
            [JsonProperty("listedCoins")] public long ListedCoins { get; set; }
            [JsonProperty("listings")] public int Listings { get; set; }
            [JsonProperty("preorderedCoins")] public long PreorderedCoins { get; set; }
            [JsonProperty("heldSilver")] public long HeldSilver { get; set; }
            [JsonProperty("preorders")] public int Preorders { get; set; }
            [JsonProperty("trades")] public long Trades { get; set; }
            [JsonProperty("tradedCoins")] public long TradedCoins { get; set; }
            [JsonProperty("tradedSilver")] public long TradedSilver { get; set; }
            [JsonProperty("coins24h")] public long Coins24h { get; set; }
            [JsonProperty("silver24h")] public long Silver24h { get; set; }
        }

        /// <summary>
        /// Result pair for a cancel request: a bool flag plus a message that may be null when the
        /// key is absent.
        /// </summary>
        public sealed class MarketCoinExchangeCancel
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        /// <summary>
        /// One log row; At is non-nullable, so a row with a null timestamp fails deserialization
        /// under default handling.
        /// </summary>
        public sealed class WebMarketLogRow
        {
            [JsonProperty("seq")] public long Seq { get; set; }
            [JsonProperty("at")] public DateTime At { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("action")] public string Action { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("price")] public long Price { get; set; }
            [JsonProperty("quantity")] public long Quantity { get; set; }
            [JsonProperty("orderNo")] public long OrderNo { get; set; }
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("items")] public long Items { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
            /// <summary>
            /// Code is numeric and Result is text; both are kept as received, with no mapping
            /// between them here.
            /// </summary>
            [JsonProperty("code")] public int Code { get; set; }
            [JsonProperty("result")] public string Result { get; set; }
            [JsonProperty("ip")] public string Ip { get; set; }
        }

        /// <summary>
        /// Identifiers other than UserNo are held as strings, so their text is kept exactly and not
        /// parsed as numbers.
        /// </summary>
        public sealed class MarketUser
        {
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("discordId")] public string DiscordId { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
            [JsonProperty("walletRows")] public int WalletRows { get; set; }
        }

        /// <summary>
        /// Reports how many rows a listing cancel touched, along with the refunded quantity and
        /// paid silver.
        /// </summary>
        public sealed class MarketCancelListingResult
        {
            [JsonProperty("rows")] public int Rows { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("refundedQty")] public long RefundedQty { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("paidSilver")] public long PaidSilver { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        /// <summary>
        /// Mirror of the listing-cancel result for preorders, reporting refunded silver and
        /// delivered items instead.
        /// </summary>
        public sealed class MarketCancelPreorderResult
        {
            [JsonProperty("rows")] public int Rows { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("refundedSilver")] public long RefundedSilver { get; set; }
            [JsonProperty("deliveredItems")] public long DeliveredItems { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        /// <summary>
        /// A single affected-row count; an absent key reads as 0, which looks the same as a call
        /// that affected nothing.
        /// </summary>
        public sealed class MarketBroadcastResult
        {
            [JsonProperty("affected")] public int Affected { get; set; }
        }

        /// <summary>
        /// One wallet entry; an absent "sealed" key reads as false.
        /// </summary>
        public sealed class WalletItem
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("count")] public long Count { get; set; }
            [JsonProperty("sealed")] public bool Sealed { get; set; }
        }

        /// <summary>
        /// Items has no initializer, so a wallet JSON without "items" yields a null list, not an
        /// empty one.
        /// </summary>
        public sealed class Wallet
        {
            [JsonProperty("silver")] public long Silver { get; set; }
            [JsonProperty("items")] public List<WalletItem> Items { get; set; }
        }

        /// <summary>
        /// Success is a nullable bool, so an absent or null key (null) can be told apart from an
        /// explicit false.
        /// </summary>
        public sealed class RowsResponse
        {
            [JsonProperty("rows")] public int Rows { get; set; }
            [JsonProperty("success")] public bool? Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        /// <summary>
        /// Limits and market pricing are nullable, so null stands for "not set" while 0 stays a
        /// real value; BoughtToday and SoldToday are plain longs and default to 0.
        /// </summary>
        public sealed class ServerShopItem
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("itemName")] public string ItemName { get; set; }
            [JsonProperty("unitPrice")] public long UnitPrice { get; set; }
            [JsonProperty("marketMultiplier")] public decimal? MarketMultiplier { get; set; }
            [JsonProperty("marketPrice")] public long? MarketPrice { get; set; }
            [JsonProperty("maxPerPurchase")] public int? MaxPerPurchase { get; set; }
            [JsonProperty("dailyLimit")] public int? DailyLimit { get; set; }
            [JsonProperty("boughtToday")] public long BoughtToday { get; set; }
            [JsonProperty("leftToday")] public long? LeftToday { get; set; }
            [JsonProperty("resetsAt")] public DateTime? ResetsAt { get; set; }
            [JsonProperty("soldToday")] public long SoldToday { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
            [JsonProperty("notes")] public string Notes { get; set; }
            /// <summary>
            /// The initializer means a JSON object with no "isActive" key deserializes as active;
            /// only an explicit false turns it off.
            /// </summary>
            [JsonProperty("isActive")] public bool IsActive { get; set; } = true;
        }
        /// <summary>
        /// Unlike LaunchIssue, AccountId here is a non-nullable Guid, so a null accountId fails
        /// deserialization and an absent one reads as Guid.Empty.
        /// </summary>
        public sealed class ServerShopPurchase
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("itemId")] public int ItemId { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("quantity")] public long Quantity { get; set; }
            [JsonProperty("unitPrice")] public long UnitPrice { get; set; }
            [JsonProperty("spent")] public long Spent { get; set; }
            [JsonProperty("purchasedAt")] public DateTime PurchasedAt { get; set; }
        }

        /// <summary>
        /// Issue record with a hit count and first/last-seen times; AccountId is nullable so rows
        /// without an account still parse.
        /// </summary>
        public sealed class LaunchIssue
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("accountId")] public Guid? AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("code")] public string Code { get; set; }
            [JsonProperty("label")] public string Label { get; set; }
            [JsonProperty("detail")] public string Detail { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("ip")] public string Ip { get; set; }
            [JsonProperty("hitCount")] public int HitCount { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("lastSeen")] public DateTime LastSeen { get; set; }
            /// <summary>
            /// Seen is a plain bool and reads as false when the key is absent.
            /// </summary>
            [JsonProperty("seen")] public bool Seen { get; set; }
        }

        /// <summary>
        /// Crash record carrying exception type, message and stack trace as free text, each null
        /// when absent.
        /// </summary>
        public sealed class LaunchCrash
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("occurredAt")] public DateTime OccurredAt { get; set; }
            [JsonProperty("accountId")] public Guid? AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("osVersion")] public string OsVersion { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("exceptionType")] public string ExceptionType { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("stackTrace")] public string StackTrace { get; set; }
            [JsonProperty("seen")] public bool Seen { get; set; }
        }

        /// <summary>
        /// Two int counters; absent keys read as 0.
        /// </summary>
        public sealed class LaunchIssueCounts
        {
            [JsonProperty("issues")] public int Issues { get; set; }
            [JsonProperty("crashes")] public int Crashes { get; set; }
        }


        /// <summary>
        /// MarketPrice is nullable, so a failed lookup can return success false with a null price
        /// instead of a misleading 0.
        /// </summary>
        public sealed class ServerShopPriceInfo
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("marketPrice")] public long? MarketPrice { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }
        /// <summary>
        /// Messages has no initializer and stays null when the key is absent or null, so callers
        /// must check before iterating it.
        /// </summary>
        public sealed class ServerShopResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("headline")] public string Headline { get; set; }
            [JsonProperty("outputCount")] public long OutputCount { get; set; }
            [JsonProperty("spentSilver")] public long SpentSilver { get; set; }
            [JsonProperty("messages")] public List<string> Messages { get; set; }
        }

        /// <summary>
        /// One recent-kill entry with a non-nullable When timestamp and free-text opponent and
        /// guild names.
        /// </summary>
        public sealed class MyStatsKill
        {
            [JsonProperty("when")] public DateTime When { get; set; }
            [JsonProperty("opponent")] public string Opponent { get; set; }
            [JsonProperty("opponentGuild")] public string OpponentGuild { get; set; }
            [JsonProperty("killStreak")] public int KillStreak { get; set; }
        }

        /// <summary>
        /// A nickname paired with a count.
        /// </summary>
        public sealed class MyStatsAgg
        {
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("count")] public int Count { get; set; }
        }

        public sealed partial class MyStats
        {
            /// <summary>
            /// GameLinked and UserNo are separate fields; nothing here keeps UserNo non-null when
            /// GameLinked is true.
            /// </summary>
            [JsonProperty("gameLinked")] public bool GameLinked { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("userNo")] public long? UserNo { get; set; }
            /// <summary>
            /// AccountCreatedAt is non-nullable while LastLoginAt and PremiumExpiresAt are
            /// nullable, so only the latter two can carry a JSON null.
            /// </summary>
            [JsonProperty("accountCreatedAt")] public DateTime AccountCreatedAt { get; set; }
            [JsonProperty("lastLoginAt")] public DateTime? LastLoginAt { get; set; }
            [JsonProperty("discordLinked")] public bool DiscordLinked { get; set; }
            [JsonProperty("isPremium")] public bool IsPremium { get; set; }
            [JsonProperty("premiumExpiresAt")] public DateTime? PremiumExpiresAt { get; set; }
            /// <summary>
            /// Characters and RecentKills have no initializers, so either list is null when its key
            /// is absent or null.
            /// </summary>
            [JsonProperty("characters")] public List<AdminCharacter> Characters { get; set; }
            [JsonProperty("totalKills")] public int TotalKills { get; set; }
            [JsonProperty("totalDeaths")] public int TotalDeaths { get; set; }
            /// <summary>
            /// Kill and death totals and the best streak are ints and read as 0 when their keys are
            /// absent.
            /// </summary>
            [JsonProperty("bestStreak")] public int BestStreak { get; set; }
            [JsonProperty("recentKills")] public List<MyStatsKill> RecentKills { get; set; }
        }
    }
}
