using System.Linq;
using System.Text;

namespace Quavilia.Libs
{
    /// <summary>
    /// Shapes the one-time recovery code. Grouped in fours it stays readable and typable, and
    /// the recover box forgives the dashes and stray case when it checks.
    /// </summary>
    public static class RecoveryCode
    {
        /// <summary>Uppercase letters and digits only.</summary>
        public static string Normalize(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            var buffer = new StringBuilder(input.Length);
            // Dashes, spaces and punctuation are dropped, so a code typed with or without them
            // normalizes to the same string.
            foreach (char c in input)
                if (char.IsLetterOrDigit(c))
                    buffer.Append(char.ToUpperInvariant(c));

            return buffer.ToString();
        }

        /// <summary>Display form: groups of four joined by dashes.</summary>
        public static string Format(string raw)
        {
            string flat = Normalize(raw);
            if (flat.Length == 0)
                return string.Empty;

            // One extra slot per four characters is enough for every dash the loop can add.
            var sb = new StringBuilder(flat.Length + flat.Length / 4);
            for (int i = 0; i < flat.Length; i++)
            {
                // Example: "abcd-efgh ij" becomes "ABCD-EFGH-IJ". There is no leading dash, and
                // the last group may be shorter than four.
                if (i > 0 && i % 4 == 0)
                    sb.Append('-');
                sb.Append(flat[i]);
            }

            return sb.ToString();
        }
    }
}
