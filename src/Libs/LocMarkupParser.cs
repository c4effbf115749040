using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace Quavilia.Libs
{
    /// <summary>
    /// Turns the game's text markup (item descriptions, pattern effects) into WPF inlines:
    /// &lt;PAColor0xAARRGGBB&gt; starts a colour, &lt;PAOldColor&gt; ends it, a real or literal "\n"
    /// breaks the line, and any other &lt;tag&gt; is dropped.
    /// </summary>
    public static class LocMarkupParser
    {
        private static readonly Regex Token = new Regex(@"<([^<>]*)>|\\n|\r?\n", RegexOptions.Compiled);

        public static IEnumerable<Inline> Parse(string raw)
        {
            var result = new List<Inline>();
            if (string.IsNullOrEmpty(raw)) return result;
            Brush colour = null;
            int cursor = 0;
            foreach (Match m in Token.Matches(raw))
            {
                if (m.Index > cursor) result.Add(MakeRun(raw.Substring(cursor, m.Index - cursor), colour));
                cursor = m.Index + m.Length;
                if (!m.Groups[1].Success) { result.Add(new LineBreak()); continue; }
                var tag = m.Groups[1].Value;
                if (tag.StartsWith("PAColor0x", StringComparison.OrdinalIgnoreCase)
                    && uint.TryParse(tag.Substring(9), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                {
                    var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
                    brush.Freeze();
                    colour = brush;
                }
                else if (tag.Equals("PAOldColor", StringComparison.OrdinalIgnoreCase))
                {
                    colour = null;
                }
            }
            if (cursor < raw.Length) result.Add(MakeRun(raw.Substring(cursor), colour));
            return result;
        }

        /// <summary>No colour means the run takes the host TextBlock's own foreground.</summary>
        private static Run MakeRun(string text, Brush colour)
        {
            var run = new Run(text);
            if (colour != null) run.Foreground = colour;
            return run;
        }
    }
}
