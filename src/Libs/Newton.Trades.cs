/*
 * Plain data contracts that Json.NET fills from camelCase server JSON through JsonProperty names:
 * market listings and orders, buy, sell and collect results, the wallet, trade offers and live
 * trade sessions, friends and direct messages, the bundled live poll, and the patch notes feed.
 * Only the patch notes part has logic. PatchNotesFeed.FromJson deserializes the feed, and each
 * note's body is kept as a raw JToken through JTokenConverter. GetBlocks later turns that token
 * into typed paragraph, section, image and gallery blocks. Body, DisplayDate, TitleLine and
 * RelativeDate are JsonIgnore views computed on each read from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        public sealed partial class MarketListingView
        {
            /// <summary>
            /// The wire name comes from the JsonProperty string, not the C# name. Renaming a
            /// property leaves deserialization unchanged, but editing an attribute string stops it
            /// matching the server field, and that property then keeps its default.
            /// </summary>
            [JsonProperty("sealedItem")] public bool Sealed { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("left")] public long Left { get; set; }
            [JsonProperty("soldToCollect")] public long SoldToCollect { get; set; }
            [JsonProperty("silverToCollect")] public long SilverToCollect { get; set; }
            [JsonProperty("payoutIfCollectedNow")] public long PayoutIfCollectedNow { get; set; }
            [JsonProperty("inBand")] public bool InBand { get; set; }
            /// <summary>
            /// Nullable so that a JSON null or an absent field ends as null. Json.NET raises an
            /// error when it converts a null value into a non-nullable DateTime.
            /// </summary>
            [JsonProperty("registeredAt")] public DateTime? RegisteredAt { get; set; }
        }

        /// <summary>
        /// An open buy order for the item identified by the mainKey and subKey pair at a given
        /// level. BuyNo is the number carried for that order.
        /// </summary>
        public sealed class MarketPreorderView
        {
            [JsonProperty("buyNo")] public long BuyNo { get; set; }
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("pricePerOne")] public long PricePerOne { get; set; }
            [JsonProperty("left")] public long Left { get; set; }
            [JsonProperty("itemsToCollect")] public long ItemsToCollect { get; set; }
            [JsonProperty("escrow")] public long Escrow { get; set; }
            [JsonProperty("inBand")] public bool InBand { get; set; }
            [JsonProperty("registeredAt")] public DateTime? RegisteredAt { get; set; }
        }

        /// <summary>
        /// Outcome of a buy call. Like the other result types here, it pairs Success and Message
        /// with counters, and any counter missing from the JSON stays at 0 because nothing sets it.
        /// </summary>
        public sealed class MarketBuyResult
        {
            /// <summary>
            /// An absent "success" field reads as false, so a reply that is missing this field
            /// looks like a failure.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("bought")] public long Bought { get; set; }
            [JsonProperty("spent")] public long Spent { get; set; }
            [JsonProperty("preorderNo")] public long PreorderNo { get; set; }
            [JsonProperty("preordered")] public long Preordered { get; set; }
            [JsonProperty("escrow")] public long Escrow { get; set; }
            [JsonProperty("notFilled")] public long NotFilled { get; set; }
            [JsonProperty("collectedItems")] public long CollectedItems { get; set; }
            [JsonProperty("silverAfter")] public long SilverAfter { get; set; }
        }

        /// <summary>
        /// Outcome of a sell call, with the same Success and Message pairing. EarnedBeforeTax and
        /// Earned arrive as two separate figures, and nothing here derives one from the other.
        /// </summary>
        public sealed class MarketSellResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("sold")] public long Sold { get; set; }
            [JsonProperty("earned")] public long Earned { get; set; }
            [JsonProperty("earnedBeforeTax")] public long EarnedBeforeTax { get; set; }
            [JsonProperty("listingNo")] public long ListingNo { get; set; }
            [JsonProperty("listed")] public long Listed { get; set; }
            [JsonProperty("queueNo")] public long QueueNo { get; set; }
            [JsonProperty("notPlaced")] public long NotPlaced { get; set; }
            [JsonProperty("collectedSilver")] public long CollectedSilver { get; set; }
            [JsonProperty("silverAfter")] public long SilverAfter { get; set; }
        }

        /// <summary>
        /// Outcome of a collect call. Silver and SilverBeforeTax are both taken as sent, and Closed
        /// is false whenever the field is absent.
        /// </summary>
        public sealed class MarketCollectResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("count")] public long Count { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
            [JsonProperty("silverBeforeTax")] public long SilverBeforeTax { get; set; }
            [JsonProperty("closed")] public bool Closed { get; set; }
        }

        /// <summary>
        /// Items and Market are reference properties with no initializer, so they stay null when
        /// the JSON leaves them out. Callers must check them before iterating or dereferencing.
        /// </summary>
        public sealed class MyWallet
        {
            [JsonProperty("gameLinked")] public bool GameLinked { get; set; }
            [JsonProperty("userNo")] public long UserNo { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("silver")] public long Silver { get; set; }
            [JsonProperty("items")] public List<MyWalletItem> Items { get; set; }
            [JsonProperty("market")] public MarketAccountInfo Market { get; set; }
        }

        /// <summary>
        /// An item line in an offline trade offer: an item key pair plus a quantity. It has the
        /// same shape as LiveTradeItem but is a separate type.
        /// </summary>
        public sealed class TradeItem
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("quantity")] public long Quantity { get; set; }
        }

        /// <summary>
        /// A trade offer between two accounts. Each side is given by user id, nickname and game
        /// user number. Status and StatusReason are free strings, and nothing here checks them
        /// against fixed values.
        /// </summary>
        public sealed class TradeRow
        {
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("fromUserId")] public string FromUserId { get; set; }
            [JsonProperty("fromNickname")] public string FromNickname { get; set; }
            [JsonProperty("fromGameUserNo")] public long FromGameUserNo { get; set; }
            [JsonProperty("toUserId")] public string ToUserId { get; set; }
            [JsonProperty("toNickname")] public string ToNickname { get; set; }
            [JsonProperty("toGameUserNo")] public long ToGameUserNo { get; set; }
            [JsonProperty("offeredSilver")] public long OfferedSilver { get; set; }
            [JsonProperty("askingSilver")] public long AskingSilver { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("statusReason")] public string StatusReason { get; set; }
            /// <summary>
            /// CreatedAt and ExpiresAt are required non-nullable times. RespondedAt is nullable
            /// because an offer can still be unanswered.
            /// </summary>
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("respondedAt")] public DateTime? RespondedAt { get; set; }
            [JsonProperty("expiresAt")] public DateTime ExpiresAt { get; set; }
            [JsonProperty("offerItems")] public List<TradeItem> OfferItems { get; set; }
            [JsonProperty("askItems")] public List<TradeItem> AskItems { get; set; }
        }

        /// <summary>
        /// TradeId is nullable, so a failed create can come back without an id while Success is
        /// false.
        /// </summary>
        public sealed class CreateTradeResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("tradeId")] public Guid? TradeId { get; set; }
        }

        /// <summary>
        /// A confirmed friend, keyed by AccountId (a Guid), with Since as the friendship time and
        /// Online as sent by the server.
        /// </summary>
        public sealed class FriendRow
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("since")] public DateTime Since { get; set; }
            [JsonProperty("online")] public bool Online { get; set; }
        }

        /// <summary>
        /// A pending or handled friend request. Its Id is a numeric key, unlike the Guid ids of
        /// friends and accounts.
        /// </summary>
        public sealed class FriendRequestRow
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("fromUserId")] public string FromUserId { get; set; }
            [JsonProperty("fromNickname")] public string FromNickname { get; set; }
            [JsonProperty("toUserId")] public string ToUserId { get; set; }
            [JsonProperty("toNickname")] public string ToNickname { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Result of opening a direct conversation. AccountId is nullable so a failed lookup can
        /// carry no id.
        /// </summary>
        public sealed class OpenDmResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("accountId")] public Guid? AccountId { get; set; }
        }

        /// <summary>
        /// One row of the conversation list: the other participant, a preview of the last message,
        /// and the count of unread messages.
        /// </summary>
        public sealed class ConversationSummary
        {
            [JsonProperty("otherAccountId")] public Guid OtherAccountId { get; set; }
            [JsonProperty("otherUserId")] public string OtherUserId { get; set; }
            [JsonProperty("otherNickname")] public string OtherNickname { get; set; }
            [JsonProperty("lastBody")] public string LastBody { get; set; }
            [JsonProperty("lastAt")] public DateTime LastAt { get; set; }
            [JsonProperty("unreadCount")] public int UnreadCount { get; set; }
            [JsonProperty("lastFromMe")] public bool LastFromMe { get; set; }
        }

        public sealed class AccountSearchRow
        {
            [JsonProperty("accountId")] public Guid AccountId { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("nickname")] public string Nickname { get; set; }
            [JsonProperty("online")] public bool Online { get; set; }
        }

        /// <summary>
        /// A direct message. FromMe is sent by the server rather than worked out here by comparing
        /// user ids.
        /// </summary>
        public sealed class MessageRow
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("fromUserId")] public string FromUserId { get; set; }
            [JsonProperty("fromNickname")] public string FromNickname { get; set; }
            [JsonProperty("toUserId")] public string ToUserId { get; set; }
            [JsonProperty("body")] public string Body { get; set; }
            [JsonProperty("sentAt")] public DateTime SentAt { get; set; }
            [JsonProperty("readAt")] public DateTime? ReadAt { get; set; }
            [JsonProperty("fromMe")] public bool FromMe { get; set; }

            // Populated when this message is a reply to an earlier one.
            [JsonProperty("replyToId")] public long? ReplyToId { get; set; }
            /// <summary>
            /// The ReplyTo fields are plain copies of the quoted message. When a message is not a
            /// reply, the strings stay null and ReplyToFromMe stays false.
            /// </summary>
            [JsonProperty("replyToBody")] public string ReplyToBody { get; set; }
            [JsonProperty("replyToFromUserId")] public string ReplyToFromUserId { get; set; }
            [JsonProperty("replyToFromNickname")] public string ReplyToFromNickname { get; set; }
            [JsonProperty("replyToFromMe")] public bool ReplyToFromMe { get; set; }
        }

        // Composite payload returned by the server-tab poll: live feed,
        // server status, unread count, friend requests and trade invites.
        public sealed class LiveBundle
        {
            /// <summary>
            /// Each list stays null when the poll leaves it out, so a missing section and an empty
            /// section are different values.
            /// </summary>
            [JsonProperty("chat")] public List<ChatLogEntry> Chat { get; set; }
            [JsonProperty("kills")] public List<KillLogEntry> Kills { get; set; }
            [JsonProperty("status")] public List<ServerStatus> Status { get; set; }
            /// <summary>
            /// Nullable, unlike UnreadCountResponse.Unread. This lets a poll that omits the count
            /// be told apart from a real count of zero.
            /// </summary>
            [JsonProperty("unread")] public int? Unread { get; set; }
            [JsonProperty("friendRequests")] public List<FriendRequestRow> FriendRequests { get; set; }
            /// <summary>
            /// Pending live trade invites use the full LiveTradeState shape, not a reduced invite
            /// row.
            /// </summary>
            [JsonProperty("tradeInvites")] public List<LiveTradeState> TradeInvites { get; set; }
        }

        public sealed class UnreadCountResponse
        {
            [JsonProperty("unread")] public int Unread { get; set; }
        }

        /// <summary>
        /// Single flag returned by a typing-status query.
        /// </summary>
        public sealed class TypingResponse
        {
            [JsonProperty("typing")] public bool Typing { get; set; }
        }

        public sealed class LiveTradeItem
        {
            [JsonProperty("mainKey")] public int MainKey { get; set; }
            [JsonProperty("subKey")] public int SubKey { get; set; }
            [JsonProperty("quantity")] public long Quantity { get; set; }
        }

        /// <summary>
        /// A two-sided live trade session. Every A field has a matching B field for silver, items,
        /// locked and accepted. Revision and Status are carried exactly as the server sends them,
        /// and nothing here compares or moves between them.
        /// </summary>
        public sealed class LiveTradeState
        {
            [JsonProperty("id")] public Guid Id { get; set; }
            [JsonProperty("userAId")] public string UserAId { get; set; }
            [JsonProperty("nickA")] public string NickA { get; set; }
            [JsonProperty("gameUserAId")] public long GameUserAId { get; set; }
            [JsonProperty("userBId")] public string UserBId { get; set; }
            [JsonProperty("nickB")] public string NickB { get; set; }
            [JsonProperty("gameUserBId")] public long GameUserBId { get; set; }
            [JsonProperty("silverA")] public long SilverA { get; set; }
            [JsonProperty("silverB")] public long SilverB { get; set; }
            [JsonProperty("lockedA")] public bool LockedA { get; set; }
            [JsonProperty("lockedB")] public bool LockedB { get; set; }
            [JsonProperty("acceptedA")] public bool AcceptedA { get; set; }
            [JsonProperty("acceptedB")] public bool AcceptedB { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("statusReason")] public string StatusReason { get; set; }
            [JsonProperty("revision")] public long Revision { get; set; }
            [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
            [JsonProperty("expiresAt")] public DateTime ExpiresAt { get; set; }
            [JsonProperty("itemsA")] public List<LiveTradeItem> ItemsA { get; set; }
            [JsonProperty("itemsB")] public List<LiveTradeItem> ItemsB { get; set; }
        }

        public sealed class LiveInviteResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("sessionId")] public Guid? SessionId { get; set; }
        }

        /// <summary>
        /// Executed is a separate flag from Success. A lock-in call can succeed without the trade
        /// being executed, and a missing field reads as false.
        /// </summary>
        public sealed class LiveLockInResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("executed")] public bool Executed { get; set; }
        }

        /// <summary>
        /// The patch notes catalogue.
        ///
        /// The body of each note may be stored as an array of typed blocks
        /// (paragraphs, sections, images, image galleries) so a single post
        /// can mix text and pictures, all driven by one JSON value.
        /// </summary>
        public sealed class PatchNotesFeed
        {
            /// <summary>
            /// LastUpdated is kept as a raw string and is never parsed, unlike a note's date.
            /// </summary>
            [JsonProperty("source")] public string Source { get; set; }
            [JsonProperty("lastUpdated")] public string LastUpdated { get; set; }
            [JsonProperty("notes")] public List<PatchNote> Notes { get; set; }

            /// <summary>
            /// Deserializes with the shared Converter.Settings. Malformed JSON surfaces as a
            /// Json.NET exception, which is not caught here, and the JSON text null yields null.
            /// </summary>
            public static PatchNotesFeed FromJson(string json)
            {
                return JsonConvert.DeserializeObject<PatchNotesFeed>(json, Converter.Settings);
            }
        }

        public sealed class PatchNote
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            /// <summary>
            /// Stored unparsed. DisplayDate and RelativeDate each parse it on every read with
            /// DateTime.TryParse, so the current culture affects the result.
            /// </summary>
            [JsonProperty("date")] public string DateIso { get; set; }
            [JsonProperty("tags")] public List<string> Tags { get; set; }

            // Short teaser shown in the feed card.
            [JsonProperty("summary")] public string Summary { get; set; }

            // Human-friendly date hint ("5 days ago") an editor can author
            // directly.
            [JsonProperty("relDate")] public string RelDate { get; set; }

            /// <summary>
            /// Typed block array. Each item is an object with a "kind" of
            /// "para" (or "paragraph"), "section", "image", or "gallery" and
            /// the matching payload fields.
            /// </summary>
            [JsonProperty("body")]
            [JsonConverter(typeof(JTokenConverter))]
            public JToken BodyRaw { get; set; }

            /// <summary>
            /// Plain-text version of the body. A string body is returned as
            /// is; otherwise paragraph and section blocks are written out
            /// line by line, with section items as bullets.
            /// </summary>
            [JsonIgnore]
            public string Body
            {
                // A string body is returned verbatim, even when it holds JSON array text that
                // GetBlocks would unpack. Otherwise the result is rebuilt from GetBlocks on every
                // read. For example, a paragraph "A" followed by a section titled "S" with no text
                // and items x and y gives the lines A, S, • x, • y. Image and gallery blocks add
                // nothing.
                get
                {
                    // A missing body gives an empty string, not null.
                    if (BodyRaw == null) return string.Empty;
                    if (BodyRaw.Type == JTokenType.String)
                    {
                        return BodyRaw.Value<string>() ?? string.Empty;
                    }
                    var sb = new StringBuilder();
                    foreach (var block in GetBlocks())
                    {
                        if (block is PatchParaBlock pb)
                        {
                            // A paragraph with empty text still adds a blank line. The parser
                            // never leaves Text null.
                            sb.AppendLine(pb.Text);
                        }
                        else if (block is PatchSectionBlock section)
                        {
                            sb.AppendLine(section.Title);
                            // An empty section text is skipped, so a title is followed directly by
                            // its bullets.
                            if (!string.IsNullOrEmpty(section.Text)) sb.AppendLine(section.Text);
                            // This null check matters for blocks built outside GetBlocks with
                            // Items set to null. The parser always fills in a list.
                            if (section.Items != null)
                                foreach (var li in section.Items) sb.AppendLine("• " + li);
                        }
                    }
                    // TrimEnd drops the final newline added by AppendLine, along with any trailing
                    // whitespace on the last line.
                    return sb.ToString().TrimEnd();
                }
                // Assigning a string stores a string token, which the getter then returns
                // unchanged. Assigning null clears the body, so GetBlocks returns an empty list.
                set => BodyRaw = value == null ? null : JToken.FromObject(value);
            }

            // Pretty presentation of DateIso (e.g. "Jan 12, 2026"); the raw
            // value is shown when it cannot be parsed.
            [JsonIgnore]
            public string DisplayDate
            {
                get
                {
                    // An unparseable value falls back to the raw DateIso, and a null DateIso gives
                    // an empty string. The month name comes from the current culture.
                    return DateTime.TryParse(DateIso, out var d) ? d.ToString("MMM dd, yyyy") : DateIso ?? string.Empty;
                }
            }

            // Version followed by the title with an em dash. Falls back to
            // the bare title when there is no version on the post.
            [JsonIgnore]
            public string TitleLine
            {
                get
                {
                    // A null, empty or whitespace Version counts as missing. The Title is then
                    // returned as is, and it may be null.
                    return string.IsNullOrWhiteSpace(Version)
                        ? Title
                        : $"{Version} — {Title}";
                }
            }

            // Relative-date hint for the card meta row. Prefers the
            // author-provided value, and falls back to a humanised diff
            // against the post's date.
            [JsonIgnore]
            public string RelativeDate
            {
                get
                {
                    // An author-written RelDate always wins, even when DateIso would parse.
                    if (!string.IsNullOrWhiteSpace(RelDate)) return RelDate;
                    // When there is no RelDate and the date does not parse, the meta row gets an
                    // empty string.
                    if (!DateTime.TryParse(DateIso, out var d)) return string.Empty;
                    // A parsed value with Unspecified kind is treated as local time by
                    // ToUniversalTime before it is compared with UtcNow.
                    var span = DateTime.UtcNow - d.ToUniversalTime();
                    // A date in the future gives a negative span, which also lands here as "just
                    // now".
                    if (span.TotalSeconds < 60) return "just now";
                    // Each band truncates toward zero. For example, 90 seconds gives "1 min ago"
                    // and 90 minutes gives "1h ago".
                    if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + " min ago";
                    if (span.TotalHours < 24) return ((int)span.TotalHours) + "h ago";
                    // Covers spans from 24 hours up to but not including 48 hours.
                    if (span.TotalDays < 2) return "yesterday";
                    if (span.TotalDays < 14) return ((int)span.TotalDays) + " days ago";
                    // For example, 30 days gives 30 / 7 truncated, which is "4 weeks ago", and 59
                    // days gives "8 weeks ago".
                    if (span.TotalDays < 60) return ((int)(span.TotalDays / 7)) + " weeks ago";
                    // Reached only at 60 days or more. For example, 100 days gives 100 / 30
                    // truncated, which is "3 months ago".
                    if (span.TotalDays < 365) return span.TotalDays < 45 ? "last month" : ((int)(span.TotalDays / 30)) + " months ago";
                    // For example, 800 days gives 800 / 365 truncated, which is "2 years ago".
                    return ((int)(span.TotalDays / 365)) + " years ago";
                }
            }

            /// <summary>
            /// Parse <see cref="BodyRaw"/> into a typed block list, supporting
            /// three shapes transparently:
            ///   * A JSON array of objects
            ///   * A JSON string whose contents are themselves a JSON array
            ///   * A bare string, which becomes a single paragraph
            /// </summary>
            public List<PatchBodyBlock> GetBlocks()
            {
                // Always returns a list, never null. Every path that finds nothing usable returns
                // this empty list.
                var blocks = new List<PatchBodyBlock>();
                if (BodyRaw == null) return blocks;
                JToken blockToken = BodyRaw;

                // Plain string bodies that are actually JSON arrays also
                // get unpacked here.
                if (blockToken.Type == JTokenType.String)
                {
                    // An empty string gives no blocks, while Body returns an empty string for the
                    // same input.
                    var s = blockToken.Value<string>() ?? string.Empty;
                    if (s.Length == 0) return blocks;
                    JToken maybe = null;
                    // Only text starting with "[" after leading whitespace is tried as JSON. A
                    // parse failure is swallowed, so text like "[WIP] notes" ends up as a single
                    // paragraph.
                    if (s.TrimStart().StartsWith("["))
                    {
                        try { maybe = JToken.Parse(s); } catch { /* fall through */ }
                    }
                    // Only an array result replaces the token. Anything else keeps the string as
                    // plain text.
                    if (maybe is JArray arr)
                    {
                        blockToken = arr;
                    }
                    else
                    {
                        // The whole string becomes one paragraph, untrimmed.
                        blocks.Add(new PatchParaBlock { Text = s });
                        return blocks;
                    }
                }

                // Object, number or boolean bodies, and a Null-typed token, give an empty list.
                if (blockToken.Type != JTokenType.Array) return blocks;
                foreach (var item in (JArray)blockToken)
                {
                    // Non-object entries in the array are skipped without an error.
                    if (item.Type != JTokenType.Object) continue;
                    var obj = (JObject)item;
                    // Kind matching ignores case. A missing kind becomes an empty string, and it
                    // is skipped like any unknown kind because no case matches it.
                    var kind = ((string)obj["kind"] ?? string.Empty).ToLowerInvariant();
                    switch (kind)
                    {
                        case "para":
                        case "paragraph":
                            blocks.Add(new PatchParaBlock { Text = (string)obj["text"] ?? string.Empty });
                            break;
                        case "section":
                            var section = new PatchSectionBlock
                            {
                                Title = (string)obj["title"] ?? string.Empty,
                                Text = (string)obj["text"] ?? string.Empty,
                                Items = new List<string>()
                            };
                            // A non-array "items" value is ignored. Each entry is stringified, so
                            // plain strings come out without quotes and nested objects come out as
                            // JSON text.
                            var items = obj["items"] as JArray;
                            if (items != null)
                            {
                                foreach (var li in items) section.Items.Add(li?.ToString() ?? string.Empty);
                            }
                            blocks.Add(section);
                            break;
                        case "image":
                            blocks.Add(new PatchImageBlock
                            {
                                Source = (string)obj["src"] ?? (string)obj["source"],
                                Alt = (string)obj["alt"] ?? string.Empty,
                                Caption = (string)obj["caption"] ?? string.Empty,
                                AspectRatio = (string)obj["aspectRatio"] ?? "16/9"
                            });
                            break;
                        case "gallery":
                            var gallery = new PatchGalleryBlock
                            {
                                Cols = obj["cols"] == null ? 2 : obj["cols"].Value<int?>() ?? 2,
                                Images = new List<PatchImageBlock>()
                            };
                            // The column count is clamped to the range 2 to 3. For example, 1
                            // becomes 2, 4 becomes 3, and 3 stays 3.
                            if (gallery.Cols < 2) gallery.Cols = 2;
                            if (gallery.Cols > 3) gallery.Cols = 3;
                            var imgs = obj["images"] as JArray;
                            if (imgs != null)
                            {
                                foreach (var ij in imgs)
                                {
                                    // Non-object gallery entries are skipped. Each kept image uses
                                    // the same src and source fallback as a standalone image.
                                    if (ij.Type != JTokenType.Object) continue;
                                    var io = (JObject)ij;
                                    gallery.Images.Add(new PatchImageBlock
                                    {
                                        Source = (string)io["src"] ?? (string)io["source"],
                                        Alt = (string)io["alt"] ?? string.Empty,
                                        Caption = (string)io["caption"] ?? string.Empty,
                                        AspectRatio = (string)io["aspectRatio"] ?? "4/3"
                                    });
                                }
                            }
                            // A gallery is added even when it has no images, so the renderer can
                            // receive an empty gallery.
                            blocks.Add(gallery);
                            break;
                    }
                }
                return blocks;
            }
        }

        // Strongly-typed blocks the patch-note renderer walks. Each block
        // kind has its own minimal set of fields so the parser is just a
        // mapping from JSON property names to a constructor call.
        public abstract class PatchBodyBlock
        {
        }

        public sealed class PatchParaBlock : PatchBodyBlock
        {
            public string Text { get; set; }
        }

        public sealed class PatchSectionBlock : PatchBodyBlock
        {
            public string Title { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Initialized so that a section built in code starts with an empty list rather than
            /// null.
            /// </summary>
            public List<string> Items { get; set; } = new List<string>();
        }

        public sealed class PatchImageBlock : PatchBodyBlock
        {
            public string Source { get; set; }
            public string Alt { get; set; }
            public string Caption { get; set; }
            /// <summary>
            /// This default matches the parser's fallback for standalone images.
            /// </summary>
            public string AspectRatio { get; set; } = "16/9";
        }

        public sealed class PatchGalleryBlock : PatchBodyBlock
        {
            /// <summary>
            /// This default matches the lower bound that GetBlocks clamps to.
            /// </summary>
            public int Cols { get; set; } = 2;
            public List<PatchImageBlock> Images { get; set; } = new List<PatchImageBlock>();
        }

        // Converter that hands the raw JToken straight through to PatchNote.BodyRaw.
        private sealed partial class JTokenConverter : JsonConverter
        {
            /// <summary>
            /// Matches only the exact declared type JToken.
            /// </summary>
            public override bool CanConvert(Type t) => t == typeof(JToken);
            /// <summary>
            /// Reads the complete value at the reader's position, whatever its JSON type. BodyRaw
            /// therefore keeps the string, array or other shape that Body and GetBlocks branch on.
            /// A JSON null read this way becomes a Null-typed token, which both treat as empty.
            /// </summary>
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s) => JToken.ReadFrom(r);
        }
    }
}
