using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Sends an admin mail and, when no reply comes back, looks in the server's mail log to
    /// find out whether it went out anyway. Without that check a timeout looks the same as a
    /// drop, and sending again could deliver the item twice.
    ///
    /// The log's head is read before each send, so only entries written after it can count
    /// as this send. Every candidate is cross-checked: sender, item/ench/qty triple, and the
    /// target or the family it resolved to.
    /// </summary>
    internal sealed class AdminMailGuard
    {
        /// <summary>
        /// The first check runs at once and the rest wait 2, 3, 5, 10 and 15 seconds, so six
        /// searches span 35 seconds before "didn't go out" is reported.
        /// </summary>
        internal static int[] CheckDelaysMs = new[] { 0, 2000, 3000, 5000, 10000, 15000 };

        /// <summary>
        /// The highest mail log id seen before the next send. Read once per send.
        /// </summary>
        private Task<long?> _mark;

        public AdminMailGuard()
        {
            // Started here so the first send usually finds its mark already read.
            _mark = MarkAsync();
        }

        /// <summary>
        /// Sends the mail. Without a reply, the mail log is searched for an entry newer than the
        /// mark taken before the send. A fresh mark is started afterwards for the next send.
        /// </summary>
        public async Task<Newton.AdminMailSendResult> SendAsync(string target, string family, long item, int enchant, long quantity, string title, string contents, Action<string> checking)
        {
            // A null mark means the head couldn't be read. One more try is made just before
            // sending, since without a mark a missing reply can only end as unconfirmed.
            long? mark = await _mark;
            mark = mark ?? await MarkAsync();
            try
            {
                // A null reply is taken as a lost reply, not a refusal.
                var reply = await ApiHandler.AdminSendMailAsync(target, item, enchant, quantity, title, contents);
                if (reply != null)
                {
                    return reply;
                }
                checking?.Invoke("No reply yet. Checking whether it went out…");
                return await FindAsync(mark, target, family, item, enchant, quantity);
            }
            finally
            {
                // In finally so the next send gets a mark taken after this one, even when this
                // send threw. Otherwise the next search could match this send's log entry.
                _mark = MarkAsync();
            }
        }

        /// <summary>
        /// Null on any failure or null result. An empty log gives 0, so every real entry counts as
        /// newer. Otherwise the highest id among the at most 5 entries returned.
        /// </summary>
        private static async Task<long?> MarkAsync()
        {
            try
            {
                var head = await ApiHandler.AdminSearchAuditAsync(null, null, null, null, null, null, 5, 0).ConfigureAwait(false);
                return head == null ? (long?)null : (head.Count == 0 ? 0L : head.Max(r => r.Id));
            }
            catch { return null; }
        }

        private static async Task<Newton.AdminMailSendResult> FindAsync(long? mark, string target, string family, long item, int enchant, long quantity)
        {
            // Without a mark, an entry can't be told apart from an earlier identical send, so the
            // answer stays unconfirmed.
            if (mark == null)
            {
                Logger.Warn("Admin mail: no reply, and the mail log couldn't be read before the send.");
                return Unconfirmed();
            }
            var me = Session.Current.UserId;
            // Narrows the search to the item/ench/qty text of this send. IsThisSend still
            // re-checks each field after parsing.
            var keyword = $"item={item} ench={enchant} qty={quantity}";
            var readable = false;

            foreach (var wait in CheckDelaysMs)
            {
                if (wait > 0) await Task.Delay(wait);
                var found = await ApiHandler.AdminSearchAuditAsync("AdminMail", me, null, keyword, null, null, 50, 0);
                if (found == null)
                {
                    // A failed search doesn't count as an answer, and the next wait still runs.
                    continue;
                }
                readable = true;
                // Only entries after the mark count. Of several matches the lowest id is taken,
                // the one written soonest after the mark.
                var match = found.Where(r => r.Id > mark.Value && IsThisSend(r, me, target, family, item, enchant, quantity)).OrderBy(r => r.Id).FirstOrDefault();
                if (match != null)
                {
                    var result = FromLog(ParseDetails(match.Details));
                    Logger.Info($"Admin mail: no reply, but the mail log has it (audit #{match.Id}, sent={result.Success}).");
                    return result;
                }
            }

            // Reaching here with readable set means at least one search answered and none matched.
            // Only that case is reported as not sent.
            if (!readable)
            {
                Logger.Warn("Admin mail: no reply, and the mail log couldn't be read.");
                return Unconfirmed();
            }
            Logger.Warn("Admin mail: no reply and nothing in the mail log, so it didn't go out.");
            return new Newton.AdminMailSendResult { Success = false, Message = "No reply, and it isn't in the mail log, so it didn't go out. Send it again." };
        }

        private static Newton.AdminMailSendResult Unconfirmed() => new Newton.AdminMailSendResult { Success = false, Message = "No reply, and the mail log couldn't be checked. It may have gone out: look in the Audit log before sending it again." };

        /// <summary>
        /// "ok=True" in any case means sent. A blank family turns into the queued message. For
        /// example, "item=5 ench=0 qty=1 family=Abc ok=True" gives success with "Sent to Abc.".
        /// </summary>
        private static Newton.AdminMailSendResult FromLog(Dictionary<string, string> d)
        {
            d.TryGetValue("family", out var f); if (string.IsNullOrWhiteSpace(f)) f = null;
            if (d.TryGetValue("ok", out var ok) && string.Equals(ok, "True", StringComparison.OrdinalIgnoreCase))
            {
                return new Newton.AdminMailSendResult { Success = true, ResolvedFamily = f, Message = f != null ? "Sent to " + f + "." : "They have no character yet, so it's queued and mailed once they make one, as \"Delivery from the TalviRo team\" (your title and text aren't kept)." };
            }
            // "-" in err stands for no error code.
            d.TryGetValue("err", out var err); if (err == "-") err = null;
            return new Newton.AdminMailSendResult { Success = false, ResolvedFamily = f, ErrorCode = err, Message = err == "errNoFamilyDoesNotExist" ? "No family named '" + f + "' exists." : "sendMail failed (" + (err ?? "unknown") + ")." };
        }

        internal static bool IsThisSend(Newton.AdminAuditEntry r, string me, string target, string family, long item, int enchant, long quantity)
        {
            // A null entry or one by another user is never this send. User ids are compared
            // case-insensitively.
            if (r == null || !string.Equals(r.ByUserId, me, StringComparison.OrdinalIgnoreCase)) return false;
            var d = ParseDetails(r.Details);
            // Each of item, ench and qty must be present, parse and be equal. A missing or
            // unparsable field rejects the entry.
            if (!d.TryGetValue("item", out var itemText) || !long.TryParse(itemText, out var loggedItem) || loggedItem != item) return false;
            if (!d.TryGetValue("ench", out var enchantText) || !int.TryParse(enchantText, out var loggedEnchant) || loggedEnchant != enchant) return false;
            if (!d.TryGetValue("qty", out var quantityText) || !long.TryParse(quantityText, out var loggedQuantity) || loggedQuantity != quantity) return false;
            d.TryGetValue("family", out var f);
            // Matches on the logged user id, or on the logged family against either the typed
            // target or the family it resolved to.
            return Same(r.TargetUserId, target) || Same(f, target) || Same(f, family);
        }

        /// <summary>
        /// Blank on either side never matches, so two empty fields aren't equal. Otherwise trimmed
        /// and compared case-insensitively.
        /// </summary>
        private static bool Same(string a, string b) => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Parses a "k=v k=v" detail line back into keys. Tolerant: unknown keys are kept.</summary>
        internal static Dictionary<string, string> ParseDetails(string details)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(details)) return d;
            foreach (var p in details.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = p.IndexOf('=');
                // i > 0 skips tokens without '=' or with an empty key. The value is everything
                // after the first '=', so "a=b=c" gives a → "b=c". A repeated key keeps its last
                // value.
                if (i > 0) d[p.Substring(0, i)] = p.Substring(i + 1);
            }
            return d;
        }
    }
}
