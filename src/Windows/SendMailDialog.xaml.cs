/*
 * Collects one item grant at a time for a single target and sends it through an AdminMailGuard,
 * staying open so several grants can go out in a row. An item can be chosen by picking from the
 * name box's suggestion popup, by typing a bare positive number in the name box, or by entering
 * the code in the Main Key field. Each of these paths calls RefreshIcon, and the icon always
 * follows TBMainKey and TBLevel. The _suppress flag lets one field write into the other without
 * its TextChanged handler reacting. Escape and Cancel set DialogResult to true only when at least
 * one send succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Controls;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    /// <summary>
    /// The "send the admin mail" pane: an item search box with a suggestion list and a live
    /// enchant icon, a direct Main Key field, level, quantity, subject and body.
    /// </summary>
    public partial class SendMailDialog : Window
    {
        /// <summary>
        /// Both are shown in the header and passed unchanged to every SendAsync call.
        /// </summary>
        private readonly string _target;
        private readonly string _family;
        /// <summary>
        /// One guard instance is reused for every send in this dialog.
        /// </summary>
        private readonly AdminMailGuard _mail = new();
        private int _sent;          // grants actually delivered this session (Esc reports it)
        private bool _suppress;     // reentrancy guard for linked fields

        /// <summary>
        /// The current suggestion rows in display order; _hover indexes into this list and is -1
        /// when it is empty.
        /// </summary>
        private List<ItemSuggest.Row> _rows = new();
        private int _hover = -1;
        /// <summary>
        /// The trimmed text the rows were built from, kept so each row can highlight the matching
        /// part of its name.
        /// </summary>
        private string _query = string.Empty;

        public SendMailDialog(string target, string family)
        {
            InitializeComponent();
            _target = target;
            _family = family;
            // The target is appended only when it differs from the family ignoring case, so family
            // "Ash" with target "ash" shows just "To Ash".
            TBTo.Text = "To " + family + (string.Equals(family, target, StringComparison.OrdinalIgnoreCase)
                ? string.Empty : "  ·  " + target);

            // Focusing the name box once loaded also opens the suggestion popup through
            // TBName_GotFocus.
            Loaded += (_, _) => TBName.Focus();
        }

        // ---------------- chrome ----------------

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // A first Escape only closes an open popup; a second one closes the window.
                if (SuggestPopup.IsOpen) { SuggestPopup.IsOpen = false; e.Handled = true; return; }
                DialogResult = _sent > 0;
                Close();
                e.Handled = true;
                return;
            }
            // Ctrl+Enter goes through BtnSend_Click, which returns early while the button is
            // disabled, so a send already in flight is not repeated.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                BtnSend_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void OuterCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The popup closes only for presses outside both the search box wrapper and the popup
            // content, so clicking a suggestion row still works.
            if (SuggestPopup.IsOpen &&
                e.OriginalSource is DependencyObject d &&
                !VisualTreeUtil.IsDescendantOf(d, SearchWrap) &&
                !VisualTreeUtil.IsDescendantOf(d, SuggestPopup.Child))
                SuggestPopup.IsOpen = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = _sent > 0;
            Close();
        }

        /// <summary>
        /// The whole composition is rejected if any character is not 0 to 9.
        /// </summary>
        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (c < '0' || c > '9') { e.Handled = true; return; }
            }
        }

        // ---------------- item search (suggestion list) ----------------

        private void TBName_GotFocus(object sender, RoutedEventArgs e)
        {
            SuggestPopup.IsOpen = true;
            RebuildSuggest();
        }

        private void TBName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is updated before the _suppress check, so programmatic writes and
            // the reset after a send keep it in step.
            TBNamePh.Visibility = string.IsNullOrEmpty(TBName.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_suppress) return;

            string q = (TBName.Text ?? string.Empty).Trim();
            // A bare number typed straight into the box is treated as the item code.
            if (q.Length > 0 && int.TryParse(q, out int bare) && bare > 0)
            {
                // For example, typing "1234" writes 1234 into Main Key under _suppress, so
                // TBMainKey_TextChanged does not look up a name and overwrite what is being typed.
                // "0" or a negative number falls through to a normal search.
                _suppress = true;
                TBMainKey.Text = q;
                _suppress = false;
                RefreshIcon();
                SuggestPopup.IsOpen = false;
                return;
            }
            SuggestPopup.IsOpen = true;
            RebuildSuggest();
        }

        private void TBName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!SuggestPopup.IsOpen) return;
            // The row count and the hover index by reference go to the shared key handler, with
            // one callback to redraw the hover and one to pick a row by index.
            ItemSuggest.HandleKey(e, _rows.Count, ref _hover,
                () => ItemSuggest.RenderHover(ICSuggestRows, _hover),
                i => Pick(_rows[i]));
        }

        // ---------------- main key (item code entered directly) ----------------

        private void TBMainKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writes made by Pick, by the reset after a send and by the name box's numeric path
            // are ignored here.
            if (_suppress) return;
            // A known positive code copies its name into the name box under _suppress, so that
            // text does not start a new search. An unknown or invalid code leaves the name alone,
            // but the icon still refreshes.
            if (int.TryParse(TBMainKey.Text, out int mk) && mk > 0)
            {
                string name = MarketItemNames.Lookup(mk);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _suppress = true;
                    TBName.Text = name;
                    _suppress = false;
                }
            }
            RefreshIcon();
        }

        private void TBLevel_TextChanged(object sender, TextChangedEventArgs e) => RefreshIcon();

        // ---------------- suggestion rows ----------------

        private void RebuildSuggest()
        {
            _query = (TBName.Text ?? string.Empty).Trim();
            // An empty query lists the whole name table, and otherwise SearchKeys returns up to
            // 200 keys. Either way only the first 14 become rows.
            IEnumerable<int> stream = _query.Length == 0
                ? MarketItemNames.All().Select(kv => kv.Key)
                : MarketItemNames.SearchKeys(_query, 200);
            _rows = stream.Take(14).Select(k => new ItemSuggest.Row(k, MarketItemNames.Lookup(k))).ToList();
            // The first row starts highlighted.
            _hover = _rows.Count > 0 ? 0 : -1;

            // For example, 1 row gives "1 MATCH" and 0 rows give "0 MATCHES".
            TBSuggestCount.Text = _rows.Count == 1 ? "1 MATCH" : _rows.Count + " MATCHES";

            ICSuggestRows.Items.Clear();
            // With no rows a single message replaces the list and _hover stays -1.
            if (_rows.Count == 0)
            {
                ICSuggestRows.Items.Add(new TextBlock
                {
                    Text = "No items match \"" + _query + "\"",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 18)
                });
                return;
            }
            for (int i = 0; i < _rows.Count; i++)
                ICSuggestRows.Items.Add(BuildSuggestRow(_rows[i], i));
        }

        private FrameworkElement BuildSuggestRow(ItemSuggest.Row row, int index)
        {
            var b = new Border
            {
                Padding = new Thickness(10, 8, 12, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            var g = new Grid();
            // The columns are a 32-pixel icon, a 10-pixel gap and the name area taking the rest.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            b.Child = g;

            var badge = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(5),
                Background = (Brush)FindResource("CommonIconBg"),
                BorderBrush = (Brush)FindResource("StrokeSoft"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = new EnchantedIcon { MainKey = (int)row.MainKey, IconSize = 26, SuppressTooltip = true }
            };
            g.Children.Add(badge);

            var txt = new StackPanel();
            var nm = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text2"), TextTrimming = TextTrimming.CharacterEllipsis };
            ItemSuggest.ApplyHighlightedName(nm, row.Name, _query);
            txt.Children.Add(nm);
            txt.Children.Add(new TextBlock
            {
                Text = "#" + row.MainKey,
                Foreground = (Brush)FindResource("Text5"),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                FontSize = 10.5,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(txt, 2);
            g.Children.Add(txt);

            var hover = new ItemSuggest.HoverState { RowBorder = b };
            // Tag carries the row's HoverState together with its Border.
            b.Tag = hover;
            hover.ApplyHover(index == _hover);

            // Mouse hover moves the same index the keyboard uses, so arrow keys continue from the
            // pointed row.
            b.MouseEnter += (_, __) => { _hover = index; ItemSuggest.RenderHover(ICSuggestRows, _hover); };
            // The pick runs on press and marks the event handled.
            b.PreviewMouseLeftButtonDown += (s, ev) => { ev.Handled = true; Pick(row); };
            return b;
        }

        private void Pick(ItemSuggest.Row row)
        {
            // Both fields are written under _suppress so neither TextChanged handler reruns a
            // lookup or a search.
            _suppress = true;
            TBMainKey.Text = row.MainKey.ToString();
            TBName.Text = row.Name;
            _suppress = false;
            SuggestPopup.IsOpen = false;
            RefreshIcon();
            // Focus moves on to quantity with its text selected, so typing replaces it.
            TBQty.Focus();
            TBQty.SelectAll();
        }

        // ---------------- icon ----------------

        private void RefreshIcon()
        {
            // A non-numeric or non-positive code gives MainKey 0, and a non-numeric level gives
            // SubKey 0.
            IconItem.MainKey = int.TryParse(TBMainKey.Text, out int mk) && mk > 0 ? mk : 0;
            IconItem.SubKey = int.TryParse(TBLevel.Text, out int lv) ? lv : 0;
        }

        // ---------------- send ----------------

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // This also covers Ctrl+Enter while a send is still awaiting.
            if (!BtnSend.IsEnabled) return;

            if (!int.TryParse(TBMainKey.Text, out int mainKey) || mainKey <= 0)
            { ShowStatus("Pick an item.", error: true); return; }
            // A blank level counts as 0, and "26" is rejected.
            if (!int.TryParse(string.IsNullOrWhiteSpace(TBLevel.Text) ? "0" : TBLevel.Text, out int level) || level > 25)
            { ShowStatus("The level is 0 to 25.", error: true); return; }
            if (!long.TryParse(TBQty.Text, out long qty) || qty <= 0)
            { ShowStatus("Enter a quantity of 1 or more.", error: true); return; }

            BtnSend.IsEnabled = false;
            ShowStatus("Sending…");

            // The last argument lets the guard push progress text into the status line while it
            // works.
            var result = await _mail.SendAsync(_target, _family, mainKey, level, qty,
                TBMailTitle.Text?.Trim(), TBMailBody.Text?.Trim(),
                checking => ShowStatus(checking));

            // The button is re-enabled whether or not the send succeeded.
            BtnSend.IsEnabled = true;
            if (!result.Success)
            { ShowStatus(result.Message ?? "It didn't send.", error: true); return; }

            _sent++;
            // When the guard returns a message but no ResolvedFamily, that message is shown as the
            // success text. Otherwise the text is composed, e.g. qty 1500 formats as "1,500" under
            // an English culture.
            ShowStatus(string.IsNullOrWhiteSpace(result.ResolvedFamily) && !string.IsNullOrWhiteSpace(result.Message)
                ? result.Message!
                : $"Sent {qty:N0}× {TBName.Text} to {_family}.",
                success: true);
            // From here on, closing reports success, hence the new label.
            BtnCancel.Content = "Done";

            // Reset the item row for the next grant (family and subject stay).
            _suppress = true;
            // These two are cleared under _suppress so no search or lookup runs. Level and
            // quantity are reset outside it, and their handlers only touch the icon.
            TBName.Text = string.Empty;
            TBMainKey.Text = string.Empty;
            _suppress = false;
            TBLevel.Text = "0";
            TBQty.Text = "1";
            RefreshIcon();
            // Refocusing the name box reopens the suggestion popup for the next grant.
            TBName.Focus();
        }

        private void ShowStatus(string text, bool error = false, bool success = false)
        {
            TBStatus.Text = text;
            // Error takes precedence over success, and a plain message uses Text4.
            TBStatus.Foreground = (Brush)FindResource(error ? "DialogError" : success ? "DialogSuccess" : "Text4");
        }
    }
}
