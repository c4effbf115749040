/*
 * Runs a modal editor that loads one shop item (or defaults for a new one) into text boxes,
 * toggles and two popup pickers, and on save validates them into a new AdminShopItem exposed
 * through Result. Every edit handler funnels into a small set of Update* methods that repaint the
 * icon, price banner, header pills and live preview card from the current control text, so the
 * controls stay the single source of truth. Two flags gate the text handlers: _ready stays false
 * until the constructor has filled every field, and _suppressLookups is raised around programmatic
 * writes so the mainKey box and the source-name box can mirror each other without re-triggering
 * each other. Closing with DialogResult true means either a saved Result or DeleteRequested;
 * Escape and Cancel close with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quavilia.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    // Admin shop-item editor. Layout: header with ID chip + visibility/
    // discount pills → item source (search-as-you-type item name with
    // Enchanted-Icon thumbnail, mainKey/enchantLevel/name/description/
    // imageUrl) → pricing (price/discount/quantity/sort order) →
    // category/subcategory → merchandising (visibility toggle, limited-stock
    // + valid window) → live preview → lifecycle row + footer Cancel / Save.
    //
    // GameItemId and CategoryId are required; the others are optional and
    // fall back to defaults if left blank.
    public partial class ShopItemEditDialog : Window
    {
        /// <summary>
        /// Built only by BtnSave_Click after every check passes; it stays null when the dialog
        /// closes through Cancel, Escape or the delete path, so callers should test DeleteRequested
        /// before reading it.
        /// </summary>
        internal AdminShopItem Result { get; private set; }
        /// <summary>
        /// Set only after the confirmation prompt in BtnDelete_Click returns Yes; the dialog then
        /// closes with DialogResult true, the same result a save produces.
        /// </summary>
        internal bool DeleteRequested { get; private set; }

        /// <summary>
        /// Sorted once in the constructor by SortOrder then Name, and the picker lists and the
        /// default-category fallback both rely on that order.
        /// </summary>
        private readonly List<AdminCategory> _categories;
        /// <summary>
        /// Kept unsorted; each consumer filters by CategoryId and sorts at the point of use.
        /// </summary>
        private readonly List<AdminSubcategory> _subcategories;
        /// <summary>
        /// Either the item passed in or a fresh default; its Id decides new-versus-edit behaviour
        /// (header pills, delete button) and is copied into Result on save.
        /// </summary>
        private readonly AdminShopItem _original;

        /// <summary>
        /// Raised around code that writes TBMainKey, TBSourceName or TBDiscount so their
        /// TextChanged handlers skip the cross-updates; it must be lowered straight after each
        /// write or later typing is ignored.
        /// </summary>
        private bool _suppressLookups;
        /// <summary>
        /// False while InitializeComponent runs and the constructor fills fields, so handlers
        /// guarded by it do nothing until all controls and state are in place.
        /// </summary>
        private bool _ready;

        // Picker state.
        private AdminCategory _selectedCategory;
        /// <summary>
        /// Null means "none"; it is cleared whenever a different category is picked, so it only
        /// ever points at a subcategory of _selectedCategory or at one loaded from the original
        /// item.
        /// </summary>
        private AdminSubcategory _selectedSubcategory;

        // Source-item autocomplete state — admins pick real game items by
        // NAME, not by mainKey. Empty query = browse the catalog; typed
        // query = match via MarketItemNames.SearchKeys.
        private List<ItemSuggest.Row> _suggestRows = new List<ItemSuggest.Row>();
        /// <summary>
        /// Index into _suggestRows of the highlighted row, or -1 when the list is empty; passed by
        /// ref to ItemSuggest.HandleKey and set by mouse hover.
        /// </summary>
        private int _suggestHover;
        /// <summary>
        /// The trimmed query used for the current suggestion rows, kept so each row can highlight
        /// the matched part of its name.
        /// </summary>
        private string _lastQuery = string.Empty;

        // Limited-stock value is remembered while the admin toggles the
        // checkbox off and back on, so flipping the switch doesn't nuke a
        // typed value.
        private string _stockRemembered = string.Empty;

        /// <summary>
        /// All three arguments may be null: a null item yields a visible default with quantity 1
        /// and price 100, and null lists become empty ones.
        /// </summary>
        internal ShopItemEditDialog(AdminShopItem existing, List<AdminCategory> categories, List<AdminSubcategory> subcategories)
        {
            InitializeComponent();
            // Started without awaiting, so the first lookups below can run before the name catalog
            // is loaded.
            MarketItemNames.EnsureLoadedAsync();

            _original = existing ?? new AdminShopItem
            {
                IsVisible         = true,
                QuantityPerPurchase = 1,
                Price             = 100,
                EnchantLevel      = 0
            };

            _categories    = (categories ?? new List<AdminCategory>()).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
            _subcategories = subcategories ?? new List<AdminSubcategory>();

            // An item passed in with Id 0 is also treated as new, so saving it produces a row with
            // Id 0.
            bool isNew = existing == null || existing.Id == 0;
            TBHeaderTitle.Text = isNew ? "New shop item" : "Edit shop item";
            TBHeaderSub.Text   = isNew
                ? "Saves create a new catalogue row."
                : "Saves overwrite the existing row.";

            BIdChip.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
            if (!isNew) TBIdChip.Text = "#" + _original.Id;

            BtnDelete.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
            TBLifecycleNote.Text = isNew
                ? "New rows appear at the bottom of their category by default — drag them to position on the catalog tree."
                : "Edits go live immediately for players viewing the shop. Toggle visibility off first if you want to stage changes.";
            TBSaveLabel.Text = isNew ? "Create item" : "Save changes";

            // Falls back to the first category in sort order when the item's CategoryId matches
            // none, so a new item starts in the top category; it is null only when the category
            // list is empty.
            _selectedCategory    = _categories.FirstOrDefault(c => c.Id == _original.CategoryId) ?? _categories.FirstOrDefault();
            // The subcategory is looked up across all subcategories without checking it belongs to
            // the chosen category; an unknown id leaves it null.
            _selectedSubcategory = _original.SubCategoryId.HasValue
                ? _subcategories.FirstOrDefault(s => s.Id == _original.SubCategoryId.Value)
                : null;

            // Suppressed while filling so TBMainKey_TextChanged does not replace the source name
            // and TBSourceName_TextChanged does not open or rebuild suggestions.
            _suppressLookups = true;
            // An id of 0 is shown as an empty box, which the save check later rejects as "no item
            // picked".
            TBMainKey.Text      = _original.GameItemId != 0 ? _original.GameItemId.ToString() : "";
            TBSourceName.Text   = !string.IsNullOrEmpty(_original.Name)
                ? _original.Name
                : (_original.GameItemId > 0 ? MarketItemNames.Lookup((int)_original.GameItemId) : "");
            TBEnchantLevel.Text = _original.EnchantLevel.ToString();
            TBDisplayName.Text  = _original.Name ?? "";
            TBDescription.Text  = _original.Description ?? "";
            TBImageUrl.Text     = _original.ImageUrl ?? "";
            // A stored quantity of 0 or less is shown as 1, matching the fallback used on save.
            TBQuantity.Text     = (_original.QuantityPerPurchase <= 0 ? 1 : _original.QuantityPerPurchase).ToString();
            TBSortOrder.Text    = _original.SortOrder.ToString();
            TBPrice.Text        = _original.Price.ToString();
            TBDiscount.Text     = _original.DiscountPct.ToString();
            TBStock.Text        = _original.StockRemaining?.ToString() ?? "";
            // Seeds the remembered stock so turning Limited off and on again restores the loaded
            // value.
            _stockRemembered    = TBStock.Text;
            // Written in the first format TryParseDate accepts, so an unchanged value parses back
            // to the same minute.
            TBValidFrom.Text    = _original.ValidFrom?.ToString("yyyy-MM-dd HH:mm") ?? "";
            TBValidTo.Text      = _original.ValidTo?.ToString("yyyy-MM-dd HH:mm") ?? "";
            TGLimited.IsChecked = _original.IsLimitedStock;
            TGVisible.IsChecked = _original.IsVisible;
            _suppressLookups = false;
            _ready = true;

            // Run once explicitly because every refresh above was suppressed while _ready was
            // false; order matters only in that UpdatePreview reads state the earlier calls set
            // up.
            UpdatePlaceholders();
            UpdateIconPreview();
            UpdatePricePreview();
            UpdateResolvedNameLabel();
            UpdateVisibilityRow();
            UpdateLimitedRow();
            UpdateValidFromUi();
            UpdateValidToUi();
            UpdateCategoryPickerClosed();
            UpdateSubcategoryPickerClosed();
            UpdateHeaderPills();
            UpdatePreview();

            // Focusing the source box fires TBSourceName_GotFocus after _ready is true, so the
            // suggestion popup opens as soon as the dialog appears.
            Loaded += (_, __) => TBSourceName.Focus();
        }

        // ---------------- Header / chrome ----------------

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape peels back one layer per press: the item suggestions first, then the category
            // picker, then the subcategory picker, and only with none open does it cancel the
            // dialog.
            if (e.Key == Key.Escape)
            {
                if (SuggestPopup.IsOpen) { HideSuggestPopup(); e.Handled = true; return; }
                if (CategoryPopup.IsOpen) { CategoryPopup.IsOpen = false; TGCategory.IsChecked = false; e.Handled = true; return; }
                if (SubcategoryPopup.IsOpen) { SubcategoryPopup.IsOpen = false; TGSubcategory.IsChecked = false; e.Handled = true; return; }
                DialogResult = false;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Ctrl+Enter runs the full save path; if validation fails the dialog stays open
                // with the footer error shown.
                BtnSave_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        // Close open popups (item suggest, category/subcategory pickers) when
        // the mouse goes down outside their hosts and the popups themselves.
        private void OuterCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The origin can be a non-DependencyObject such as a text run, in which case no popup
            // is closed.
            var orig = e.OriginalSource as DependencyObject;
            if (orig == null) return;

            // Each popup closes only when the press lands outside both its host control and its
            // own content, so clicks inside the search box or list keep it open.
            if (SuggestPopup.IsOpen
                && !VisualTreeUtil.IsDescendantOf(orig, SearchWrap)
                && !VisualTreeUtil.IsDescendantOf(orig, SuggestPopup.Child))
                HideSuggestPopup();

            if (CategoryPopup.IsOpen
                && !VisualTreeUtil.IsDescendantOf(orig, CategoryPickerHost)
                && !VisualTreeUtil.IsDescendantOf(orig, CategoryPopup.Child))
            {
                CategoryPopup.IsOpen = false;
                TGCategory.IsChecked = false;
            }

            if (SubcategoryPopup.IsOpen
                && !VisualTreeUtil.IsDescendantOf(orig, SubcategoryPickerHost)
                && !VisualTreeUtil.IsDescendantOf(orig, SubcategoryPopup.Child))
            {
                SubcategoryPopup.IsOpen = false;
                TGSubcategory.IsChecked = false;
            }
        }

        // ---------------- Source name autocomplete ----------------

        private void UpdatePlaceholders()
        {
            TBSourceNamePlaceholder.Visibility = string.IsNullOrEmpty(TBSourceName.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            TBDisplayNamePlaceholder.Visibility = string.IsNullOrEmpty(TBDisplayName.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            TBImageUrlPlaceholder.Visibility = string.IsNullOrEmpty(TBImageUrl.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            TBDescriptionPlaceholder.Visibility = string.IsNullOrEmpty(TBDescription.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Every focus of the source box reopens the suggestions, rebuilt for whatever text is
        /// already there.
        /// </summary>
        private void TBSourceName_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            ShowSuggestPopup();
        }

        private void TBSourceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Placeholders update even while suppressed so programmatic writes still hide or show
            // the hint text.
            if (!_ready) return;
            UpdatePlaceholders();
            if (_suppressLookups) return;

            // Typing a number here is shorthand for picking by mainKey — handy
            // for staff moving fast. We mirror to the MainKey field and close
            // the suggest list.
            string txt = (TBSourceName.Text ?? string.Empty).Trim();
            int numeric;
            // Only a positive whole number counts as a mainKey; for example "0", "-5" or "12a"
            // fall through to a name search instead.
            if (txt.Length > 0 && int.TryParse(txt, out numeric) && numeric > 0)
            {
                // The mirror write is suppressed so TBMainKey_TextChanged does not overwrite the
                // digits being typed with the resolved item name.
                _suppressLookups = true;
                TBMainKey.Text = txt;
                _suppressLookups = false;
                UpdateIconPreview();
                UpdateResolvedNameLabel();
                HideSuggestPopup();
                UpdatePreview();
                return;
            }

            // A non-numeric query only refreshes the list; TBMainKey keeps its previous value
            // until a suggestion is picked.
            RebuildSuggest();
        }

        private void TBSourceName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key handling applies only while the popup is open, so arrow keys behave normally in
            // a closed box.
            if (!SuggestPopup.IsOpen) return;
            // The helper gets the row count, the hover index by reference, a repaint callback and
            // a callback that picks the row at a given index.
            ItemSuggest.HandleKey(e, _suggestRows.Count, ref _suggestHover,
                RenderSuggestHover,
                i => PickSuggestion(_suggestRows[i]));
        }

        // ---------------- MainKey ↔ name linkage ----------------

        private void TBMainKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Suppressed writes come from the source box or PickSuggestion, which already set the
            // name themselves.
            if (!_ready || _suppressLookups) return;

            // Keep the Source input in lockstep with the resolved name so the
            // visible left column always reflects what was actually picked.
            int key;
            if (int.TryParse(TBMainKey.Text, out key) && key > 0)
            {
                string resolved = MarketItemNames.Lookup(key);
                // An empty lookup leaves the source text untouched rather than blanking what the
                // admin typed.
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    // Suppressed so TBSourceName_TextChanged does not treat the resolved name as a
                    // new query and reopen suggestions.
                    _suppressLookups = true;
                    TBSourceName.Text = resolved;
                    _suppressLookups = false;
                }
            }

            UpdateIconPreview();
            UpdateResolvedNameLabel();
            UpdatePlaceholders();
            UpdatePreview();
        }

        private void TBEnchantLevel_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_ready) return;
            UpdateIconPreview();
            UpdatePreview();
        }

        private void UpdateIconPreview()
        {
            // TBEnchantLevel_TextChanged is guarded by _ready and the other callers run later, but
            // the check still returns early if any of these elements is unassigned.
            if (TBMainKey == null || TBEnchantLevel == null || IconPreview == null) return;

            // A failed parse leaves 0, so blank or invalid text shows a plain icon with no enchant
            // badge.
            int mainKey; int.TryParse(TBMainKey.Text, out mainKey);
            int sub;     int.TryParse(TBEnchantLevel.Text, out sub);

            IconPreview.MainKey = mainKey;
            IconPreview.SubKey  = sub;

            // For example an enchant level of 3 shows a "+3" badge; 0 or less hides it.
            if (sub > 0)
            {
                BIconEnchBadge.Visibility = Visibility.Visible;
                TBIconEnchBadge.Text = "+" + sub;
            }
            else
            {
                BIconEnchBadge.Visibility = Visibility.Collapsed;
            }

            // Keep the big preview icon in sync too.
            PvIcon.MainKey = mainKey;
            PvIcon.SubKey  = sub;
        }

        private void UpdateResolvedNameLabel()
        {
            if (TBMainKey == null || TBResolvedName == null) return;
            int key;
            if (int.TryParse(TBMainKey.Text, out key) && key > 0)
            {
                string n = MarketItemNames.Lookup(key);
                // A blank result, or one starting with "Item " in any case, is treated as a key
                // the catalog does not know.
                if (string.IsNullOrEmpty(n) || n.StartsWith("Item ", StringComparison.OrdinalIgnoreCase))
                    TBResolvedName.Text = "Item not found in language catalog — saving will fall back to ID " + key + ".";
                else
                    TBResolvedName.Text = "Game name: " + n;
            }
            else
            {
                TBResolvedName.Text = "Pick an item by typing a name or mainKey.";
            }
        }

        // ---------------- Source autocomplete popup ----------------

        private void ShowSuggestPopup()
        {
            SuggestPopup.IsOpen = true;
            // Opened before rebuilding so the popup content is refreshed even when it was already
            // showing.
            RebuildSuggest();
        }

        private void HideSuggestPopup()
        {
            SuggestPopup.IsOpen = false;
        }

        private void RebuildSuggest()
        {
            string query = (TBSourceName.Text ?? string.Empty).Trim();
            _lastQuery = query;

            IEnumerable<int> keys;
            // A blank query browses the whole catalog in its own order instead of searching.
            if (string.IsNullOrEmpty(query))
            {
                // Admin opened the source field but typed nothing — show the
                // start of the catalog so they have something concrete to
                // scroll instead of an empty popup.
                keys = MarketItemNames.All().Select(kv => kv.Key);
            }
            else
            {
                // The search is asked for up to 200 keys, but only the first 14 become rows below.
                keys = MarketItemNames.SearchKeys(query, 200);
            }

            // Each row caches its display name from Lookup, and the list is replaced wholesale so
            // old row indexes captured in handlers are discarded.
            _suggestRows = keys.Take(14).Select(k => new ItemSuggest.Row(k, MarketItemNames.Lookup(k))).ToList();
            // The first row is pre-highlighted so pressing Enter straight away can pick it; -1
            // marks that there is nothing to pick.
            _suggestHover = _suggestRows.Count > 0 ? 0 : -1;

            // The count reflects shown rows, so it never exceeds 14 even when more keys matched.
            TBSuggestCount.Text = _suggestRows.Count == 1 ? "1 MATCH" : _suggestRows.Count + " MATCHES";

            ICSuggest.Items.Clear();
            // An empty result shows a single message entry that carries no HoverState, so
            // RenderSuggestHover skips it.
            if (_suggestRows.Count == 0)
            {
                ICSuggest.Items.Add(new TextBlock
                {
                    Text = "No items match \"" + query + "\"",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 18)
                });
                return;
            }

            for (int i = 0; i < _suggestRows.Count; i++)
                ICSuggest.Items.Add(BuildSuggestRow(_suggestRows[i], i));
        }

        private void RenderSuggestHover()
        {
            // Walks the rows by index, so the item index must match the _suggestRows index; that
            // holds because BuildSuggestRow adds rows in list order.
            for (int i = 0; i < ICSuggest.Items.Count; i++)
            {
                var fe = ICSuggest.Items[i] as FrameworkElement;
                if (fe == null) continue;
                var state = fe.Tag as ItemSuggest.HoverState;
                // Each row's hover painter is stored in its Tag by BuildSuggestRow.
                if (state != null) state.ApplyHover(i == _suggestHover);
            }
        }

        /// <summary>
        /// The index is captured by the hover handler below, so it must be this row's position in
        /// _suggestRows for mouse and keyboard highlighting to agree.
        /// </summary>
        private FrameworkElement BuildSuggestRow(ItemSuggest.Row row, int index)
        {
            var rowBorder = new Border
            {
                Padding = new Thickness(10, 8, 12, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowBorder.Child = grid;

            var iconHost = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(5),
                Background = (Brush)FindResource("CommonIconBg"),
                BorderBrush = (Brush)FindResource("StrokeSoft"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Child = new EnchantedIcon
                {
                    MainKey = (int)row.MainKey,
                    IconSize = 26,
                    SuppressTooltip = true
                }
            };
            Grid.SetColumn(iconHost, 0);
            grid.Children.Add(iconHost);

            // Highlighted name above the id strip.
            var textCol = new StackPanel();
            var nameBlock = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Text2"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            ItemSuggest.ApplyHighlightedName(nameBlock, row.Name, _lastQuery);
            textCol.Children.Add(nameBlock);

            var idStrip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            idStrip.Children.Add(new TextBlock
            {
                Text = "#" + row.MainKey,
                Foreground = (Brush)FindResource("Text5"),
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 10.5
            });
            textCol.Children.Add(idStrip);
            Grid.SetColumn(textCol, 2);
            grid.Children.Add(textCol);

            var state = new ItemSuggest.HoverState { RowBorder = rowBorder };
            rowBorder.Tag = state;
            // Painted once at build time; later changes go through RenderSuggestHover.
            state.ApplyHover(index == _suggestHover);

            rowBorder.MouseEnter += (_, __) => { _suggestHover = index; RenderSuggestHover(); };
            // The press is marked handled in the tunnelling phase so the pick completes before
            // other handlers react to the same click.
            rowBorder.PreviewMouseLeftButtonDown += (_, ev) =>
            {
                ev.Handled = true;
                PickSuggestion(row);
            };

            return rowBorder;
        }

        /// <summary>
        /// The key is written before the name, both under suppression, so neither text handler
        /// fires its cross-update and the two boxes end up matching the chosen row exactly.
        /// </summary>
        private void PickSuggestion(ItemSuggest.Row row)
        {
            _suppressLookups = true;
            TBMainKey.Text   = row.MainKey.ToString();
            TBSourceName.Text = row.Name;
            _suppressLookups = false;
            // Closed explicitly since the suppressed name write does not run the source-box
            // handler.
            HideSuggestPopup();

            UpdateIconPreview();
            UpdateResolvedNameLabel();
            UpdatePlaceholders();
            UpdatePreview();
        }

        // ---------------- Display name / visuals ----------------

        private void TBDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            UpdatePreview();
        }

        private void TBImageUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            UpdatePreview();
        }

        private void TBDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            UpdatePreview();
        }

        private void TBQuantity_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePricePreview();
            UpdatePreview();
        }

        // ---------------- Pricing ----------------

        private void TBPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePricePreview();
            UpdatePreview();
        }

        /// <summary>
        /// Refreshes only the pricing banner, and also clamps the discount box itself back into
        /// 0..100 when the text is outside that range.
        /// </summary>
        private void UpdatePricePreview()
        {
            if (TBPrice == null || TBDiscount == null || TBEffectivePrice == null) return;

            int discount;
            int.TryParse(TBDiscount.Text, out discount);
            // The rewrite is done under suppression; TryParse failure leaves 0, which passes
            // through unchanged.
            if (discount < 0)   { discount = 0;   _suppressLookups = true; TBDiscount.Text = "0";   _suppressLookups = false; }
            if (discount > 100) { discount = 100; _suppressLookups = true; TBDiscount.Text = "100"; _suppressLookups = false; }

            int price;
            // An unparseable or negative price blanks the banner and leaves its colours and the
            // header pills as they were.
            if (!int.TryParse(TBPrice.Text, out price) || price < 0)
            {
                TBEffectivePrice.Text = "—";
                TBEffectiveAside.Text = "";
                return;
            }

            // The discount amount is rounded to the nearest whole unit with .NET's default to-even
            // rounding: price 999 at 15% takes off 149.85, rounded to 150, giving 849; price 10 at
            // 25% takes off 2.5, rounded to 2, giving 8.
            long effective = (long)Math.Max(0, price - Math.Round(price * discount / 100.0));
            TBEffectivePrice.Text = effective.ToString("N0") + " cash";

            // Quantity falls back to 1 when blank, invalid or not positive, the same rule as save.
            long qty; long.TryParse(TBQuantity.Text, out qty);
            if (qty <= 0) qty = 1;

            string aside = discount > 0 ? string.Format("(was {0:N0}, −{1}%)", price, discount) : "";
            // The grant note appears only for bundles; for example quantity 5 adds "Each purchase
            // grants 5× " and the looked-up name.
            if (qty > 1)
            {
                string itemName;
                int lookupKey;
                if (!int.TryParse(TBMainKey.Text, out lookupKey) || lookupKey <= 0)
                    itemName = "the item";
                else
                    itemName = MarketItemNames.Lookup(lookupKey);
                aside += (aside.Length > 0 ? " · " : "")
                    + string.Format("Each purchase grants {0}× {1}", qty, itemName);
            }
            TBEffectiveAside.Text = aside;

            if (discount > 0)
            {
                BPriceBanner.Background = (Brush)FindResource("GoldSoft");
                BPriceBanner.BorderBrush = (Brush)FindResource("Gold55");
                TBEffectivePrice.Foreground = (Brush)FindResource("GoldHi");
            }
            else
            {
                BPriceBanner.Background = (Brush)FindResource("Panel2");
                BPriceBanner.BorderBrush = (Brush)FindResource("StrokeSoft");
                TBEffectivePrice.Foreground = (Brush)FindResource("TextMain");
            }

            // Refreshed here so the header discount pill follows typed discount changes.
            UpdateHeaderPills();
        }

        // ---------------- Visibility ----------------

        private void BRowVisibility_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the checkbox itself are left to its own Click handler, avoiding a double
            // toggle.
            if (e.OriginalSource is CheckBox) return;
            TGVisible.IsChecked = !(TGVisible.IsChecked ?? false);
            // The handler is called by hand because changing IsChecked in code does not raise the
            // checkbox's Click event.
            TGVisible_Click(sender, e);
            e.Handled = true;
        }

        private void BRowLimited_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is CheckBox) return;
            TGLimited.IsChecked = !(TGLimited.IsChecked ?? false);
            TGLimited_Click(sender, e);
            e.Handled = true;
        }

        private void TGVisible_Click(object sender, RoutedEventArgs e)
        {
            UpdateVisibilityRow();
            UpdateHeaderPills();
            UpdatePreview();
        }

        /// <summary>
        /// Stock text is never cleared; when Limited is off the row is only collapsed, and save
        /// ignores it by storing null stock.
        /// </summary>
        private void TGLimited_Click(object sender, RoutedEventArgs e)
        {
            UpdateLimitedRow();

            // Restore whatever the admin last typed when toggling on, and
            // remember the current value when toggling off. We never delete
            // the user's input.
            if (TGLimited.IsChecked == true)
            {
                // Only an empty box is refilled, so a value typed while Limited was on is not
                // overwritten.
                if (string.IsNullOrEmpty(TBStock.Text) && !string.IsNullOrEmpty(_stockRemembered))
                    TBStock.Text = _stockRemembered;
            }
            else
            {
                _stockRemembered = TBStock.Text;
            }

            UpdatePreview();
        }

        private void TBStock_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every edit updates the remembered value, so it always tracks the box, including an
            // edit to empty.
            _stockRemembered = TBStock.Text;
            UpdatePreview();
        }

        private void UpdateVisibilityRow()
        {
            if (TGVisible.IsChecked == true)
            {
                BRowVisibility.Background  = (Brush)FindResource("SiGreen0D");
                BRowVisibility.BorderBrush = (Brush)FindResource("SiGreen33");
                TBVisibilityTitle.Text     = "Visible to players";
                TBVisibilitySub.Text       = "Listed on the player shop tab right now.";
            }
            else
            {
                BRowVisibility.Background  = (Brush)FindResource("Panel2");
                BRowVisibility.BorderBrush = (Brush)FindResource("StrokeBrush");
                TBVisibilityTitle.Text     = "Hidden from players";
                TBVisibilitySub.Text       = "Hidden from the shop tab; admin & purchase history are preserved.";
            }
        }

        private void UpdateLimitedRow()
        {
            if (TGLimited.IsChecked == true)
            {
                BRowLimited.Background  = (Brush)FindResource("SiAmber0D");
                BRowLimited.BorderBrush = (Brush)FindResource("SiAmber33");
                TBLimitedTitle.Text     = "Limited stock";
                // The sub-caption describes the server behaviour to the admin; this dialog itself
                // only stores the starting count.
                TBLimitedSub.Text       = "Each purchase decrements the stock counter; 0 = sold out.";
                SPStockRow.Visibility   = Visibility.Visible;
            }
            else
            {
                BRowLimited.Background  = (Brush)FindResource("Panel2");
                BRowLimited.BorderBrush = (Brush)FindResource("StrokeBrush");
                TBLimitedTitle.Text     = "Unlimited stock";
                TBLimitedSub.Text       = "No cap on how many copies can be sold.";
                SPStockRow.Visibility   = Visibility.Collapsed;
            }
        }

        // ---------------- Valid window ----------------

        private void TBValidFrom_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateValidFromUi();
        }

        private void TBValidTo_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateValidToUi();
        }

        private void BtnValidFromClear_Click(object sender, RoutedEventArgs e)
        {
            TBValidFrom.Text = string.Empty;
        }

        private void BtnValidToClear_Click(object sender, RoutedEventArgs e)
        {
            TBValidTo.Text = string.Empty;
        }

        private void UpdateValidFromUi()
        {
            // Only emptiness is checked here; the text is validated as a date on save.
            bool filled = !string.IsNullOrEmpty(TBValidFrom.Text);
            TBValidFromPlaceholder.Visibility = filled ? Visibility.Collapsed : Visibility.Visible;
            BtnValidFromClear.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateValidToUi()
        {
            bool filled = !string.IsNullOrEmpty(TBValidTo.Text);
            TBValidToPlaceholder.Visibility = filled ? Visibility.Collapsed : Visibility.Visible;
            BtnValidToClear.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------- Category / Subcategory pickers ----------------

        private void TGCategory_Click(object sender, RoutedEventArgs e)
        {
            // Opening one picker closes the other so at most one is open at a time.
            if (TGCategory.IsChecked == true)
            {
                TGSubcategory.IsChecked = false;
                SubcategoryPopup.IsOpen = false;
                CategoryPopup.IsOpen = true;
                // The search is reset on each open, and clearing it fires
                // TBCategorySearch_TextChanged, which builds the list once before the explicit
                // build below.
                TBCategorySearch.Text = string.Empty;
                BuildCategoryRows();
                // Focus is deferred to Input priority so it happens after the popup has opened and
                // its content can take keyboard focus.
                Dispatcher.BeginInvoke(new Action(() => TBCategorySearch.Focus()),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                CategoryPopup.IsOpen = false;
            }
        }

        private void TGSubcategory_Click(object sender, RoutedEventArgs e)
        {
            if (TGSubcategory.IsChecked == true)
            {
                TGCategory.IsChecked = false;
                CategoryPopup.IsOpen = false;
                SubcategoryPopup.IsOpen = true;
                // Rebuilt on each open so the list follows the current category and selection.
                BuildSubcategoryRows();
            }
            else
            {
                SubcategoryPopup.IsOpen = false;
            }
        }

        private void TBCategorySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            TBCategorySearchPlaceholder.Visibility = string.IsNullOrEmpty(TBCategorySearch.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            BuildCategoryRows();
        }

        private void BuildCategoryRows()
        {
            ICCategoryRows.Items.Clear();
            string q = (TBCategorySearch.Text ?? string.Empty).Trim();
            IEnumerable<AdminCategory> filtered = _categories;
            // A case-insensitive substring match on the name; a null name only matches an empty
            // query, which skips filtering anyway.
            if (q.Length > 0)
                filtered = _categories.Where(c => (c.Name ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            var rows = filtered.ToList();
            // Distinguishes an empty category list from a search that matches nothing.
            if (rows.Count == 0)
            {
                ICCategoryRows.Items.Add(new TextBlock
                {
                    Text = q.Length == 0 ? "No categories defined." : "No category matches \"" + q + "\"",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 18)
                });
                return;
            }

            // Rows keep the SortOrder-then-Name order of _categories.
            foreach (AdminCategory cat in rows)
                ICCategoryRows.Items.Add(BuildCategoryRow(cat));
        }

        private FrameworkElement BuildCategoryRow(AdminCategory cat)
        {
            // Selection is captured when the row is built, so highlighting stays correct only
            // because the list is rebuilt every time the picker opens.
            bool active = _selectedCategory != null && _selectedCategory.Id == cat.Id;
            // Hidden categories stay pickable; they are only dimmed and tagged.
            bool hidden = !cat.IsVisible;

            var row = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                Background = active ? (Brush)FindResource("GoldSoft") : Brushes.Transparent,
                BorderBrush = active ? (Brush)FindResource("GoldBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(2, 0, 0, 0),
                Cursor = Cursors.Hand,
                Opacity = hidden ? 0.55 : 1.0
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Child = grid;

            var glyphHost = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(4),
                Background = hidden ? (Brush)FindResource("White04") : (Brush)FindResource("GoldSoft"),
                BorderBrush = hidden ? (Brush)FindResource("StrokeBrush") : (Brush)FindResource("Gold55"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Shapes.Path
                {
                    Data = (Geometry)FindResource("SiCartGlyph"),
                    Stroke = hidden ? (Brush)FindResource("Text4") : (Brush)FindResource("GoldBrush"),
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Width = 11,
                    Height = 11,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(glyphHost, 0);
            grid.Children.Add(glyphHost);

            var nameText = new TextBlock
            {
                Text = cat.Name ?? string.Empty,
                Foreground = active ? (Brush)FindResource("GoldBrush") : (Brush)FindResource("Text2"),
                FontSize = 12.5,
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 2);
            grid.Children.Add(nameText);

            if (hidden)
            {
                var pill = new Border
                {
                    Style = (Style)FindResource("QuaviliaPill"),
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "Hidden",
                        Style = (Style)FindResource("QuaviliaPillText"),
                        Foreground = (Brush)FindResource("Text4")
                    }
                };
                Grid.SetColumn(pill, 3);
                grid.Children.Add(pill);
            }

            // Hover tinting skips the active row, whose highlight must stay after the mouse
            // leaves.
            row.MouseEnter += (_, __) => { if (!active) row.Background = (Brush)FindResource("GoldSoft"); };
            row.MouseLeave += (_, __) => { if (!active) row.Background = Brushes.Transparent; };
            row.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // Switching to a different category clears the subcategory, since it belonged to
                // the old one; picking the same category again keeps it.
                if (_selectedCategory?.Id != cat.Id) _selectedSubcategory = null;
                _selectedCategory = cat;
                // The subcategory label is refreshed too, because its text depends on which
                // category is chosen.
                UpdateCategoryPickerClosed();
                UpdateSubcategoryPickerClosed();
                CategoryPopup.IsOpen = false;
                TGCategory.IsChecked = false;
                UpdatePreview();
            };

            return row;
        }

        private void UpdateCategoryPickerClosed()
        {
            if (_selectedCategory == null)
            {
                TBCategoryName.Text = "Pick a category…";
                TBCategoryName.Foreground = (Brush)FindResource("Text5");
                TBCategoryName.FontStyle = FontStyles.Italic;
                BCategoryHiddenPill.Visibility = Visibility.Collapsed;
                return;
            }

            TBCategoryName.Text = _selectedCategory.Name ?? "(unnamed)";
            TBCategoryName.Foreground = (Brush)FindResource("TextMain");
            TBCategoryName.FontStyle = FontStyles.Normal;
            BCategoryHiddenPill.Visibility = _selectedCategory.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BuildSubcategoryRows()
        {
            ICSubcategoryRows.Items.Clear();

            // Without a category there are no subcategories to list, so only the prompt row is
            // shown.
            if (_selectedCategory == null)
            {
                ICSubcategoryRows.Items.Add(new TextBlock
                {
                    Text = "Pick a category first.",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 18)
                });
                return;
            }

            // First row is always "none" so the admin can clear the subcategory.
            var noneRow = BuildSubcategoryRow(null);
            ICSubcategoryRows.Items.Add(noneRow);

            var subs = _subcategories
                .Where(s => s.CategoryId == _selectedCategory.Id)
                .OrderBy(s => s.SortOrder).ThenBy(s => s.Name)
                .ToList();

            // The "none" row stays above this message so an old selection can still be cleared.
            if (subs.Count == 0)
            {
                ICSubcategoryRows.Items.Add(new TextBlock
                {
                    Text = "No subcategories here.",
                    Foreground = (Brush)FindResource("Text5"),
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 12)
                });
                return;
            }

            foreach (AdminSubcategory sub in subs)
                ICSubcategoryRows.Items.Add(BuildSubcategoryRow(sub));
        }

        private FrameworkElement BuildSubcategoryRow(AdminSubcategory sub)
        {
            bool isNone = sub == null;
            // The "none" row is active when nothing is selected; a real row is active when its Id
            // matches the selection.
            bool active = (isNone && _selectedSubcategory == null) || (!isNone && _selectedSubcategory != null && _selectedSubcategory.Id == sub.Id);
            bool hidden = sub != null && !sub.IsVisible;

            var row = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                Background = active ? (Brush)FindResource("GoldSoft") : Brushes.Transparent,
                BorderBrush = active ? (Brush)FindResource("GoldBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(2, 0, 0, 0),
                Cursor = Cursors.Hand,
                Opacity = hidden ? 0.55 : 1.0
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Child = grid;

            var nameText = new TextBlock
            {
                Text = isNone ? "— none —" : (sub.Name ?? "(unnamed)"),
                Foreground = active ? (Brush)FindResource("GoldBrush")
                                    : (isNone ? (Brush)FindResource("Text5") : (Brush)FindResource("Text2")),
                FontSize = 12.5,
                FontStyle = isNone ? FontStyles.Italic : FontStyles.Normal,
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            grid.Children.Add(nameText);

            if (hidden)
            {
                var pill = new Border
                {
                    Style = (Style)FindResource("QuaviliaPill"),
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "Hidden",
                        Style = (Style)FindResource("QuaviliaPillText"),
                        Foreground = (Brush)FindResource("Text4")
                    }
                };
                Grid.SetColumn(pill, 1);
                grid.Children.Add(pill);
            }

            row.MouseEnter += (_, __) => { if (!active) row.Background = (Brush)FindResource("GoldSoft"); };
            row.MouseLeave += (_, __) => { if (!active) row.Background = Brushes.Transparent; };
            row.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // Picking the "none" row stores null here, which saves as a null SubCategoryId.
                _selectedSubcategory = sub;
                UpdateSubcategoryPickerClosed();
                SubcategoryPopup.IsOpen = false;
                TGSubcategory.IsChecked = false;
                UpdatePreview();
            };

            return row;
        }

        private void UpdateSubcategoryPickerClosed()
        {
            if (_selectedCategory == null)
            {
                TBSubcategoryName.Text = "Pick a category first";
                TBSubcategoryName.Foreground = (Brush)FindResource("Text5");
                TBSubcategoryName.FontStyle = FontStyles.Italic;
                return;
            }

            // Used only to choose between "— none —" and "No subcategories here" for an empty
            // selection.
            bool hasSubs = _subcategories.Any(s => s.CategoryId == _selectedCategory.Id);

            if (_selectedSubcategory == null)
            {
                TBSubcategoryName.Text = hasSubs ? "— none —" : "No subcategories here";
                TBSubcategoryName.Foreground = (Brush)FindResource("Text5");
                TBSubcategoryName.FontStyle = FontStyles.Italic;
                return;
            }

            TBSubcategoryName.Text = _selectedSubcategory.Name ?? "(unnamed)";
            TBSubcategoryName.Foreground = (Brush)FindResource("TextMain");
            TBSubcategoryName.FontStyle = FontStyles.Normal;
        }

        // ---------------- Header pills + preview ----------------

        private void UpdateHeaderPills()
        {
            // A new item (Id 0) shows no header pills at all, whatever the toggles and discount
            // say.
            if (_original.Id == 0)
            {
                PillVisibility.Visibility = Visibility.Collapsed;
                PillDiscount.Visibility   = Visibility.Collapsed;
                return;
            }

            PillVisibility.Visibility = Visibility.Visible;
            if (TGVisible.IsChecked == true)
            {
                PillVisibility.Tag = "green";
                // Resource references are used so the pill follows later changes to these brush
                // resources.
                PillVisibility.SetResourceReference(Border.BackgroundProperty, "GreenSoft");
                PillVisibility.SetResourceReference(Border.BorderBrushProperty, "Green55");
                TBPillVisibility.Text = "VISIBLE";
                TBPillVisibility.Foreground = (Brush)FindResource("GreenBright");
            }
            else
            {
                PillVisibility.Tag = null;
                PillVisibility.SetResourceReference(Border.BackgroundProperty, "White04");
                PillVisibility.SetResourceReference(Border.BorderBrushProperty, "StrokeSoft");
                TBPillVisibility.Text = "HIDDEN";
                TBPillVisibility.Foreground = (Brush)FindResource("Text4");
            }

            int discount;
            // Read without clamping; a value above 100 normally reaches here only after
            // UpdatePricePreview has already rewritten the box.
            int.TryParse(TBDiscount.Text, out discount);
            if (discount > 0)
            {
                PillDiscount.Visibility = Visibility.Visible;
                TBPillDiscount.Text = "-" + discount + "%";
            }
            else
            {
                PillDiscount.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdatePreview()
        {
            // Ignores the calls made while the constructor fills controls, then runs once from the
            // constructor's explicit refresh.
            if (!_ready) return;

            // Title — typed name first, fall back to language lookup, then a
            // placeholder.
            string title = (TBDisplayName.Text ?? string.Empty).Trim();
            int mk;
            // The catalog name is used only when the display name is blank, matching the fallback
            // on save.
            if (title.Length == 0 && int.TryParse(TBMainKey.Text, out mk) && mk > 0)
                title = MarketItemNames.Lookup(mk);
            if (string.IsNullOrEmpty(title))
            {
                TBPvName.Text = "Pick an item…";
                TBPvName.Foreground = (Brush)FindResource("Text5");
                TBPvName.FontStyle = FontStyles.Italic;
            }
            else
            {
                TBPvName.Text = title;
                TBPvName.Foreground = (Brush)FindResource("TextMain");
                TBPvName.FontStyle = FontStyles.Normal;
            }

            TBPvDesc.Text = (TBDescription.Text ?? string.Empty).Trim();
            TBPvDesc.Visibility = string.IsNullOrEmpty(TBPvDesc.Text) ? Visibility.Collapsed : Visibility.Visible;

            // Image vs icon — try to load the URL but fall back to the icon
            // if it can't be loaded.
            string imageUrl = (TBImageUrl.Text ?? string.Empty).Trim();
            Uri uri;
            // Only absolute URIs are tried; a relative or malformed URL shows the game icon
            // instead.
            if (!string.IsNullOrEmpty(imageUrl) && Uri.TryCreate(imageUrl, UriKind.Absolute, out uri))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads a local image during EndInit, so Freeze can follow; a remote
                    // image still downloading is left unfrozen. Any exception from loading or
                    // freezing shows the icon instead.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = uri;
                    bi.EndInit();
                    if (!bi.IsDownloading) bi.Freeze();
                    PvImage.Source = bi;
                    PvImage.Visibility = Visibility.Visible;
                    PvIcon.Visibility  = Visibility.Collapsed;
                }
                catch
                {
                    PvImage.Visibility = Visibility.Collapsed;
                    PvIcon.Visibility  = Visibility.Visible;
                }
            }
            else
            {
                PvImage.Visibility = Visibility.Collapsed;
                PvIcon.Visibility  = Visibility.Visible;
            }

            // Pricing banner.
            int price;    int.TryParse(TBPrice.Text, out price);
            int discount; int.TryParse(TBDiscount.Text, out discount);
            if (discount < 0) discount = 0;
            if (discount > 100) discount = 100;
            // The same formula as the banner, so both show the same effective price.
            long effective = (long)Math.Max(0, price - Math.Round(price * discount / 100.0));
            TBPvPrice.Text = effective.ToString("N0");
            if (discount > 0)
            {
                TBPvOriginal.Text = price.ToString("N0");
                TBPvOriginal.Visibility = Visibility.Visible;
            }
            else
            {
                TBPvOriginal.Visibility = Visibility.Collapsed;
            }

            // Stock chip.
            long stock;
            // The chip shows only for Limited with a valid non-negative count; for example 7 left
            // uses the red styling and 11 left the amber styling, the threshold being 10.
            if (TGLimited.IsChecked == true && long.TryParse(TBStock.Text, out stock) && stock >= 0)
            {
                PvStockChip.Visibility = Visibility.Visible;
                TBPvStock.Text = "Stock " + stock.ToString("N0") + " left";
                if (stock <= 10)
                {
                    PvStockChip.Background  = (Brush)FindResource("RedSoft");
                    PvStockChip.BorderBrush = (Brush)FindResource("Red55");
                    TBPvStock.Foreground    = (Brush)FindResource("RedBrush");
                }
                else
                {
                    PvStockChip.Background  = (Brush)FindResource("AmberSoft");
                    PvStockChip.BorderBrush = (Brush)FindResource("Amber55");
                    TBPvStock.Foreground    = (Brush)FindResource("AmberBright");
                }
            }
            else
            {
                PvStockChip.Visibility = Visibility.Collapsed;
            }

            // Discount corner pill (only when active AND visible — the
            // discount stays hidden while the item is hidden).
            PvDiscountPill.Visibility = (discount > 0 && TGVisible.IsChecked == true)
                ? Visibility.Visible : Visibility.Collapsed;
            // The text is set even while the pill is hidden so it is current when it reappears.
            TBPvDiscount.Text = "-" + discount + "% OFF";

            // Hidden caption + opacity.
            PvHiddenPill.Visibility = (TGVisible.IsChecked == true) ? Visibility.Collapsed : Visibility.Visible;
            BPreview.Opacity        = (TGVisible.IsChecked == true) ? 1.0 : 0.55;

            // Inline crumb at the preview bottom.
            TBPvCrumbCategory.Text = _selectedCategory?.Name ?? "(no category)";
            if (_selectedSubcategory != null)
            {
                PvCrumbSubWrap.Visibility = Visibility.Visible;
                TBPvCrumbSub.Text = _selectedSubcategory.Name ?? "(unnamed)";
            }
            else
            {
                PvCrumbSubWrap.Visibility = Visibility.Collapsed;
            }

            // Called last so the header pills reflect the final visibility and discount state.
            UpdateHeaderPills();
        }

        // ---------------- Footer ----------------

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation names the item by its loaded name, or by "item #" and its id when
            // the name is empty.
            string label = string.IsNullOrEmpty(_original.Name) ? ("item #" + _original.Id) : ("\"" + _original.Name + "\"");
            var confirm = ThemedDialog.Show(
                "Hide " + label + " from the shop?\n\n"
                + "Players won't see it on the shop tab. Purchase history is preserved for refunds and stats — you can re-enable visibility any time from the catalog row.",
                "Hide shop item",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);
            if (confirm != MessageBoxResult.Yes) return;

            // Result is left unset on this path, so callers see DialogResult true with
            // DeleteRequested set and no saved item.
            DeleteRequested = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Checks run in field order and the first failure shows a footer error and keeps the
        /// dialog open; only a full pass builds Result and closes.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            int mainKey;
            if (!int.TryParse(TBMainKey.Text, out mainKey) || mainKey <= 0)
            {
                ShowFooterError("Pick a game item (search by name or paste a mainKey).");
                return;
            }

            int sub;
            int.TryParse(TBEnchantLevel.Text, out sub);
            // A blank or invalid enchant level becomes 0, and a negative one is raised to 0,
            // rather than raising an error.
            if (sub < 0) sub = 0;

            long qty;
            // Quantity is never an error: blank, invalid or non-positive silently becomes 1.
            if (!long.TryParse(TBQuantity.Text, out qty) || qty <= 0)
                qty = 1;

            int price;
            if (!int.TryParse(TBPrice.Text, out price) || price < 0)
            {
                ShowFooterError("Price must be 0 or more.");
                return;
            }

            int discount;
            // A blank or unparseable discount becomes 0 and passes; only an out-of-range number
            // fails.
            int.TryParse(TBDiscount.Text, out discount);
            if (discount < 0 || discount > 100)
            {
                ShowFooterError("Discount must be between 0 and 100.");
                return;
            }

            int sortOrder;
            // A blank or invalid sort order silently becomes 0.
            int.TryParse(TBSortOrder.Text, out sortOrder);

            if (_selectedCategory == null)
            {
                ShowFooterError("Pick a category.");
                return;
            }

            long? stock = null;
            // Stock is read only when Limited is on; otherwise it saves as null even if the hidden
            // box holds a number.
            if (TGLimited.IsChecked == true)
            {
                long parsed;
                if (!long.TryParse(TBStock.Text, out parsed) || parsed < 0)
                {
                    ShowFooterError("Stock remaining must be 0 or more when 'Limited' is on.");
                    return;
                }
                stock = parsed;
            }

            DateTime? from, to;
            if (!TryParseDate(TBValidFrom.Text, out from))
            {
                ShowFooterError("Valid From: use YYYY-MM-DD or YYYY-MM-DD HH:mm");
                return;
            }
            if (!TryParseDate(TBValidTo.Text, out to))
            {
                ShowFooterError("Valid To: use YYYY-MM-DD or YYYY-MM-DD HH:mm");
                return;
            }
            // Equal start and end pass; only an end strictly earlier than the start fails, and
            // either bound may be open.
            if (from.HasValue && to.HasValue && to.Value < from.Value)
            {
                ShowFooterError("Valid To must be after Valid From.");
                return;
            }

            string effectiveName = (TBDisplayName.Text ?? string.Empty).Trim();
            // A blank display name falls back to the catalog name, so Name is never saved empty
            // unless Lookup returns an empty value.
            if (string.IsNullOrWhiteSpace(effectiveName))
                effectiveName = MarketItemNames.Lookup(mainKey);

            Result = new AdminShopItem
            {
                Id                  = _original.Id,
                CategoryId          = _selectedCategory.Id,
                SubCategoryId       = _selectedSubcategory?.Id,
                GameItemId          = mainKey,
                EnchantLevel        = sub,
                QuantityPerPurchase = qty,

                Name                = effectiveName,
                Description         = string.IsNullOrWhiteSpace(TBDescription.Text) ? null : TBDescription.Text.Trim(),
                ImageUrl            = string.IsNullOrWhiteSpace(TBImageUrl.Text)    ? null : TBImageUrl.Text.Trim(),
                Price               = price,
                DiscountPct         = discount,
                IsLimitedStock      = TGLimited.IsChecked == true,
                StockRemaining      = stock,
                ValidFrom           = from,
                ValidTo             = to,
                IsVisible           = TGVisible.IsChecked == true,
                SortOrder           = sortOrder
            };

            DialogResult = true;
            Close();
        }

        private void ShowFooterError(string msg)
        {
            // The message stays until the next failure replaces it; editing fields does not clear
            // it.
            TBFooterStatus.Text       = msg;
            TBFooterStatus.Foreground = (Brush)FindResource("DialogError");
        }

        // ---------------- Helpers ----------------

        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any character outside ASCII 0–9 cancels the whole input, so minus signs, decimal
            // points and separators cannot be typed into boxes using this handler.
            string txt = e.Text;
            for (int i = 0; i < txt.Length; i++)
            {
                char c = txt[i];
                if (c < '0' || c > '9') { e.Handled = true; return; }
            }
        }

        /// <summary>
        /// Blank input succeeds with a null result, meaning an open-ended bound; only non-blank
        /// text that no format accepts makes it return false.
        /// </summary>
        private static bool TryParseDate(string s, out DateTime? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(s)) return true;
            s = s.Trim();
            string[] fmts = { "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm" };
            DateTime parsed;
            // The exact formats come first; AssumeUniversal reads the text as UTC and
            // AdjustToUniversal keeps the result in UTC, so a date-only value is midnight UTC.
            if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
            {
                result = parsed;
                return true;
            }
            // The general invariant-culture parse accepts other shapes, for example times with
            // seconds, under the same UTC handling.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                result = parsed;
                return true;
            }
            return false;
        }
    }
}
