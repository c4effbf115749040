using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    /// <summary>
    /// Hover-tooltips for the augment-pattern dropdowns.
    ///
    /// The text comes from an embedded table keyed by pattern token; a token missing
    /// from the table is decoded from its name instead.
    /// </summary>
    internal static class PatternTooltips
    {
        private const string ResourceName = "Quavilia.Resources.pattern_tooltips.json";
        private static readonly object _lock = new object();
        private static Dictionary<string, Entry> _map;

        /// <summary>A <c>TOKEN(arg, arg)</c> call in the raw pattern text.</summary>
        private static readonly Regex Call = new Regex(
            @"([A-Za-z_][A-Za-z0-9_]*)\s*\(\s*([^)]*)\s*\)", RegexOptions.Compiled);

        /// <summary>The <c>{pN}</c> placeholder of a template, N being the argument index.</summary>
        private static readonly Regex Placeholder = new Regex(@"\{p(\d+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Fallback decoder's abbreviation table.
        /// </summary>
        private static readonly Dictionary<string, string> Abbrev =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "AP", "AP" },     { "DP", "DP" },     { "HP", "HP" },     { "MP", "MP" },
            { "WP", "WP" },     { "SP", "SP" },     { "CRI", "Critical" },
            { "ATT", "Attack" }, { "DAM", "Damage" }, { "ACC", "Accuracy" },
            { "EVA", "Evasion" }, { "REG", "Resistance" }, { "RECOV", "Recovery" },
            { "DUR", "Durability" }, { "MAX", "Max" }, { "SUCC", "Success" }, { "EXP", "EXP" },
        };

        private static Dictionary<string, Entry> Map
        {
            get
            {
                // The unlocked read skips the lock once loaded; the second check inside the lock
                // stops two first callers from both loading.
                if (_map != null) return _map;
                lock (_lock)
                {
                    if (_map != null) return _map;
                    // A missing or unreadable table is cached as empty and never retried, so every
                    // token then goes through the name decoder.
                    _map = Load() ?? new Dictionary<string, Entry>();
                    return _map;
                }
            }
        }

        private static Dictionary<string, Entry> Load()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) { Logger.Warn("Pattern tooltip table missing from resources: " + ResourceName, null); return null; }

                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var map = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(reader.ReadToEnd());
                        Logger.Debug("Pattern tooltips: " + (map?.Count ?? 0) + " tokens loaded.");
                        return map;
                    }
                }
            }
            catch (Exception exc) { Logger.Warn("Pattern tooltip table failed to load", exc); return null; }
        }

        /// <summary>
        /// Every stat call of a row, left to right, one effect per line.
        /// </summary>
        public static string Render(string raw)
        {
            // Text with no TOKEN(...) call also renders as an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            var sb = new StringBuilder();
            bool any = false;

            foreach (Match m in Call.Matches(raw))
            {
                string token = m.Groups[1].Value;
                // Arguments end at the first ')', so "A(B(1),2)" yields token A with the single
                // argument "B(1".
                string[] args = SplitArgs(m.Groups[2].Value);

                string effect;
                Entry entry;
                // A table entry with an empty template also falls back to the name decoder.
                if (Map.TryGetValue(token, out entry) && !string.IsNullOrEmpty(entry.Template))
                    effect = Substitute(entry.Template, args);
                else
                    effect = Humanize(token, args);

                // A blank effect is skipped without adding a separator.
                if (string.IsNullOrWhiteSpace(effect)) continue;

                // A leading literal "\n" in the template is dropped; the join below
                // separates the effects.
                if (effect.StartsWith(@"\n")) effect = effect.Substring(2);

                // The newline goes only between effects, never before the first or after the last.
                if (any) sb.Append('\n');
                sb.Append(effect.TrimEnd());
                any = true;
            }

            return sb.ToString();
        }

        private static string[] SplitArgs(string inner)
        {
            // "()" gives no arguments; "(,)" gives two empty ones.
            if (string.IsNullOrWhiteSpace(inner)) return new string[0];

            string[] parts = inner.Split(',');
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            return parts;
        }

        private static string Substitute(string template, string[] args)
        {
            return Placeholder.Replace(template, delegate (Match m)
            {
                // int.TryParse fails only for a digit run too long for int, and such a placeholder
                // is kept as written.
                int n;
                // A placeholder past the token's arguments renders as nothing.
                if (!int.TryParse(m.Groups[1].Value, out n)) return m.Value;
                // {p0} is the first argument: "{p0}% Attack" with ("5") gives "5% Attack".
                return n >= 0 && n < args.Length ? args[n] : string.Empty;
            });
        }

        /// <summary>
        /// Decodes a token that is not in the table from its name: trailing
        /// ADD/UP/INCRE words are dropped (DECRE flips the sign to minus), the rest are
        /// expanded through the abbreviation table, and the first argument is the amount.
        /// </summary>
        private static string Humanize(string token, string[] args)
        {
            // Empty segments from doubled or edge underscores are dropped.
            string[] words = token.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

            string sign = "+";
            int end = words.Length;
            while (end > 0)
            {
                string w = words[end - 1];
                // Only trailing suffix words are stripped, in any order: "CRI_DAM_DECRE" gives
                // "Critical Damage" with "-", and "ATT_UP_ADD" gives "Attack" with "+". A DECRE
                // earlier in the name stays as the word "Decre".
                if (w == "DECRE") { sign = "-"; end--; continue; }
                if (w == "ADD" || w == "UP" || w == "INCRE") { end--; continue; }
                break;
            }

            var names = new List<string>();
            for (int i = 0; i < end; i++)
            {
                string w = words[i];
                string mapped;
                // Identity entries such as "HP" keep acronyms upper case; without them the next
                // branch would turn "HP" into "Hp".
                if (Abbrev.TryGetValue(w, out mapped)) names.Add(mapped);
                else if (w.Length > 1) names.Add(char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant());
                else names.Add(w);
            }

            string effect = string.Join(" ", names.ToArray()).Trim();
            // A token made only of suffix words, e.g. "UP_ADD", leaves no name, so the raw token
            // is shown.
            if (effect.Length == 0) effect = token;

            // Only the first argument is used, as the amount: "CRI_DAM_DECRE(3)" renders "Critical
            // Damage -3" inside the color tags.
            return args.Length == 0
                ? "<PAColor0xffe9bd23>   " + effect + "<PAOldColor>"
                : "<PAColor0xffe9bd23>   " + effect + " " + sign + args[0] + "<PAOldColor>";
        }

        private sealed class Entry
        {
            [JsonProperty("t")] public string Template { get; set; }
            [JsonProperty("p")] public int ParamCount { get; set; }
            [JsonProperty("f")] public int Fallback { get; set; }
        }
    }
}
