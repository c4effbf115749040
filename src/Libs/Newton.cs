/*
 * Defines the shapes that Newtonsoft.Json maps server JSON replies onto, all nested in the static
 * Newton class. They cover login and two-factor replies, accounts, registration and generic
 * results, top-up and shop catalog data, balances and purchase history, port-gate status and knock
 * credentials, admin delivery, character and server views, and alt-account grouping. Each property
 * binds to a camelCase JSON key through JsonProperty, so renaming a C# property is harmless, but
 * changing the attribute string silently stops that key from mapping. LoginResponse, Account,
 * RegisterResponse and GenericResponse have a static FromJson that hands the text and the shared
 * Converter.Settings to JsonConvert.DeserializeObject; the other types have no parser of their
 * own. Nested objects and lists such as ShopCatalog, AltGroups and AltAccountView are built by the
 * serializer in the same pass as their parent.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;

using Newtonsoft.Json;

using Quavilia.Properties;

namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        /// <summary>
        /// One reply type carries every login outcome. The flags Authenticated, TwoFactorRequired,
        /// TwoFactorBlocked and HasRecoveryCode sit beside the string payloads Token, Challenge,
        /// Message and DeviceToken, so the flags are the way to tell which strings mean anything.
        /// Under Json.NET's default handling, a key missing from the reply leaves its property at
        /// the C# default: false, null, or DateTime.MinValue.
        /// </summary>
        public sealed class LoginResponse
        {
            [JsonProperty("authenticated")]
            public bool Authenticated { get; set; }

            [JsonProperty("token")]
            public string Token { get; set; }

            /// <summary>
            /// Non-nullable, so an absent expiry cannot be told apart from DateTime.MinValue; when
            /// Token is null, treat this value as meaningless.
            /// </summary>
            [JsonProperty("tokenExpiresAt")]
            public DateTime TokenExpiresAt { get; set; }

            /// <summary>
            /// Nested Account object, built in the same deserialization pass; it is null when the
            /// reply has no user key or sends a JSON null.
            /// </summary>
            [JsonProperty("user")]
            public Account User { get; set; }
            
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("hasRecoveryCode")]
            public bool HasRecoveryCode { get; set; }

            [JsonProperty("generatedRecoveryCode")]
            public string GeneratedRecoveryCode { get; set; }

            [JsonProperty("plantMark")]
            public string PlantMark { get; set; }

            [JsonProperty("twoFactorRequired")]
            public bool TwoFactorRequired { get; set; }

            [JsonProperty("challenge")]
            public string Challenge { get; set; }

            [JsonProperty("twoFactorBlocked")]
            public bool TwoFactorBlocked { get; set; }

            [JsonProperty("deviceToken")]
            public string DeviceToken { get; set; }

            /// <summary>
            /// Uses Converter.Settings rather than plain Json.NET defaults, so whatever is
            /// configured there also applies to the nested Account. Malformed JSON raises a
            /// Json.NET exception rather than returning null, while the literal text null gives a
            /// null result.
            /// </summary>
            public static LoginResponse FromJson(string json) => JsonConvert.DeserializeObject<LoginResponse>(json, Converter.Settings);
        }

        public sealed class TwoFactorStatus
        {
            /// <summary>
            /// With no FromJson here, this type is filled by whichever caller deserializes it, with
            /// whatever settings that caller passes.
            /// </summary>
            [JsonProperty("available")] public bool Available { get; set; }
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("discordLinked")] public bool DiscordLinked { get; set; }
            /// <summary>
            /// Plain integer counts read as sent; both are 0 when their keys are absent.
            /// </summary>
            [JsonProperty("trustedDevices")] public int TrustedDevices { get; set; }
            [JsonProperty("trustDays")] public int TrustDays { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
        }

        public sealed class TwoFactorStart
        {
            /// <summary>
            /// A reply with Success false, a Message and no Challenge is a valid shape; nothing
            /// here requires Challenge to be present when Success is true.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("challenge")] public string Challenge { get; set; }
        }

        public sealed class TwoFactorConfirm
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            /// <summary>
            /// CanRetry is separate from Success, so a failed confirm can still report that another
            /// attempt is allowed. DeviceToken stays null unless the reply includes it.
            /// </summary>
            [JsonProperty("canRetry")]  public bool CanRetry { get; set; }
            [JsonProperty("deviceToken")] public string DeviceToken { get; set; }
        }

        /// <summary>
        /// Carries the same two-factor trio as LoginResponse (TwoFactorRequired, TwoFactorBlocked
        /// and Challenge), but has no FromJson of its own.
        /// </summary>
        public sealed class ResetPasswordResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("recoveryCode")]
            public string RecoveryCode { get; set; }

            [JsonProperty("twoFactorRequired")]
            public bool TwoFactorRequired { get; set; }

            [JsonProperty("twoFactorBlocked")]
            public bool TwoFactorBlocked { get; set; }

            [JsonProperty("challenge")]
            public string Challenge { get; set; }
        }

        public sealed class Account
        {
            /// <summary>
            /// A Guid, so the JSON string must be in a format Guid parsing accepts, or
            /// deserialization fails; a missing key gives Guid.Empty.
            /// </summary>
            [JsonProperty("accountId")]
            public Guid AccountId { get; set; }

            [JsonProperty("userId")]
            public string UserId { get; set; }

            [JsonProperty("nickname")]
            public string Nickname { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("cashBalance")]
            public int CashBalance { get; set; }

            /// <summary>
            /// A byte holds only 0 to 255, so a larger or negative JSON number cannot be stored and
            /// makes deserialization fail.
            /// </summary>
            [JsonProperty("privilege")]
            public byte Privilege { get; set; }

            [JsonProperty("gameLinked")] 
            public bool GameLinked { get; set; }

            /// <summary>
            /// Nullable, so an account can report null here instead of a misleading 0; read it
            /// alongside GameLinked.
            /// </summary>
            [JsonProperty("gameUserNo")] 
            public int? GameUserNo { get; set; }

            [JsonProperty("discordLinked")]
            public bool DiscordLinked { get; set; }

            [JsonProperty("vmApproved")]
            public bool VmApproved { get; set; }

            public static Account FromJson(string json) => JsonConvert.DeserializeObject<Account>(json, Converter.Settings);
        }

        // models
        public sealed class RegisterResponse
        {
            /// <summary>
            /// Field and Message are passed through as plain strings; nothing in this type checks
            /// them against Success.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("recoveryCode")] public string RecoveryCode { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("plantMark")] public string PlantMark { get; set; }
            [JsonProperty("field")] public string Field { get; set; }

            public static RegisterResponse FromJson(string json) => JsonConvert.DeserializeObject<RegisterResponse>(json, Converter.Settings);
        }

        public sealed class GenericResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            /// <summary>
            /// RecoveryCode is null whenever the reply omits it, even when Success is true.
            /// </summary>
            [JsonProperty("recoveryCode")] public string RecoveryCode { get; set; }

            public static GenericResponse FromJson(string json) => JsonConvert.DeserializeObject<GenericResponse>(json, Converter.Settings);
        }

        public sealed class TopupPackage
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("cash")] public int Cash { get; set; }
            [JsonProperty("cashBonus")] public int CashBonus { get; set; }
            /// <summary>
            /// decimal keeps a price such as 4.99 exact, where a double would store a close binary
            /// approximation.
            /// </summary>
            [JsonProperty("priceUsd")] public decimal PriceUsd { get; set; }
            /// <summary>
            /// Computed on each read and never taken from JSON, so it always follows the current
            /// Cash and CashBonus. For example, Cash 1000 plus CashBonus 250 gives 1250; both
            /// operands are int, so the sum is int too.
            /// </summary>
            public int Total => Cash + CashBonus;
        }

        public sealed class PortGateStatus
        {
            [JsonProperty("enforcing")] public bool Enforcing { get; set; }
            [JsonProperty("liveAddresses")] public int LiveAddresses { get; set; }
            [JsonProperty("grantMinutes")] public int GrantMinutes { get; set; }
            /// <summary>
            /// Nested object that is null when the reply omits it; check it for null before reading
            /// its members.
            /// </summary>
            [JsonProperty("reconciler")] public PortGateReconciler Reconciler { get; set; }
        }

        public sealed class PortGateReconciler
        {
            /// <summary>
            /// Nullable, so a JSON null stays null rather than becoming DateTime.MinValue or 0
            /// seconds.
            /// </summary>
            [JsonProperty("lastRunUtc")] public DateTime? LastRunUtc { get; set; }
            [JsonProperty("ageSeconds")] public double? AgeSeconds { get; set; }
            [JsonProperty("healthy")] public bool Healthy { get; set; }
            [JsonProperty("lastError")] public string LastError { get; set; }
        }

        public sealed class PortGateGrant
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("ipAddress")] public string IpAddress { get; set; }
            [JsonProperty("grantedAt")] public DateTime GrantedAt { get; set; }
            [JsonProperty("lastSeenAt")] public DateTime LastSeenAt { get; set; }
            [JsonProperty("expiresAt")] public DateTime ExpiresAt { get; set; }
            [JsonProperty("username")] public string Username { get; set; }
        }

        public sealed class PortGateResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("enforcing")] public bool Enforcing { get; set; }
            [JsonProperty("ip")] public string Ip { get; set; }
            [JsonProperty("addressFamily")] public string AddressFamily { get; set; }
            [JsonProperty("usableForGame")] public bool UsableForGame { get; set; }
            /// <summary>
            /// ExpiresAtUtc and TtlSeconds are sent as two separate values describing the same
            /// lifetime; nothing here keeps them consistent with each other.
            /// </summary>
            [JsonProperty("expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
            [JsonProperty("ttlSeconds")] public int TtlSeconds { get; set; }
            /// <summary>
            /// Null when the reply has no knock key, so check it before reading the port or token.
            /// </summary>
            [JsonProperty("knock")] public PortKnockCredential Knock { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        public sealed class PortKnockCredential
        {
            [JsonProperty("port")] public int Port { get; set; }
            /// <summary>
            /// The array stays null when the key is absent, so check it before iterating. Port is a
            /// separate value and is not required to appear in this list.
            /// </summary>
            [JsonProperty("gatedPorts")] public int[] GatedPorts { get; set; }
            [JsonProperty("token")] public string Token { get; set; }
            [JsonProperty("key")] public string Key { get; set; }
            /// <summary>
            /// A long, so the value fits even beyond the Int32 range.
            /// </summary>
            [JsonProperty("serverTimeUnix")] public long ServerTimeUnix { get; set; }
            [JsonProperty("expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
        }

        public sealed class BalanceResponse
        {
            [JsonProperty("cashBalance")] public int CashBalance { get; set; }
            /// <summary>
            /// The lifetime totals are long while CashBalance is int, so a total above
            /// 2,147,483,647 still parses; the balance does not have that headroom.
            /// </summary>
            [JsonProperty("totalCashEver")] public long TotalCashEver { get; set; }
            [JsonProperty("totalCashDonated")] public long TotalCashDonated { get; set; }
        }

        public sealed class LedgerEntry
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("deltaSigned")] public long DeltaSigned { get; set; }
            [JsonProperty("balanceAfter")] public long BalanceAfter { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
            [JsonProperty("note")] public string Note { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
        }

        public sealed class PurchaseHistoryEntry
        {
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("itemName")] public string ItemName { get; set; }
            [JsonProperty("gameItemId")] public long GameItemId { get; set; }
            [JsonProperty("quantity")] public long Quantity { get; set; }
            [JsonProperty("pricePaid")] public long PricePaid { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Nullable, so a purchase with no refund time reads as null. DeliveryStatus is free
            /// text rather than an enum, so any value the server sends is kept as-is.
            /// </summary>
            [JsonProperty("refundedAt")] public DateTime? RefundedAt { get; set; }
            [JsonProperty("deliveryStatus")] public string DeliveryStatus { get; set; }
        }

        public sealed class InGamePurchaseEntry
        {
            [JsonProperty("chargeNo")]      public long     ChargeNo { get; set; }
            [JsonProperty("productName")]   public string   ProductName { get; set; }
            [JsonProperty("cashProductNo")] public long     CashProductNo { get; set; }
            [JsonProperty("quantity")]      public int      Quantity { get; set; }
            [JsonProperty("onePrice")]      public long     OnePrice { get; set; }
            [JsonProperty("totalPrice")]    public long     TotalPrice { get; set; }
            [JsonProperty("characterName")] public string   CharacterName { get; set; }
            /// <summary>
            /// WorldNo and BalanceAfter are nullable and can be null on any entry. ToCharacterName
            /// is not tied to IsGift in this type.
            /// </summary>
            [JsonProperty("worldNo")]       public int?     WorldNo { get; set; }
            [JsonProperty("isGift")]        public bool     IsGift { get; set; }
            [JsonProperty("toCharacterName")] public string ToCharacterName { get; set; }
            [JsonProperty("balanceAfter")]  public long?    BalanceAfter { get; set; }
            [JsonProperty("createdAt")]     public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Items point to categories by the CategoryId and SubCategoryId numbers instead of being
        /// nested under them, so placing an item means looking up a ShopCategory by Id. Either list
        /// is null if its key is missing.
        /// </summary>
        public sealed class ShopCatalog
        {
            [JsonProperty("categories")] public List<ShopCategory> Categories { get; set; }
            [JsonProperty("items")]      public List<ShopItem>     Items { get; set; }
        }

        public sealed class ShopCategory
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("subcategories")] public List<ShopSubcategory> Subcategories { get; set; }
        }

        public sealed class ShopSubcategory
        {
            [JsonProperty("id")]   public int    Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
        }

        public sealed class ShopItem
        {
            [JsonProperty("id")]            public int    Id { get; set; }
            [JsonProperty("categoryId")]    public int    CategoryId { get; set; }
            /// <summary>
            /// Nullable; null means the reply sent no subcategory id for this item.
            /// </summary>
            [JsonProperty("subCategoryId")] public int?   SubCategoryId { get; set; }

            [JsonProperty("gameItemId")]    public long   GameItemId { get; set; }
            [JsonProperty("enchantLevel")]  public int    EnchantLevel { get; set; }
            [JsonProperty("quantity")]      public long   Quantity { get; set; }

            [JsonProperty("name")]        public string Name { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("imageUrl")]    public string ImageUrl { get; set; }

            [JsonProperty("price")]         public int     Price { get; set; }
            [JsonProperty("discountPct")]   public int     DiscountPct { get; set; }
            /// <summary>
            /// Read as sent, never derived here from Price and DiscountPct, so the three values are
            /// only as consistent as the reply itself.
            /// </summary>
            [JsonProperty("effectivePrice")]public int     EffectivePrice { get; set; }

            [JsonProperty("isLimitedStock")] public bool    IsLimitedStock { get; set; }
            /// <summary>
            /// Nullable and independent of IsLimitedStock; nothing in this type ties the count to
            /// the flag.
            /// </summary>
            [JsonProperty("stockRemaining")] public long?   StockRemaining { get; set; }
            [JsonProperty("validTo")] public DateTime? ValidTo { get; set; }

            [JsonProperty("rarity")] public string Rarity { get; set; }
            [JsonProperty("featured")]      public bool    Featured { get; set; }
            [JsonProperty("featuredTag")] public string FeaturedTag { get; set; }
        }

        public sealed class PurchaseResponse
        {
            [JsonProperty("success")]    public bool    Success { get; set; }
            [JsonProperty("message")]    public string  Message { get; set; }
            /// <summary>
            /// A long, while Account.CashBalance and BalanceResponse.CashBalance are int, so
            /// copying it into either one needs a cast that cannot carry values above
            /// Int32.MaxValue.
            /// </summary>
            [JsonProperty("newBalance")] public long    NewBalance { get; set; }
            /// <summary>
            /// Both ids are nullable, so a reply without them reads as null rather than Guid.Empty.
            /// </summary>
            [JsonProperty("purchaseId")] public Guid?   PurchaseId { get; set; }
            [JsonProperty("deliveryId")] public Guid?   DeliveryId { get; set; }
        }

        public sealed class RedeemGiftCodeResponse
        {
            [JsonProperty("success")]      public bool   Success { get; set; }
            [JsonProperty("message")]      public string Message { get; set; }
            /// <summary>
            /// CashAwarded is int while NewBalance is long, following the same int-versus-long
            /// split as PurchaseResponse.
            /// </summary>
            [JsonProperty("cashAwarded")]  public int    CashAwarded { get; set; }
            [JsonProperty("newBalance")]   public long   NewBalance { get; set; }
            [JsonProperty("itemsAwarded")] public int    ItemsAwarded { get; set; }
        }

        public sealed class AdminMailSendResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("resolvedFamily")] public string ResolvedFamily { get; set; }
            /// <summary>
            /// ErrorCode and ResolvedFamily are passed through as strings; nothing here maps
            /// ErrorCode to a fixed set of values.
            /// </summary>
            [JsonProperty("errorCode")] public string ErrorCode { get; set; }
        }

        public sealed class AdminDelivery
        {
            [JsonProperty("id")]                public Guid     Id { get; set; }
            [JsonProperty("launcherAccountId")] public Guid     LauncherAccountId { get; set; }
            /// <summary>
            /// Unlike Account.GameUserNo, this is non-nullable, so an absent key reads as 0 and has
            /// no null state.
            /// </summary>
            [JsonProperty("gameUserNo")]        public int      GameUserNo { get; set; }
            [JsonProperty("userId")]            public string   UserId { get; set; }
            [JsonProperty("gameItemId")]        public long     GameItemId { get; set; }
            [JsonProperty("enchantLevel")]      public int      EnchantLevel { get; set; }
            [JsonProperty("quantity")]          public long     Quantity { get; set; }
            [JsonProperty("source")]            public string   Source { get; set; }
            [JsonProperty("status")]            public string   Status { get; set; }
            [JsonProperty("createdAt")]         public DateTime CreatedAt { get; set; }
            [JsonProperty("lastError")]         public string    LastError { get; set; }
            [JsonProperty("lastAttemptAt")]     public DateTime? LastAttemptAt { get; set; }
            /// <summary>
            /// AttemptCount is 0 when absent, while LastAttemptAt is nullable; the two are read
            /// separately and not checked against each other.
            /// </summary>
            [JsonProperty("attemptCount")]      public int      AttemptCount { get; set; }
        }

        public sealed class AdminCharacter
        {
            [JsonProperty("name")]            public string    Name { get; set; }
            [JsonProperty("classType")]       public int       ClassType { get; set; }
            [JsonProperty("level")]           public int       Level { get; set; }
            /// <summary>
            /// Both login times are nullable, so a character with no recorded time keeps null
            /// rather than DateTime.MinValue.
            /// </summary>
            [JsonProperty("lastLoginTime")]   public DateTime? LastLoginTime { get; set; }
            [JsonProperty("lastLogoutTime")]  public DateTime? LastLogoutTime { get; set; }
            [JsonProperty("lastServerNo")]    public int       LastServerNo { get; set; }
            [JsonProperty("currentlyOnline")] public bool      CurrentlyOnline { get; set; }
        }

        public sealed class ServerStatus
        {
            /// <summary>
            /// Each entry is identified by the pair WorldNo and ServerNo. The counts LoggingIn,
            /// Playing and PcRoom are read as sent and not summed here.
            /// </summary>
            [JsonProperty("worldNo")]   public int      WorldNo { get; set; }
            [JsonProperty("serverNo")]  public int      ServerNo { get; set; }
            [JsonProperty("loggingIn")] public int      LoggingIn { get; set; }
            [JsonProperty("playing")]   public int      Playing { get; set; }
            [JsonProperty("pcRoom")]    public int      PcRoom { get; set; }
            [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
        }

        public sealed class AdminAltAccount
        {
            [JsonProperty("accountId")]   public Guid      AccountId { get; set; }
            [JsonProperty("userId")]      public string    UserId { get; set; }
            [JsonProperty("matchKind")]   public string    MatchKind { get; set; }
            [JsonProperty("matchValue")]  public string    MatchValue { get; set; }
            [JsonProperty("createdAt")]   public DateTime  CreatedAt { get; set; }
            [JsonProperty("lastLoginAt")] public DateTime? LastLoginAt { get; set; }
        }

        public sealed class AltGroups
        {
            [JsonProperty("by")]      public List<string>          By { get; set; }
            [JsonProperty("staff")]   public bool                  Staff { get; set; }
            /// <summary>
            /// Maps each key of the JSON object to an int. The Dictionary uses the default
            /// case-sensitive string comparer, so keys differing only in case stay distinct. It is
            /// null when the key is absent.
            /// </summary>
            [JsonProperty("leftOut")] public Dictionary<string,int> LeftOut { get; set; }
            [JsonProperty("groups")]  public List<AltGroup>        Groups { get; set; }
        }

        public sealed class AltGroup
        {
            [JsonProperty("lastLoginAt")] public DateTime?     LastLoginAt { get; set; }
            /// <summary>
            /// Accounts and Links are separate lists; the Guids inside each AltLink are matched
            /// back to AltAccount.AccountId entries in Accounts.
            /// </summary>
            [JsonProperty("accounts")]    public List<AltAccount> Accounts { get; set; }
            [JsonProperty("links")]       public List<AltLink>    Links { get; set; }
        }

        public sealed class AltAccount
        {
            [JsonProperty("accountId")]      public Guid      AccountId { get; set; }
            [JsonProperty("login")]          public string    Login { get; set; }
            [JsonProperty("family")]         public string    Family { get; set; }
            [JsonProperty("createdAt")]      public DateTime  CreatedAt { get; set; }
            [JsonProperty("lastLoginAt")]    public DateTime? LastLoginAt { get; set; }
            [JsonProperty("banned")]         public bool      Banned { get; set; }
            [JsonProperty("banReason")]      public string    BanReason { get; set; }
            [JsonProperty("isAdmin")]        public bool      IsAdmin { get; set; }
            [JsonProperty("discordId")]      public string    DiscordId { get; set; }
            [JsonProperty("discordHandle")]  public string    DiscordHandle { get; set; }
            [JsonProperty("launcherOnline")] public bool      LauncherOnline { get; set; }
            /// <summary>
            /// InGameServerNo and PlayMinutes are nullable, so a missing value stays null rather
            /// than reading as server 0 or zero minutes.
            /// </summary>
            [JsonProperty("inGameServerNo")] public int?      InGameServerNo { get; set; }
            [JsonProperty("playMinutes")]    public long?     PlayMinutes { get; set; }
            /// <summary>
            /// A list of plain strings that is null when the key is absent.
            /// </summary>
            [JsonProperty("shares")]         public List<string> Shares { get; set; }
        }

        public sealed class AltLink
        {
            [JsonProperty("kind")]     public string      Kind { get; set; }
            [JsonProperty("value")]    public string      Value { get; set; }
            /// <summary>
            /// Both lists hold Guids, so every JSON element must parse as a Guid or deserialization
            /// fails. Current is a second list beside Accounts, and nothing here requires it to be
            /// a subset of Accounts.
            /// </summary>
            [JsonProperty("accounts")] public List<Guid>  Accounts { get; set; }
            [JsonProperty("current")]  public List<Guid>  Current { get; set; }
        }

        public sealed class AltAccountView
        {
            /// <summary>
            /// Ready comes alongside three lists that are each null when their key is absent, so
            /// check each list before iterating.
            /// </summary>
            [JsonProperty("ready")]   public bool               Ready { get; set; }
            [JsonProperty("machines")]public List<AltMachine>   Machines { get; set; }
            [JsonProperty("changes")] public List<HwidChange>   Changes { get; set; }
            [JsonProperty("alts")]    public List<AltMatch>     Alts { get; set; }
        }

        public sealed class AltMachine
        {
            [JsonProperty("hash")]      public string        Hash { get; set; }
            [JsonProperty("hwid")]      public string        Hwid { get; set; }
            [JsonProperty("current")]   public bool          Current { get; set; }
            [JsonProperty("firstSeen")] public DateTime      FirstSeen { get; set; }
            [JsonProperty("lastSeen")]  public DateTime      LastSeen { get; set; }
            [JsonProperty("ips")]       public List<string>  Ips { get; set; }
            /// <summary>
            /// Uses the smaller AltOther shape (id, login, family, banned flag) rather than a full
            /// AltAccount.
            /// </summary>
            [JsonProperty("alsoUsedBy")]public List<AltOther> AlsoUsedBy { get; set; }
        }

        public sealed class AltOther
        {
            [JsonProperty("accountId")] public Guid   AccountId { get; set; }
            [JsonProperty("login")]     public string Login { get; set; }
            [JsonProperty("family")]    public string Family { get; set; }
            [JsonProperty("banned")]    public bool   Banned { get; set; }
        }

        public sealed class AltMatch
        {
            /// <summary>
            /// Pairs a full AltAccount with the list of kind and value pairs that matched it;
            /// Matches is null if the reply omits it.
            /// </summary>
            [JsonProperty("account")] public AltAccount            Account { get; set; }
            [JsonProperty("matches")] public List<AltMatchKind>    Matches { get; set; }
        }

        public sealed class AltMatchKind
        {
            [JsonProperty("kind")]  public string Kind { get; set; }
            [JsonProperty("value")] public string Value { get; set; }
        }

        public sealed partial class HwidChanges
        {
            [JsonProperty("ready")]  public bool Ready { get; set; }
            /// <summary>
            /// A plain int count that reads 0 when the key is absent, just as Ready reads false.
            /// </summary>
            [JsonProperty("unseen")] public int  Unseen { get; set; }
        }
    }
}
