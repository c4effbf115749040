using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows.Market
{
    /// <summary>
    /// Modal window used to add an item to your ask. The user sees a big item icon
    /// at the top (with its current enchant overlay) and steps the enchant number
    /// with arrow buttons or keyboard. Save / Add commits; Cancel / Esc closes
    /// without committing.
    /// </summary>
    public partial class AskItemDialog : Window
    {
        private readonly int _mainKey;
        // Generic item enhancement counter — Base → N, any N the item has. Max
        // is learned (instant from the catalog cache, else an async fetch).
        private int _maxEnchant;
        private int _enchant;

        public int SelectedSubKey { get; private set; }
        /// <summary>
        /// Only CommitAndClose writes these. After Cancel or Escape they keep 0 and 1.
        /// </summary>
        public long SelectedQuantity { get; private set; } = 1;
        private long _qty = 1;

        /// <param name="maxEnchantOverride">Skip the catalog lookup and cap the
        /// picker at this level.</param>
        public AskItemDialog(int mainKey, string itemName, int? maxEnchantOverride = null)
        {
            InitializeComponent();
            _mainKey = mainKey;
            TBTitle.Text = "Add item to ask";
            TBItemName.Text = itemName ?? MarketItemNames.Lookup(mainKey);
            PreviewIcon.MainKey = mainKey;

            // Order matters: an explicit cap wins, then a cached catalog answer, and only then a
            // provisional cap plus a background fetch.
            if (maxEnchantOverride.HasValue)
            {
                ApplyMax(maxEnchantOverride.Value);
            }
            else if (ItemStatsCache.TryGet(mainKey, out var cached))
            {
                ApplyMax(MaxFromStats(cached));
            }
            else
            {
                // A known max shows at once; the catalog answer retunes the
                // picker as soon as it lands.
                ApplyMax(EnchantNames.KnownMax(mainKey) ?? 20);
                // Not awaited, so the constructor returns at once. The continuation resumes on the
                // UI context and calls ApplyMax again.
                _ = LoadMaxFromCatalogAsync(mainKey);
            }
            ApplyQty(1);
        }

        /// <summary>Picker cap from a catalog answer — the largest level the
        /// item has. 0 when the answer carries no enhancement levels.</summary>
        private static int MaxFromStats(ItemStatsResult s)
        {
            // A null answer or one with no levels yields 0, which locks the picker at Base.
            if (s == null || s.Levels == null || s.Levels.Count == 0) return 0;
            return s.MaxLevel;
        }

        private async Task LoadMaxFromCatalogAsync(int mainKey)
        {
            var stats = await ItemStatsCache.GetAsync(mainKey);
            if (_mainKey != mainKey) return;
            ApplyMax(MaxFromStats(stats));
        }

        private void ApplyMax(int max)
        {
            if (max < 0) max = 0;
            _maxEnchant = max;

            PreviewIcon.MaxSubKey = max; // gates the icon overlay to base+max

            BtnEnchantUp.IsEnabled = max > 0;
            BtnEnchantDown.IsEnabled = max > 0;
            TBEnchantRangeHint.Text =
                max == 0 ? "This item has no enhancement levels." :
                max == 5 ? "Range: Base → PEN (5 levels)" :
                           "Range: Base → +15 → PRI / DUO / TRI / TET / PEN";
            TBEnchantRangeHint.FontStyle = max == 0 ? FontStyles.Italic : FontStyles.Normal;

            // Pulls the current level down when the cap shrinks, e.g. 18 with a new cap of 5
            // becomes 5. This also resets both arrow buttons for that position.
            ApplyEnchant(_enchant > max ? max : _enchant);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits from anywhere in the window. Up and Down only step when the item has
            // levels.
            if (e.Key == Key.Escape) { DialogResult = false; Close(); e.Handled = true; }
            else if (e.Key == Key.Return) { CommitAndClose(); e.Handled = true; }
            else if (e.Key == Key.Up && _maxEnchant > 0) { ApplyEnchant(_enchant + 1); e.Handled = true; }
            else if (e.Key == Key.Down && _maxEnchant > 0) { ApplyEnchant(_enchant - 1); e.Handled = true; }
        }

        private void BtnEnchantUp_Click(object sender, RoutedEventArgs e) => ApplyEnchant(_enchant + 1);
        private void BtnEnchantDown_Click(object sender, RoutedEventArgs e) => ApplyEnchant(_enchant - 1);

        private void ApplyEnchant(int v)
        {
            if (v < 0) v = 0;
            if (v > _maxEnchant) v = _maxEnchant;
            _enchant = v;
            PreviewIcon.SubKey = v;

            string label = v == 0
                ? "Base"
                : EnchantNames.IconBadgeFor(_mainKey, v, _maxEnchant);
            TBEnchantBig.Text = label;
            TBEnchantLabel.Text = label;
            // Shows e.g. "7 / 15", and is blank when the item has no levels.
            TBEnchantOfMax.Text = _maxEnchant > 0 ? v + " / " + _maxEnchant : string.Empty;

            BtnEnchantDown.IsEnabled = v > 0;
            BtnEnchantUp.IsEnabled = v < _maxEnchant;

            // Tint the card and the enchant readout towards red as the level
            // climbs. Base = neutral, rising levels go steel → gold → amber →
            // red. The rule scales to the item's own max, so 15-capped and
            // 5-max (PEN) items climb gradually instead of reaching red early.
            ApplyTierTone(v);
        }

        /// <summary>Enhancement-level tone across base→max: neutral → steel →
        /// gold → amber → red.</summary>
        private void ApplyTierTone(int v)
        {
            string cardKey, edgeKey, wordKey;
            if (v <= 0 || _maxEnchant <= 0)
            {
                cardKey = "AidNeutralBg"; edgeKey = "StrokeBrush"; wordKey = "Text3";
            }
            else
            {
                // With a cap of 15: levels 1–7 are steel, 8–11 gold, 12–14 amber and 15 red. With
                // a cap of 20 only 20 is red, since 19/20 = 0.95 is not above 0.95.
                double frac = (double)v / _maxEnchant; // never > 1 — v is clamped
                if (frac > 0.95)        { cardKey = "AidRedBg";   edgeKey = "Red55";   wordKey = "RedBrush"; }
                else if (frac > 0.75)   { cardKey = "AidAmberBg"; edgeKey = "Amber55"; wordKey = "AmberBright"; }
                else if (frac > 0.5)    { cardKey = "AidGoldBg";  edgeKey = "Gold55";  wordKey = "GoldBrush"; }
                else                     { cardKey = "AidSteelBg"; edgeKey = "Silver55"; wordKey = "SteelBrush"; }
            }

            // FindResource walks from the window up to application resources and throws if a key
            // is missing.
            BPreviewCard.Background = (Brush)FindResource(cardKey);
            BPreviewCard.BorderBrush = (Brush)FindResource(edgeKey);
            BEnchantReadout.Background = (Brush)FindResource(cardKey);
            BEnchantReadout.BorderBrush = (Brush)FindResource(edgeKey);
            TBEnchantBig.Foreground = (Brush)FindResource(wordKey);
            TBEnchantLabel.Foreground = (Brush)FindResource(wordKey);
        }

        private void BtnQtyUp_Click(object sender, RoutedEventArgs e) => ApplyQty(_qty + 1);
        private void BtnQtyDown_Click(object sender, RoutedEventArgs e) => ApplyQty(_qty - 1);

        private void BtnQtyStep_Click(object sender, RoutedEventArgs e)
        {
            // The step buttons read their signed delta off the button's Uid,
            // so they share one handler.
            if (sender is System.Windows.FrameworkElement fe && long.TryParse(fe.Uid, out long delta))
                ApplyQty(_qty + delta);
        }

        private void ApplyQty(long v)
        {
            // Clamped to 1–999,999, so a big step near the top lands on the cap: 999,500 + 1,000
            // gives 999,999.
            if (v < 1) v = 1;
            if (v > 999999) v = 999999;
            _qty = v;
            // N0 groups digits by the current culture, e.g. 12,500 in English locales.
            TBQtyBig.Text = v.ToString("N0");
            BtnQtyDown.IsEnabled = v > 1;
            BtnQtyUp.IsEnabled = v < 999999;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e) => CommitAndClose();

        private void CommitAndClose()
        {
            SelectedSubKey = _enchant;
            SelectedQuantity = _qty;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
