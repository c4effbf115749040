using System.Text;

namespace Quavilia.Libs
{
    /// <summary>
    /// Human-readable labels for <c>CashAuditLog.Reason</c>, so a player reading their own
    /// history sees "Gift code" rather than the raw identifier.
    ///
    /// Known reasons map to fixed labels; any other reason is split from PascalCase into
    /// words.
    /// </summary>
    public static class CashReasons
    {
        /// <summary>
        /// Null or whitespace gives "—". Matching is case-sensitive after trimming, so "giftcode"
        /// falls through to Humanize as "Giftcode".
        /// </summary>
        public static string Friendly(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return "—";
            string r = reason.Trim();

            switch (r)
            {
                case "ShopPurchase": return "Shop purchase";
                case "InGameShop": return "In-game shop";
                case "Topup": return "Top-up";
                case "GiftCode": return "Gift code";
                case "AdminGrant": return "Admin grant";
                case "Refund": return "Refund";
                case "Vote": return "Vote reward";
                case "Exchange": return "A Coin Exchange";
                case "Other": return "Other";
            }

            return Humanize(r);
        }

        /// <summary>
        /// Splits a PascalCase identifier into spaced words, keeping all-caps runs
        /// together; only the first letter stays upper case.
        /// </summary>
        private static string Humanize(string pascal)
        {
            StringBuilder sb = new StringBuilder(pascal.Length + 8);
            for (int i = 0; i < pascal.Length; i++)
            {
                char c = pascal[i];
                // A space goes in only where an upper-case letter follows a non-upper one, and
                // every letter after the first is lowered. For example, "DailyLogin" gives "Daily
                // login" and "VIPBonus" gives "Vipbonus".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(pascal[i - 1]))
                    sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }

}
