/*
 * Turns a pasted Discord patch-note message into a title, an optional date, a short summary and a
 * JSON array of paragraph and section blocks, and renders inline markdown into WPF text.
 * FromMarkdown reads the message line by line. It strips Discord-only syntax with CleanDiscord and
 * groups the lines into blocks, using Plain to drop emphasis from headings and FindDate to pull a
 * date from the title. Fill and Plain share one recursive inline parser, Parse with FindClose,
 * which builds a tree of text runs and styled spans. Fill turns that tree into Inline elements,
 * and Plain flattens it back to text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    internal static class PatchNoteText
    {
        // === IMPORT (Discord channel -> document) ===========================

        internal const int SummaryMax = 150;

        /// <summary>
        /// An ATX heading: one to six # characters, then a space, with the text in group 2 and any
        /// closing run of # dropped, so "## Fixes ##" gives level 2 and "Fixes".
        /// </summary>
        private static readonly Regex HeadingRx = new Regex(@"^(#{1,6})\s+(.*?)(?:\s+#+)?\s*$");
        /// <summary>
        /// A list item starting with -, *, + or •, leading spaces allowed; group 1 is the item
        /// text.
        /// </summary>
        private static readonly Regex BulletRx  = new Regex(@"^\s*[-*+•]\s+(.*)$");
        /// <summary>
        /// Three or more of the same -, * or _ with optional spaces between, such as "---" or "* *
        /// *"; it is tested before bullets, so such a line is never read as a list item.
        /// </summary>
        private static readonly Regex RuleRx    = new Regex(@"^([-*_])(\s*\1){2,}$");
        /// <summary>
        /// Two numbers of one or two digits and a four-digit year, split by / or .; FindDate
        /// decides which number is the month.
        /// </summary>
        private static readonly Regex UsDateRx  = new Regex(@"\b(\d{1,2})[/.](\d{1,2})[/.](\d{4})\b");
        private static readonly Regex IsoDateRx = new Regex(@"\b(\d{4})-(\d{1,2})-(\d{1,2})\b");

        /// <summary>
        /// A block-quote prefix (&gt; or &gt;&gt;&gt;) at the start of a line, plus one following
        /// space.
        /// </summary>
        private static readonly Regex QuoteRx       = new Regex(@"^\s*(>>>|>)\s?");
        private static readonly Regex SubtextRx     = new Regex(@"^\s*-#\s+");
        /// <summary>
        /// Custom emoji and mentions also take one preceding space or tab, so removing them leaves
        /// no double space.
        /// </summary>
        private static readonly Regex CustomEmojiRx = new Regex(@"[ \t]?<a?:\w+:\d+>");
        private static readonly Regex MentionRx     = new Regex(@"[ \t]?(<(@[!&]?|#)\d+>|@everyone|@here)");
        /// <summary>
        /// Group 1 is signed Unix seconds; group 2, the optional display-style letter, is ignored.
        /// </summary>
        private static readonly Regex TimestampRx   = new Regex(@"<t:(-?\d+)(:[tTdDfFR])?>");
        /// <summary>
        /// A markdown link whose URL may sit in angle brackets; only the label survives.
        /// </summary>
        private static readonly Regex LinkRx        = new Regex(@"\[([^\]]+)\]\(<?(https?://[^)\s>]+)>?\)");
        private static readonly Regex BareLinkRx    = new Regex(@"<(https?://[^>\s]+)>");
        private static readonly Regex SpoilerRx     = new Regex(@"\|\|(.+?)\|\|");

        /// <summary>
        /// Result of FromMarkdown: Title and Date come from the first level-1 heading, Summary from
        /// the section titles, BodyJson is the block array, and Sections and Bullets count what was
        /// found.
        /// </summary>
        internal sealed class Imported
        {
            public string Title;
            public DateTime? Date;
            public string Summary;
            public string BodyJson;
            public int Sections;
            public int Bullets;
        }

        /// <summary>
        /// A quick check before a full import: the text needs at least two lines and at least one
        /// heading or bullet line, so a single line never qualifies.
        /// </summary>
        internal static bool LooksLikeNote(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.IndexOf('\n') < 0) return false;
            return SplitLines(text).Any(l => HeadingRx.IsMatch(l.Trim()) || BulletRx.IsMatch(l));
        }

        /// <summary>
        /// Builds the blocks in one pass. A blank line or rule ends the open paragraph and list. A
        /// heading ends both and becomes either the title or a new section. A bullet adds to the
        /// current section, and an indented line right after a bullet is joined onto it. Anything
        /// else is paragraph text. Emphasis marks in item and paragraph text are kept for Fill to
        /// render.
        /// </summary>
        internal static Imported FromMarkdown(string markdown)
        {
            var result = new Imported();
            var blocks = new JArray();
            var summary = new List<string>();

            var para = new List<string>();
            JObject section = null;
            var titleUsed = false;
            var inList = false;

            // Paragraph text directly under a section heading that has no items yet becomes that
            // section's text, joined to earlier text by a blank line. Otherwise it becomes a
            // standalone para block and clears section, so later bullets open a fresh untitled
            // section.
            void FlushPara()
            {
                if (para.Count == 0) return;
                var text = string.Join("\n", para);
                para.Clear();

                if (section != null && ((JArray)section["items"]).Count == 0)
                {
                    var cur = (string)section["text"];
                    section["text"] = string.IsNullOrEmpty(cur) ? text : cur + "\n\n" + text;
                    return;
                }

                blocks.Add(new JObject { ["kind"] = "para", ["text"] = text });
                section = null;
            }

            JObject NewSection(string title)
            {
                var s = new JObject { ["kind"] = "section", ["title"] = title, ["items"] = new JArray() };
                blocks.Add(s);
                return s;
            }

            foreach (var rawLine in SplitLines(markdown))
            {
                // visible keeps its leading whitespace so bullets and continuation indents can be
                // detected; line is fully trimmed for everything else.
                var visible = CleanDiscord(rawLine).TrimEnd();
                var line = visible.Trim();

                if (line.Length == 0 || RuleRx.IsMatch(line))
                {
                    FlushPara();
                    inList = false;
                    continue;
                }

                var h = HeadingRx.Match(line);
                if (h.Success)
                {
                    FlushPara();
                    inList = false;
                    var text = Plain(h.Groups[2].Value).Trim();

                    // Only a level-1 heading seen before any section becomes the title; after
                    // that, titleUsed makes every heading a section. Example: "# Patch 4/12/2024"
                    // gives the title "Patch 4/12/2024" and Date 12 April 2024.
                    if (h.Groups[1].Length == 1 && result.Title == null && !titleUsed)
                    {
                        result.Title = text;
                        result.Date = FindDate(text);
                    }
                    else
                    {
                        section = NewSection(text);
                        titleUsed = true;
                        result.Sections++;
                        // Only non-empty section titles feed the summary.
                        if (text.Length > 0) summary.Add(text);
                    }
                    continue;
                }

                var b = BulletRx.Match(visible);
                if (b.Success)
                {
                    FlushPara();
                    // Bullets before any heading, or right after a standalone paragraph, get a
                    // section with an empty title.
                    if (section == null) section = NewSection(string.Empty);
                    ((JArray)section["items"]).Add(b.Groups[1].Value.Trim());
                    result.Bullets++;
                    inList = true;
                    continue;
                }

                // An indented line while a list is open extends the last bullet. visible is
                // non-empty here because blank lines were handled above, and inList is only true
                // after a bullet has set section.
                if (inList && char.IsWhiteSpace(visible[0]))
                {
                    var items = (JArray)section["items"];
                    items[items.Count - 1] = (string)items[items.Count - 1] + " " + line;
                    continue;
                }

                inList = false;
                para.Add(line);
            }

            // Closes a paragraph still open at the end of the text.
            FlushPara();

            // Section titles are joined with " · " until the next one would pass SummaryMax, and
            // every title after that point is dropped. Example: "New" then "Fixes" gives "New ·
            // Fixes", 11 characters.
            var sb = new StringBuilder();
            foreach (var s in summary)
            {
                var piece = (sb.Length == 0 ? "" : " · ") + s;
                if (sb.Length + piece.Length > SummaryMax) break;
                sb.Append(piece);
            }
            result.Summary = sb.ToString();
            result.BodyJson = blocks.ToString(Formatting.None);
            return result;
        }

        /// <summary>
        /// Accepts CRLF, CR or LF line endings; null gives a single empty line.
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
            => (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        /// <summary>
        /// Removes Discord-only markup from one line. Line prefixes go first, then emoji and
        /// mentions. Timestamp tags then become readable UTC text, and links and spoilers are
        /// reduced to their visible text.
        /// </summary>
        private static string CleanDiscord(string line)
        {
            line = SubtextRx.Replace(line, string.Empty);
            line = QuoteRx.Replace(line, string.Empty);
            line = CustomEmojiRx.Replace(line, string.Empty);
            line = MentionRx.Replace(line, string.Empty);
            line = TimestampRx.Replace(line, m =>
            {
                if (!long.TryParse(m.Groups[1].Value, out var s)) return m.Value;
                // Values at or past the ends of DateTimeOffset's range stay as the raw tag instead
                // of throwing. Example: <t:0:R> becomes "Jan 1, 1970 00:00 UTC" in an English
                // culture.
                if (s <= -62135596800L || s >= 253402300799L) return m.Value;
                return DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime.ToString("MMM d, yyyy HH:mm") + " UTC";
            });
            line = LinkRx.Replace(line, "$1");
            line = BareLinkRx.Replace(line, "$1");
            line = SpoilerRx.Replace(line, "$1");
            return line;
        }

        // === RENDER (document -> TextBlock) ==================================

        private sealed class Node
        {
            /// <summary>
            /// Leaf nodes carry Text and have null Kids; styled nodes have Kids and a Style letter
            /// from StyleOf.
            /// </summary>
            public string Text;
            public char Style; // b, i, u, s
            public List<Node> Kids;
        }

        /// <summary>
        /// Order matters: the two-character marks are tried before "*", so "**" opens bold rather
        /// than two italics.
        /// </summary>
        private static readonly string[] Marks = { "**", "__", "~~", "*" };
        /// <summary>
        /// Characters a backslash can escape; a backslash before any other character stays literal.
        /// </summary>
        private const string Escapable = "\\`*_{}[]()#+-.!|~<>";

        /// <summary>
        /// Replaces the TextBlock's content with the parsed text; bold spans use the strong brush
        /// when one is given.
        /// </summary>
        internal static void Fill(TextBlock tb, string text, Brush strong = null)
        {
            tb.Inlines.Clear();
            foreach (var node in Parse(text ?? string.Empty))
                tb.Inlines.Add(ToInline(node, strong));
        }

        /// <summary>
        /// Returns the text with emphasis marks removed and escapes resolved, so "**New** items"
        /// gives "New items".
        /// </summary>
        internal static string Plain(string text)
        {
            var sb = new StringBuilder();
            void Walk(List<Node> nodes)
            {
                foreach (var n in nodes)
                {
                    if (n.Kids == null) sb.Append(n.Text);
                    else Walk(n.Kids);
                }
            }
            Walk(Parse(text ?? string.Empty));
            return sb.ToString();
        }

        /// <summary>
        /// Scans left to right, collecting plain characters into a run. At a mark with a valid
        /// closer, it flushes the run and parses the enclosed text recursively into a styled node.
        /// Example: "a **b** c" yields "a ", bold("b") and " c".
        /// </summary>
        private static List<Node> Parse(string s)
        {
            var nodes = new List<Node>();
            var run = new StringBuilder();
            void Flush()
            {
                if (run.Length == 0) return;
                nodes.Add(new Node { Text = run.ToString() });
                run.Clear();
            }

            var i = 0;
            while (i < s.Length)
            {
                if (s[i] == '\\' && i + 1 < s.Length && Escapable.IndexOf(s[i + 1]) >= 0)
                {
                    run.Append(s[i + 1]);
                    i += 2;
                    continue;
                }

                var mark = Marks.FirstOrDefault(m => string.CompareOrdinal(s, i, m, 0, m.Length) == 0);
                if (mark == null)
                {
                    run.Append(s[i++]);
                    continue;
                }

                var from = i + mark.Length;
                // FindClose returns the index of the closing mark, or -1.
                var close = FindClose(s, from, mark);
                if (close < 0)
                {
                    // No closing mark — keep it literal rather than swallowing
                    // the rest of the note in italics.
                    run.Append(mark);
                    i = from;
                    continue;
                }

                Flush();
                nodes.Add(new Node { Style = StyleOf(mark), Kids = Parse(s.Substring(from, close - from)) });
                i = close + mark.Length;
            }
            Flush();
            return nodes;
        }

        // A mark only counts if it hugs its contents on both sides, the way
        // Discord and CommonMark both define it. That keeps "a * b * c" and
        // arithmetic like "2*3" from eating the rest of the paragraph.
        private static int FindClose(string s, int from, string mark)
        {
            // An opener followed by whitespace or by the end of the text never opens a span.
            if (from >= s.Length || char.IsWhiteSpace(s[from])) return -1;

            for (var i = from; i <= s.Length - mark.Length; i++)
            {
                // A backslash skips the next character, so an escaped mark cannot close a span.
                if (s[i] == '\\') { i++; continue; }
                if (string.CompareOrdinal(s, i, mark, 0, mark.Length) != 0) continue;

                // Inside an italic, a "**" is tried as a bold pair and skipped whole if it closes.
                // In "*a **b** c*" the italic therefore ends at the final star, index 10, and not
                // inside the bold.
                if (mark == "*" && i + 1 < s.Length && s[i + 1] == '*')
                {
                    var strong = FindClose(s, i + 2, "**");
                    if (strong > 0) { i = strong + 1; continue; }
                }

                // A closer must follow a non-space character and cannot sit right at from, so a
                // span with empty content never forms.
                if (i == from || char.IsWhiteSpace(s[i - 1])) continue;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Any mark other than **, __ or ~~ means italic; __ renders as underline.
        /// </summary>
        private static char StyleOf(string mark) => mark == "**" ? 'b' : mark == "__" ? 'u' : mark == "~~" ? 's' : 'i';

        private static Inline ToInline(Node n, Brush strong)
        {
            if (n.Kids == null) return new Run(n.Text);

            Span span;
            switch (n.Style)
            {
                case 'b': span = new Bold(); if (strong != null) span.Foreground = strong; break;
                case 'i': span = new Italic(); break;
                case 'u': span = new Underline(); break;
                // The default case covers "s", from "~~".
                default:  span = new Span { TextDecorations = TextDecorations.Strikethrough }; break;
            }
            foreach (var k in n.Kids) span.Inlines.Add(ToInline(k, strong));
            return span;
        }

        // === DATE ============================================================

        private static DateTime? FindDate(string s)
        {
            // The ISO year-month-day form wins when both forms appear.
            var m = IsoDateRx.Match(s);
            if (m.Success) return MakeDate(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);

            m = UsDateRx.Match(s);
            if (!m.Success) return null;

            // Month first, unless the first number can only be a day.
            var a = int.Parse(m.Groups[1].Value);
            var b = int.Parse(m.Groups[2].Value);
            // Example: "13/04/2024" gives 13 April, and "04/05/2024" gives 5 April.
            return a > 12 ? MakeDate(m.Groups[3].Value, b.ToString(), a.ToString())
                          : MakeDate(m.Groups[3].Value, a.ToString(), b.ToString());
        }

        private static DateTime? MakeDate(string y, string mo, string d)
        {
            // Impossible dates such as 2/30 return null instead of throwing.
            try { return new DateTime(int.Parse(y), int.Parse(mo), int.Parse(d)); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }
}
