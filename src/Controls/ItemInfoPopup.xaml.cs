/*
 * Shows a stat card for one item and lets the user step through its enchant levels. LoadAsync
 * fills the name, description and icon at once, then awaits the per-item stats and either disables
 * the stepper or clamps the starting level and calls RenderLevel. RenderLevel rebuilds both stat
 * panels, the pattern text, the badge and the button states from the current _level, and the two
 * click handlers move _level by one and call it again. Every stat row passes through AddStatLine,
 * which drops rows whose formatted value is null or empty, so each Format helper hides a stat by
 * returning null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Controls
{
    /// Stat card for an item: icon, level badge, basic stats and an enchant-level stepper.
    public partial class ItemInfoPopup : UserControl
    {
        /// <summary>
        /// Key of the item currently loaded; LoadAsync compares it after its await to detect that a
        /// newer load has started.
        /// </summary>
        private int _mainKey;
        /// <summary>
        /// Level being displayed; it starts as the subKey passed to LoadAsync and is kept within
        /// 0.._maxLevel.
        /// </summary>
        private int _level;
        private int _maxLevel;
        /// <summary>
        /// Stats for _mainKey; null or empty Levels means the item has no enchant data and
        /// RenderLevel does nothing.
        /// </summary>
        private ItemStatsResult _stats;

        public ItemInfoPopup()
        {
            InitializeComponent();
        }

        public async Task LoadAsync(int mainKey, int subKey)
        {
            _mainKey = mainKey;
            _level = subKey;

            var itemName = MarketItemNames.Lookup(mainKey);
            TBName.Text = itemName;
            TBId.Text = $"ID: {mainKey}";

            SetDescription(MarketItemNames.LookupDescription(mainKey));

            IconBig.MainKey = mainKey;
            IconBig.SubKey = subKey;

            // Clears the previous item's rows and pattern text before the await, so stale stats
            // are not shown while the new ones load.
            SPPrimary.Children.Clear();
            SPEnchantInfo.Children.Clear();
            SetPatternEffects(null);
            TBLevelBadge.Text = EnchantNames.IconBadgeFor(mainKey, subKey) ?? "";

            var stats = await ItemStatsCache.GetAsync(mainKey);
            // Drops the result if LoadAsync was called for a different mainKey while this call was
            // awaiting; only the key is compared, so a reload of the same item with another subKey
            // still applies.
            if (_mainKey != mainKey) return;
            _stats = stats;

            if (_stats == null || _stats.Levels == null || _stats.Levels.Count == 0)
            {
                _maxLevel = 0;
                TBStepperLabel.Text = "Not enhanceable";
                BtnLvlDown.IsEnabled = false;
                BtnLvlUp.IsEnabled = false;
                AddStatLine(SPEnchantInfo, "", "No enhancement data for this item.");
                return;
            }

            _maxLevel = _stats.MaxLevel;
            // A subKey outside the item's range is pulled to the nearest end; for example, 25 with
            // a max of 20 displays level 20.
            _level = Clamp(_level, 0, _maxLevel);
            RenderLevel();
        }

        private void RenderLevel()
        {
            if (_stats == null) return;
            // Falls back to the first entry when no entry has exactly this Level value, so a gap
            // in the level list still renders.
            var lvl = FindLevel(_level) ?? _stats.Levels[0];

            IconBig.SubKey = _level;
            TBLevelBadge.Text = EnchantNames.IconBadgeFor(_mainKey, _level, _maxLevel) ?? "";

            // Top: composite damage range, defense, accuracy, evasion, damage reduction
            // and the extra damage against monsters.
            SPPrimary.Children.Clear();
            AddStatLine(SPPrimary, "Attack (AP)",       FormatDamage(lvl.Ddd, lvl.AddedDDD));
            AddStatLine(SPPrimary, "Defense (DP)",      FormatDp(lvl.Ddv, lvl.Dpv));
            AddStatLine(SPPrimary, "Accuracy",          FormatPos(lvl.Dhit));
            AddStatLine(SPPrimary, "Evasion",           FormatEvasion(lvl.Ddv, lvl.Hddv));
            AddStatLine(SPPrimary, "Damage Reduction",  FormatEvasion(lvl.Dpv, lvl.Hdpv));
            AddStatLine(SPPrimary, "Extra Damage vs Monsters", FormatPercent(lvl.HiddenMonsterDDD));

            // Bottom: enchant-chance block. Replaced by a note on the max level since
            // there's nothing to chance toward.
            SPEnchantInfo.Children.Clear();
            // Enchant odds describe the step to the next level, so they only appear below the
            // maximum.
            if (_level < _maxLevel)
            {
                AddStatLine(SPEnchantInfo, "Enchant Chance", FormatRate(lvl.SuccessRate));
                AddStatLine(SPEnchantInfo, "Durability",     lvl.Endurance?.ToString());
                AddStatLine(SPEnchantInfo, "Broken Rate",    FormatRate(lvl.BrokenRate));
                AddStatLine(SPEnchantInfo, "Downgrade Rate", FormatRate(lvl.DownRate));
            }
            else
            {
                AddStatLine(SPEnchantInfo, "", "Maximum enhancement reached.");
            }

            SetPatternEffects(lvl.Pattern);
            TBStepperLabel.Text = $"Enchant level {_level} / {_maxLevel}";
            // Buttons are disabled at each end of the range; the click handlers also check the
            // bounds.
            BtnLvlDown.IsEnabled = _level > 0;
            BtnLvlUp.IsEnabled = _level < _maxLevel;
        }

        private void SetDescription(string raw)
        {
            TBDesc.Inlines.Clear();
            // Null or empty text leaves the description blank instead of passing it to the parser.
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var inline in LocMarkupParser.Parse(raw)) TBDesc.Inlines.Add(inline);
        }

        private ItemStatsLevel FindLevel(int level)
        {
            if (_stats?.Levels == null) return null;
            for (int i = 0; i < _stats.Levels.Count; i++)
                if (_stats.Levels[i].Level == level) return _stats.Levels[i];
            return null;
        }

        /// <summary>
        /// Parses a dice string such as "2D5+3": the number before 'D' is the dice count, the
        /// number after is the sides, and a trailing signed number is a flat bonus. With addedDDD 1
        /// this gives min 2+3+1=6 and max 2*5+3+1=14, shown as "6~14". Only an uppercase 'D' is
        /// recognised, a missing or leading 'D' returns null, and any parse failure is caught and
        /// also returns null.
        /// </summary>
        private static string FormatDamage(string ddd, int? addedDDD)
        {
            if (string.IsNullOrWhiteSpace(ddd)) return null;
            try
            {
                int dIndex = ddd.IndexOf('D');
                if (dIndex < 1) return null;

                int multiply = int.Parse(ddd.Substring(0, dIndex), CultureInfo.InvariantCulture);

                int signIndex = ddd.IndexOfAny(new[] { '+', '-' }, dIndex + 1);
                int dicePart;
                int bonus;
                if (signIndex < 0)
                {
                    dicePart = int.Parse(ddd.Substring(dIndex + 1), CultureInfo.InvariantCulture);
                    bonus = 0;
                }
                else
                {
                    dicePart = int.Parse(ddd.Substring(dIndex + 1, signIndex - dIndex - 1), CultureInfo.InvariantCulture);
                    // The substring keeps its sign, so "3D4-2" yields a bonus of -2.
                    bonus = int.Parse(ddd.Substring(signIndex), CultureInfo.InvariantCulture);
                }

                int min = multiply + bonus + (addedDDD ?? 0);
                int max = multiply * dicePart + bonus + (addedDDD ?? 0);

                // Equal ends print one number, for example "1D1" prints "1"; a range of exactly
                // zero prints nothing.
                if (min == max) return min == 0 ? null : min.ToString(CultureInfo.InvariantCulture);
                return min.ToString(CultureInfo.InvariantCulture) + "~" + max.ToString(CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        private static string FormatDp(int? ddv, int? dpv)
        {
            // Defense is the sum of both values, with missing ones treated as 0.
            int total = (ddv ?? 0) + (dpv ?? 0);
            return total == 0 ? null : total.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also used for damage reduction. The hidden part is appended only when positive, for
        /// example 12 and 3 give "12 (+3)", while 12 and 0 give "12".
        /// </summary>
        private static string FormatEvasion(int? visible, int? hidden)
        {
            int a = visible ?? 0, b = hidden ?? 0;
            if (a == 0 && b == 0) return null;
            return b > 0 ? $"{a} (+{b})" : a.ToString(CultureInfo.InvariantCulture);
        }

        /// Zero values are skipped so gear without the stat doesn't surface a
        /// misleading "Accuracy: 0".
        private static string FormatPos(int? v)
        {
            if (v == null || v == 0) return null;
            return v.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// Shown as a percent; zero is suppressed rather than displayed as "0%".
        private static string FormatPercent(int? v)
        {
            if (v == null || v == 0) return null;
            return v.Value.ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// The raw value is divided by 10000, so 250000 shows as "25%" and 12345 as "1.23%"; null,
        /// zero and negative values hide the row.
        /// </summary>
        private static string FormatRate(int? raw)
        {
            if (raw == null || raw.Value <= 0) return null;
            return (raw.Value / 10000.0).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Called with null from LoadAsync to clear and hide the block until a level is rendered.
        /// </summary>
        private void SetPatternEffects(string raw)
        {
            TBPattern.Inlines.Clear();
            var rendered = PatternTooltips.Render(raw);
            TBPattern.Visibility = string.IsNullOrWhiteSpace(rendered) ? Visibility.Collapsed : Visibility.Visible;
            if (string.IsNullOrWhiteSpace(rendered)) return;

            foreach (var inline in LocMarkupParser.Parse(rendered))
                TBPattern.Inlines.Add(inline);
        }

        /// <summary>
        /// Each row is a two-column grid: the label takes a fixed 140-pixel column and the value is
        /// right-aligned in the rest. An empty value adds no row at all.
        /// </summary>
        private static void AddStatLine(Panel host, string label, string value)
        {
            if (string.IsNullOrEmpty(value)) return;

            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lbl = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 165, 174))
            };
            var val = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(val, 1);
            row.Children.Add(lbl);
            row.Children.Add(val);
            host.Children.Add(row);
        }

        /// <summary>
        /// Assumes lo &lt;= hi; when hi is below lo the result is hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        private void BtnLvlDown_Click(object sender, RoutedEventArgs e)
        {
            if (_level > 0) { _level--; RenderLevel(); }
        }

        private void BtnLvlUp_Click(object sender, RoutedEventArgs e)
        {
            if (_level < _maxLevel) { _level++; RenderLevel(); }
        }
    }
}
