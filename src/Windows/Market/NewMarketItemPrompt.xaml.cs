/*
 * Shows a modal prompt that gathers a main and sub category, an item mainKey, an optional subKey
 * and a positive base price for a new market item. Choosing a main category rebuilds the sub list.
 * The item box finds its key either from a bare number or from a clicked suggestion, and stores it
 * in _resolvedKey. Create_Click checks every field and only then copies the values into the public
 * properties and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;

namespace Quavilia.Windows.Market
{
    public partial class NewMarketItemPrompt : Window
    {
        /// <summary>
        /// A value of 0 means no key has been found yet. Each edit of TBItem clears it, and a
        /// numeric entry or a picked suggestion sets it.
        /// </summary>
        private int _resolvedKey;

        public int MainCategory { get; private set; }
        public int SubCategory { get; private set; }
        public int MainKey { get; private set; }
        public int SubKey { get; private set; }
        public long BasePrice { get; private set; }

        public NewMarketItemPrompt(int initialMainCat, int initialSubCat)
        {
            InitializeComponent();
            MouseLeftButtonDown += (_, e) => VisualTreeUtil.TitleBarDrag(this, e);

            CBMain.ItemsSource = MarketCategories.Main.OrderBy(k => k.Key).ToList();
            // When initialMainCat is 0, the dialog uses the first key in the dictionary's own
            // order. That need not be the smallest key, even though the list is shown sorted.
            CBMain.SelectedValue = initialMainCat == 0 ? MarketCategories.Main.Keys.First() : initialMainCat;
            RebuildSub();
            // The requested sub category is used only if it exists under the chosen main category.
            // Otherwise the first entry chosen by RebuildSub stays selected.
            if (initialSubCat != 0 && CBSub.Items.Cast<KeyValuePair<int, string>>().Any(kv => kv.Key == initialSubCat))
            {
                CBSub.SelectedValue = initialSubCat;
            }
        }

        private void CBMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RebuildSub();
        }

        private void RebuildSub()
        {
            // A null or non-int selection becomes 0, which leaves the sub list empty.
            int main = CBMain.SelectedValue is int v ? v : 0;
            if (main != 0 && MarketCategories.Sub.TryGetValue(main, out var subs))
            {
                CBSub.ItemsSource = subs.OrderBy(k => k.Key).ToList();
            }
            else
            {
                CBSub.ItemsSource = new List<KeyValuePair<int, string>>();
            }
            // Every rebuild selects the first sub category, so changing the main category drops
            // the earlier sub choice. An empty list leaves nothing selected, and Create then sees
            // sub as 0.
            if (CBSub.Items.Count > 0) CBSub.SelectedIndex = 0;
        }

        private void TBItem_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The key is cleared first, so a key from an earlier pick or number does not outlive a
            // later edit.
            _resolvedKey = 0;
            string q = TBItem.Text?.Trim();
            if (string.IsNullOrEmpty(q))
            {
                LBSuggest.Visibility = Visibility.Collapsed;
                return;
            }

            // A bare number is the mainKey itself.
            if (int.TryParse(q, out int asKey))
            {
                _resolvedKey = asKey;
                LBSuggest.Visibility = Visibility.Collapsed;
                return;
            }

            // Names are matched case-insensitively as substrings, sorted by name, limited to 20
            // and shown as "Name (key)".
            var hits = MarketItemNames.All()
                .Where(kv => kv.Value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(kv => kv.Value)
                .Take(20)
                .Select(kv => kv.Value + " (" + kv.Key + ")")
                .ToList();

            LBSuggest.ItemsSource = hits;
            LBSuggest.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // "Name (1234)", with the key inside the last pair of parentheses.
        private void LBSuggest_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LBSuggest.SelectedItem is string pick)
            {
                int open = pick.LastIndexOf('(');
                int close = pick.LastIndexOf(')');
                // LastIndexOf lets names that contain parentheses still work. For example, "Bow
                // (Red) (1234)" gives 1234.
                if (open >= 0 && close > open && int.TryParse(pick.Substring(open + 1, close - open - 1), out int key))
                {
                    TBItem.Text = pick;
                    // This must come after setting TBItem.Text, because that assignment runs
                    // TBItem_TextChanged, which clears _resolvedKey and searches again.
                    _resolvedKey = key;
                }
                // Hiding the list here also covers any suggestions that the re-search just above
                // may have shown again.
                LBSuggest.Visibility = Visibility.Collapsed;
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            int main = CBMain.SelectedValue is int m ? m : 0;
            int sub = CBSub.SelectedValue is int s ? s : 0;
            if (main == 0 || sub == 0)
            {
                ThemedDialog.Show(this, "Pick main and sub category.", "Create", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int key = _resolvedKey;
            if (key <= 0 && int.TryParse((TBItem.Text ?? string.Empty).Trim(), out int typed))
            {
                key = typed;
            }
            // A value of 0 or below at this point means neither a suggestion nor the typed text
            // gave a usable key.
            if (key <= 0)
            {
                ThemedDialog.Show(this, "Enter a valid item (name or mainKey).", "Create", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The subKey is optional. Empty or unparsable text becomes 0, while negative numbers
            // are kept as typed.
            if (!int.TryParse(TBSubKey.Text, out int sk)) sk = 0;

            // NumberStyles.Integer allows whitespace and a sign but no group separators, so
            // "1,000" is rejected here even though the coin exchange dialog accepts it.
            if (!long.TryParse(TBBase.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long bp) || bp <= 0)
            {
                ThemedDialog.Show(this, "Enter a positive base price.", "Create", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The properties are set only after every check has passed, so they are meaningful
            // only when DialogResult is true.
            MainCategory = main;
            SubCategory = sub;
            MainKey = key;
            SubKey = sk;
            BasePrice = bp;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
