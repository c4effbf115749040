/*
 * Lets an admin add or edit a server shop item: choose an item by name or mainKey, set a level, a
 * market multiplier, purchase limits, sort order, an on-sale flag and notes, then save it through
 * ApiHandler. The name and mainKey boxes keep each other in step, and the _suppress flag stops a
 * box that code has just set from pushing its value back into the other. Every change to the key
 * or level restarts a 350 ms timer whose tick fetches the market price, and a counter drops
 * replies that a newer fetch has overtaken. The price banner shows the market price times the
 * multiplier, rounded up. Save checks every field, sends one item carrying the dialog's id, and
 * closes with a true result only when the server reports success and a positive id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>Add or edit a server shop item.</summary>
    public partial class ServerShopItemDialog : Window
    {
        /// <summary>
        /// Id sent on save, taken from the existing item or 0 when the dialog creates a new one.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Latest market price for one unit. It is null when the mainKey is invalid, the item is
        /// not listed, or the lookup failed.
        /// </summary>
        private long? _marketPrice;
        /// <summary>
        /// Message the price banner shows instead of a price when the lookup gives none; null when
        /// there is nothing to report.
        /// </summary>
        private string _marketNote;
        private readonly System.Windows.Threading.DispatcherTimer _priceTimer;
        /// <summary>
        /// Bumped at the start of each fetch; a reply whose copied value no longer matches is
        /// ignored.
        /// </summary>
        private int _priceFetchToken;
        /// <summary>
        /// True while code itself writes TBName or TBMainKey, so their TextChanged handlers skip
        /// the cross-update and the search.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Index into _rows of the highlighted suggestion, or -1 when the list is empty.
        /// </summary>
        private int _hover;

        /// <summary>
        /// Rows now shown in the popup, in the same order as the indexes used by _hover and Pick.
        /// </summary>
        private List<ItemSuggest.Row> _rows = new List<ItemSuggest.Row>();
        /// <summary>
        /// Trimmed name text behind the current suggestions, also used to highlight the matching
        /// part of each name.
        /// </summary>
        private string _query = string.Empty;

        /// <summary>existing == null creates a new item.</summary>
        internal ServerShopItemDialog(ServerShopItem existing)
        {
            InitializeComponent();
            // The task is not awaited, so the constructor goes on while names load.
            MarketItemNames.EnsureLoadedAsync();

            _id = existing?.Id ?? 0;
            _priceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350),
            };
            // The timer works one shot at a time: it stops itself before fetching, so each quiet
            // 350 ms gives at most one request.
            _priceTimer.Tick += async (_, __) => { _priceTimer.Stop(); await FetchMarketPriceAsync(); };

            if (existing != null)
            {
                TBTitle.Text = "Edit server shop item";
                BIdChip.Visibility = Visibility.Visible;
                TBIdChip.Text = "#" + existing.Id;
                TBSaveLabel.Text = "Save changes";
                // Setting the mainKey under the flag keeps its handler from swapping the stored
                // name for the table name. It also stops a numeric-looking name from being read as
                // a mainKey.
                _suppress = true;
                TBMainKey.Text = existing.MainKey.ToString();
                TBLevel.Text = existing.SubKey.ToString();
                TBName.Text = string.IsNullOrWhiteSpace(existing.ItemName)
                    ? MarketItemNames.Lookup(existing.MainKey)
                    : existing.ItemName;
                _suppress = false;
                // The "0.####" invariant format shows 1.5 as "1.5" and 2 as "2", which
                // TryParseMultiplier reads back.
                TBMultiplier.Text = existing.MarketMultiplier?
                    .ToString("0.####", CultureInfo.InvariantCulture) ?? string.Empty;
                _marketPrice = existing.MarketPrice;  // show right away; the lookup refreshes it
                TBCap.Text = existing.MaxPerPurchase?.ToString() ?? string.Empty;
                TBDaily.Text = existing.DailyLimit?.ToString() ?? string.Empty;
                TBSort.Text = existing.SortOrder.ToString();
                CBActive.IsChecked = existing.IsActive;
                TBNotes.Text = existing.Notes ?? string.Empty;
            }
            // The window title copies the header, so it reads "Edit server shop item" when
            // editing.
            Title = TBTitle.Text;

            RefreshIcon();
            RefreshPricePreview();
            UpdateActiveLabel();
            UpdatePlaceholders();
            // A new item gets a fetch too; with no mainKey that fetch just clears the price and
            // note.
            QueueMarketPrice();

            Loaded += (_, __) =>
            {
                // Focusing the name box also opens the suggestions through TBName_GotFocus.
                TBName.Focus();
                if (!string.IsNullOrEmpty(TBName.Text)) TBName.SelectAll();
            };
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The first Escape closes an open suggestion list; only an Escape with the list closed
            // cancels the dialog.
            if (e.Key == Key.Escape)
            {
                if (SuggestPopup.IsOpen) SuggestPopup.IsOpen = false;
                else { DialogResult = false; Close(); }
                e.Handled = true;
            }
            else if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Ctrl+Enter runs the same save, which checks BtnSave.IsEnabled, so it can't start
                // a second save while one is running.
                BtnSave_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        // ============================================================ picker

        private void OuterCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Close the name suggestions when the admin clicks anywhere outside
            // the name field and its popup; clicks inside stay normal.
            if (SuggestPopup.IsOpen
                && e.OriginalSource is DependencyObject src
                && !VisualTreeUtil.IsDescendantOf(src, SearchWrap)
                && !VisualTreeUtil.IsDescendantOf(src, SuggestPopup.Child))
                SuggestPopup.IsOpen = false;
        }

        /// <summary>
        /// A placeholder shows only for a truly empty box; spaces count as text and hide it.
        /// </summary>
        private void UpdatePlaceholders()
        {
            TBNamePh.Visibility = string.IsNullOrEmpty(TBName.Text) ? Visibility.Visible : Visibility.Collapsed;
            TBCapPh.Visibility = string.IsNullOrEmpty(TBCap.Text) ? Visibility.Visible : Visibility.Collapsed;
            TBDailyPh.Visibility = string.IsNullOrEmpty(TBDaily.Text) ? Visibility.Visible : Visibility.Collapsed;
            TBMultiplierPh.Visibility = string.IsNullOrEmpty(TBMultiplier.Text) ? Visibility.Visible : Visibility.Collapsed;
            TBNotesPh.Visibility = string.IsNullOrEmpty(TBNotes.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The popup opens on every focus and rebuilds from the current text, so an empty box lists
        /// items from the whole table.
        /// </summary>
        private void TBName_GotFocus(object sender, RoutedEventArgs e)
        {
            SuggestPopup.IsOpen = true;
            RebuildSuggest();
        }

        private void TBName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            if (_suppress) return;

            // An admin may paste a numeric mainKey into the name box.
            string t = (TBName.Text ?? string.Empty).Trim();
            // A positive integer such as "12345" goes into the mainKey box under the flag, which
            // keeps the typed text from being replaced by the table name. The icon and price steps
            // that handler would run are then done here. "0", "-5" and words are searched as
            // names.
            if (t.Length > 0 && int.TryParse(t, out int typed) && typed > 0)
            {
                _suppress = true;
                TBMainKey.Text = t;
                _suppress = false;
                RefreshIcon();
                QueueMarketPrice();
                SuggestPopup.IsOpen = false;
                return;
            }
            RebuildSuggest();
        }

        private void TBName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!SuggestPopup.IsOpen) return;
            // Arrow and selection keys only act while the list is open; HandleKey moves _hover by
            // reference and calls back to repaint or to pick by index.
            ItemSuggest.HandleKey(e, _rows.Count, ref _hover,
                () => ItemSuggest.RenderHover(ICSuggestRows, _hover),
                i => Pick(_rows[i]));
        }

        private void TBMainKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppress) return;
            if (int.TryParse(TBMainKey.Text, out int mk) && mk > 0)
            {
                // A known name replaces the name box, and an unknown key leaves it as it is. The
                // icon, placeholder and price steps below run for any text, so an invalid key
                // clears the icon.
                string name = MarketItemNames.Lookup(mk);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _suppress = true;
                    TBName.Text = name;
                    _suppress = false;
                }
            }
            RefreshIcon();
            UpdatePlaceholders();
            QueueMarketPrice();
        }

        private void TBLevel_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The price depends on mainKey and level together, so a level change fetches it again,
            // but the name is left alone.
            RefreshIcon();
            QueueMarketPrice();
        }

        private void RebuildSuggest()
        {
            _query = (TBName.Text ?? string.Empty).Trim();
            // An empty query lists names in the order All() gives them; otherwise up to 200 search
            // hits are taken. Either way, only the first 14 become rows.
            IEnumerable<int> matches = _query.Length == 0
                ? MarketItemNames.All().Select(kv => kv.Key)
                : MarketItemNames.SearchKeys(_query, 200);
            _rows = matches.Take(14).Select(k => new ItemSuggest.Row(k, MarketItemNames.Lookup(k))).ToList();

            _hover = _rows.Count > 0 ? 0 : -1;
            // The count is of shown rows, at most 14, not of all matches.
            TBSuggestCount.Text = _rows.Count == 1 ? "1 MATCH" : _rows.Count + " MATCHES";
            ICSuggestRows.Items.Clear();
            if (_rows.Count == 0)
            {
                // This message row is not in _rows, so key handling sees a count of 0 and cannot
                // pick it.
                ICSuggestRows.Items.Add(new TextBlock
                {
                    Text = "No items match \"" + _query + "\"",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 18),
                });
                return;
            }
            for (int i = 0; i < _rows.Count; i++)
                ICSuggestRows.Items.Add(BuildSuggestRow(_rows[i], i));
        }

        /// <summary>
        /// Builds one row: a 32px icon, a 10px gap, and a star-width column with the highlighted
        /// name above "#mainKey". index must match the row's place in _rows, because hover and pick
        /// use it.
        /// </summary>
        private FrameworkElement BuildSuggestRow(ItemSuggest.Row row, int index)
        {
            var rowBorder = new Border
            {
                Padding = new Thickness(10, 8, 12, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowBorder.Child = grid;

            grid.Children.Add(new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(5),
                Background = (Brush)FindResource("CommonIconBg"),
                BorderBrush = (Brush)FindResource("StrokeSoft"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = new EnchantedIcon { MainKey = (int)row.MainKey, IconSize = 26, SuppressTooltip = true },
            });

            var stack = new StackPanel();
            var nameBlock = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Text2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ItemSuggest.ApplyHighlightedName(nameBlock, row.Name, _query);
            stack.Children.Add(nameBlock);
            stack.Children.Add(new TextBlock
            {
                Text = "#" + row.MainKey,
                Foreground = (Brush)FindResource("Text5"),
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 10.5,
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(stack, 2);
            grid.Children.Add(stack);

            var state = new ItemSuggest.HoverState { RowBorder = rowBorder };
            // The hover state rides in the border's Tag next to the border it restyles.
            rowBorder.Tag = state;
            state.ApplyHover(index == _hover);
            rowBorder.MouseEnter += (_, __) =>
            {
                _hover = index;
                ItemSuggest.RenderHover(ICSuggestRows, _hover);
            };
            rowBorder.PreviewMouseLeftButtonDown += (_, ev) =>
            {
                // The row picks on mouse-down and marks the press handled so it goes no further.
                ev.Handled = true;
                Pick(row);
            };
            return rowBorder;
        }

        private void Pick(ItemSuggest.Row row)
        {
            // Both boxes are set under the flag. Otherwise the mainKey handler would overwrite the
            // chosen name with the table name, and the name handler would search again and reopen
            // the list. The refresh steps that follow are the ones those handlers would have run.
            _suppress = true;
            TBMainKey.Text = row.MainKey.ToString();
            TBName.Text = row.Name;
            _suppress = false;
            SuggestPopup.IsOpen = false;
            RefreshIcon();
            UpdatePlaceholders();
            QueueMarketPrice();
        }

        private void RefreshIcon()
        {
            // A missing, invalid or non-positive mainKey shows icon 0; any integer level is passed
            // on as it is.
            IconItem.MainKey = int.TryParse(TBMainKey.Text, out int mk) && mk > 0 ? mk : 0;
            IconItem.SubKey = int.TryParse(TBLevel.Text, out int sk) ? sk : 0;
        }

        // ========================================================== pricing

        private void TBMultiplier_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            RefreshPricePreview();
        }

        private static bool TryParseMultiplier(string text, out decimal m)
        {
            // Leading x, X or × marks are stripped and a comma becomes a dot, so "x1,25" reads as
            // 1.25 and "1,000" reads as 1. Zero or less fails.
            text = (text ?? string.Empty).Trim().TrimStart('x', 'X', '×').Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number,
                       CultureInfo.InvariantCulture, out m) && m > 0m;
        }

        private void QueueMarketPrice()
        {
            // The timer is created after InitializeComponent, so a call made before that returns
            // here.
            if (_priceTimer == null) return;
            // Stop then Start restarts the wait: typing "1", "12", "123" inside 350 ms gives one
            // fetch for 123.
            _priceTimer.Stop();
            _priceTimer.Start();
        }

        private async Task FetchMarketPriceAsync()
        {
            // The token is taken before any await, so a later call always gets a higher number.
            int token = ++_priceFetchToken;
            if (!int.TryParse(TBMainKey.Text, out int mk) || mk <= 0)
            {
                _marketPrice = null;
                _marketNote = null;
                RefreshPricePreview();
                return;
            }
            // A blank level counts as 0, and an unparseable one also ends up 0 because a failed
            // TryParse sets it to 0.
            int.TryParse(string.IsNullOrWhiteSpace(TBLevel.Text) ? "0" : TBLevel.Text, out int sub);

            ServerShopPriceInfo info = await ApiHandler.AdminServerShopPriceAsync(mk, sub);
            if (token != _priceFetchToken) return;   // the admin moved on

            // A null reply means the request failed; a reply with no price means the item is not
            // listed; a price clears the note.
            _marketPrice = info?.MarketPrice;
            _marketNote = info != null ? (info.MarketPrice == null ? "Not on the Central Market." : null)
                                       : "Couldn't get the market price.";
            RefreshPricePreview();
        }

        private void RefreshPricePreview()
        {
            // Returns until the banner's text block exists.
            if (TBPriceLong == null) return;
            bool parsed = TryParseMultiplier(TBMultiplier?.Text, out decimal m);
            long sellPrice = 0;
            if (parsed && _marketPrice is long mp && mp > 0)
            {
                // Rounds up to a whole amount: 1,000,001 × 1.5 = 1,500,001.5 becomes 1,500,002. A
                // result beyond the long range leaves the price at 0.
                decimal rounded = Math.Ceiling(mp * m);
                if (rounded <= long.MaxValue) sellPrice = (long)rounded;
            }

            bool ok = sellPrice > 0;
            // Without a price, the note comes first, then "—" for a valid multiplier, else "Set a
            // multiplier".
            TBPriceLong.Text = ok ? sellPrice.ToString("N0") + " each"
                                  : (_marketNote ?? (parsed ? "—" : "Set a multiplier"));
            TBPriceLong.Foreground = (Brush)FindResource(ok ? "GoldHi" : "Text4");
            // The market figure shows whenever a price is known, even when the multiplier is
            // missing and no sell price results.
            TBPriceShort.Text = _marketPrice is long p && p > 0
                ? "· market " + p.ToString("N0") + (parsed ? " × " + m.ToString("0.####", CultureInfo.InvariantCulture) : "")
                : string.Empty;
            TBPriceShort.Foreground = (Brush)FindResource(ok ? "GoldBrush" : "Text5");
            PPriceCoin.Stroke = (Brush)FindResource(ok ? "GoldBrush" : "Text4");
            BPriceBanner.Background = (Brush)FindResource(ok ? "GoldSoft" : "White04");
            BPriceBanner.BorderBrush = (Brush)FindResource(ok ? "Gold55" : "StrokeSoft");
        }

        private void TBCap_TextChanged(object sender, TextChangedEventArgs e)
            => UpdatePlaceholders();

        private void TBDaily_TextChanged(object sender, TextChangedEventArgs e)
            => UpdatePlaceholders();

        private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The first character that is not a digit, dot or comma rejects the whole input chunk.
            foreach (char c in e.Text)
                if (c != '.' && c != ',' && (c < '0' || c > '9')) { e.Handled = true; break; }
        }

        private void CBActive_Click(object sender, RoutedEventArgs e) => UpdateActiveLabel();

        private void BActiveRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is CheckBox) return;  // the checkbox handles itself
            // A null state counts as off here, so the click turns the box on.
            CBActive.IsChecked = CBActive.IsChecked != true;
            UpdateActiveLabel();
            e.Handled = true;
        }

        private void TBNotes_TextChanged(object sender, TextChangedEventArgs e)
            => UpdatePlaceholders();

        private void UpdateActiveLabel()
        {
            bool on = CBActive.IsChecked == true;
            // When on, the row uses fixed translucent green brushes built on each call; when off,
            // it uses theme resources.
            BActiveRow.Background = on
                ? new SolidColorBrush(Color.FromArgb(0x0D, 0x4F, 0xB3, 0x7A))
                : (Brush)FindResource("Panel2");
            BActiveRow.BorderBrush = on
                ? new SolidColorBrush(Color.FromArgb(0x33, 0x4F, 0xB3, 0x7A))
                : (Brush)FindResource("StrokeBrush");
            TBActiveLabel.Text = on ? "On sale" : "Off sale";
            TBActiveLabel.Foreground = (Brush)FindResource(on ? "GreenBright" : "Text4");
        }

        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit in the chunk rejects the whole chunk.
            foreach (char c in e.Text)
                if (c < '0' || c > '9') { e.Handled = true; break; }
        }

        // ============================================================ save

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the request, so a repeat call through Ctrl+Enter
            // ends here.
            if (!BtnSave.IsEnabled) return;

            if (!int.TryParse(TBMainKey.Text, out int mainKey) || mainKey <= 0)
            { ShowError("Pick an item: search by name or paste a mainKey."); return; }
            // A blank level saves as 0, and values above 25 are refused.
            if (!int.TryParse(string.IsNullOrWhiteSpace(TBLevel.Text) ? "0" : TBLevel.Text, out int subKey) || subKey > 25)
            { ShowError("The level is 0 to 25."); return; }

            // The name tells the admin what this is. The picker sets it; a typed
            // mainKey falls back to the table name.
            string itemName = (TBName.Text ?? string.Empty).Trim();
            // An empty name, or a pasted numeric mainKey, falls back to the table name. For an
            // empty name the lookup may still give nothing, which is refused below.
            if (itemName.Length == 0 || (int.TryParse(itemName, out int typedKey) && typedKey > 0))
            {
                string tableName = MarketItemNames.Lookup(mainKey);
                // A numeric name is replaced only when the table has a name, so "12345" with no
                // table entry is saved as "12345".
                if (itemName.Length == 0 || !string.IsNullOrWhiteSpace(tableName)) itemName = tableName;
            }
            if (string.IsNullOrWhiteSpace(itemName))
            { ShowError("The item needs a name."); return; }

            // The price each member pays is worked out from the market: the
            // market price times this multiplier.
            if (!TryParseMultiplier(TBMultiplier.Text, out decimal mult) || mult < 0.01m || mult > 1000m)
            { ShowError("Set the multiplier: 1 is the market price, 1.5 is 50% more."); return; }
            mult = decimal.Round(mult, 4);

            // A blank cap or daily limit is sent as null, meaning none; filled boxes must hold a
            // positive integer.
            int? cap = null;
            if (!string.IsNullOrWhiteSpace(TBCap.Text))
            {
                if (!int.TryParse(TBCap.Text.Trim(), out int c) || c <= 0)
                { ShowError("Max per purchase is 1 or more, or blank for no cap."); return; }
                cap = c;
            }
            int? daily = null;
            if (!string.IsNullOrWhiteSpace(TBDaily.Text))
            {
                if (!int.TryParse(TBDaily.Text.Trim(), out int d) || d <= 0)
                { ShowError("The daily limit is 1 or more, or blank for none."); return; }
                daily = d;
            }
            // A sort text that doesn't parse is saved as 0.
            int.TryParse(TBSort.Text, out int sort);

            BtnSave.IsEnabled = false;
            // The error line doubles as a neutral status line while saving.
            TBError.Text = "Saving…"; TBError.Foreground = (Brush)FindResource("Text4");
            var (result, id) = await ApiHandler.AdminServerShopSaveAsync(new ServerShopItem
            {
                Id = _id,
                MainKey = mainKey,
                SubKey = subKey,
                ItemName = itemName,
                MarketMultiplier = mult,
                MaxPerPurchase = cap,
                DailyLimit = daily,
                SortOrder = sort,
                IsActive = CBActive.IsChecked == true,
                Notes = string.IsNullOrWhiteSpace(TBNotes.Text) ? null : TBNotes.Text.Trim(),
            });
            // The button is re-enabled whatever the outcome, so a failed save can be retried.
            BtnSave.IsEnabled = true;

            // Both a success flag and a positive id are needed; otherwise the server's message
            // shows and the dialog stays open.
            if (!result.Success || id <= 0)
            {
                ShowError(result.Message);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void ShowError(string msg)
        {
            // Replaces whatever the line showed, including "Saving…", and switches it to the error
            // colour.
            TBError.Text = msg;
            TBError.Foreground = (Brush)FindResource("DialogError");
        }
    }
}
