using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Quavilia.Libs
{
    /// <summary>
    /// The donation bonus, thresholded on the <b>gross</b> charge, and the dollars-as-digits
    /// conversion — shared by the player Donate window and the GM Cash Shop Checker so a
    /// GM simulating a gift quotes exactly what the player will have been shown.
    /// </summary>
    internal static class DonationChart
    {
        /// <summary>Tiers in DESCENDING order — the first whose threshold the amount meets wins.</summary>
        private static readonly (int Usd, int Bonus)[] Tiers =
        {
            (500, 35), (300, 30), (200, 25), (100, 20), (50, 15), (25, 10)
        };

        /// <summary>0 below $25, so Cash returns a $13.50 charge as exactly 1350.</summary>
        public static int BonusPercent(long cents)
        {
            // The absolute value puts a negative amount in the same tier as its positive: -5000
            // and 5000 both get 15.
            long abs = Math.Abs(cents);
            foreach (var tier in Tiers)
                if (abs >= tier.Usd * 100L) return tier.Bonus;
            return 0;
        }

        /// <summary>
        /// Cents plus the bonus, rounded half-up rather than banker's.
        /// </summary>
        public static long Cash(long cents)
        {
            // Example: 2505 cents is in the 10% tier, and 2505 × 110 / 100 = 2755.5, which rounds
            // to 2756; -2505 gives -2756.
            return (long)Math.Round((decimal)(cents * (100 + BonusPercent(cents))) / 100m,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Group 1 is the sign, group 2 the whole dollars (either fully comma-grouped by threes or
        /// bare digits), group 3 up to two decimals. "1,23" and "74.505" fail; "74." passes.
        /// </summary>
        private static readonly Regex UsdRx = new Regex(@"^(-?)(\d{1,3}(?:,\d{3})+|\d+)(?:\.(\d{0,2}))?$",
            RegexOptions.Compiled);

        /// <summary>
        /// "$74.50", "74.5" and "1,234.5" are accepted. Never culture-parsed:
        /// a nl-NL or de-DE box reads "100.00" as one hundred thousand and a "$4.50" as a
        /// malformed number, with nothing on screen to say why.
        /// </summary>
        public static bool TryParseCents(string s, out long cents)
        {
            cents = 0;
            var m = UsdRx.Match((s ?? "").Replace("$", "").Replace(" ", ""));
            if (!m.Success) return false;

            string whole = m.Groups[2].Value.Replace(",", "");
            // Six whole digits is $999,999 — past any plausible gift, and the bound that
            // keeps this method from OverflowExceptioning on "999999999999999999999".
            if (whole.Length > 6) return false;

            cents = long.Parse(whole, CultureInfo.InvariantCulture) * 100L
                + long.Parse(m.Groups[3].Value.PadRight(2, '0'), CultureInfo.InvariantCulture);
            if (m.Groups[1].Value == "-") cents = -cents;
            // Zero, e.g. "0.00", returns false with cents left at 0.
            return cents != 0;
        }

        /// <summary>Whole dollars are not decorated with ".00": "$456,789,012" reads as an amount.</summary>
        public static string FormatUsd(long cents)
        {
            long abs = Math.Abs(cents);
            // Invariant culture keeps "," and "." whatever the machine's locale: 7450 gives
            // "$74.50" and 45678901200 gives "$456,789,012".
            string dollars = ((decimal)abs / 100m).ToString(abs % 100 == 0 ? "N0" : "N2", CultureInfo.InvariantCulture);
            // The sign goes before the symbol: -150 gives "-$1.50".
            return (cents < 0 ? "-$" : "$") + dollars;
        }
    }
}
